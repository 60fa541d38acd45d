/*
 * Runs a per-battery state test, turning live battery readings and BIOS charge-limit settings into
 * a result code per battery slot, then into one pass or fail. BatteryStateTest first reads the
 * BIOS battery health and care settings for supported platform families. It fails every slot at
 * once on a counterfeit or recall flag. Otherwise it resets the charge controllers and loops up to
 * four times over the slots, deciding per battery whether a charge test may run and storing the
 * logic, charge and combined results. It then writes the XML log and maps the primary, secondary
 * and tertiary result codes to a Boolean. The remaining methods restore the controllers when a
 * test is killed and read platform, processor and BIOS details from SMBIOS tables.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices; // DllImport
using System.Management;     // WMI
using System.Security.Principal;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using IXVEVO.SDS.BHM;
using IXVEVO.SDS.Foundation;
using IXVEVO.BRCU;

namespace BatteryTest
{
    internal partial class Program
    {
        /// <summary>
        /// Arrays are indexed by battery slot from 0 up to the class member SystemBatterySupport,
        /// so every array must hold at least that many entries. BatteryData carries incoming
        /// results into the loop and receives all outputs. The method returns false when the
        /// primary, secondary or tertiary TestResult is one of the failure codes listed in the
        /// final switch, and true otherwise.
        /// </summary>
        private Boolean BatteryStateTest(ushort BatteryCount, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo,
                                            Boolean ACPowerOn, Boolean ACadapterOK, Boolean[] BatteryLowTemp, Boolean[] HPBatteryCountrefeit, IXVEVO.BRCU.SystemInfo sysInfoForBattRecall, SmartChargeStatus BattSmartCharge)
        {

            // Counts down the remaining passes of the retry loop.
            UInt32 RetryCount;
            // Start and end times go to the XML log. The end time is assigned on every path before
            // the log is written.
            DateTime TestStartTime = DateTime.Now;
            DateTime TestEndTime;
            // Stays -1 when the battery care limit is not read or not found. Later checks treat -1
            // as "care function not set" and compare other values against the 50 and 80
            // thresholds.
            int nLimitedFullCHRTemperatureInDegreesCelsius = -1;
            // The final log compares this against the same literal to decide whether the adaptive
            // extender setting is reported, so the default text must stay identical in both
            // places.
            string AdaptiveBatteryExtender = "Not Supported";
            // BAT_UNKNOWN means no health manager setting is known, which turns off both the
            // 75%/80% charge-test overrides and the health manager log lines.
            BAT_HEALTH_MAN_OPTIONS BhmChargeOptions = BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN;
            // Set once any battery is excluded by the battery care limit and never cleared, so the
            // final log reports the prevention message for every logged battery.
            bool BSPrechargeMessage = false;
            // Same role as BSPrechargeMessage, but for the BIOS battery health manager overrides.
            bool HPBatteryHealthlMessage = false;

            int tempCharge;
            // A byte is enough because SystemBatterySupport bounds every loop that uses this
            // index.
            byte BatteryItterator;
            // Set inside each pass when any battery still needs another try, and read by the
            // do-while condition.
            Boolean RetryOneOrMoreTests;
            // Records whether all charge-test preconditions held, which is separate from whether
            // ChargeTest ends up true.
            Boolean ChargeTestEvaluated;


            // The system ID is read once and reused for every Perseus CPC check below.
            String SystemID = GetSystemID();

            // BIOS health manager, battery care and low-temperature values are read only for
            // consumer and business notebooks and for Perseus CPC IDs. Other platforms keep the
            // defaults set above.
            if (HPBiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB || HPBiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_CONSUMER_NB || isPerseusCPC(SystemID))
            {
                GetBatteryHealthManager(ref BhmChargeOptions);
                GetBatteryCareFunction(ref nLimitedFullCHRTemperatureInDegreesCelsius);
                GetBatteryLowTemp(BatteryLowTemp);
            }

            // The mobile thin client family is also included here, so it gets the adaptive
            // extender string but not the BIOS health or care readings.
            if (HPBiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_CONSUMER_NB || isPerseusCPC(SystemID) ||
                HPBiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB || HPBiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_MOBILE_THINCLIENT)
            {
                SetAdaptiveBatteryExtenderString(ref AdaptiveBatteryExtender);
                for (BatteryItterator = 0; BatteryItterator < SystemBatterySupport; BatteryItterator++)
                {
                    BatteryData[BatteryItterator].AdaptiveBatteryExtender = AdaptiveBatteryExtender;
                }
            }

            // If any slot is flagged counterfeit, every slot is marked as a general failure in all
            // three result fields, and the test goes straight to the XML log without resetting
            // controllers or reading batteries.
            for (BatteryItterator = 0; BatteryItterator < SystemBatterySupport; BatteryItterator++)
            {
                if (HPBatteryCountrefeit[BatteryItterator])
                {
                    for (BatteryItterator = 0; BatteryItterator < SystemBatterySupport; BatteryItterator++)
                    {
                        BatteryData[BatteryItterator].TestResult = (byte)BatteryTestResult.HP_BATTERY_GENERAL_FAILURE;
                        BatteryData[BatteryItterator].BatteryIndividualLogicStateResult = (byte)BatteryTestResult.HP_BATTERY_GENERAL_FAILURE;
                        BatteryData[BatteryItterator].BatteryIndividualChargeStateResult = (byte)BatteryTestResult.HP_BATTERY_GENERAL_FAILURE;
                    }

                    TestEndTime = DateTime.Now;
                    goto GenerateXMLLog;
                }
            }

            // A Recall or Recalled state on either the primary or the secondary battery fails all
            // slots the same way. The tertiary slot's recall state is not checked.
            if (sysInfoForBattRecall.PrimaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recall || sysInfoForBattRecall.PrimaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recalled
                || sysInfoForBattRecall.SecondaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recall || sysInfoForBattRecall.SecondaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recalled)
            {
                for (BatteryItterator = 0; BatteryItterator < SystemBatterySupport; BatteryItterator++)
                {
                    BatteryData[BatteryItterator].TestResult = (byte)BatteryTestResult.HP_BATTERY_GENERAL_FAILURE;
                    BatteryData[BatteryItterator].BatteryIndividualLogicStateResult = (byte)BatteryTestResult.HP_BATTERY_GENERAL_FAILURE;
                    BatteryData[BatteryItterator].BatteryIndividualChargeStateResult = (byte)BatteryTestResult.HP_BATTERY_GENERAL_FAILURE;
                }

                TestEndTime = DateTime.Now;
                goto GenerateXMLLog;
            }

            // Allows at most four passes. A battery that keeps failing is tested four times and
            // keeps its last result.
            RetryCount = 4;

            // Default both Individual battery control registers to normal charge/discharge state.
            SetBatteryChargeState((int)BatteryControllerSelect.PRIMARY_BATT_CONTROLLER, ChargeControl.Normal);

            // The primary and secondary controllers and the charger controller are set to Normal
            // before any reading is taken.
            SetBatteryChargeState((int)BatteryControllerSelect.SEC_BATT_CONTROLLER, ChargeControl.Normal);

            // The tertiary controller is touched only when more than two slots are supported.
            if (SystemBatterySupport > 2)
                SetBatteryChargeState((int)BatteryControllerSelect.TERTIARY_BATT_CONTROLLER, ChargeControl.Normal);
            SetBatteryChargeState((int)BatteryControllerSelect.CHARGER_CONTROLLER, ChargeControl.Normal);

            // Each pass re-reads and re-evaluates only the batteries whose result still needs
            // work, as decided by the check at the top of the slot loop.
            do
            {
                // Cleared at the start of each pass. Any battery that fails or is not present sets
                // it again, which requests another pass.
                RetryOneOrMoreTests = false;

                VisionControlFileCheck(false, (byte)VisionDebugSelect.BATTERY_STATE_TYPE);

                for (BatteryItterator = 0; BatteryItterator < SystemBatterySupport; BatteryItterator++)
                {
                    // On Perseus CPC systems, slots 1 and 2 are skipped completely. Their
                    // BatteryData keeps whatever the caller supplied.
                    if (isPerseusCPC(SystemID))
                    {
                        if (BatteryItterator == 1 || BatteryItterator == 2)
                        {
                            DebugPrint("State test is not supported on Battery Index: " + BatteryItterator);
                            WriteDebugLogs("State test is not supported on Battery Index: " + BatteryItterator);
                            continue;
                        }
                    }
                    // A battery is tested only while the high nibble of its TestResult is non-zero
                    // and it is not BYPASS_BATT. For example, a result of 0x00 from an earlier
                    // pass stops retesting, while 0x41 is tried again.
                    if ((BatteryData[BatteryItterator].TestResult & 0xF0) != 0x00 && BatteryData[BatteryItterator].TestResult != (byte)BatteryTestResult.BYPASS_BATT)
                    {
                        // reset the charge control supported status to avoid all batteries faling
                        if (ChargeControlSupported == ChargeControlSupport.Failed)
                            ChargeControlSupported = ChargeControlSupport.Supported;
                        

                        // Refreshes this slot's readings on every pass. All the values derived
                        // below depend on this fresh data.
                        GetBatteryTestData(BatteryItterator, BatteryXmlData, BatteryData, BatteryInfo);
                        // Reapplied after the data refresh, which could replace this field.
                        BatteryData[BatteryItterator].AdaptiveBatteryExtender = AdaptiveBatteryExtender;

                        // A battery that is not present is not evaluated, but it still asks for
                        // another pass.
                        if (BatteryData[BatteryItterator].Present)
                        {
                            // Warranty length, calibration type and design cycle count are looked
                            // up from the manufacturer string. Calibration also depends on the
                            // system ID.
                            BatteryData[BatteryItterator].WarrantyLength = SysDiagsBatteryGetWarrantyLength(BatteryData[BatteryItterator].Manufacturer);
                            BatteryData[BatteryItterator].CalibrationType = SysDiagsBatteryGetCalibrationType(BatteryData[BatteryItterator].Manufacturer, SystemID);
                            BatteryData[BatteryItterator].DesignCycleCount = SysDiagsBatteryGetDesignCycleCount(BatteryData[BatteryItterator].Manufacturer);

                            // Battery Temperature Alarm
                            BatteryData[BatteryItterator].TempAlarm = (BatteryInfo[BatteryItterator].StatusWord & 0x1000) == 0x1000;

                            // Checking Temp for charging
                            BatteryData[BatteryItterator].ChargeTempOk = true; 
                            if (BatteryInfo[BatteryItterator].Temperature > BAT_MANUF_SIGNATURE_BYTE1 || BatteryData[BatteryItterator].TempAlarm)
                                BatteryData[BatteryItterator].ChargeTempOk = false;

                            BatteryData[BatteryItterator].BatteryCharge = false;
                            // Charging counts as possible when charge control is Supported. When
                            // support is Unknown, it counts as possible only if the reported
                            // current is above zero. A Failed state leaves it false.
                            if (ChargeControlSupported == ChargeControlSupport.Supported ||
                                ((ChargeControlSupported == ChargeControlSupport.Unknown) && BatteryInfo[BatteryItterator].Current > 0))
                                BatteryData[BatteryItterator].BatteryCharge = true;
                            
                            BatteryData[BatteryItterator].FullChargeStatus = false;
                            // Bit 0x0020 of the status word marks full charge. Charge testing is
                            // then skipped, with the FULL_CHARGE_STATUS message.
                            if ((BatteryInfo[BatteryItterator].StatusWord & 0x0020) == 0x0020)
                                BatteryData[BatteryItterator].FullChargeStatus = true;

                            // Health percentage is full-charge capacity over design capacity. For
                            // example, 4500 over 5000 gives 90, and 5200 over 5000 gives 104,
                            // which the next check clamps to 100.
                            BatteryData[BatteryItterator].ChargeCapacity = (ushort)(100 * BatteryInfo[BatteryItterator].FullChargeCapacity / BatteryInfo[BatteryItterator].DesignCapacity);
                            //Spec limit the max value to 100%.
                            if (BatteryData[BatteryItterator].ChargeCapacity > 100)
                                BatteryData[BatteryItterator].ChargeCapacity = 100;

                            BatteryData[BatteryItterator].FullCharge = false;
                            // Computed in UInt32 with integer division, so a battery counts as
                            // full only at a true 100%. For example, 4480 out of 4500 gives 99 and
                            // is not full.
                            if ((((UInt32)BatteryData[BatteryItterator].RemainingCapacity * 100) / BatteryInfo[BatteryItterator].FullChargeCapacity) > 99)
                                BatteryData[BatteryItterator].FullCharge = true;

                            // Both flags are cleared first so values from an earlier pass do not
                            // carry over. The following call then evaluates them from the current
                            // readings.
                            BatteryData[BatteryItterator].DeepDischarge = false;
                            BatteryData[BatteryItterator].LowVoltageDisable = false;
                            BatteryCheckDeepDischargeAndLowVoltage(BatteryData, BatteryInfo, BatteryItterator);

                            // ChargeTest starts false each pass and is set only when every
                            // precondition below holds.
                            BatteryData[BatteryItterator].ChargeTest = false;
                            ChargeTestEvaluated = false;

                            // The charge test needs AC power, charging allowed, an acceptable
                            // temperature, no full-charge bit, and a charge under 90%. For
                            // example, 4000 out of 4500 is 88% and qualifies, while 4050 out of
                            // 4500 is 90% and does not.
                            if (ACPowerOn && BatteryData[BatteryItterator].BatteryCharge && BatteryData[BatteryItterator].ChargeTempOk
                                && !BatteryData[BatteryItterator].FullChargeStatus &&
                                (((UInt32)BatteryData[BatteryItterator].RemainingCapacity * 100) / BatteryInfo[BatteryItterator].FullChargeCapacity) < 90)
                            {
                                // A failed adapter check can be overridden when the battery status
                                // word itself shows charging.
                                if (ACadapterOK || CheckBatteryChargingStatusWord(BatteryItterator, BatteryData, BatteryInfo))
                                {
                                    if (!BatteryData[BatteryItterator].DeepDischarge && !BatteryData[BatteryItterator].LowVoltageDisable)
                                    {
                                        // Marked as evaluated before the BIOS limit overrides run.
                                        // When an override clears ChargeTest, the reason chain
                                        // below is skipped and the override's health-care message
                                        // is kept instead.
                                        ChargeTestEvaluated = true;
                                        BatteryData[BatteryItterator].ChargeTest = true;
                                        if (HPBiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_CONSUMER_NB || HPBiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB || isPerseusCPC(SystemID))
                                        {
                                            // With the battery care limit at 50 or 80, a battery
                                            // drawing zero current at or above 46% or 76% is
                                            // treated as held by the limit, not as failing to
                                            // charge. For example, with a limit of 50, 2100 out of
                                            // 4500 gives 46 and the charge test is skipped.
                                            if (nLimitedFullCHRTemperatureInDegreesCelsius != -1)
                                            {
                                                if (nLimitedFullCHRTemperatureInDegreesCelsius == 50 && BatteryInfo[BatteryItterator].Current == 0 && (BatteryData[BatteryItterator].RemainingCapacity *100 / BatteryInfo[BatteryItterator].FullChargeCapacity) >= 46)
                                                {
                                                    BatteryData[BatteryItterator].ChargeTest = false;
                                                    BSPrechargeMessage = true;
                                                    WriteDebugLogs("Will not check battery charging because the Current is 0 and battery is greater than or equal to the 46%~50% range. Battery Care Function is enabled to 50%.");
                                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE;
                                                }
                                                else if (nLimitedFullCHRTemperatureInDegreesCelsius == 80 && BatteryInfo[BatteryItterator].Current == 0 && (BatteryData[BatteryItterator].RemainingCapacity * 100 / BatteryInfo[BatteryItterator].FullChargeCapacity) >= 76)
                                                {
                                                    BatteryData[BatteryItterator].ChargeTest = false;
                                                    BSPrechargeMessage = true;
                                                    WriteDebugLogs("Will not check battery charging because the Current is 0 and battery is greater than or equal to the 76%~80% range. Battery Care Function is enabled to 80%.");
                                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE;
                                                }
                                            }
                                            // The health manager overrides follow the same
                                            // pattern. HP-managed and maximum-health modes skip
                                            // the test at 75% or more with zero current, and
                                            // minimum-health mode skips it at 80% or more. Either
                                            // this block or the care-limit block can clear the
                                            // test.
                                            if (BhmChargeOptions != BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN)
                                            {
                                                if (BhmChargeOptions == BAT_HEALTH_MAN_OPTIONS.BAT_HP_MAN &&
                                                    (BatteryInfo[BatteryItterator].Current == 0) && ((BatteryData[BatteryItterator].RemainingCapacity * 100 / BatteryInfo[BatteryItterator].FullChargeCapacity) >= 75))
                                                {
                                                    BatteryData[BatteryItterator].ChargeTest = false;
                                                    HPBatteryHealthlMessage = true;
                                                    WriteDebugLogs("Will not check battery charging because the Current is 0 and battery is greater than or equal to the 75%~80% range. Battery Health Management is enabled to \"" + BhmSelect + "\".");
                                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE;
                                                }
                                                else if (BhmChargeOptions == BAT_HEALTH_MAN_OPTIONS.BAT_MAX_HEALTH &&
                                                    (BatteryInfo[BatteryItterator].Current == 0) && ((BatteryData[BatteryItterator].RemainingCapacity * 100 / BatteryInfo[BatteryItterator].FullChargeCapacity) >= 75))
                                                {
                                                    BatteryData[BatteryItterator].ChargeTest = false;
                                                    HPBatteryHealthlMessage = true;
                                                    WriteDebugLogs("Will not check battery charging because the Current is 0 and battery is greater than or equal to the 75%~80% range. Battery Health Management is enabled to \"" + BhmSelect + "\".");
                                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE;
                                                }
                                                else if (BhmChargeOptions == BAT_HEALTH_MAN_OPTIONS.BAT_MIN_HEALTH &&
                                                    (BatteryInfo[BatteryItterator].Current == 0) && ((BatteryData[BatteryItterator].RemainingCapacity * 100 / BatteryInfo[BatteryItterator].FullChargeCapacity) >= 80))
                                                {
                                                    BatteryData[BatteryItterator].ChargeTest = false;
                                                    HPBatteryHealthlMessage = true;
                                                    WriteDebugLogs("Will not check battery charging because the Current is 0 and battery is greater than or equal to the 80%~100% range. Battery Health Management is enabled to \"" + BhmSelect + "\".");
                                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE;
                                                }
                                            }
                                        }

                                        if (isPerseusCPC(SystemID))
                                        {
                                            if (BatteryItterator == 1 || BatteryItterator == 2)
                                                BatteryData[BatteryItterator].ChargeTest = false;
                                        }
                                        // A smart charge status of TRUE always disables the charge
                                        // test, even after the checks above passed. No display
                                        // message is set here.
                                        if (BattSmartCharge == SmartChargeStatus.TRUE)
                                        {
                                            WriteDebugLogs("Will not check battery charging since the Smart Charge Status is TRUE");
                                            BatteryData[BatteryItterator].ChargeTest = false;
                                        }
                                    }
                                }
                            }

                            // Only the first failed precondition is logged, checked in the same
                            // order as the gate above. LowVoltageDisable is the one reason that
                            // logs without setting a display message.
                            if (!ChargeTestEvaluated)
                            {
                                if (!ACPowerOn)
                                {
                                    WriteDebugLogs("Will not check battery charging since AC Power is not ON");
                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_AC_POWER_ON;
                                }
                                else if (!BatteryData[BatteryItterator].BatteryCharge)
                                {
                                    WriteDebugLogs("Will not check battery charging since the BatteryCharge variable is FALSE");
                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_BATTERY_CHARGE;
                                }
                                else if (!BatteryData[BatteryItterator].ChargeTempOk)
                                {
                                    WriteDebugLogs("Will not check battery charging since the TempCharge variable is FALSE");
                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_CHARGE_TEMP;
                                }
                                else if (BatteryData[BatteryItterator].FullChargeStatus)
                                {
                                    WriteDebugLogs("Will not check battery charging since the FullChargeStatus variable is TRUE");
                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_FULL_CHARGE_STATUS;
                                }
                                else if ((((UInt32)BatteryData[BatteryItterator].RemainingCapacity * 100) / BatteryInfo[BatteryItterator].FullChargeCapacity) >= 90)
                                {
                                    WriteDebugLogs("Will not check battery charging since the remaining capacity is bigger than 90%");
                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_CLOSE_FULL_CHARGE;
                                }
                                else if (!ACadapterOK)
                                {
                                    WriteDebugLogs("Will not check battery charging since AC Adapter is not OK");
                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_ADAPTER_OK;
                                }
                                else if (BatteryData[BatteryItterator].DeepDischarge)
                                {
                                    WriteDebugLogs("Will not check battery charging since the DeepDischarge variable is TRUE");
                                    BatteryData[BatteryItterator].BattMsgToDisplay = BAT_CHARGE_TEST_HELP_MESSAGE.BAT_CHARGE_TEST_HELP_MSG_DEEP_DISHARGE;
                                }
                                else if (BatteryData[BatteryItterator].LowVoltageDisable)
                                    WriteDebugLogs("Will not check battery charging since the LowVoltageDisable variable is TRUE");
                            }

                            // The charge test was wanted but charge control reported Failed while
                            // reading this battery, so the result becomes a BIOS failure. The
                            // logic and charge state fields are left unchanged.
                            if (BatteryData[BatteryItterator].ChargeTest && ChargeControlSupported == ChargeControlSupport.Failed)
                            {
                                BatteryData[BatteryItterator].TestResult = (byte)BatteryTestResult.HP_BATTERY_BIOS_FAILURE;
                            }
                            else if (BatteryData[BatteryItterator].ChargeTest)
                            {
                                WriteDebugLogs("Battery" + BatteryItterator + ": Executing Battery Logical State Test.");
                                // The logic state result is computed with the charge-test argument
                                // forced to false, so it reflects only the non-charging checks.
                                BatteryData[BatteryItterator].BatteryIndividualLogicStateResult = HpBatteryFunctionalTestLogic(
                                                                                                        BatteryInfo[BatteryItterator], ACPowerOn,
                                                                                                        BatteryData[BatteryItterator].ChargeCapacity,
                                                                                                        false, BatteryData[BatteryItterator].BatteryCharge,
                                                                                                        BatteryData[BatteryItterator].ChargeTempOk,
                                                                                                        BatteryData[BatteryItterator].DeepDischarge, BatteryData[BatteryItterator].FullCharge,
                                                                                                        BatteryData[BatteryItterator].LowVoltageDisable, BatteryLowTemp[BatteryItterator],
                                                                                                        BatteryCount);
                                WriteDebugLogs("Battery" + BatteryItterator + ": Executing Battery Charge State Test.");
                                // The charge state result is computed separately, without the
                                // low-voltage and low-temperature inputs that the functional test
                                // receives.
                                BatteryData[BatteryItterator].BatteryIndividualChargeStateResult = HpBatteryChargeTestLogic(
                                                                                                        BatteryInfo[BatteryItterator], ACPowerOn,
                                                                                                        BatteryData[BatteryItterator].ChargeCapacity,
                                                                                                        BatteryData[BatteryItterator].ChargeTest,
                                                                                                        BatteryData[BatteryItterator].BatteryCharge, BatteryData[BatteryItterator].ChargeTempOk,
                                                                                                        BatteryData[BatteryItterator].DeepDischarge, BatteryData[BatteryItterator].FullCharge,BatteryCount);
                                WriteDebugLogs("Battery" + BatteryItterator + ": Executing Battery Full Test.");
                                // TestResult comes from the functional test again, this time with
                                // the real ChargeTest value. It is the value used for retries and
                                // for the final pass or fail.
                                BatteryData[BatteryItterator].TestResult = HpBatteryFunctionalTestLogic(BatteryInfo[BatteryItterator], ACPowerOn,
                                                                                                        BatteryData[BatteryItterator].ChargeCapacity,
                                                                                                        BatteryData[BatteryItterator].ChargeTest, BatteryData[BatteryItterator].BatteryCharge,
                                                                                                        BatteryData[BatteryItterator].ChargeTempOk,
                                                                                                        BatteryData[BatteryItterator].DeepDischarge, BatteryData[BatteryItterator].FullCharge,
                                                                                                        BatteryData[BatteryItterator].LowVoltageDisable, BatteryLowTemp[BatteryItterator],
                                                                                                        BatteryCount);
                            }
                            else
                            {
                                WriteDebugLogs("Battery" + BatteryItterator + ": Charge not detected, Executing Battery Full Test");
                                // Without a charge test, only the functional evaluation runs. Its
                                // result is copied into the logic state, and the charge state is
                                // set to general failure.
                                BatteryData[BatteryItterator].TestResult = HpBatteryFunctionalTestLogic(BatteryInfo[BatteryItterator],
                                    ACPowerOn, BatteryData[BatteryItterator].ChargeCapacity,
                                    BatteryData[BatteryItterator].ChargeTest,
                                    BatteryData[BatteryItterator].BatteryCharge, BatteryData[BatteryItterator].ChargeTempOk,
                                    BatteryData[BatteryItterator].DeepDischarge, BatteryData[BatteryItterator].FullCharge,
                                    BatteryData[BatteryItterator].LowVoltageDisable, BatteryLowTemp[BatteryItterator],
                                    BatteryCount);
                                BatteryData[BatteryItterator].BatteryIndividualLogicStateResult = BatteryData[BatteryItterator].TestResult;
                                BatteryData[BatteryItterator].BatteryIndividualChargeStateResult = (byte)BatteryTestResult.HP_BATTERY_GENERAL_FAILURE;
                            }


                            // A non-zero high nibble means this battery is not finished. It is
                            // logged and another pass is requested, unless this was the last pass.
                            if ((BatteryData[BatteryItterator].TestResult & 0xF0) != 0x00)
                            {
                                DebugPrint("Battery Test " + BatteryItterator + " Returned 0x" +
                                Convert.ToString(BatteryData[BatteryItterator].TestResult, 16).ToUpper() + "(Logic State 0x" + Convert.ToString(BatteryData[BatteryItterator].BatteryIndividualLogicStateResult, 16).ToUpper()
                                + ", Charge State 0x" + Convert.ToString(BatteryData[BatteryItterator].BatteryIndividualChargeStateResult, 16).ToUpper() + ")." + " -- Retrying");
                                WriteDebugLogs("Battery Test " + BatteryItterator + " Returned 0x" +
                                Convert.ToString(BatteryData[BatteryItterator].TestResult, 16).ToUpper() + "(Logic State 0x" + Convert.ToString(BatteryData[BatteryItterator].BatteryIndividualLogicStateResult, 16).ToUpper()
                                + ", Charge State 0x" + Convert.ToString(BatteryData[BatteryItterator].BatteryIndividualChargeStateResult, 16).ToUpper() + ")." + " -- Retrying");
                                RetryOneOrMoreTests = true;
                            }
                        }
                        else
                        {
                            // A missing battery requests another pass, so with a slot empty the
                            // loop always runs all four passes.
                            RetryOneOrMoreTests = true;
                        }
                    }

                }

                // The loop ends when no battery requested a retry or the four passes are used up.
                RetryCount--;

            } while (RetryOneOrMoreTests && RetryCount > 0);

            TestEndTime = DateTime.Now;

            // Reports the final three result codes in hex for every slot. Perseus CPC slots 1 and
            // 2 are left out, matching the skip in the test loop.
            for (BatteryItterator = 0; BatteryItterator < SystemBatterySupport; BatteryItterator++)
            {
                if (!(isPerseusCPC(SystemID) && (BatteryItterator == 1 || BatteryItterator == 2)))
                {
                    DebugPrint("Battery Test " + BatteryItterator + " Returned 0x" + Convert.ToString(BatteryData[BatteryItterator].TestResult, 16).ToUpper()
                        + "(Logic State 0x" + Convert.ToString(BatteryData[BatteryItterator].BatteryIndividualLogicStateResult, 16).ToUpper()
                        + ", Charge State 0x" + Convert.ToString(BatteryData[BatteryItterator].BatteryIndividualChargeStateResult, 16).ToUpper()
                        + ").");
                    WriteDebugLogs("Battery Test " + BatteryItterator + " Returned 0x" + Convert.ToString(BatteryData[BatteryItterator].TestResult, 16).ToUpper()
                        + "(Logic State 0x" + Convert.ToString(BatteryData[BatteryItterator].BatteryIndividualLogicStateResult, 16).ToUpper()
                        + ", Charge State 0x" + Convert.ToString(BatteryData[BatteryItterator].BatteryIndividualChargeStateResult, 16).ToUpper()
                        + ").");

                    // Bypassed batteries get no charge-level or BIOS-setting log lines.
                    if (BatteryData[BatteryItterator].TestResult != (byte)BatteryTestResult.BYPASS_BATT)
                    {
                        tempCharge = 0;
                        // The current is a 16-bit two's-complement value. For example, 65436
                        // becomes -((~65436 & 0xFFFF) + 1) = -(99 + 1) = -100 mA, while 1200 stays
                        // 1200.
                        if (BatteryInfo[BatteryItterator].Current > 32767)
                        {
                            tempCharge = -((~BatteryInfo[BatteryItterator].Current & 0xFFFF) + 1);
                        }
                        else
                        {
                            tempCharge = BatteryInfo[BatteryItterator].Current;
                        }
                        // Health manager details are logged only for business notebooks. These
                        // platforms also go through the battery care block below, so they can get
                        // two charge-level lines.
                        if (HPBiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB)
                        {
                            if (BhmChargeOptions != BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN)
                            {
                                WriteDebugLogs("Battery" + BatteryItterator + ": Charged to " + (((UInt32)BatteryData[BatteryItterator].RemainingCapacity * 100) / BatteryInfo[BatteryItterator].FullChargeCapacity) + "% and current is " + tempCharge +
                                    "mA. Health Manager is set in BIOS to " + BhmSelect + ".");
                                // The flag is shared across batteries, so the message appears for
                                // each logged battery once any battery triggered a health manager
                                // override.
                                if (HPBatteryHealthlMessage)
                                    WriteDebugLogs("Show Battery Swelling Prevention Message.");
                            }
                            else
                            {
                                WriteDebugLogs("Battery" + BatteryItterator + ": Charged to " + (((UInt32)BatteryData[BatteryItterator].RemainingCapacity * 100) / BatteryInfo[BatteryItterator].FullChargeCapacity) + "% and current is " + tempCharge
                                    + "mA. Battery Health Management not detected.");
                            }
                        }
                        // Battery care is reported when a limit was read. Otherwise the adaptive
                        // extender setting is reported when it is not the default text, and
                        // otherwise the care function is logged as not detected.
                        if (HPBiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_CONSUMER_NB || HPBiosFamily == HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB || isPerseusCPC(SystemID))
                        {
                            if (nLimitedFullCHRTemperatureInDegreesCelsius != -1)
                            {
                                // A limit value other than 50, 80 or 100 logs no percentage line,
                                // though the prevention message can still follow.
                                if (nLimitedFullCHRTemperatureInDegreesCelsius == 50)
                                {
                                    WriteDebugLogs("Battery" + BatteryItterator + ": Charged to " + (((UInt32)BatteryData[BatteryItterator].RemainingCapacity * 100) / BatteryInfo[BatteryItterator].FullChargeCapacity) + "% and current is " + tempCharge +
                                        "mA. Battery care function is set in BIOS to 46%~50%.");
                                }
                                else if (nLimitedFullCHRTemperatureInDegreesCelsius == 80)
                                {
                                    WriteDebugLogs("Battery" + BatteryItterator + ": Charged to " + (((UInt32)BatteryData[BatteryItterator].RemainingCapacity * 100) / BatteryInfo[BatteryItterator].FullChargeCapacity) + "% and current is " + tempCharge +
                                        "mA. Battery care function is set in BIOS to 76%~80%.");
                                }
                                else if (nLimitedFullCHRTemperatureInDegreesCelsius == 100)
                                {
                                    WriteDebugLogs("Battery" + BatteryItterator + ": Charged to " + (((UInt32)BatteryData[BatteryItterator].RemainingCapacity * 100) / BatteryInfo[BatteryItterator].FullChargeCapacity) + "% and current is " + tempCharge +
                                        "mA. Battery care function is set in BIOS to 96%~100%.");
                                }

                                if (BSPrechargeMessage)
                                    WriteDebugLogs("Show Battery Swelling Prevention Message.");
                            }
                            else if (AdaptiveBatteryExtender.CompareTo("Not Supported") != 0)
                            {
                                // Reached only when no battery care limit was read, so the
                                // care-limit and adaptive extender lines never both appear for the
                                // same battery.
                                WriteDebugLogs("Battery" + BatteryItterator + ": Charged to " + (((UInt32)BatteryData[BatteryItterator].RemainingCapacity * 100) / BatteryInfo[BatteryItterator].FullChargeCapacity) + "% and current is " + tempCharge +
                                    "mA. Adaptive Battery Optimizer is set in BIOS: " + AdaptiveBatteryExtender);
                            }
                            else
                            {
                                WriteDebugLogs("Battery" + BatteryItterator + ": Charged to " + (((UInt32)BatteryData[BatteryItterator].RemainingCapacity * 100) / BatteryInfo[BatteryItterator].FullChargeCapacity) + "% and current is " + tempCharge
                                    + "mA. Battery Care function not detected.");
                            }
                        }
                        // The message stored during the last evaluation of this battery explains
                        // why its charge test did not run.
                        if (!BatteryData[BatteryItterator].ChargeTest)
                        {
                            LogChargeTestDisabledStringMessages(BatteryData[BatteryItterator].BattMsgToDisplay, BatteryItterator, BattSmartCharge);
                        }
                    }
                }
            }

        // Both the counterfeit and recall exits and the normal path join here, so the XML log is
        // written with whatever results each path produced.
        GenerateXMLLog:
            GenerateXmlLogFile(BatteryCount, BatteryData, BatteryInfo, TestStartTime, TestEndTime, ACPowerOn,
                                ACadapterOK, BatteryLowTemp, HPBatteryCountrefeit, BhmChargeOptions, nLimitedFullCHRTemperatureInDegreesCelsius, sysInfoForBattRecall, BattSmartCharge);

            // Results are checked in slot order: primary, then secondary, then tertiary. The first
            // one carrying a listed failure code reports the error and returns false. Codes not
            // listed, including other non-zero high nibbles, fall through as a pass.
            switch (BatteryData[(int)BatteryNumber.PRIMARY_BATTERY_INDEX].TestResult)
            {
                case 0x30:
                case 0x31:
                case 0x32:
                case 0x33:
                case 0x34:
                case 0x40:
                case 0x41:
                case 0x42:
                case 0x43:
                case 0x44:
                case 0x45:
                case 0x46:
                case 0x47:
                case 0x48:
                case 0x49:
                case 0x70:
                case 0x71:
                case 0x72:
                case 0x73:
                case 0x74:
                case 0x90:
                case 0x91:
                case 0x92:
                case 0x93:
                    HandleTestError("Battery State Test Failed.  Battery 0 - Result 0x" +
                        Convert.ToString(BatteryData[(int)BatteryNumber.PRIMARY_BATTERY_INDEX].TestResult, 16), BatteryTestErrorCodes.ERROR_STATETEST_FAILURE);
                    return false;

                default:
                    if (isPerseusCPC(SystemID))
                    {
                        if (BatteryItterator == 1 || BatteryItterator == 2)
                            return true;
                    }
                    // The secondary result is checked only when the primary result is not a listed
                    // failure.
                    switch (BatteryData[(int)BatteryNumber.SEC_BATTERY_INDEX].TestResult)
                    {
                        case 0x30:
                        case 0x31:
                        case 0x32:
                        case 0x33:
                        case 0x34:
                        case 0x40:
                        case 0x41:
                        case 0x42:
                        case 0x43:
                        case 0x44:
                        case 0x45:
                        case 0x46:
                        case 0x47:
                        case 0x48:
                        case 0x49:
                        case 0x70:
                        case 0x71:
                        case 0x72:
                        case 0x73:
                        case 0x74:
                        case 0x90:
                        case 0x91:
                        case 0x92:
                        case 0x93:
                            HandleTestError("Battery State Test Failed.  Battery 1 - Result 0x" +
                                Convert.ToString(BatteryData[(int)BatteryNumber.SEC_BATTERY_INDEX].TestResult, 16), BatteryTestErrorCodes.ERROR_STATETEST_FAILURE);
                            return false;

                        default:
                            // The tertiary slot is reached only when neither of the first two
                            // slots failed. It is read by fixed index whatever the value of
                            // SystemBatterySupport.
                            switch (BatteryData[(int)BatteryNumber.TERT_BATTERY_INDEX].TestResult)
                            {
                                case 0x30:
                                case 0x31:
                                case 0x32:
                                case 0x33:
                                case 0x34:
                                case 0x40:
                                case 0x41:
                                case 0x42:
                                case 0x43:
                                case 0x44:
                                case 0x45:
                                case 0x46:
                                case 0x47:
                                case 0x48:
                                case 0x49:
                                case 0x70:
                                case 0x71:
                                case 0x72:
                                case 0x73:
                                case 0x74:
                                case 0x90:
                                case 0x91:
                                case 0x92:
                                case 0x93:
                                    HandleTestError("Battery State Test Failed.  Battery 2 - Result 0x" +
                                        Convert.ToString(BatteryData[(int)BatteryNumber.TERT_BATTERY_INDEX].TestResult, 16), BatteryTestErrorCodes.ERROR_STATETEST_FAILURE);
                                    return false;

                                default:
                                    // None of the three slots carries a listed failure code, so
                                    // the state test passes.
                                    return true;
                            }
                    }
            }
        }



        /// <summary>
        /// Puts the charge controllers back to Normal after a killed test and logs the exit with a
        /// final progress value of 100.
        /// </summary>
        private void BatteryTestCleanup()
        {
            // In the parking state the controllers are left as they are. In any other state, all
            // four controllers are reset, including the tertiary one regardless of how many slots
            // are supported.
            if (CurrentState != ChargeTestStates.ParkingState)
            {
                // Default both Individual battery control registers to normal charge/discharge state.
                SetBatteryChargeState((int)BatteryControllerSelect.PRIMARY_BATT_CONTROLLER, ChargeControl.Normal);

                SetBatteryChargeState((int)BatteryControllerSelect.SEC_BATT_CONTROLLER, ChargeControl.Normal);

                SetBatteryChargeState((int)BatteryControllerSelect.TERTIARY_BATT_CONTROLLER, ChargeControl.Normal);
                SetBatteryChargeState((int)BatteryControllerSelect.CHARGER_CONTROLLER, ChargeControl.Normal);
            }

            // Each message is sent both to the debug output and to the debug log file.
            DebugPrint("Battery Test Killed.  Cleaning Up and Exiting Test");
            DebugPrint("Update Percentage 100");
            WriteDebugLogs("Battery Test Killed.  Cleaning Up and Exiting Test");
            WriteDebugLogs("Update Percentage 100");
        }
        /// <summary>
        /// True only for an exact match with one of three system ID strings. Any other text,
        /// including lowercase or padded forms, gives false.
        /// </summary>
        private Boolean isPerseusCPC(string SystemID)
        {
            if (SystemID.CompareTo("8375") == 0 || SystemID.CompareTo("8376") == 0 || SystemID.CompareTo("8590") == 0) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Accepts only the ASCII digits '0' to '9'. Other Unicode digits return false.
        /// </summary>
        private Boolean isdigit(char c)
        {
            if (c >= '0' && c <= '9') {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Accepts ASCII digits and the uppercase letters 'A' to 'C'. Lowercase letters are
        /// rejected.
        /// </summary>
        private Boolean isPackSupplierValid(char c)
        {
            if (c >= '0' && c <= '9' || c >= 'A' && c <= 'C')
                return true;
            return false;
        }

        /// <summary>
        /// Converts an ASCII digit to its value, so '7' gives 7. Any non-digit also gives 0, so the
        /// result alone cannot tell '0' from invalid input.
        /// </summary>
        private UInt32 AsciiDecimalDigit2Value(char DecDigitChar)
        {
            if (DecDigitChar >= '0' && DecDigitChar <= '9')
                return (UInt32)(DecDigitChar - '0');

            return 0;
        }
        /// <summary>
        /// Classifies the platform by searching the SMBIOS type 1 strings for known substrings. It
        /// returns UNKNOWN when the table cannot be read, and HP_FAMILY_MAX when it is read but
        /// nothing matches. The mobile thin client family is never returned here.
        /// </summary>
        private HP_SMBIOS_FAMILY SmbiosGetHpFamilyID()
        {
            SMBIOSdata mine = new SMBIOSdata();
            string Table1String = "";

            // The entries are matched as substrings of the upper-cased table text, so they must be
            // written in uppercase to match.
            string[] consumerNBarray = new string[] { "103C_5335KV", "103C_5335NF", "103C_5335M7", "103C_5335M8", "103C_53357S" };
            string[] businessNBarray = new string[] { "103C_5336AN" };

            if (!mine.GetRawData())
            {
                DebugPrint("Failed to get Smbios raw data.");
                WriteDebugLogs("Failed to get Smbios raw data.");
                return HP_SMBIOS_FAMILY.HP_FAMILY_UNKNOWN;
            }
            // GetRawData must succeed before GetTableStrings is called on the same SMBIOSdata
            // instance, because each instance loads its own raw copy.
            if (mine.GetTableStrings(1, ref Table1String))
            {
                // Business entries are checked first, so text that contains both a business and a
                // consumer entry is classified as business.
                if (businessNBarray.Any(family => Table1String.ToUpper().Contains(family)))
                {
                    WriteDebugLogs("HP_SMBIOS_FAMILY: BUSINESS NB");
                    return HP_SMBIOS_FAMILY.HP_FAMILY_BUSINESS_NB;
                }
                else if (consumerNBarray.Any(family => Table1String.ToUpper().Contains(family)))
                {
                    WriteDebugLogs("HP_SMBIOS_FAMILY: CONSUMER NB");
                    return HP_SMBIOS_FAMILY.HP_FAMILY_CONSUMER_NB;
                }
            }
            else
            {
                DebugPrint("Failed to get system family.");
                WriteDebugLogs("Failed to get system family.");
                return HP_SMBIOS_FAMILY.HP_FAMILY_UNKNOWN;
            }
            return HP_SMBIOS_FAMILY.HP_FAMILY_MAX;
        }
        /// <summary>
        /// Parses the system ID as hexadecimal and compares it with five platform constants.
        /// Convert.ToInt32 with base 16 throws FormatException for non-hex text and
        /// OverflowException for values too large for Int32.
        /// </summary>
        private Boolean IsCommercialArmPlatform(string SystemID)
        {
            int SysId = Convert.ToInt32(SystemID, 16);
            return (SysId == Program.HP_SYSTEM_ID_CASHMEREQ ||
                SysId == Program.HP_SYSTEM_ID_DIVINITY ||
                SysId == Program.HP_SYSTEM_ID_ANDAZ ||
                SysId == Program.HP_SYSTEM_ID_ANDAZ_DF ||
                SysId == Program.HP_SYSTEM_ID_DOLCELATTE);
        }

        /// <summary>
        /// Reads the SMBIOS type 4 strings and maps the first recognized vendor name to an enum
        /// value. It returns true only when a vendor was recognized.
        /// </summary>
        private bool SmbiosGetProcessorManufacturer(ref PROCESSOR_MANUFACTURER ProcessorManufacturer)
        {
            SMBIOSdata mine = new SMBIOSdata();
            String ProcessorManufacturerString = "";

            if (!mine.GetRawData())
            {
                SreenNLogOutput("Failed to get Smbios raw data.");
                ProcessorManufacturer = PROCESSOR_MANUFACTURER.PROCESSOR_UNKNOWN;
                return false;
            }
            // Only a raw-data failure sets the output to PROCESSOR_UNKNOWN. When the table read
            // fails or no name matches, false is returned and the caller's value is left
            // unchanged.
            if (mine.GetTableStrings(4, ref ProcessorManufacturerString))
            {
                // Matching is case-insensitive through lower-casing, and the first match in the
                // order NVIDIA, Qualcomm, AMD, Intel wins. AMD is matched by its full company
                // name.
                if (ProcessorManufacturerString.ToLower().Contains("nvidia"))
                {
                    ProcessorManufacturer = PROCESSOR_MANUFACTURER.PROCESSOR_NVIDIA;
                    return true;
                }
                else if (ProcessorManufacturerString.ToLower().Contains("qualcomm"))
                {
                    ProcessorManufacturer = PROCESSOR_MANUFACTURER.PROCESSOR_QUALCOMM;
                    return true;
                }
                else if (ProcessorManufacturerString.ToLower().Contains("advanced micro devices"))
                {
                    ProcessorManufacturer = PROCESSOR_MANUFACTURER.PROCESSOR_AMD;
                    return true;
                }
                else if (ProcessorManufacturerString.ToLower().Contains("intel"))
                {
                    ProcessorManufacturer = PROCESSOR_MANUFACTURER.PROCESSOR_INTEL;
                    return true;
                }
            }
            else
            {
                SreenNLogOutput("Failed to get Processor Manufacturer.");
            }

            // Returns false when the table strings are read but contain none of the four vendor
            // names.
            return false;
        }

        /// <summary>
        /// Reads field 1 of SMBIOS table 0 and sends it to both the screen and the log. The return
        /// value reports only whether the string was read.
        /// </summary>
        private bool SmbiosGetHpBiosVersion()
        {
            SMBIOSdata mine = new SMBIOSdata();
            String BiosVersionString = "";

            if (!mine.GetRawData())
            {
                SreenNLogOutput("Failed to get Smbios raw data.");
                return false;
            }
            // The raw data must be loaded first. The field string is requested by table number 0
            // and field index 1 on the same instance.
            if (mine.GetTableFieldNameStrings(0, 1, ref BiosVersionString))
            {
                SreenNLogOutput("BIOS Version: " + BiosVersionString);
                return true;
            }
            else
            {
                SreenNLogOutput("Failed to get system family.");
                return false;
            }
        }

    }
}
