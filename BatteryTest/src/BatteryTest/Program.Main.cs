using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Detect_EMUBatteryRecallv2;
using IXVEVO.BRCU;

namespace BatteryTest
{
    partial class Program
    {
        /// <summary>
        /// The CASL framework assembly, installed beside BatteryTest.exe, and its class.
        /// </summary>
        const string CASL_ASSEMBLY = "Casl.dll";
        const string CASL_CLASS = "Casl.CaslFramework";
        /// <summary>
        /// Where the HP Support Framework, which starts the test, reads Battery.xml when no -x
        /// directory is given.
        /// </summary>
        const string FRAMEWORK_TEMP = @"C:\ProgramData\Hewlett-Packard\HP Support Framework\Resources\Temp";

        string BhmSelect = "";
        bool[] HPBatteryCountrefeit = new bool[3];
        int ExitCode;

        static int Main(string[] args)
        {
            Program BT = new Program();
            if (!BT.Prepare(args))
            {
                return BT.ExitCode;
            }
            if (!BT.ValidateSupportDlls())
            {
                BT.HandleTestError("The support DLLs HpBwcDecode.dll and HpBLogic.dll are not validly signed by HP. Battery Test stopped.", BatteryTestErrorCodes.ERROR_INVALID_SIGNATURE);
                return BT.ExitCode;
            }
            return BT.RunSelectedTest();
        }

        /// <summary>
        /// Everything a start does before the support DLL check: the defaults, the options, the
        /// cleanup on Ctrl+C and the CASL object.
        /// </summary>
        internal bool Prepare(string[] args)
        {
            BatteryTestVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // WriteDebugLogs writes into .\Debug and does not create it.
            Directory.CreateDirectory("Debug");
            User_Select_BatteryIndex = 0xFF;
            ChargeTest_CycleCount = 1;
            ChargeTest_ChargeTimeout = 7200;
            ChargeTest_UpperChargeLevel = 100;
            ChargeTest_LowerChargeLevel = 20;
            ChargeTest_LowerParkValue = 50;
            ChargeTest_LogFrequency = 60;
            ParseCommandLineOptions(args);
            Console.CancelKeyPress += (Sender, Event) => BatteryTestCleanup();
            return LoadCaslObject();
        }

