/*
 * Reads battery telemetry for up to three batteries from per-battery XML documents into parallel
 * BatteryData and BatteryInfo arrays, and reports on it. When charge control is supported,
 * GetBatteryTestData runs this sequence for each selected battery: put it into forced charge with
 * SetBatteryChargeState, read the packed status with GetChargeControlStatus, fetch the XML with
 * GetBatteryInfo, parse it with ParseBatteryData, then restore normal charging. The instance
 * fields ChargeControlSupported, TestMode, TestChargeControl and SystemBatterySupport are shared
 * state and steer these paths. Smaller helpers derive a capacity percentage, test status-word
 * bits, log help-message keys and write one XML element with an attribute.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Threading;
using System.Linq;
using System.Management;

namespace BatteryTest
{
    partial class Program
    {
        /// <summary>
        /// Copies the first matching element's text for each tag into slot BatteryIndex of both
        /// arrays. Text fields go to BatteryData; numeric fields go through Convert.ToUInt16 into
        /// BatteryInfo, except RemainingCapacity, which goes to BatteryData. All three arrays need
        /// a slot at BatteryIndex. Convert.ToUInt16 throws on text outside 0..65535, such as
        /// "70000", and nothing in the first block catches it.
        /// </summary>
        void ParseBatteryData(byte BatteryIndex, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            // A null document skips all parsing and leaves the slot's earlier values in place, but
            // the test-label override below still runs.
            if (BatteryXmlData[BatteryIndex] != null)
            {
                XmlNodeList BatteryNode;

                // GetElementsByTagName matches at any depth in the document; only the first match,
                // index 0, is used for every tag.
                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("Manufacturer");
                BatteryData[BatteryIndex].Manufacturer = BatteryNode[0].InnerText;

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("SerialNumber");
                BatteryData[BatteryIndex].SerialNumber = BatteryNode[0].InnerText;

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("CTLabel");
                BatteryData[BatteryIndex].CTLabel = BatteryNode[0].InnerText;

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("RemainingCapacity");
                BatteryData[BatteryIndex].RemainingCapacity = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage1");
                BatteryInfo[BatteryIndex].CellVoltage1 = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage2");
                BatteryInfo[BatteryIndex].CellVoltage2 = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage3");
                BatteryInfo[BatteryIndex].CellVoltage3 = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage4");
                BatteryInfo[BatteryIndex].CellVoltage4 = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("Current");
                BatteryInfo[BatteryIndex].Current = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("CycleCount");
                BatteryInfo[BatteryIndex].CycleCount = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("DesignCapacity");
                BatteryInfo[BatteryIndex].DesignCapacity = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("DesignVoltage");
                BatteryInfo[BatteryIndex].DesignVoltage = Convert.ToUInt16(BatteryNode[0].InnerText);

                // The XML tag LastFullChargeCapacity is stored as FullChargeCapacity, which
                // GetBatteryCapacity later uses as its divisor.
                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("LastFullChargeCapacity");
                BatteryInfo[BatteryIndex].FullChargeCapacity = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("MaxError");
                BatteryInfo[BatteryIndex].MaxError = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("StatusWord");
                BatteryInfo[BatteryIndex].StatusWord = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("Temperature");
                BatteryInfo[BatteryIndex].Temperature = Convert.ToUInt16(BatteryNode[0].InnerText);

                BatteryNode = BatteryXmlData[BatteryIndex].GetElementsByTagName("Voltage");
                BatteryInfo[BatteryIndex].Voltage = Convert.ToUInt16(BatteryNode[0].InnerText);
            }

            // Get the CT values from CTLabelTestData.xml
            string CTLabelTestData = "CTLabelTestData.xml";
            // The override applies only when GetTestModeInput returns true and the file exists.
            // The relative file name resolves against the process's current directory.
            if (GetTestModeInput() && System.IO.File.Exists(CTLabelTestData))
            {
                WriteDebugLogs("Getting Battery CT value and serial number from CTLabelTestData.xml");
                // An exception while loading or reading the file is only logged. Any fields
                // already overridden before the exception keep their new values.
                try
                {
                    XmlDocument TestLabelData = new XmlDocument();
                    TestLabelData.Load(CTLabelTestData);
                    // Index 0 reads the Primary* tags and index 1 the Secondary* tags. Any other
                    // index loads the file but changes nothing. Each tag is optional, and a
                    // missing tag leaves the parsed value in place.
                    if (BatteryIndex == 0)
                    {
                        XmlNodeList PriCTLabelNode = TestLabelData.GetElementsByTagName("PrimaryCTLabel");
                        if (PriCTLabelNode != null && PriCTLabelNode.Count > 0)
                        {
                            BatteryData[BatteryIndex].CTLabel = PriCTLabelNode[0].InnerText;
                        }
                        XmlNodeList PriSerialNumberNode = TestLabelData.GetElementsByTagName("PrimarySerialNumber");
                        if (PriSerialNumberNode != null && PriSerialNumberNode.Count > 0)
                        {
                            BatteryData[BatteryIndex].SerialNumber = PriSerialNumberNode[0].InnerText;
                        }
                        XmlNodeList PriManufacturerNode = TestLabelData.GetElementsByTagName("PrimaryManufacturer");
                        if (PriManufacturerNode != null && PriManufacturerNode.Count > 0)
                        {
                            BatteryData[BatteryIndex].Manufacturer = PriManufacturerNode[0].InnerText;
                        }
                    }
                    else if (BatteryIndex == 1)
                    {
                        XmlNodeList SecCTLabelNode = TestLabelData.GetElementsByTagName("SecondaryCTLabel");
                        if (SecCTLabelNode != null && SecCTLabelNode.Count > 0)
                        {
                            BatteryData[BatteryIndex].CTLabel = SecCTLabelNode[0].InnerText;
                        }
                        XmlNodeList SecSerialNumberNode = TestLabelData.GetElementsByTagName("SecondarySerialNumber");
                        if (SecSerialNumberNode != null && SecSerialNumberNode.Count > 0)
                        {
                            BatteryData[BatteryIndex].SerialNumber = SecSerialNumberNode[0].InnerText;
                        }
                        XmlNodeList SecManufacturerNode = TestLabelData.GetElementsByTagName("SecondaryManufacturer");
                        if (SecManufacturerNode != null && SecManufacturerNode.Count > 0)
                        {
                            BatteryData[BatteryIndex].Manufacturer = SecManufacturerNode[0].InnerText;
                        }
                    }
                }
                catch (Exception e)
                {
                    WriteDebugLogs("An exception occurred 'GetTestData' : " + e.Message);
                }
            }
        }

        /// <summary>
        /// Reports whether charge control can be read and returns the packed per-battery status
        /// through Status. Status is 0 whenever no query succeeds. In TestMode it returns
        /// TestChargeControl without querying, so Status stays 0.
        /// </summary>
        ChargeControlSupport GetChargeControlStatus(out uint Status)
        {
            Status = 0;

            if (TestMode)
            {
                return TestChargeControl;
            }

            enReturnCode Result = enReturnCode.e_NOT_SUPPORTED;

            object Output = 0;
            // The override property is tried first. The older BatteryChargeControl property is
            // queried only if the override query fails.
            Result = CaslCommandGetWrapper("Diags.BatteryChargeControlOverride", out Output);
            if (Result == enReturnCode.e_OK)
            {
                // The returned value must be a boxed uint, or the unboxing cast throws. The bytes
                // are put back together with i[0] in the low 8 bits. Output 0x00FF0101 gives i =
                // {01, 01, FF, 00} and Status 0x00FF0101. Callers read byte 0 as battery 0, byte 1
                // as battery 1 and byte 2 as battery 2.
                byte[] i = BitConverter.GetBytes((uint)Output);
                Status = (uint)i[3] << 24 | (uint)i[2] << 16 | (uint)i[1] << 8 | (uint)i[0];
                return ChargeControlSupport.Supported;
            }
            DebugPrint("Get(Diags.BatteryChargeControlOverride) Failed with code " + Result);
            WriteDebugLogs("Get(Diags.BatteryChargeControlOverride) Failed with code " + Result);

            Result = CaslCommandGetWrapper("Diags.BatteryChargeControl", out Output);
            if (Result == enReturnCode.e_OK)
            {
                // The fallback property's value is passed through as it is, with no byte
                // reassembly.
                Status = (uint)Output;
                return ChargeControlSupport.Supported;
            }
            DebugPrint("Get(Diags.BatteryChargeControl) Failed with code " + Result);
            WriteDebugLogs("Get(Diags.BatteryChargeControl) Failed with code " + Result);
            return ChargeControlSupport.NotSupported;
        }

        /// <summary>
        /// Sends a charge-state command for one battery, trying the override property first and
        /// falling back to BatteryChargeControl. Command.Input is what gets sent, and it is zeroed
        /// before SelectedBattery and Command are set. Each successful call blocks for 3 seconds.
        /// </summary>
        enReturnCode SetBatteryChargeState(byte BatteryIndex, ChargeControl ChargeState)
        {
            ChargeCommand Command = default(ChargeCommand);
            Command.Input = 0;

            // Index 99 is sent to the override property as battery 0. The fallback at 171 sends
            // the raw index, so 99 reaches it unchanged.
            Command.SelectedBattery = BatteryIndex == 99 ? (byte)0 : BatteryIndex;
            Command.Command = (byte)ChargeState;
            enReturnCode Result = CaslCommandSetWrapper("Diags.BatteryChargeControlOverride", Command.Input);
            // Only NOT_SUPPORTED and INVALID_PARAMETER lead to the fallback. Any other error from
            // the override is returned at once, with no wait.
            if (Result == enReturnCode.e_NOT_SUPPORTED ||
                Result == enReturnCode.e_INVALID_PARAMETER)
            {
                Command.SelectedBattery = BatteryIndex;
                Command.Command = (byte)ChargeState;
                Result = CaslCommandSetWrapper("Diags.BatteryChargeControl", Command.Input);
                if (Result != enReturnCode.e_OK)
                {
                    DebugPrint("Set(Diags.BatteryChargeControl) - Battery " + BatteryIndex + " State " + ChargeState + " Failed with code " + Result);
                    WriteDebugLogs("Set(Diags.BatteryChargeControl) - Battery " + BatteryIndex + " State " + ChargeState + " Failed with code " + Result);
                    return Result;
                }
            }
            else if (Result != enReturnCode.e_OK)
            {
                DebugPrint("Set(Diags.BatteryChargeControlOverride) - Battery " + Command.SelectedBattery + " State " + ChargeState + " Failed with code " + Result);
                WriteDebugLogs("Set(Diags.BatteryChargeControlOverride) - Battery " + Command.SelectedBattery + " State " + ChargeState + " Failed with code " + Result);
                return Result;
            }

            DebugPrint("Sleeping 3 seconds - Charge control change: " + BatteryIndex + " : " + ChargeState);
            WriteDebugLogs("Sleeping 3 seconds - Charge control change: " + BatteryIndex + " : " + ChargeState);
            // The 3000 ms wait runs after either command succeeds. A GetBatteryTestData call for
            // all batteries (0xFF) makes six charge-state calls, so it takes at least 18 seconds.
            Thread.Sleep(3000);
            return Result;
        }

        /// <summary>
        /// SelectedBattery 0, 1 or 2 handles that one battery, and 0xFF handles all three in order.
        /// Other values do nothing on the supported path. The unsupported path ignores
        /// SelectedBattery and reads every battery below SystemBatterySupport.
        /// </summary>
        void GetBatteryTestData(UInt16 SelectedBattery, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            // This check runs once per call. A battery marked Failed below does not stop the later
            // battery blocks in the same call.
            if (ChargeControlSupported == ChargeControlSupport.Supported)
            {
                if (SelectedBattery == 0 || SelectedBattery == 0xFF)
                {
                    // Force Charge
                    SetBatteryChargeState(0, ChargeControl.ForcedCharge);

                    // Check for Failures
                    uint Status;
                    // Only NotSupported counts as a read failure. In TestMode the status is 0, so
                    // the byte check below fails and sets Failed; the TestMode step at the end of
                    // the method then undoes that.
                    if (GetChargeControlStatus(out Status) == ChargeControlSupport.NotSupported)
                    {
                        DebugPrint("GetChargeControlStatus Failed.");
                        WriteDebugLogs("GetChargeControlStatus Failed.");
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    else
                    {
                        // we need to check to see if ForcedCharge went well
                        if ((Status & 0xFF) != 1 && (Status & 0xFF) != 0xFF)
                        {
                            // The low byte is battery 0's status, and only 1 or 0xFF passes.
                            // Status 0x0102 has low byte 0x02, so it is logged and Failed is set.
                            // Data is still read and normal charging is still restored.
                            DebugPrint("Forced Charge Primary Battery Failed. Status " + Status.ToString("X"));
                            WriteDebugLogs("Forced Charge Primary Battery Failed. Status " + Status.ToString("X"));
                            ChargeControlSupported = ChargeControlSupport.Failed;
                        }
                    }

                    // Get Data
                    UInt32 Retval = 0;
                    object BatteryInfoByte;
                    // A return of 0 means the out value holds the XML text, which must be a string
                    // for the cast. A nonzero code is stored as TestResult and parsing is skipped,
                    // so that battery's fields keep their earlier values.
                    Retval = GetBatteryInfo(0, out BatteryInfoByte);
                    if (Retval == 0)
                    {
                        BatteryXmlData[0] = new XmlDocument();
                        BatteryXmlData[0].LoadXml((string)BatteryInfoByte);
                        ParseBatteryData(0, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[0].TestResult = Retval;
                    }
                    // set Normal
                    SetBatteryChargeState(0, ChargeControl.Normal);
                }
                if (SelectedBattery == 1 || SelectedBattery == 0xFF)
                {
                    // Battery 1 repeats the battery 0 sequence but checks the second byte of the
                    // status.
                    SetBatteryChargeState(1, ChargeControl.ForcedCharge);

                    // Check for Failures
                    uint Status;
                    if (GetChargeControlStatus(out Status) == ChargeControlSupport.NotSupported)
                    {
                        DebugPrint("GetChargeControlStatus Failed.");
                        WriteDebugLogs("GetChargeControlStatus Failed.");
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    else
                    {
                        // we need to check to see if ForcedCharge went well
                        if (((Status & 0xFF00) >> 8) != 1 && ((Status & 0xFF00) >> 8) != 0xFF)
                        {
                            // The second byte is battery 1's status. Status 0x01FF gives (0x01FF &
                            // 0xFF00) >> 8 = 1, which passes. Status 0x0300 gives 3, which fails.
                            DebugPrint("Forced Charge Secondary Battery Failed. Status " + Status.ToString("X"));
                            WriteDebugLogs("Forced Charge Secondary Battery Failed. Status " + Status.ToString("X"));
                            ChargeControlSupported = ChargeControlSupport.Failed;
                        }
                    }

                    UInt32 Retval = 0;
                    object BatteryInfoByte;
                    Retval = GetBatteryInfo(1, out BatteryInfoByte);
                    if (Retval == 0)
                    {
                        BatteryXmlData[1] = new XmlDocument();
                        BatteryXmlData[1].LoadXml((string)BatteryInfoByte);
                        ParseBatteryData(1, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[1].TestResult = Retval;
                    }

                    // set Normal
                    SetBatteryChargeState(1, ChargeControl.Normal);
                }
                if (SelectedBattery == 2 || SelectedBattery == 0xFF)
                {
                    // Battery 2 uses the same sequence and checks the third byte.
                    SetBatteryChargeState(2, ChargeControl.ForcedCharge);

                    // Check for Failures
                    uint Status;
                    if (GetChargeControlStatus(out Status) == ChargeControlSupport.NotSupported)
                    {
                        DebugPrint("GetChargeControlStatus Failed.");
                        WriteDebugLogs("GetChargeControlStatus Failed.");
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    else
                    {
                        // we need to check to see if ForcedCharge went well
                        if (((Status & 0xFF0000) >> 16) != 1 && ((Status & 0xFF0000) >> 16) != 0xFF)
                        {
                            // The third byte is battery 2's status. Status 0x00020000 gives 2,
                            // which fails. Status 0x00FF0000 gives 0xFF, which passes.
                            DebugPrint("Forced Charge Third Battery Failed. Status " + Status.ToString("X"));
                            WriteDebugLogs("Forced Charge Third Battery Failed. Status " + Status.ToString("X"));
                            ChargeControlSupported = ChargeControlSupport.Failed;
                        }
                    }

                    UInt32 Retval = 0;
                    object BatteryInfoByte;
                    Retval = GetBatteryInfo(2, out BatteryInfoByte);
                    if (Retval == 0)
                    {
                        BatteryXmlData[2] = new XmlDocument();
                        BatteryXmlData[2].LoadXml((string)BatteryInfoByte);
                        ParseBatteryData(2, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[2].TestResult = Retval;
                    }
                    SetBatteryChargeState(2, ChargeControl.Normal);
                }
            }
            else
            {
                // Get Data
                for (byte BatIndex = 0; BatIndex < SystemBatterySupport; BatIndex++)
                {
                    // With no charge control, every battery from 0 up to SystemBatterySupport is
                    // read without any charge-state change. The arrays need at least that many
                    // slots.
                    UInt32 Retval = 0;
                    object BatteryInfoByte;
                    Retval = GetBatteryInfo(BatIndex, out BatteryInfoByte);
                    if (Retval == 0)
                    {
                        BatteryXmlData[BatIndex] = new XmlDocument();
                        BatteryXmlData[BatIndex].LoadXml((string)BatteryInfoByte);
                        ParseBatteryData(BatIndex, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[BatIndex].TestResult = Retval;
                    }
                }
            }
            // In TestMode the support state is reset to TestChargeControl, which discards any
            // Failed value set earlier in this call.
            if (TestMode)
            {
                ChargeControlSupported = TestChargeControl;
            }
        }

        /// <summary>
        /// Returns remaining capacity as a whole percentage of the last full charge, truncated by
        /// the uint cast. RemainingCapacity 2500 and FullChargeCapacity 4000 give 250000 / 4000 =
        /// 62.
        /// </summary>
        uint GetBatteryCapacity(byte ChargeIndex, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            return (uint)((BatteryData[ChargeIndex].RemainingCapacity * 100) / BatteryInfo[ChargeIndex].FullChargeCapacity);
        }

        /// <summary>
        /// Returns false if bit 15 (0x8000) or bit 12 (0x1000) of the status word is set, and true
        /// otherwise. StatusWord 0x9000 gives false, and 0x0040 gives true.
        /// </summary>
        bool CheckBatteryAlarms(byte ChargeIndex, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            if ((BatteryInfo[ChargeIndex].StatusWord & 0x8000) != 0)
                return (false);
            if ((BatteryInfo[ChargeIndex].StatusWord & 0x1000) != 0)
                return (false);

            return (true);
        }

        bool CheckBatteryChargingStatusWord(byte ChargeIndex, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            // Returns true only when bit 6 (0x40) of the status word is clear. StatusWord 0x00C0
            // gives false, and 0x0080 gives true.
            if ((BatteryInfo[ChargeIndex].StatusWord & 0x40) == 0)
                return (true);
            return (false);
        }

        /// <summary>
        /// Writes the ordered list of message keys for one help case through SreenNLogOutput, each
        /// prefixed with the battery index. An unlisted message value writes nothing.
        /// </summary>
        void LogChargeTestDisabledStringMessages(BAT_CHARGE_TEST_HELP_MESSAGE BattMsgToDisplay, byte BatteryIndex,SmartChargeStatus BattSmartCharge)
        {
            string StrForItem = null;
            // Index 2 maps to THIRD and 1 to SECONDARY. Index 0 and any other value map to
            // PRIMARY, so index 5 produces PRIMARY keys under "ShowForBattery[5]".
            if(BatteryIndex == 2)
                StrForItem = "THIRD";
            else if (BatteryIndex == 1)
                StrForItem = "SECONDARY";
            else
                StrForItem = "PRIMARY";

            switch (BattMsgToDisplay)
            {
                // This case uses only shared keys, so StrForItem has no effect here.
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_AC_POWER_ON:
                    {
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_HELP_AC_ADAPTER_CONNECT");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    break;
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_CHARGE_TEMP:
                    {
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_UNABLE_TO_TEST_REASONS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_TEMP_EXCEEDED");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_PERFORM_STEPS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_UNPLUG_AC_ADAPTER_AND_SHUTDOWN");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    break;
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_FULL_CHARGE_STATUS:
                    {
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_UNABLE_TO_TEST_REASONS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_FULLY_CHARGED");
                        // This is the only place BattSmartCharge is read. The smart-charging key
                        // is added only in the full-charge case and only when its value is TRUE.
                        if (BattSmartCharge == SmartChargeStatus.TRUE)
                        {
                            SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_SMART_CHARGING_IS_ACTIVE");
                        }
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_PERFORM_STEPS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_DISCHARGE");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_REPLACE");
                    }
                    break;
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_CLOSE_FULL_CHARGE:
                    {
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_UNABLE_TO_TEST_REASONS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_CLOSE_TO_FULLY_CHARGED");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_PERFORM_STEPS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_DISCHARGE");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_REPLACE");
                    }
                    break;
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_ADAPTER_OK:
                    {
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_UNABLE_TO_TEST_REASONS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_AC_ADAPTER_NOT_OK");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_PERFORM_STEPS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_AC_ADAPTER_REPLACE");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    break;
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_DEEP_DISHARGE:
                    {
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_UNABLE_TO_TEST_REASONS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_DEEP_DISCHARGED");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_PERFORM_STEPS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_REQUEST_CHARGE");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    break;
                case BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE:
                    {
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_UNABLE_TO_TEST_REASONS");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_CARE_FUNCTION_HELP_1");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_PERFORM_STEPS");
                        // The health-care case uses a separate discharge key, with the _30M
                        // suffix, in place of the _DISCHARGE key used by the full-charge cases.
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_" + StrForItem + "_BATTERY_DISCHARGE_30M");
                        SreenNLogOutput("ShowForBattery[" + BatteryIndex + "]: STR_BATTERY_RETEST_WITH_BATTERYCHECK");
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes one element of the form &lt;Element
        /// AttributeName="AttributeValue"&gt;Data&lt;/Element&gt;. The steps must run in this order
        /// because the attribute has to be written before any content. WriteString escapes markup
        /// characters in Data, and the writer must be at a point where an element may start.
        /// </summary>
        void WriteElementWithAttribute(XmlWriter textWriter, string Element, string AttributeName, string AttributeValue, string Data)
        {
            textWriter.WriteStartElement(Element);
            textWriter.WriteAttributeString(AttributeName, AttributeValue);
            textWriter.WriteString(Data);
            textWriter.WriteEndElement();
        }
    }
}
