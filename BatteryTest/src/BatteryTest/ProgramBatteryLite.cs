/*
 * Reads battery-related BIOS settings through WMI queries against a BIOS setting class, selected
 * by setting name, and turns each setting's text into a flag, number, enum or string for the
 * caller. Each getter follows the same path: it runs the query and takes the Value property of
 * each returned object, where a null Value aborts with false. It then looks for an
 * asterisk-prefixed option in the text, which the code treats as the current choice. Results come
 * back through ref or array parameters, and the bool return says whether they were filled; WMI
 * failures are caught as ManagementException and logged. SetAdaptiveBatteryExtenderString combines
 * two of the getters, the serial-number date parser works on plain text, and NonHPBatteryDetection
 * prefers the BIOS authentication setting and falls back to per-battery XML data, writing its
 * findings into HPBatteryCountrefeit.
 */
using System;
using System.Management;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

namespace BatteryTest
{
    partial class Program
    {
        /// <summary>
        /// Clears three slots of BattLowTemp, then reads the Batt_LTemp setting as space-separated
        /// tokens and fills one flag per token pair from the second token of each pair. The caller
        /// must pass an array with at least three slots and one slot per token pair. Returns false
        /// on a null Value or a WMI error, and true otherwise. That includes the case where no
        /// object is returned: value stays empty, Split yields one empty token, count ends at 1,
        /// and only the cleared defaults remain.
        /// </summary>
        bool GetBatteryLowTemp(bool[] BattLowTemp)
        {
            string value = "";
            // Number of slots reset to false before parsing; the parse below writes by pair
            // position, not by this count.
            int BIOSs_Batt = 3;

            try
            {

                for (int jj = 0; jj < BIOSs_Batt; jj++)
                {
                    BattLowTemp[jj] = false;  //Default all to false
                }

                ManagementObjectSearcher searcher =
                                        new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Batt_LTemp'");
                // Each returned object overwrites value, so with several matches the last one
                // wins; a null Value on any of them ends the call with false while the slots stay
                // cleared.
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    PropertyDataCollection props = queryObj.Properties; // I have to move this here  because it could be blank
                    if (props["Value"].Value != null)
                    {
                        value = props["Value"].Value.ToString(); // if you have a property named Value on your queryObj
                    }
                    else
                    {
                        WriteDebugLogs("Batt_LTemp section was blank.");
                        return false;
                    }

                }

                // Tokens are taken in pairs; count is 1-based, so an even count marks the second
                // token of pair (count - 1) / 2. Example: tokens A 00 B 7 give count 2 for 00,
                // slot (2 - 1) / 2 = 0, and count 4 for 7, slot (4 - 1) / 2 = 1 by integer
                // division.
                string[] SplitValue = value.Split(' ');
                int count = 0;
                    // Split keeps empty tokens, so doubled spaces in the value add tokens and
                    // shift which token lands in the second position of a pair.
                    foreach (String SplitValueElement in SplitValue)
                    {
                        count++;

                        if (count % 2 == 0)
                        {
                            // A second token containing the substring 00 anywhere clears the flag;
                            // any other text, including an empty token, sets it.
                            if (SplitValueElement.Contains("00"))
                            {
                                BattLowTemp[((count - 1) / 2)] = false;
                            }
                            else
                            {
                                BattLowTemp[((count - 1) / 2)] = true;
                            }

                            DebugPrint("Battery" + ((count - 1) / 2) + " Batt_LTemp is set to " + BattLowTemp[((count - 1) / 2)]);
                            WriteDebugLogs("Battery" + ((count - 1) / 2) + " Batt_LTemp is set to " + BattLowTemp[((count - 1) / 2)]);
                        }
                    }
                }
            catch (ManagementException e)
            {
                // Only ManagementException is caught here; the slots keep the false values written
                // by the clearing loop.
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                return false;
            }
            

            return true;
        }