        bool LoadCaslObject()
        {
            try
            {
                string AppDataPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Type CaslType = Assembly.LoadFrom(Path.Combine(AppDataPath, CASL_ASSEMBLY)).GetType(CASL_CLASS, true);
                CASL_ClassObject = Activator.CreateInstance(CaslType);
                CASL_Get = CaslType.GetMethod("Get");
                CASL_Set = CaslType.GetMethod("Set");
                CASL_Execute = CaslType.GetMethod("Execute");
            }
            catch (Exception ex)
            {
                HandleTestError("The CASL framework could not be loaded: " + ex.Message, BatteryTestErrorCodes.ERROR_CASL_NOT_LOADED);
                return false;
            }
            if (!GetCASLVersionInfo())
            {
                HandleTestError("The CASL framework does not answer.", BatteryTestErrorCodes.ERROR_CASL_NOT_LOADED);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the tests the options selected and returns the exit code, the last failure's. Each
        /// test writes the XML report. The power source test is the AC adapter, charge and state
        /// tests, the state test last, so its report is the state test's.
        /// </summary>
        internal int RunSelectedTest()
        {
            BatteryData[] BatteryData = new BatteryData[3];
            BatteryInfo[] BatteryInfo = new BatteryInfo[3];
            XmlDocument[] BatteryXmlData = new XmlDocument[3];
            bool[] BatteryLowTemp = new bool[3];
            uint ChargeStatus;
            uint ACAdapterStatus = 0;

            SystemBatterySupport = GetSupportedBatteryCount();
            HPBiosFamily = SmbiosGetHpFamilyID();
            ChargeControlSupported = GetChargeControlStatus(out ChargeStatus);
            for (byte i = 0; i < BatteryData.Length; i++)
            {
                // Batteries that -batteryindex leaves out are bypassed; the others count as not
                // present until their data is read.
                BatteryData[i].TestResult = (User_Select_BatteryIndex == 0xFF || User_Select_BatteryIndex == i) ? (uint)BatteryTestResult.HP_BATTERY_NOT_PRESENT : (uint)BatteryTestResult.BYPASS_BATT;
            }
            bool ACPowerOn = true;
            try
            {
                ACPowerOn = GetACPowerStatus();
            }
            catch (NotImplementedException)
            {
                // Mono's Windows Forms on X11 has no power status. The power line is then
                // unknown, which GetACPowerStatus counts as AC present.
            }
            bool ACadapterOK = GetSmartAdapterStatus(ref ACAdapterStatus);
            SystemInfo SysInfo = new SystemInfo(ReadBatteryInfoXml);

            if (ACAdapterTest || PowerSourceTest)
            {
                BatteryACAdapterTest(BatteryXmlData, BatteryData, BatteryInfo, ACPowerOn, ACadapterOK, ACAdapterStatus, BatteryLowTemp, SysInfo);
            }
            if (ChargeTest || PowerSourceTest)
            {
                BatteryChargeTest(BatteryXmlData, BatteryData, BatteryInfo, ACPowerOn, ACadapterOK, BatteryLowTemp, SysInfo);
            }
            if (StateTest || PowerSourceTest)
            {
                NonHPBatteryDetection(this);
                new EBR2_DET().runDetection(ref SysInfo);
                BatteryStateTest((ushort)SystemBatterySupport, BatteryXmlData, BatteryData, BatteryInfo, ACPowerOn, ACadapterOK, BatteryLowTemp, HPBatteryCountrefeit, SysInfo, SmartChargeStatus.FALSE);
            }
            if (CalibrationTest)
            {
                BatteryCalibrationTest(BatteryXmlData, BatteryData, BatteryInfo, ACPowerOn, ACadapterOK, BatteryLowTemp, SysInfo);
            }
            if (DumpXML)
            {
                for (int i = 0; i < BatteryXmlData.Length; i++)
                {
                    BatteryXmlData[i]?.Save(Path.Combine(XMLDirectory ?? FRAMEWORK_TEMP, "Battery" + i + "_Raw.xml"));
                }
            }
            return ExitCode;
        }

        string ReadBatteryInfoXml(byte BatteryIndex)
        {
            object Xml;
            return GetBatteryInfo(BatteryIndex, out Xml) == 0 ? (string)Xml : null;
        }

        /// <summary>
        /// Fails when AC power is off or the smart adapter reports a fault. The batteries are read
        /// for the report but not tested, so their result there is BYPASS_BATT; the copies read
        /// leave the arrays of the other tests as they were.
        /// </summary>
        bool BatteryACAdapterTest(XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, bool ACPowerOn, bool ACadapterOK, uint ACAdapterStatus, bool[] BatteryLowTemp, SystemInfo SysInfo)
        {
            DateTime TestStartTime = DateTime.Now;
            BatteryData = (BatteryData[])BatteryData.Clone();
            BatteryInfo = (BatteryInfo[])BatteryInfo.Clone();
            GetBatteryTestData(User_Select_BatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
            for (int i = 0; i < BatteryData.Length; i++)
            {
                if (BatteryData[i].Present)
                {
                    BatteryData[i].TestResult = (uint)BatteryTestResult.BYPASS_BATT;
                }
            }
            GenerateXmlLogFile((ushort)SystemBatterySupport, BatteryData, BatteryInfo, TestStartTime, DateTime.Now, ACPowerOn, ACadapterOK, BatteryLowTemp, HPBatteryCountrefeit, BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN, -1, SysInfo, SmartChargeStatus.FALSE);
            if (!ACPowerOn)
            {
                HandleTestError("AC Adapter Test Failed.  AC power is not connected.", BatteryTestErrorCodes.ERROR_ACADAPTER_FAILURE);
                return false;
            }
            if (!ACadapterOK)
            {
                HandleTestError("AC Adapter Test Failed.  Smart Adapter Status " + ACAdapterStatus, BatteryTestErrorCodes.ERROR_ACADAPTER_FAILURE);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the batteries as the other tests do, then charges the selected battery (the
        /// primary when all are selected) to the upper level and discharges it to the lower level
        /// once a cycle, then parks it: up to the lower park level and, when an upper park level is
        /// given, down to that; the charge logic then judges it, and the fail levels of full charge
        /// capacity (percent of design) and cycle count mark it weak. The copies read leave the
        /// arrays of the other tests as they were.
        /// </summary>
        bool BatteryChargeTest(XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, bool ACPowerOn, bool ACadapterOK, bool[] BatteryLowTemp, SystemInfo SysInfo)
        {
            DateTime TestStartTime = DateTime.Now;
            byte Index = User_Select_BatteryIndex == 0xFF ? (byte)0 : User_Select_BatteryIndex;
            BatteryData = (BatteryData[])BatteryData.Clone();
            BatteryInfo = (BatteryInfo[])BatteryInfo.Clone();
            GetBatteryTestData(User_Select_BatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
            bool Charged = ACPowerOn && ChargeControlSupported == ChargeControlSupport.Supported;
            for (uint Cycle = 0; Charged && Cycle < ChargeTest_CycleCount; Cycle++)
            {
                VisionControlFileCheck(false, (byte)VisionDebugSelect.BATTERY_CHARGE_TYPE);
                Charged = ChargeToLevel(Index, ChargeControl.ForcedCharge, ChargeTest_UpperChargeLevel, BatteryXmlData, BatteryData, BatteryInfo)
                    && ChargeToLevel(Index, ChargeControl.ForcedDischarge, ChargeTest_LowerChargeLevel, BatteryXmlData, BatteryData, BatteryInfo);
            }
            if (Charged)
            {
                Charged = ChargeToLevel(Index, ChargeControl.ForcedCharge, ChargeTest_LowerParkValue, BatteryXmlData, BatteryData, BatteryInfo);
                if (Charged && ChargeTest_UpperParkValue != 0 && GetBatteryCapacity(Index, BatteryData, BatteryInfo) > ChargeTest_UpperParkValue)
                {
                    Charged = ChargeToLevel(Index, ChargeControl.ForcedDischarge, ChargeTest_UpperParkValue, BatteryXmlData, BatteryData, BatteryInfo);
                }
                CurrentState = ChargeTestStates.ParkingState;
            }
            SetBatteryChargeState(Index, ChargeControl.Normal);
            return JudgeCharge(Index, Charged, "Battery Charge Test Failed.  Battery ", BatteryTestErrorCodes.ERROR_CHARGETEST_FAILURE,
                TestStartTime, BatteryXmlData, BatteryData, BatteryInfo, ACPowerOn, ACadapterOK, BatteryLowTemp, SysInfo);
        }

        /// <summary>
        /// Calibrates a battery whose maker calls for it: a full charge, a discharge to the lower
        /// level and a full charge again, so the gauge learns the full range. The batteries are read
        /// first as the other tests do; the selected one (the primary when all are selected) is
        /// calibrated.
        /// </summary>
        bool BatteryCalibrationTest(XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, bool ACPowerOn, bool ACadapterOK, bool[] BatteryLowTemp, SystemInfo SysInfo)
        {
            DateTime TestStartTime = DateTime.Now;
            byte Index = User_Select_BatteryIndex == 0xFF ? (byte)0 : User_Select_BatteryIndex;
            GetBatteryTestData(User_Select_BatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
            VisionControlFileCheck(false, (byte)VisionDebugSelect.BATTERY_CALIBRATION_TYPE);
            bool Calibrated = ACPowerOn && ChargeControlSupported == ChargeControlSupport.Supported
                && ChargeToLevel(Index, ChargeControl.ForcedCharge, 100, BatteryXmlData, BatteryData, BatteryInfo);
            if (Calibrated && SysDiagsBatteryGetCalibrationType(BatteryData[Index].Manufacturer, GetSystemID()) != 0)
            {
                Calibrated = ChargeToLevel(Index, ChargeControl.ForcedDischarge, ChargeTest_LowerChargeLevel, BatteryXmlData, BatteryData, BatteryInfo)
                    && ChargeToLevel(Index, ChargeControl.ForcedCharge, 100, BatteryXmlData, BatteryData, BatteryInfo);
            }
            SetBatteryChargeState(Index, ChargeControl.Normal);
            return JudgeCharge(Index, Calibrated, "Battery Calibration Test Failed.  Battery ", BatteryTestErrorCodes.ERROR_CALIBRATION_FAILURE,
                TestStartTime, BatteryXmlData, BatteryData, BatteryInfo, ACPowerOn, ACadapterOK, BatteryLowTemp, SysInfo);
        }

        /// <summary>
        /// Forces charging or discharging until the capacity reaches Level, reading the battery
        /// every log period; false on an alarm, a read failure or the charge timeout.
        /// </summary>
        bool ChargeToLevel(byte Index, ChargeControl State, uint Level, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            CurrentState = State == ChargeControl.ForcedCharge ? ChargeTestStates.ChargingState : ChargeTestStates.DischargingState;
            if (SetBatteryChargeState(Index, State) != enReturnCode.e_OK)
            {
                return false;
            }
            DateTime Deadline = DateTime.Now.AddSeconds(ChargeTest_ChargeTimeout);
            while (true)
            {
                object Xml;
                if (GetBatteryInfo(Index, out Xml) != 0)
                {
                    return false;
                }
                BatteryXmlData[Index] = new XmlDocument();
                BatteryXmlData[Index].LoadXml((string)Xml);
                ParseBatteryData(Index, BatteryXmlData, BatteryData, BatteryInfo);
                uint Capacity = GetBatteryCapacity(Index, BatteryData, BatteryInfo);
                SreenNLogOutput("Battery" + Index + " " + State + ": " + Capacity + "%, " + BatteryInfo[Index].Voltage + " mV, " + (short)BatteryInfo[Index].Current + " mA");
                if (!CheckBatteryAlarms(Index, BatteryData, BatteryInfo))
                {
                    return false;
                }
                if (State == ChargeControl.ForcedCharge ? Capacity >= Level : Capacity <= Level)
                {
                    return true;
                }
                if (DateTime.Now >= Deadline)
                {
                    SreenNLogOutput("Battery" + Index + " " + State + " timed out before " + Level + "%");
                    return false;
                }
                Thread.Sleep((int)Math.Max(ChargeTest_LogFrequency, 1) * 1000);
            }
        }

        /// <summary>
        /// Judges battery Index after a charge procedure (Charged: whether it did what the procedure
        /// asked) and writes the report; the other batteries read are not tested, as in the AC
        /// adapter test. Charge control that failed under test is a BIOS failure, as in the state
        /// test.
        /// </summary>
        bool JudgeCharge(byte Index, bool Charged, string FailMessage, BatteryTestErrorCodes ErrorCode, DateTime TestStartTime, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo,
                         bool ACPowerOn, bool ACadapterOK, bool[] BatteryLowTemp, SystemInfo SysInfo)
        {
            for (int i = 0; i < BatteryData.Length; i++)
            {
                if (i != Index && BatteryData[i].Present)
                {
                    BatteryData[i].TestResult = (uint)BatteryTestResult.BYPASS_BATT;
                }
            }
            uint Result = BatteryData[Index].TestResult;
            if (BatteryData[Index].Present)
            {
                BatteryData[Index].ChargeTempOk = CheckBatteryAlarms(Index, BatteryData, BatteryInfo) && BatteryInfo[Index].Temperature <= BAT_MANUF_SIGNATURE_BYTE1;
                BatteryData[Index].ChargeCapacity = (ushort)Math.Min(100, 100 * BatteryInfo[Index].FullChargeCapacity / BatteryInfo[Index].DesignCapacity);
                BatteryData[Index].FullCharge = GetBatteryCapacity(Index, BatteryData, BatteryInfo) > 99;
                BatteryCheckDeepDischargeAndLowVoltage(BatteryData, BatteryInfo, Index);
                Result = HpBatteryChargeTestLogic(BatteryInfo[Index], ACPowerOn, BatteryData[Index].ChargeCapacity, true, Charged, BatteryData[Index].ChargeTempOk,
                                                  BatteryData[Index].DeepDischarge, BatteryData[Index].FullCharge, (ushort)SystemBatterySupport);
                if (Result == (uint)BatteryTestResult.HP_BATTERY_PASS &&
                    ((ChargeTest_FailFullChargeCapacity != 0 && BatteryData[Index].ChargeCapacity < ChargeTest_FailFullChargeCapacity) ||
                     (ChargeTest_FailCycleCount != 0 && BatteryInfo[Index].CycleCount > ChargeTest_FailCycleCount)))
                {
                    Result = 0x30;
                }
                if (ChargeControlSupported == ChargeControlSupport.Failed)
                {
                    Result = (uint)BatteryTestResult.HP_BATTERY_BIOS_FAILURE;
                }
                BatteryData[Index].BatteryIndividualChargeStateResult = Result;
                BatteryData[Index].TestResult = Result;
            }
            GenerateXmlLogFile((ushort)SystemBatterySupport, BatteryData, BatteryInfo, TestStartTime, DateTime.Now, ACPowerOn, ACadapterOK, BatteryLowTemp, HPBatteryCountrefeit, BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN, -1, SysInfo, SmartChargeStatus.FALSE);
            if (Result != (uint)BatteryTestResult.HP_BATTERY_PASS)
            {
                HandleTestError(FailMessage + Index + " - Result 0x" + Convert.ToString(Result, 16), ErrorCode);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A pack below 3.0 V a cell on average is deeply discharged; a cell below 2.5 V has
        /// tripped the low-voltage cut-off. Cells in use are those reporting a voltage.
        /// </summary>
        void BatteryCheckDeepDischargeAndLowVoltage(BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, byte BatteryIndex)
        {
            ushort[] Cells = { BatteryInfo[BatteryIndex].CellVoltage1, BatteryInfo[BatteryIndex].CellVoltage2, BatteryInfo[BatteryIndex].CellVoltage3, BatteryInfo[BatteryIndex].CellVoltage4 };
            int CellCount = Cells.Count(c => c != 0);
            if (CellCount > 0 && BatteryInfo[BatteryIndex].Voltage < CellCount * 3000)
            {
                BatteryData[BatteryIndex].DeepDischarge = true;
            }
            if (Cells.Any(c => c != 0 && c < 2500))
            {
                BatteryData[BatteryIndex].LowVoltageDisable = true;
            }
        }

        /// <summary>
        /// Turns debug output on when the control file of this test type (for example
        /// Vision_BATTERY_STATE_TYPE.ctl) is in the working directory; Delete removes it once seen.
        /// </summary>
        bool VisionControlFileCheck(bool Delete, byte TestType)
        {
            string ControlFile = "Vision_" + (VisionDebugSelect)TestType + ".ctl";
            if (!File.Exists(ControlFile))
            {
                return false;
            }
            DebugMode = true;
            if (Delete)
            {
                File.Delete(ControlFile);
            }
            return true;
        }

        void HandleTestError(string Message, BatteryTestErrorCodes ErrorCode)
        {
            Console.WriteLine(Message);
            WriteDebugLogs(Message);
            ExitCode = (int)ErrorCode;
        }

        /// <summary>
        /// Writes Battery.xml (into the -x directory, or the framework's temp folder): the system state
        /// as &lt;s n=name&gt; and per battery the result codes as &lt;r i=...&gt; (6 test result, 8
        /// logic state, 9 charge state) and the measurements as &lt;p i=...&gt;, in decimal.
        /// </summary>
        void GenerateXmlLogFile(ushort BatteryCount, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, DateTime TestStartTime, DateTime TestEndTime, bool ACPowerOn, bool ACadapterOK,
                                bool[] BatteryLowTemp, bool[] HPBatteryCountrefeit, BAT_HEALTH_MAN_OPTIONS BhmChargeOptions, int BatteryCare, SystemInfo SysInfo, SmartChargeStatus BattSmartCharge)
        {
            Directory.CreateDirectory(XMLDirectory ?? FRAMEWORK_TEMP);
            string XmlPath = Path.Combine(XMLDirectory ?? FRAMEWORK_TEMP, "Battery.xml");
            XmlWriterSettings Settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter textWriter = XmlWriter.Create(XmlPath, Settings))
            {
                textWriter.WriteStartElement("BatteryTest");
                textWriter.WriteAttributeString("Version", BatteryTestVersion);
                textWriter.WriteAttributeString("Start", TestStartTime.ToString("s"));
                textWriter.WriteAttributeString("End", TestEndTime.ToString("s"));
                WriteElementWithAttribute(textWriter, "s", "n", "ACPowerOn", ACPowerOn.ToString());
                WriteElementWithAttribute(textWriter, "s", "n", "ACAdapterOK", ACadapterOK.ToString());
                WriteElementWithAttribute(textWriter, "s", "n", "BatteryHealthManager", BhmChargeOptions.ToString());
                WriteElementWithAttribute(textWriter, "s", "n", "BatteryCareFunction", BatteryCare.ToString());
                WriteElementWithAttribute(textWriter, "s", "n", "SmartCharge", BattSmartCharge.ToString());
                for (int i = 0; i < BatteryCount && i < BatteryData.Length; i++)
                {
                    textWriter.WriteStartElement("Battery");
                    textWriter.WriteAttributeString("i", i.ToString());
                    WriteElementWithAttribute(textWriter, "r", "i", "6", BatteryData[i].TestResult.ToString());
                    WriteElementWithAttribute(textWriter, "r", "i", "8", BatteryData[i].BatteryIndividualLogicStateResult.ToString());
                    WriteElementWithAttribute(textWriter, "r", "i", "9", BatteryData[i].BatteryIndividualChargeStateResult.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "1", BatteryInfo[i].DesignCapacity.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "2", BatteryInfo[i].FullChargeCapacity.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "3", BatteryData[i].RemainingCapacity.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "4", BatteryData[i].ChargeCapacity.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "5", BatteryInfo[i].CycleCount.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "6", BatteryInfo[i].Temperature.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "7", BatteryInfo[i].Voltage.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "8", ((short)BatteryInfo[i].Current).ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "9", BatteryInfo[i].DesignVoltage.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "10", BatteryData[i].Manufacturer);
                    WriteElementWithAttribute(textWriter, "p", "i", "11", BatteryInfo[i].CellVoltage1.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "12", BatteryInfo[i].CellVoltage2.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "13", BatteryInfo[i].CellVoltage3.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "14", BatteryInfo[i].CellVoltage4.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "15", BatteryData[i].SerialNumber);
                    WriteElementWithAttribute(textWriter, "p", "i", "16", BatteryData[i].WarrantyLength.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "17", BatteryData[i].CTLabel);
                    WriteElementWithAttribute(textWriter, "p", "i", "18", BatteryData[i].DesignCycleCount.ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "19", BatteryData[i].AdaptiveBatteryExtender);
                    WriteElementWithAttribute(textWriter, "p", "i", "20", BatteryLowTemp[i].ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "21", HPBatteryCountrefeit[i].ToString());
                    WriteElementWithAttribute(textWriter, "p", "i", "22", (i == 0 ? SysInfo.PrimaryBattery : i == 1 ? SysInfo.SecondaryBattery : null)?.RecallState.ToString());
                    textWriter.WriteEndElement();
                }
                textWriter.WriteEndElement();
            }
            WriteDebugLogs("XML report written to " + XmlPath);
        }
    }
}
