// Stand-in for the CASL framework object (HP Support Framework) that BatteryTest.exe loads by
// reflection: it answers Get/Set/Execute from the battery set described in the host description
// (folder named by WINDOWS_HOST), file batteries.json:
// { "Casl": { "Version": "...", "FileVersion": "..." },
//   "SmartAdapter": { "Status": 1 },
//   "ChargeControl": "Override" | "Legacy"          (absent: no charge control)
//   "Batteries": [ { "Manufacturer": "...", "SerialNumber": "...", "CTLabel": "...", "RemainingCapacity": 3000, ... }, null, ... ],
//   "Manufacturers": { "<name>": { "WarrantyLength": 12, "DesignCycleCount": 300, "CalibrationType": 0 } } }
// Battery.Info answers each described battery's properties as <BatteryInfo><Name>value</Name>...;
// a null or missing battery is "not present". A forced charge or discharge shows from the second
// reading after the command on: a battery whose described Current is positive (it charges) then
// reads charged to its LastFullChargeCapacity, a discharged one empty; the first reading after a
// command is the battery as it was. Failures are thrown as COMExceptions whose HRESULT
// carries the CASL code (BIOS codes are 0x100 + the BIOS return code).
using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Casl
{
    public class CaslFramework
    {
        const int NotSupported = 1;
        const int InvalidParameter = 2;
        const int BatteryNotPresent = 0x134;

        readonly JObject Described;
        // The last charge control command per battery (low byte battery, next byte command).
        readonly byte[] ChargeState = new byte[4];
        // Whether each battery was read since its last command, and the remaining capacity that a
        // forced charge or discharge left it with.
        readonly bool[] ReadSinceCommand = new bool[4];
        readonly long?[] Remaining = new long?[4];

        public CaslFramework()
        {
            Described = global::Host.Load("batteries.json") as JObject ?? new JObject();
        }

        public void Get(string Command, out object Value)
        {
            switch (Command.ToLowerInvariant())
            {
                case "casl.version":
                    Value = (string)DescribedValue("Casl", "Version");
                    return;
                case "casl.fileversion":
                    Value = (string)DescribedValue("Casl", "FileVersion");
                    return;
                case "smartadapter.status":
                    Value = (uint)DescribedValue("SmartAdapter", "Status");
                    return;
                case "diags.batterychargecontroloverride":
                case "diags.batterychargecontrol":
                    CheckChargeControl(Command);
                    uint Status = 0;
                    for (int i = 0; i < ChargeState.Length; i++)
                    {
                        // An empty slot reads 0xFF, a battery the state it was last set to.
                        Status |= (uint)(Battery(i) == null ? 0xFF : ChargeState[i]) << (8 * i);
                    }
                    Value = Status;
                    return;
            }
            throw Error(NotSupported, Command);
        }

        public void Set(string Command, object Value)
        {
            CheckChargeControl(Command);
            uint Input = Convert.ToUInt32(Value);
            int Selected = (int)(Input & 0xFF);
            byte State = (byte)(Input >> 8);
            // 99 selects the charger, which has no state to read back.
            if (Selected == 99)
            {
                return;
            }
            if (Selected >= ChargeState.Length || State > 2)
            {
                throw Error(InvalidParameter, Command);
            }
            if (Battery(Selected) == null)
            {
                throw Error(BatteryNotPresent, Command);
            }
            ChargeState[Selected] = State;
            ReadSinceCommand[Selected] = false;
        }

        public void Execute(string Command, object Input, out object Output)
        {
            if (!Command.Equals("Battery.Info", StringComparison.OrdinalIgnoreCase))
            {
                throw Error(NotSupported, Command);
            }
            int Index = Convert.ToInt32(Input);
            JObject Values = Battery(Index);
            if (Values == null)
            {
                throw Error(BatteryNotPresent, Command);
            }
            if (ReadSinceCommand[Index] && ChargeState[Index] == 1 && (long?)global::Host.Get(Values, "Current") > 0)
            {
                Remaining[Index] = (long?)global::Host.Get(Values, "LastFullChargeCapacity");
            }
            else if (ReadSinceCommand[Index] && ChargeState[Index] == 2)
            {
                Remaining[Index] = 0;
            }
            ReadSinceCommand[Index] = true;
            XElement Info = new XElement("BatteryInfo");
            foreach (JProperty Property in Values.Properties())
            {
                // A negative current is given as the battery reports it: 16-bit two's complement.
                bool Negative = Property.Value.Type == JTokenType.Integer && (long)Property.Value < 0;
                Info.Add(new XElement(Property.Name, Negative ? ((long)Property.Value & 0xFFFF).ToString()
                    : Property.Name.Equals("RemainingCapacity", StringComparison.OrdinalIgnoreCase) && Remaining[Index] != null ? Remaining[Index].ToString() : (string)Property.Value));
            }
            Output = Info.ToString();
        }

        JObject Battery(int Index)
        {
            JArray Batteries = global::Host.Get(Described, "Batteries") as JArray;
            return Batteries != null && Index < Batteries.Count ? Batteries[Index] as JObject : null;
        }

        JToken DescribedValue(string Section, string Name)
        {
            JToken Value = global::Host.Get(global::Host.Get(Described, Section), Name);
            if (Value == null || Value.Type == JTokenType.Null)
            {
                throw Error(NotSupported, Section + "." + Name);
            }
            return Value;
        }

        void CheckChargeControl(string Command)
        {
            string Kind = (string)global::Host.Get(Described, "ChargeControl");
            bool Override = Command.EndsWith("Override", StringComparison.OrdinalIgnoreCase);
            if (Kind == null || !Kind.Equals(Override ? "Override" : "Legacy", StringComparison.OrdinalIgnoreCase))
            {
                throw Error(NotSupported, Command);
            }
        }

        static COMException Error(int Code, string Command)
        {
            return new COMException("CASL " + Command + " failed", unchecked((int)0x80000000) | Code);
        }
    }
}