        /// <summary>
        /// Reads the Battery Care Function setting and maps the asterisk-marked option to 100, 80
        /// or 50 in BatteryCare. Returns false without touching BatteryCare when the setting is
        /// missing or its Value is null. Sets BatteryCare to -1 and returns false when the text
        /// matches none of the options or WMI fails.
        /// </summary>
        bool GetBatteryCareFunction(ref int BatteryCare)
        {
            string value = "";

            // Separates the case where no object came back (value still empty) from the case where
            // an object's text matched nothing.
            bool found_battery_setting = false;
            try
            {
                ManagementObjectSearcher searcher =
                                        new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Battery Care Function'");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    PropertyDataCollection props = queryObj.Properties; // I have to move this here  because it could be blank
                    if (props["Value"].Value != null)
                    {
                        found_battery_setting = true;
                        value = props["Value"].Value.ToString(); // if you have a property named Value on your queryObj
                    }
                    else
                    {
                        WriteDebugLogs("Battery Care Function section was blank.");
                        return false;
                    }
                }

                if (!found_battery_setting)
                {
                    WriteDebugLogs("Battery Care Function section was not found.");
                    return false;
                }

                // The leading asterisk is part of each pattern, so unmarked options listed in the
                // same text do not count; for example, a value holding 50,*80,100 yields 80.
                if (value.Contains("*100"))
                {
                    BatteryCare = 100;
                    WriteDebugLogs("Battery Care Function section was set to 100.");
                }
                else if (value.Contains("*80"))
                {
                    BatteryCare = 80;
                    WriteDebugLogs("Battery Care Function section was set to 80.");
                }
                else if (value.Contains("*50"))
                {
                    BatteryCare = 50;
                    WriteDebugLogs("Battery Care Function section was set to 50.");
                }
                else
                {
                    WriteDebugLogs("Battery Care Function section was not as expected.");
                    BatteryCare = -1;
                    return false;
                }

            }
            catch (ManagementException e)
            {
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                BatteryCare = -1;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the Battery Authentication Status setting into CountrefeitStatus: true when the
        /// marked option is Battery Not Authentic, false when it is Battery Authentic. The flag is
        /// cleared first, so every false return leaves it false. NonHPBatteryDetection uses the
        /// return value to decide whether the BIOS answer is usable or its XML fallback must run.
        /// </summary>
        bool GetBatteryAuthenticationStatus(ref bool CountrefeitStatus)
        {
            string value = "";

            bool found_battery_setting = false;
            CountrefeitStatus = false;
            try
            {
                ManagementObjectSearcher searcher =
                                        new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Battery Authentication Status'");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    PropertyDataCollection props = queryObj.Properties; // I have to move this here  because it could be blank
                    if (props["Value"].Value != null)
                    {
                        found_battery_setting = true;
                        value = props["Value"].Value.ToString(); // if you have a property named Value on your queryObj
                    }
                    else
                    {
                        WriteDebugLogs("Battery Authentication Status was blank.");
                        return false;
                    }
                }

                if (!found_battery_setting)
                {
                    WriteDebugLogs("Battery Authentication Status was not found.");
                    return false;
                }

                // The patterns are exclusive: in the negative text the asterisk is followed by
                // Battery Not, so *Battery Authentic does not occur in it, and the order of the
                // checks does not matter.
                if (value.Contains("*Battery Authentic"))
                {
                    CountrefeitStatus = false;
                    WriteDebugLogs("Battery Authentication Status was set to Battery Authentic.");
                }
                else if (value.Contains("*Battery Not Authentic"))
                {
                    CountrefeitStatus = true;
                    WriteDebugLogs("Battery Authentication Status was set to Battery Not Authentic.");
                }
                else
                {
                    WriteDebugLogs("Battery Authentication Status was not as expected.");
                    return false;
                }
            }
            catch (ManagementException e)
            {
                // This error path reports through SreenNLogOutput, and CountrefeitStatus stays
                // false from the reset above.
                SreenNLogOutput("An error occurred while querying for WMI data: " + e.Message);
                return false;
            }

            return true;
        }

        //"Adaptive Battery Extender" and "Adaptive Battery Optimizer"
        bool GetAdaptiveBatteryExtender(ref int AdaptiveBatteryExtender)
        {
            // Tries the Adaptive Battery Extender setting first and the Adaptive Battery Optimizer
            // setting only when the first query returns no object. Either setting yields 1 for a
            // marked Enable option and 0 for a marked Disable option. A null Value on either
            // query, unmatched text, or a missing second setting returns false, and
            // SetAdaptiveBatteryExtenderString then reports Not Supported.
            string value = "";
            bool found_battery_setting = false;

            try
            {
                ManagementObjectSearcher searcher =
                                        new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Adaptive Battery Extender'");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    PropertyDataCollection props = queryObj.Properties; // I have to move this here  because it could be blank
                    if (props["Value"].Value != null)
                    {
                        found_battery_setting = true;
                        value = props["Value"].Value.ToString(); // if you have a property named Value on your queryObj
                    }
                    else
                    {
                        WriteDebugLogs("Adaptive Battery Extender section was blank.");
                        return false;
                    }
                }

                // A missing first setting does not return here: control leaves this try and
                // continues to the second query.
                if (!found_battery_setting)
                {
                    WriteDebugLogs("Adaptive Battery Extender section was not found.");
                }
                else
                {
                    // *Disable does not contain *Enable, because that pattern needs the asterisk
                    // directly before E, so the two branches are exclusive.
                    if (value.Contains("*Enable"))
                    {
                        AdaptiveBatteryExtender = 1;
                        WriteDebugLogs("Adaptive Battery Extender section shows *Enabled.");
                        return true;
                    }
                    else if (value.Contains("*Disable"))
                    {
                        AdaptiveBatteryExtender = 0;
                        WriteDebugLogs("Adaptive Battery Extender section shows *Disabled.");
                        return true;
                    }
                    else
                    {
                        WriteDebugLogs("Adaptive Battery Extender section was not as expected.");
                        AdaptiveBatteryExtender = -1;
                        return false;
                    }
                }

            }
            catch (ManagementException e)
            {
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                AdaptiveBatteryExtender = -1;
                return false;
            }


            // Reached only when the first query returned no object; found_battery_setting is still
            // false, so it now tells whether the second setting exists.
            try
            {
                ManagementObjectSearcher searcher =
                                       new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Adaptive Battery Optimizer'");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    PropertyDataCollection props = queryObj.Properties; // I have to move this here  because it could be blank
                    if (props["Value"].Value != null)
                    {
                        found_battery_setting = true;
                        value = props["Value"].Value.ToString(); // if you have a property named Value on your queryObj
                    }
                    else
                    {
                        WriteDebugLogs("Adaptive Battery Optimizer section was blank.");
                        return false;
                    }
                }

                if (!found_battery_setting)
                {
                    WriteDebugLogs("Adaptive Battery Optimizer section was not found.");
                    return false;
                }

                if (value.Contains("*Enable"))
                {
                    AdaptiveBatteryExtender = 1;
                    WriteDebugLogs("Adaptive Battery Optimizer section shows *Enabled.");
                    return true;
                }
                else if (value.Contains("*Disable"))
                {
                    AdaptiveBatteryExtender = 0;
                    WriteDebugLogs("Adaptive Battery Optimizer section shows *Disabled.");
                    return true;
                }
                else
                {
                    WriteDebugLogs("Adaptive Battery Optimizer section was not as expected.");
                    AdaptiveBatteryExtender = -1;
                    return false;
                }

            }
            catch (ManagementException e)
            {
                // This error path leaves AdaptiveBatteryExtender unchanged and falls through to
                // the final false.
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
            }


            return false;
        }

        /// <summary>
        /// Uses the same two-step lookup as GetAdaptiveBatteryExtender, but for the status
        /// settings. The Extender Status setting is tried first, and the Optimizer Status setting
        /// only when the first query returns no object. The result is 1 for a marked Activated
        /// option, 0 for a marked Not Activated option, and -1 for unmatched text or a WMI error.
        /// </summary>
        bool GetAdaptiveBatteryExtenderStatus(ref int AdaptiveBatteryExtenderStatus)
        {
            string value = "";
            bool found_battery_setting = false;

            try
            {
                ManagementObjectSearcher searcher =
                                        new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Adaptive Battery Extender Status'");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    PropertyDataCollection props = queryObj.Properties; // I have to move this here  because it could be blank
                    if (props["Value"].Value != null)
                    {
                        found_battery_setting = true;
                        value = props["Value"].Value.ToString(); // if you have a property named Value on your queryObj
                    }
                    else
                    {
                        WriteDebugLogs("Adaptive Battery Extender Status section was blank.");
                        return false;
                    }
                }

                // As in GetAdaptiveBatteryExtender, a missing first setting does not return;
                // control continues to the second query.
                if (!found_battery_setting)
                {
                    WriteDebugLogs("Adaptive Battery Extender Status section was not found.");
                }
                else
                {
                    // In *Not Activated the asterisk comes before Not, so that text never contains
                    // *Activated and cannot be taken by this first branch.
                    if (value.Contains("*Activated"))
                    {
                        AdaptiveBatteryExtenderStatus = 1;
                        WriteDebugLogs("Adaptive Battery Extender Status section shows *Activated.");
                        return true;
                    }
                    else if (value.Contains("*Not Activated"))
                    {
                        AdaptiveBatteryExtenderStatus = 0;
                        WriteDebugLogs("Adaptive Battery Extender Status section shows *Not Activated.");
                        return true;
                    }
                    else
                    {
                        WriteDebugLogs("Adaptive Battery Extender Status section was not as expected.");
                        AdaptiveBatteryExtenderStatus = -1;
                        return false;
                    }
                }


            }
            catch (ManagementException e)
            {
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                AdaptiveBatteryExtenderStatus = -1;
                return false;
            }


            // Every branch of this second try and its catch returns, so the method needs no return
            // after it.
            try
            {
                ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Adaptive Battery Optimizer Status'");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    PropertyDataCollection props = queryObj.Properties; // I have to move this here  because it could be blank
                    if (props["Value"].Value != null)
                    {
                        found_battery_setting = true;
                        value = props["Value"].Value.ToString(); // if you have a property named Value on your queryObj
                    }
                    else
                    {
                        WriteDebugLogs("Adaptive Battery Extender Status section was blank.");
                        return false;
                    }
                }

                if (!found_battery_setting)
                {
                    WriteDebugLogs("Adaptive Battery Extender Status section was not found.");
                    return false;
                }

                if (value.Contains("*Activated"))
                {
                    AdaptiveBatteryExtenderStatus = 1;
                    WriteDebugLogs("Adaptive Battery Extender Status section shows *Activated.");
                    return true;
                }
                else if (value.Contains("*Not Activated"))
                {
                    AdaptiveBatteryExtenderStatus = 0;
                    WriteDebugLogs("Adaptive Battery Extender Status section shows *Not Activated.");
                    return true;
                }
                else
                {
                    WriteDebugLogs("Adaptive Battery Extender Status section was not as expected.");
                    AdaptiveBatteryExtenderStatus = -1;
                    return false;
                }


            }
            catch (ManagementException e)
            {
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                AdaptiveBatteryExtenderStatus = -1;
                return false;
            }
        }

        /// <summary>
        /// Builds a display string from the two adaptive getters. An Extender value of 0 gives
        /// Disabled/Not Activated without querying the status. A value of 1 with status 1 gives
        /// Enabled/Activated, and 1 with status 0 or a failed status lookup gives Enabled/Not
        /// Activated. Any failure of the first getter, including unrecognised text or a WMI error,
        /// gives Not Supported, and every path assigns the string before returning.
        /// </summary>
        void SetAdaptiveBatteryExtenderString (ref string AdaptiveExtenderString)
        {
            // -1 marks not yet read; the branches below inspect these values only after a getter
            // returned true, and each true return writes them.
            int ABE = -1;
            int ABE_Status = -1;

            if (GetAdaptiveBatteryExtender(ref ABE))
            {
                if (ABE == 0)
                {
                    AdaptiveExtenderString = "Disabled/Not Activated";
                    return;
                }
                else
                {
                    if (GetAdaptiveBatteryExtenderStatus(ref ABE_Status))
                    {
                        if (ABE_Status == 1)
                        {
                            AdaptiveExtenderString = "Enabled/Activated";
                            return;
                        }
                        else
                        {
                            AdaptiveExtenderString = "Enabled/Not Activated";
                            return;
                        }
                    }
                    else
                    {
                        AdaptiveExtenderString = "Enabled/Not Activated";
                        return;
                    }
                }
            }
            else
            {
                AdaptiveExtenderString = "Not Supported";
                return;
            }
        }

        /// <summary>
        /// Reads the Serial Number setting straight into serialNumber with no parsing. The ref
        /// parameter is written inside the loop, so a null Value on a later object returns false
        /// after an earlier object's text has already been stored. When no object is returned,
        /// serialNumber is left unchanged.
        /// </summary>
        public bool GetSystemSerialNumber(ref string serialNumber)
        {
            try
            {
                bool found_battery_setting = false;
                ManagementObjectSearcher searcher =
                                        new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Serial Number'");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    PropertyDataCollection props = queryObj.Properties; // I have to move this here  because it could be blank
                    if (props["Value"].Value != null)
                    {
                        found_battery_setting = true;
                        serialNumber = props["Value"].Value.ToString(); // if you have a property named Value on your queryObj
                    }
                    else
                    {
                        WriteDebugLogs("Serial Number section was blank.");
                        return false;
                    }
                }

                if (!found_battery_setting)
                {
                    WriteDebugLogs("Serial Number section was not found.");
                    return false;
                }

            }
            catch (ManagementException e)
            {
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the Battery Health Manager setting, stores the text of the asterisk-marked option
        /// in BhmSelect and maps it case-insensitively to a BAT_HEALTH_MAN_OPTIONS value. Returns
        /// false without touching BatteryHealthManager when the setting is missing or null. Sets
        /// BAT_UNKNOWN and returns false when the text is unrecognised or WMI fails.
        /// </summary>
        bool GetBatteryHealthManager(ref BAT_HEALTH_MAN_OPTIONS BatteryHealthManager)
        {
            string value = "";
            bool found_battery_setting = false;

            try
            {
                ManagementObjectSearcher searcher =
                                        new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HP_BIOSSetting where Name='Battery Health Manager'");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    PropertyDataCollection props = queryObj.Properties; // I have to move this here  because it could be blank
                    if (props["Value"].Value != null)
                    {
                        found_battery_setting = true;
                        value = props["Value"].Value.ToString(); // if you have a property named Value on your queryObj
                    }
                    else
                    {
                        WriteDebugLogs("Battery Health Manager section was blank.");
                        return false;
                    }
                }

                if (!found_battery_setting)
                {
                    WriteDebugLogs("Battery Health Manager section was not found.");
                    return false;
                }

                // Options are comma separated, and the text after the asterisk in a marked element
                // becomes BhmSelect, so with several marked elements the last one wins. When no
                // element carries an asterisk, BhmSelect is not assigned here and keeps the value
                // it already held, which is then logged and matched.
                String[] SplitValue = value.Split(',');

                foreach (String SplitValueElement in SplitValue)
                {
                    int i = SplitValueElement.IndexOf('*');
                    if (i != -1)
                    {                       
                        BhmSelect = SplitValueElement.Substring(i + 1);
                    }
                }

                WriteDebugLogs("Battery Health Manager section was set to \"" + BhmSelect + "\".");

                // Nothing is trimmed, so the first group, compared with ==, matches only exact
                // text, while the later groups use Contains and tolerate surrounding words.
                // Example: *Maximize My Battery Health lowers to maximize my battery health and
                // selects BAT_MAX_HEALTH. The same text with a trailing space fails every check
                // and gives BAT_UNKNOWN.
                string BhmSelectLowerCase = BhmSelect.ToLower();

                if (BhmSelectLowerCase == ("maximize my battery health") ||
                    BhmSelectLowerCase == ("maximize battery health") ||
                    BhmSelectLowerCase == ("maximize battery health management") ||
                    BhmSelectLowerCase == ("maximize my battery health on"))
                {
                    BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_MAX_HEALTH;
                }
                else if (BhmSelectLowerCase.Contains("let hp manage my battery charging") ||
                         BhmSelectLowerCase.Contains("let hp manage my battery health"))
                {
                    BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_HP_MAN;
                }
                else if (BhmSelectLowerCase.Contains("maximize my battery duration"))
                {
                    BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_MAX_DUR;
                }
                else if (BhmSelectLowerCase.Contains("minimize battery health management"))
                {
                    BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_MIN_HEALTH;
                }
                else
                {
                    WriteDebugLogs("Battery Health Manager section was not as expected.");
                    BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN;
                    return false;
                }

            }
            catch (ManagementException e)
            {
                DebugPrint("An error occurred while querying for WMI data: " + e.Message);
                WriteDebugLogs("An error occurred while querying for WMI data: " + e.Message);
                BatteryHealthManager = BAT_HEALTH_MAN_OPTIONS.BAT_UNKNOWN;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches free text for a manufacturing date that follows a whitespace character, first
        /// in YYYY/MM/DD layout and then in MM/DD/YYYY. The ref outputs are written only when a
        /// date is found and passes the range check; otherwise they keep their incoming values and
        /// false is returned. An empty SerialNumber skips both scans and returns false, and a null
        /// one throws when Length is read.
        /// </summary>
        bool GetBatteryDateFromSerialNumber(string SerialNumber, ref UInt32 MFGYear, ref UInt32 MFGMonth, ref UInt32 MFGDay)
        {
            int x = 0;
            UInt32 Year, Month, Day;
            bool found_date = false;
            // The placeholders hold letters, so the digit test below fails until a slash pattern
            // has copied real characters into them.
            string ManufacturingDataMonth = "MM";
            string ManufacturingDataDay = "DD";
            string ManufacturingDataYear = "YYYY";

            for (x = 0; x < SerialNumber.Length; x++)
            {
                // A position is skipped unless it holds one of six whitespace characters;
                // char.Parse of a one-character substring is just the character at x.
                if (!char.Parse(SerialNumber.Substring(x, 1)).Equals(' ') &&
                    !char.Parse(SerialNumber.Substring(x, 1)).Equals('\t') &&
                    !char.Parse(SerialNumber.Substring(x, 1)).Equals('\n') &&
                    !char.Parse(SerialNumber.Substring(x, 1)).Equals('\r') &&
                    !char.Parse(SerialNumber.Substring(x, 1)).Equals('\f') &&
                    !char.Parse(SerialNumber.Substring(x, 1)).Equals('\v'))
                {
                    continue;
                }

                // The date takes the ten characters after the whitespace, x + 1 to x + 10, so
                // index x + 10 must exist; any later whitespace sits further right, so the scan
                // can stop.
                if (x + 10 >= SerialNumber.Length)
                {
                    break;
                }

                // YYYY/MM/DD layout: year at x + 1 to x + 4, slashes at x + 5 and x + 8. Example:
                // in ABC 2015/03/21 the space is at 3 and the slashes sit at 8 and 11, giving year
                // 2015, month 03 and day 21.
                if (SerialNumber[x + 5] == '/' && SerialNumber[x + 8] == '/')
                {
                    ManufacturingDataMonth = SerialNumber.Substring(x + 6, 2);
                    ManufacturingDataDay = SerialNumber.Substring(x + 9, 2);
                    ManufacturingDataYear = SerialNumber.Substring(x + 1, 4);
                }

                // The digit test runs even when no slash pattern matched at this x, so it checks
                // whatever the strings last held; when it fails, the scan moves on to the next
                // whitespace.
                if (isdigit(char.Parse(ManufacturingDataMonth.Substring(0, 1))) &&
                    isdigit(char.Parse(ManufacturingDataMonth.Substring(1, 1))) &&
                    isdigit(char.Parse(ManufacturingDataDay.Substring(0, 1))) &&
                    isdigit(char.Parse(ManufacturingDataDay.Substring(1, 1))) &&
                    isdigit(char.Parse(ManufacturingDataYear.Substring(0, 1))) &&
                    isdigit(char.Parse(ManufacturingDataYear.Substring(1, 1))) &&
                    isdigit(char.Parse(ManufacturingDataYear.Substring(2, 1))) &&
                    isdigit(char.Parse(ManufacturingDataYear.Substring(3, 1))))
                {
                    found_date = true; 
                    break;
                }
            }

            // A second pass over the same text, for the MM/DD/YYYY layout, runs only if the first
            // pass found nothing.
            if (!found_date)
            {
                for (x = 0; x < SerialNumber.Length; x++)
                {
                    if (!char.Parse(SerialNumber.Substring(x, 1)).Equals(' ') &&
                        !char.Parse(SerialNumber.Substring(x, 1)).Equals('\t') &&
                        !char.Parse(SerialNumber.Substring(x, 1)).Equals('\n') &&
                        !char.Parse(SerialNumber.Substring(x, 1)).Equals('\r') &&
                        !char.Parse(SerialNumber.Substring(x, 1)).Equals('\f') &&
                        !char.Parse(SerialNumber.Substring(x, 1)).Equals('\v'))
                    {
                        continue;
                    }

                    if (x + 10 >= SerialNumber.Length)
                    {
                        break;
                    }

                    // MM/DD/YYYY layout: month at x + 1 and x + 2, slashes at x + 3 and x + 6,
                    // year at x + 7 to x + 10. Example: in ABC 03/21/2015 the space is at 3 and
                    // the slashes at 6 and 9, giving month 03, day 21 and year 2015.
                    if (SerialNumber[x + 3] == '/' && SerialNumber[x + 6] == '/')
                    {
                        ManufacturingDataMonth = SerialNumber.Substring(x + 1, 2);
                        ManufacturingDataDay = SerialNumber.Substring(x + 4, 2);
                        ManufacturingDataYear = SerialNumber.Substring(x + 7, 4);
                    }

                    if (isdigit(char.Parse(ManufacturingDataMonth.Substring(0, 1))) &&
                        isdigit(char.Parse(ManufacturingDataMonth.Substring(1, 1))) &&
                        isdigit(char.Parse(ManufacturingDataDay.Substring(0, 1))) &&
                        isdigit(char.Parse(ManufacturingDataDay.Substring(1, 1))) &&
                        isdigit(char.Parse(ManufacturingDataYear.Substring(0, 1))) &&
                        isdigit(char.Parse(ManufacturingDataYear.Substring(1, 1))) &&
                        isdigit(char.Parse(ManufacturingDataYear.Substring(2, 1))) &&
                        isdigit(char.Parse(ManufacturingDataYear.Substring(3, 1))))
                    {
                        found_date = true;
                        break;
                    }
                }
            }

            if (found_date)
            {
                // Each character is converted by AsciiDecimalDigit2Value and weighted by its
                // place: month 03 becomes 0 * 10 + 3 = 3, and year 2015 becomes 2000 + 0 + 10 + 5
                // = 2015.
                Month = (AsciiDecimalDigit2Value(ManufacturingDataMonth[0]) * 10) + AsciiDecimalDigit2Value(ManufacturingDataMonth[1]);
                
                Day = (AsciiDecimalDigit2Value(ManufacturingDataDay[0]) * 10) + AsciiDecimalDigit2Value(ManufacturingDataDay[1]);

                Year = (AsciiDecimalDigit2Value(ManufacturingDataYear[0]) * 1000) +
                    (AsciiDecimalDigit2Value(ManufacturingDataYear[1]) * 100) +
                    (AsciiDecimalDigit2Value(ManufacturingDataYear[2]) * 10) +
                    AsciiDecimalDigit2Value(ManufacturingDataYear[3]);

                //sanity check the date values
                if ((Month > 0) && (Month < 13) &&
                    (Day > 0) && (Day < 32) &&
                    (Year > 1999))
                {
                    // Only a month from 1 to 12, a day from 1 to 31 and a year from 2000 on are
                    // accepted, and the day limit is the same for every month.
                    MFGYear = Year;
                    MFGMonth = Month;
                    MFGDay = Day;
                    
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether any installed battery is flagged as not authentic and records a
        /// per-battery flag in HPBatteryCountrefeit. When the BIOS authentication setting can be
        /// read, its single answer is copied to each supported battery slot and returned. Otherwise
        /// each battery's info is fetched as XML and parsed with ParseBatteryData. Its CTLabel is
        /// then checked for either of two fixed substrings, and the method returns true if any
        /// battery matched.
        /// </summary>
        bool NonHPBatteryDetection(Program BT)
        {
            // These arrays have three entries, so BT.SystemBatterySupport must not exceed three
            // for the indexing below.
            XmlDocument[] bbif = new XmlDocument[3];
            BatteryData[] data = new BatteryData[3];
            BatteryInfo[] BatteryNonHpInfo = new BatteryInfo[3];
            object MyXML;

            string FindCT = "0123456789ABCDE";
            string FindCT2 = "20130128A2168-N";

            bool BatteryCountrefeit = false;
            bool found_battery_setting = false;

            // Refreshes the supported battery count on BT before either path uses it as a loop
            // bound.
            BT.SystemBatterySupport = BT.GetSupportedBatteryCount();

            // Here found_battery_setting receives the authentication result rather than a found
            // flag: true means the setting marked the battery not authentic.
            if (GetBatteryAuthenticationStatus(ref found_battery_setting))
            {
                for (byte i = 0; i < BT.SystemBatterySupport; ++i)
                {
                    HPBatteryCountrefeit[i] = found_battery_setting;
                }
                if (found_battery_setting)
                    return true;
                return false;
            }


            // The fallback path, taken only when the authentication setting is missing, blank,
            // unrecognised or unreadable.
            for (byte i = 0; i < BT.SystemBatterySupport; ++i)
            {

                //find battery CT001 or CT002 non hp
                if (BT.GetBatteryInfo(i, out MyXML) == 0)
                {
                    // A GetBatteryInfo result of 0 is treated as success, and MyXML must then hold
                    // an XML string for the cast and LoadXml to work.
                    bbif[i] = new System.Xml.XmlDocument();
                    bbif[i].LoadXml((string)MyXML);
                }
                else
                {
                    // A failure on any battery ends the whole check with false, even when an
                    // earlier battery already had its HPBatteryCountrefeit slot set to true.
                    SreenNLogOutput("NonHPBatteryDetection(): Failed to get battery info.");
                    return false;
                }

                // ParseBatteryData fills data[i] from bbif[i]; the label check below relies on
                // that call having set data[i] and its CTLabel.
                ParseBatteryData(i, bbif, data, BatteryNonHpInfo);
                            
                // A match flags only this battery's slot; slots of non-matching batteries are not
                // cleared here, so they keep their earlier values.
                if (data[i].CTLabel.Contains(FindCT) || data[i].CTLabel.Contains(FindCT2))
                {
                    HPBatteryCountrefeit[i] = true;
                    BatteryCountrefeit = true;
                }
            }

            return BatteryCountrefeit;
        }


    }


}
