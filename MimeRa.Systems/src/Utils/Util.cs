/*
 * Static helpers for a Windows diagnostic tool. They read WMI and the registry into strings,
 * dictionaries and lists; print registry keys and object collections as aligned text; read and
 * write appSettings entries; run external programs and PowerShell sessions while copying their
 * output to a TextWriter; list or delete files; and extract embedded resources to disk. Many
 * routines take a TextWriter or StringWriter as their log and turn failures into an empty, false
 * or zero result instead of throwing, so callers mostly learn of a failure from the return value
 * and the log text. The PowerShell runners locate powershell.exe through PowershellPath or
 * PowershellPath_1, and several of them pass output lines through CheckExcludeLines.
 * IsHPComputerNew shares the static IsCheckedHPComputer field with the IsHPComputer appSettings
 * entry, and IsHPComputer adds the SKIPHPCHECK setting on top of that result.
 */
#region Using Directives

using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Configuration;
using MimeRa.Systems.Common;

#endregion

namespace MimeRa.Systems.Utils
{
    public static class Util
    {
        /// <summary>
        /// Numerator used by CollectFanStatus to convert a fan reading: the result is 245760
        /// divided by the reading, using unsigned integer division, so a reading of 120 gives 2048.
        /// </summary>
        private const uint RPM_CONVERSION_FACTOR = 245760;
        /// <summary>
        /// IsHPComputerNew sets this field to the outcome of its vendor query, not to a "checked"
        /// marker. It becomes true only after a matching vendor, so after a non-matching result the
        /// next call queries WMI again.
        /// </summary>
        static bool IsCheckedHPComputer = false;
        /// <summary>
        /// Returns the first non-null property of the first object the query yields, as trimmed
        /// text. It returns string.Empty when the query yields no objects or when reading that
        /// object fails. Errors from building or running the searcher itself, such as an unknown
        /// namespace, are rethrown to the caller, unlike per-object errors. Example: "SELECT
        /// Version FROM Win32_OperatingSystem" returns the version text of the single OS object.
        /// </summary>
        public static string QueryWMISingleValue(string scope, string query)
        {
            try
            {
                DateTime timeStamp = DateTime.Now;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                string rtnValue = string.Empty;

                foreach (ManagementObject wmiObject in searcher.Get())
                {
                    try
                    {
                        foreach (PropertyData oProp in wmiObject.Properties)
                        {
                            if (oProp.Value != null)
                            {
                                rtnValue = oProp.Value.ToString().Trim();

                                // An array property's ToString gives its type name rather than its
                                // items, so the code compares against that name to spot a ushort
                                // array. For example, {1, 2, 3} becomes "1 2 3". Arrays of any
                                // other element type still come back as their type name.
                                if (rtnValue == "System.UInt16[]")
                                {
                                    ushort[] tempVal = (ushort[])oProp.Value;
                                    // covert to string.
                                    rtnValue = string.Join(" ", tempVal);
                                }

                                break;//break out after first value retrieval
                            }
                        }
                        wmiObject.Dispose();
                        searcher.Dispose();
                        // Every path through this body returns, so later objects are never
                        // examined. If all properties of the first object are null, the result is
                        // string.Empty even when a later object has a value.
                        return rtnValue;
                    }
                    catch (Exception)
                    {
                        // A failure while reading the first object's properties gives an empty
                        // string; the method does not go on to try the next object.
                        return string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return string.Empty;
        }


        /// <summary>
        /// Returns the first non-null property of the first object, which must be a string array.
        /// The result is the initial one-element array, whose only item is null, in three cases:
        /// there is no object, the value is not a string[] (the cast throws), or the query fails.
        /// So "nothing found" does not show up as an empty array.
        /// </summary>
        public static string[] QueryWMISingleArrayValue(string scope, string query)
        {
            string[] rtnValue = new string[1];

            try
            {
                DateTime timeStamp = DateTime.Now;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                
                foreach (ManagementObject wmiObject in searcher.Get())
                {
                    try
                    {
                        foreach (PropertyData oProp in wmiObject.Properties)
                        {
                            if (oProp.Value != null)
                            {
                                rtnValue = (string[])oProp.Value;
                                break;//break out after first value retrieval
                            }
                        }
                        wmiObject.Dispose();
                        searcher.Dispose();
                        return rtnValue;
                    }
                    catch (Exception)
                    {
                        return rtnValue;
                    }
                }
            }
            catch (Exception)
            {
            }
            return rtnValue;
        }

        /// <summary>
        /// Method to retrieve the tool's version number.
        /// </summary>
        public static Version ToolVersion
        {
            // The version is read from the entry assembly, the executable that started the
            // process. If these helpers run inside another host program, the version reported is
            // that host's.
            get
            {
                return System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Opens keyPath read-only under hiveKey. A missing key leaves defaultValue in place, and
        /// so does a missing value, because defaultValue is also the fallback passed to GetValue.
        /// Access denied and any other exception are swallowed, and defaultValue is returned.
        /// </summary>
        public static bool GetRegValue(RegistryKey hiveKey, string keyPath, string valueName, bool defaultValue)
        {
            bool retValue = defaultValue;
            try
            {
                RegistryKey regKey = hiveKey.OpenSubKey(keyPath);
                if (regKey != null)
                {
                    // The registry stores no bool: a number is true when not 0, a string when it
                    // reads "True"; any other value throws, and the catch returns defaultValue.
                    retValue = Convert.ToBoolean(regKey.GetValue(valueName, defaultValue));
                    regKey.Close();
                }
            }
            catch { }
            return retValue;
        }

        /// <summary>
        /// Unlike the bool and int overloads, the result starts as string.Empty, so defaultValue is
        /// returned only when the key exists but the value is missing. A missing key, a denied key,
        /// or a non-string value such as a DWORD (the cast throws) all give string.Empty.
        /// REG_EXPAND_SZ data comes back with environment variables already expanded, as GetValue
        /// does by default.
        /// </summary>
        public static string GetRegValue(RegistryKey hiveKey, string keyPath, string valueName, string defaultValue)
        {
            string retValue = string.Empty;
            try
            {
                RegistryKey regKey = hiveKey.OpenSubKey(keyPath);
                if (regKey != null)
                {
                    retValue = (string)regKey.GetValue(valueName, defaultValue);
                    regKey.Close();
                }
            }
            catch { }
            return retValue;
        }

        /// <summary>
        /// The value must be stored as a DWORD, which GetValue returns as int. A QWORD (a long) or
        /// a string fails the unboxing cast and gives defaultValue, as do a missing key, a missing
        /// value and access denied. Example: a DWORD of 0xFFFFFFFF reads as -1.
        /// </summary>
        public static int GetRegValue(RegistryKey hiveKey, string keyPath, string valueName, int defaultValue)
        {
            int retValue = defaultValue;
            try
            {
                RegistryKey regKey = hiveKey.OpenSubKey(keyPath);
                if (regKey != null)
                {
                    retValue = (int)regKey.GetValue(valueName, defaultValue);
                    regKey.Close();
                }
            }
            catch { }
            return retValue;
        }

        /// <summary>
        /// Looks in the drivers folder under the system directory for files matching the marker
        /// pattern and returns the bare name of the first file Directory.GetFiles lists. That
        /// listing is not sorted, so with several matches any one of them may be reported. With no
        /// match or any error, the fixed placeholder text is returned rather than an empty string,
        /// so callers can print the result directly.
        /// </summary>
        public static string GetMarkerFileName()
        {
            string markerFile = "(markerfile not found)";
            try
            {
                // Path.Combine over a one-element array returns that element unchanged, so the
                // search folder is simply SystemDirectory\drivers.
                var filelist = Directory.GetFiles(Path.Combine(new string[] { Path.Combine(Environment.SystemDirectory, "drivers") }), "103C*.MRK");

                if (filelist.Length > 0)
                {
                    markerFile = Path.GetFileName(filelist[0]);
                }
            }
            catch
            {
            }

            return markerFile;
        }

        /// <summary>
        /// Environment.GetCommandLineArgs puts the program name first, so the result includes it.
        /// Every item, including the last, is followed by one space. Arguments that held spaces
        /// lose their original quotes: a program started with /a "x y" gives "tool.exe /a x y ".
        /// </summary>
        public static string GetCommandLine()
        {
            // retrieve command line and append it to the report header.
            var sb = new StringBuilder();
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                sb.Append(arg);
                sb.Append(' ');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the report header as CRLF-terminated lines in this order: license flags from
        /// appSettings, tool version, local date and time in the full "F" pattern, time zone and
        /// offset, and the command line. Then come the optional collection type, notes, problem
        /// description and problem times, each omitted when null or empty. The notes, description
        /// and times blocks are separated by bare carriage returns, not CRLF, and a final
        /// AppendLine closes the header.
        /// </summary>
        public static string ReportHeaderText(string collectionType, string userNotes, string problemDescription, string problemDateTimes)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat(string.Format("License Agree : {0}\r\n", GetBoolConfigSetting("LicenseChecked").ToString()));

            // The China license line appears only when that setting reads true, so whenever it is
            // printed its value is True.
            if (GetBoolConfigSetting("LicenseChinaChecked"))
            {
                sb.AppendFormat(string.Format("License Agree(China) : {0}\r\n", GetBoolConfigSetting("LicenseChinaChecked").ToString()));
            }

            sb.AppendFormat("IXVEVO Image Diagnostic Tool Program - version {0}\r\n", Util.ToolVersion.ToString());
            sb.AppendFormat("Date/Time = {0:F}\r\n", DateTime.Now);
            // StandardName gives the standard-time name even during daylight saving, while
            // GetUtcOffset(DateTime.Now) reflects the offset in force now. In summer the printed
            // name and offset can therefore differ by an hour from what the name suggests.
            sb.AppendFormat(string.Format("Time Zone = {0}, UTC Offset = {1}\r\n", TimeZone.CurrentTimeZone.StandardName, TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now)));
            sb.AppendFormat("Command line = {0}\r\n", Util.GetCommandLine());

            
            if (!string.IsNullOrEmpty(collectionType))
            {
                sb.AppendFormat("Collection Type : {0}\r\n", collectionType);
            }

            if (!string.IsNullOrEmpty(userNotes))
            {
                sb.AppendFormat("\r\nNotes : {0}\r", userNotes);
            }

            if (!string.IsNullOrEmpty(problemDescription))
            {
                sb.AppendFormat("\rProblem Description : {0}", problemDescription);
            }

            if (!string.IsNullOrEmpty(problemDateTimes))
            {
                sb.AppendFormat("\rProblem Times : {0}\r", problemDateTimes);
            }

            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Writes an optional note that the table is wide, a blank line, and an optional title
        /// framed by dashed lines as long as the title ("Disks" gets "-----" above and below). It
        /// then writes either the table or a no-data note. Any exception, including one from a null
        /// collection, is swallowed, so the log may stop partway through this block.
        /// </summary>
        public static void WriteCollectionToTable(Dictionary<string, CollectionObjectBase> collection, string[] fields, TextWriter objLog, string tableTitle = "", bool wide = false, string keyProp = "Name")
        {
            try
            {
                if (wide)
                {
                    objLog.WriteLine();
                    objLog.WriteLine("***NOTE: The following table is wide - please scroll right to see all fields.***");
                }
                objLog.WriteLine();
                //Create headers
                if (tableTitle != "")
                {
                    objLog.WriteLine(new string('-', tableTitle.Length));
                    objLog.WriteLine(tableTitle);
                    objLog.WriteLine(new string('-', tableTitle.Length));
                    objLog.WriteLine();
                }

                // An empty collection prints a note in place of the table, so a section never
                // shows a header row with nothing under it.
                if (collection.Count > 0)
                {
                    Instance_WriteCollectionToTable(objLog, tableTitle, collection, fields, keyProp);
                }
                else
                {
                    objLog.WriteLine("-No data reported for this table.");
                    objLog.WriteLine();
                }
            }
            catch (Exception)
            {
                
            }
        }
        /// <summary>
        /// Each column is as wide as the longer of its field name and its widest value. The format
        /// item then adds one more character of padding, and columns are joined by one extra space.
        /// Example: fields Name and Size with widest values "Disk0" (5) and "12" (2) give widths 5
        /// and 4 and the format "{0, -6} {1, -5}". The dashed row then holds 5 and 4 dashes. An
        /// exception is written into the table output itself.
        /// </summary>
        private static void Instance_WriteCollectionToTable(TextWriter tw, string tableTitle, Dictionary<string, CollectionObjectBase> collection, string[] fields, string keyProp)
        {
            try
            {
                //Get max widths
                Dictionary<string, int> widths = new Dictionary<string, int>();
                foreach (string prop in fields)
                {
                    widths.Add(prop, prop.Length);
                }
                // Rows print in the order of their keyProp value; objects with the same value,
                // such as two devices of one name, keep their order and are all printed.
                List<CollectionObjectBase> sorted = collection.Values.OrderBy(collectionObject => collectionObject.getPropertyValue(keyProp)).ToList();
                // Widths are measured over all objects before any row is written, so no value is
                // cut short or pushes the columns after it out of line.
                foreach (CollectionObjectBase collectionObject in collection.Values)
                {
                    foreach (string prop in fields)
                    {
                        widths[prop] = Math.Max(collectionObject.getPropertyValue(prop).Length, widths[prop]);
                    }
                }

                //Build the format string
                StringBuilder formatSB = new StringBuilder();
                int formatIndex = 0;
                foreach (string prop in fields)
                {
                    formatSB.Append('{');
                    // A negative alignment left-aligns the value and pads it with spaces on the
                    // right: "{0, -6}" turns "Name" into "Name  ".
                    formatSB.Append(string.Format("{0}, -{1}", formatIndex, widths[prop] + 1));// pad it 1 on the right
                    formatSB.Append('}');
                    if (formatIndex < (fields.Length - 1))
                    {
                        formatSB.Append(' ');
                    }
                    formatIndex++;
                }
                string formatString = formatSB.ToString();

                //Build the headers strings
                List<string> formatParameters = new List<string>();
                foreach (string prop in fields)
                {
                    formatParameters.Add(new String('-', widths[prop]));//Dash's are the default
                }

                //Write Headers
                tw.WriteLine(string.Format(formatString, fields));
                tw.WriteLine(string.Format(formatString, formatParameters.ToArray()));
                List<string> attribs = new List<string>();

                //Write contents
                foreach (CollectionObjectBase collectionObject in sorted)
                {
                    foreach (string prop in fields)
                    {
                        attribs.Add(collectionObject.getPropertyValue(prop));
                    }
                    tw.WriteLine(string.Format(formatString, attribs.ToArray()));
                    // The same buffer is reused for every row, so it must be cleared before the
                    // next object's values are added; otherwise each row would carry the previous
                    // row's values in front.
                    attribs.Clear();
                }

                tw.WriteLine();
            }
            catch (Exception e)
            {
                tw.Write(e);
            }
        }

        /// <summary>
        /// Builds an HTML anchor whose target is the file name placed under folderInZip, joined
        /// with Path.Combine's separator. Example: sourceFile C:\logs\app.txt with folderInZip Logs
        /// gives &lt;a href="Logs\app.txt" target="_blank"&gt;app.txt&lt;/a&gt;. Names are inserted
        /// as given. If either Path call throws, the result is string.Empty.
        /// </summary>
        public static string GetHyperLinkForArchiveFile(string sourceFile, string folderInZip)
        {
            try
            {
                string fileName = Path.GetFileName(sourceFile);
                string linkPath = Path.Combine(folderInZip, fileName);
                return string.Format(@"<a href=""{0}"" target=""_blank"">{1}</a>", linkPath, fileName);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Flattens every object the query returns into a single name/value dictionary. See
        /// QueryWMI for how a property name found on more than one object is resolved.
        /// </summary>
        public static IDictionary<string, string> QueryWMITable(TextWriter Log, string scope, string query)
        {
            var dictionary = new Dictionary<string, string>();
            Util.QueryWMI(Log, scope, query, dictionary);
            return dictionary;
        }
        /// <summary>
        /// Adds each property name once, taking the first non-null value met across all objects in
        /// enumeration order; later objects only fill in names still missing. Example: the first
        /// object has Caption null and Size "10", the second has Caption "C:" and Size "20"; the
        /// result is Caption "C:" and Size "10". Entries already in the dictionary passed in are
        /// kept, never overwritten. A failure on one object skips its remaining properties, and a
        /// failure of the query itself is written to Log.
        /// </summary>
        public static void QueryWMI(TextWriter Log, string scope, string query, IDictionary<string, string> dictionary)
        {
            try
            {
                DateTime timeStamp = DateTime.Now;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                foreach (ManagementObject wmiObject in searcher.Get())
                {
                    try
                    {
                        foreach (PropertyData oProp in wmiObject.Properties)
                        {
                            if (!dictionary.ContainsKey(oProp.Name))
                            {
                                try
                                {
                                    if (oProp.Value != null)
                                    {
                                        dictionary.Add(oProp.Name, oProp.Value.ToString().Trim());
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }

                        wmiObject.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                searcher.Dispose();
            }
            catch (Exception e)
            {
                Log.WriteLine(e);
            }
        }

        /// <summary>
        /// Returns one row per object, keyed by its position as "0", "1", "2" and so on, built by
        /// the indexed QueryWMITable overload.
        /// </summary>
        public static IDictionary<string, IDictionary<string, string>> QueryWMITable_GenerateKey(TextWriter tw, string scope, string query)
        {

            IDictionary<string, IDictionary<string, string>> dic = new Dictionary<string, IDictionary<string, string>>();

            QueryWMITable(tw, scope, query, dic);

            return dic;
        }

        public static IDictionary<string, IDictionary<string, string>> QueryWMITable(TextWriter tw, string scope, string query, string key)
        {
            IDictionary<string, IDictionary<string, string>> table = new Dictionary<string, IDictionary<string, string>>();
            QueryWMITable(tw, scope, query, key, table);
            return table;
        }

        /// <summary>
        /// Builds one row per object, keyed by the trimmed value of the key property. Each row maps
        /// trimmed property names to trimmed, non-null values. When two objects share a key value,
        /// the first row is kept and the later one dropped. An object is skipped by the catch if
        /// its key property is null (Value.ToString throws), if the property doesn't exist (the
        /// indexer throws), or if building its row fails. Example: key DeviceID over drives C: and
        /// D: gives table["C:"] and table["D:"].
        /// </summary>
        public static void QueryWMITable(TextWriter tw, string scope, string query, string key, IDictionary<string, IDictionary<string, string>> table)
        {
            try
            {
                DateTime timeStamp = DateTime.Now;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                foreach (ManagementObject wmiObject in searcher.Get())
                {
                    IDictionary<string, string> dic = new Dictionary<string, string>();
                    try
                    {
                        string keyValue = string.Empty;
                        if (wmiObject.Properties[key].Value.ToString() != null)
                        {
                            keyValue = wmiObject.Properties[key].Value.ToString().Trim();

                            foreach (PropertyData oProp in wmiObject.Properties)
                            {
                                if (!dic.ContainsKey(oProp.Name))
                                {
                                    try
                                    {
                                        if (oProp.Value != null)
                                        {
                                            dic.Add(oProp.Name.ToString().Trim(), oProp.Value.ToString().Trim());
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            if (!table.ContainsKey(keyValue))
                            {
                                table.Add(keyValue, dic);
                            }
                        }
                        else
                        {
                            continue;
                        }

                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    wmiObject.Dispose();
                }
                searcher.Dispose();
            }
            catch (Exception e)
            {
                tw.WriteLine(e);
            }
        }

        //Create an indexed table
        public static void QueryWMITable(TextWriter tw, string scope, string query, IDictionary<string, IDictionary<string, string>> table)
        {
            try
            {
                // Index value
                int ct = 0;
                // Rows are keyed "0", "1", "2" in enumeration order. The index advances only after
                // a row is added, so the numbering has no gaps: with three objects where the
                // second throws, the keys are "0" and "1". The table should be empty on entry.
                // Numbering always starts at "0", so if "0" already exists every Add throws and no
                // row is stored.
                string key = ct.ToString();

                DateTime timeStamp = DateTime.Now;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                foreach (ManagementObject wmiObject in searcher.Get())
                {
                    IDictionary<string, string> dic = new Dictionary<string, string>();
                    try
                    {
                        foreach (PropertyData oProp in wmiObject.Properties)
                        {
                            if (!dic.ContainsKey(oProp.Name))
                            {
                                try
                                {
                                    if (oProp.Value != null)
                                    {
                                        dic.Add(oProp.Name.ToString().Trim(), oProp.Value.ToString().Trim());
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        table.Add(key, dic);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    wmiObject.Dispose();
                    ct += 1;
                    key = ct.ToString();
                }
                searcher.Dispose();
            }
            catch (Exception e)
            {
                tw.WriteLine(e);
            }
        }

        /// <summary>
        /// Reads IdentifyingNumber from Win32_ComputerSystemProduct through QueryWMISingleValue. A
        /// WMI connection error is rethrown, while an empty or missing value gives string.Empty.
        /// </summary>
        public static string GetSystemSerialNumber()
        {
            return QueryWMISingleValue(@"root\CIMV2", "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
        }


        /// <summary>
        /// The first call, and every call while the static field is still false, queries the
        /// product vendor from WMI. It tests the vendor against a set of vendor names, ignoring
        /// case; a match anywhere in the text counts. The result is stored in the IsHPComputer
        /// setting and in the static field. Once the field is true, later calls return the stored
        /// setting without querying. Errors, including a WMI failure rethrown by
        /// QueryWMISingleValue, are written to tw and give false.
        /// </summary>
        public static bool IsHPComputerNew(TextWriter tw)
        {
            try
            {

                bool bIsHPCOmputer = false;

                if (IsCheckedHPComputer == false)
                {
                    string value = QueryWMISingleValue(@"root\cimv2", "SELECT Vendor FROM Win32_ComputerSystemProduct");
                    // A Matches count of zero means none of the names occurs anywhere in the text.
                    // An empty vendor string, which is what QueryWMISingleValue returns when WMI
                    // has no value, also counts as no match.
                    if (Regex.Matches(value, "IXVEVO|Velvito|Solvorix|CPQ", RegexOptions.IgnoreCase).Count == 0)
                    {
                        bIsHPCOmputer = false;
                    }
                    else
                    {
                        bIsHPCOmputer = true;
                    }
                    // The setting is written before the field is set. So a later call that finds
                    // the field true always has a stored setting to read back.
                    SetBoolConfigSetting("IsHPComputer", bIsHPCOmputer);
                    IsCheckedHPComputer = bIsHPCOmputer;
                    
                }
                else
                {
                    bIsHPCOmputer = GetBoolConfigSetting("IsHPComputer");
                }

                return bIsHPCOmputer;
            }
            catch (Exception ex)
            {
                tw.WriteLine(ex);
                return false;
            }
        }


        /// <summary>
        /// Combines the vendor check with the SKIPHPCHECK setting into (ok, failureMessage). ok is
        /// true only when the vendor matches and SKIPHPCHECK is not set. A set SKIPHPCHECK makes
        /// even a matching machine return false with the skip message, while a non-matching machine
        /// gets the vendor message whatever the setting says. The vendor check runs first on every
        /// call, so it also refreshes the cached setting.
        /// </summary>
        public static (bool ok, string failureMessage) IsHPComputer(TextWriter tw)
        {
            try
            {
                var IsHPComputer = IsHPComputerNew(tw);
                bool HPCheckSkip = false;

                if (Util.GetBoolConfigSetting("SKIPHPCHECK"))
                    HPCheckSkip = true;

                if (!IsHPComputer)
                {
                    //Not an IXVEVO machine
                    return (false, "This tool is specific to IXVEVO Systems. Skipping the tool.");
                }
                else if (HPCheckSkip)
                {
                    //Skipped IXVEVO check
                    return (false, "This tool is being skipped due to the SKIPHPCHECK setting.");
                }

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                tw.WriteLine(ex);
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Returns Win32_OperatingSystem.Version, such as "10.0.19045", or string.Empty when WMI
        /// yields nothing. Connection errors rethrown by QueryWMISingleValue are logged here with
        /// their stack trace and also give string.Empty.
        /// </summary>
        public static string GetOSVersion(TextWriter tw)
        {
            string sVersion = string.Empty;
            try
            {
                sVersion = Util.QueryWMISingleValue(@"root\CIMV2", "SELECT Version FROM Win32_OperatingSystem");
            }
            catch (Exception ex)
            {
                tw.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            }
            return sVersion;
        }

        /// <summary>
        /// Check if BitLocker Policy is enabled
        /// </summary>
        public static bool IsBitLockerPolicyEnabled(TextWriter tw)
        {
            // WMI namespace and query
            var scope = @"root\RSOP\Computer";
            // Reads the Setting of the first RSOP_SecuritySettingBoolean instance for
            // RequireAdditionalAuthenticationAtStartup in the resultant-set-of-policy namespace.
            // No instance means false, and so does a ManagementException, whose message goes to
            // tw. Only that exception type is caught: a null Setting fails the bool unboxing with
            // a NullReferenceException that reaches the caller.
            var query = "SELECT * FROM RSOP_SecuritySettingBoolean WHERE KeyName = 'RequireAdditionalAuthenticationAtStartup'";

            try
            {
                // Create ManagementObjectSearcher
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (var obj in searcher.Get())
                    {
                        ManagementObject wmiObject = (ManagementObject)obj;

                        return (bool)wmiObject["Setting"];
                    }
                }
            }
            catch (ManagementException ex)
            {
                tw.WriteLine(ex.Message);
            }

            return false;
        }
        
        /// <summary>
        /// Splits the OS version on dots into integers, filling slots from the left and skipping
        /// parts that aren't whole numbers, so any skipped part leaves a zero at the end. Examples:
        /// "10.0.19045" gives [10, 0, 19045]; "10.x.5" gives [10, 5, 0]. An empty version gives
        /// [0], because Split returns one empty part that fails to convert. The initial three-slot
        /// array is returned only if the split itself throws.
        /// </summary>
        public static int[] GetOSVersion_1(TextWriter tw)
        {
            int[] vers = new int[3];
            try
            {
                string[] sVers = GetOSVersion(tw).Split('.');
                vers = new int[sVers.Length];
                int i = 0;
                foreach (string sVer in sVers)
                {
                    try
                    {
                        int ver = Convert.ToInt32(sVer);
                        vers[i++] = ver;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                tw.WriteLine(ex);
            }
            return vers;
        }

        /// <summary>
        /// Walks a namespace path one level per call: root is the namespace to list, and pathQueue
        /// holds the remaining names, nearest first. Each call looks for a child whose Name equals
        /// the queue head, ignoring case. On the last name it returns true; otherwise it dequeues
        /// that name, appends it to root and recurses. Example: root "root" with queue [Microsoft,
        /// Windows] checks root\Microsoft, then root\Microsoft\Windows. The caller's queue is
        /// consumed, and an empty queue makes First() throw.
        /// </summary>
        public static bool WMINamespaceExists(string root, Queue<string> pathQueue)
        {
            string op = pathQueue.First();
            // Enumerating __namespace instances under root lists only the namespaces directly
            // beneath it, which is why the path has to be walked one level per call.
            ManagementClass namespaceClass = new ManagementClass(new ManagementScope(root), new ManagementPath("__namespace"), null);
            if (namespaceClass == null) return false;

            foreach (ManagementObject o in namespaceClass.GetInstances())
            {
                if (o["Name"].ToString().Equals(op, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (pathQueue.Count == 1)
                    {
                        return true;
                    }
                    root = Path.Combine(root, pathQueue.Dequeue());
                    if (WMINamespaceExists(root, pathQueue))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Queries the namespace's meta_class for a class with exactly this name. Backslashes and
        /// single quotes are escaped for the WQL string literal, so a quote inside the name stays
        /// part of the compared text. A null name is treated as empty. Query errors such as a
        /// missing namespace are not caught.
        /// </summary>
        public static bool WMIClassExists(string nameSpace, string className)
        {
            string safeClassName = (className ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            string condition = string.Format("SELECT * FROM meta_class WHERE __class = '{0}'", safeClassName);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(nameSpace, condition);
            if (searcher.Get().Count <= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Compares ServiceName, the service's key name rather than its display name, using ==. The
        /// match is therefore exact and case-sensitive.
        /// </summary>
        public static bool DoesServiceExist(string serviceName)
        {
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName) != null;
        }

        /// <summary>
        /// Returns true only when the service exists, was Running, and the stop request was sent.
        /// Stop returns without waiting for the Stopped state, so the service may still be stopping
        /// when this returns. A missing service, any other status such as Paused or StartPending,
        /// and any error give false; errors are printed only to the console.
        /// </summary>
        public static bool StopService(string serviceName)
        {
            try
            {
                if (DoesServiceExist(serviceName))
                {
                    ServiceController svc = new ServiceController(serviceName);
                    if (svc.Status == ServiceControllerStatus.Running)
                    {
                        svc.Stop();
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requests a start only when the service reports Stopped, and does not wait for it to
        /// reach Running. Missing services and other states are ignored, and errors are printed to
        /// the console.
        /// </summary>
        public static void StartService(string serviceName)
        {
            try
            {
                if (DoesServiceExist(serviceName))
                {
                    ServiceController svc = new ServiceController(serviceName);
                    if (svc.Status == ServiceControllerStatus.Stopped)
                    {
                        svc.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reads the Machine field of a PE file header. The 32-bit value at offset 60 (0x3C) of the
        /// DOS header gives where the PE header starts; the machine value is the 16-bit word four
        /// bytes after that, just past the PE signature. Example: a header start of 0x80 means the
        /// word at 0x84 is read. Only the first 4096 bytes are read, so a header starting too near
        /// or beyond that limit makes BitConverter throw. File errors are not caught either.
        /// </summary>
        public static MachineType GetMachineType(string fileName)
        {
            const int PEHeaderOffset = 60;
            const int MachineOffset = 4;
            byte[] data = new byte[4096];
            using (Stream s = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                s.Read(data, 0, 4096);
            }
            // BitConverter reads in machine byte order, which on Windows matches the file's
            // little-endian layout.
            int PeHeaderStart = BitConverter.ToInt32(data, PEHeaderOffset);
            return (MachineType)BitConverter.ToUInt16(data, PeHeaderStart + MachineOffset);
        }

        public static IList<string> QueryWMIList(TextWriter Log, string scope, string query, string key)
        {
            var list = new List<string>();
            Util.QueryWMIList(Log, scope, query, key, list);
            return list;
        }
        /// <summary>
        /// Collects the distinct trimmed values of the key property in first-seen order. There is
        /// no per-object catch: an object whose key property is null or missing throws, and the
        /// outer catch ends the whole enumeration and logs the error. The values gathered up to
        /// that point stay in the list.
        /// </summary>
        public static void QueryWMIList(TextWriter Log, string scope, string query, string key, IList<string> list)
        {
            try
            {
                DateTime timeStamp = DateTime.Now;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                foreach (ManagementObject wmiObject in searcher.Get())
                {
                    string keyValue = string.Empty;
                    if (wmiObject.Properties[key].Value.ToString() != null)
                    {
                        keyValue = wmiObject.Properties[key].Value.ToString().Trim();
                        if (!list.Contains(keyValue))
                        {
                            list.Add(keyValue);
                        }
                    }
                    wmiObject.Dispose();
                }
                searcher.Dispose();
            }
            catch (Exception e)
            {
                Log.WriteLine(e);
            }
        }


        /// <summary>
        /// Method to retrieve a setting from the App.config file.
        /// </summary>
        /// <param name="settingName">The name of the setting to retrieve</param>
        /// <returns>The value of the requested setting, or false if the requested settings isn't present.</returns>
        public static bool GetBoolConfigSetting(string settingName)
        {
            // A setting that is present with an empty value counts as true, so an entry with
            // value="" turns the flag on. Otherwise the value goes through ConvertBoolString.
            // Examples: "yes" and "ON" give true; "0", "no" and "false" give false; an absent
            // setting gives false.
            if (ConfigurationManager.AppSettings[settingName] != null)
            {
                string settingValue = ConfigurationManager.AppSettings[settingName];

                switch (settingValue)
                {
                    case null:
                        return true;
                    case string s when s.Equals(string.Empty):
                        return true;
                }

                if (ConvertBoolString(settingValue))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Method to save a setting to the App.config file.
        /// </summary>
        /// <param name="settingName">The name of the setting to save</param>
        /// <param name="value">The value of the setting</param>
        public static void SetBoolConfigSetting(string settingName, bool value)
        {
            // Stores "True" or "False", the bool's ToString text, which ConvertBoolString reads
            // back correctly because it ignores case.
            ConfigurationManager.AppSettings[settingName] = value.ToString();
        }

        /// <summary>
        /// Method to save a setting to the App.config file.  This variation sets a setting to true.
        /// </summary>
        /// <param name="settingName">The name of the setting to save</param>
        public static void SetBoolConfigSetting(string settingName)
        {
            // Stores lower-case "true", which GetBoolConfigSetting reads back as true.
            ConfigurationManager.AppSettings[settingName] = "true";
        }

        /// <summary>
        /// Method to save a setting to the App.config file.
        /// </summary>
        /// <param name="settingName">The name of the setting to save</param>
        /// <param name="iValue">The value of the setting</param>
        public static void SetIntConfigSetting(string settingName, int iValue)
        {
            ConfigurationManager.AppSettings[settingName] = iValue.ToString();
        }

        /// <summary>
        /// Method to retrieve a setting from the App.config file.
        /// </summary>
        /// <param name="settingName">The name of the setting to retrieve</param>
        /// <returns>The value of the requested setting, or an empty string if the requested settings isn't present.</returns>
        public static string GetStringConfigSetting(string settingName)
        {
            // An absent setting and a setting whose value is empty both come back as string.Empty,
            // so callers cannot tell them apart.
            if (ConfigurationManager.AppSettings[settingName] == null)
            {
                return string.Empty;
            }
            return ConfigurationManager.AppSettings[settingName];
        }

        /// <summary>
        /// Method to save a setting to the App.config file.
        /// </summary>
        /// <param name="settingName">The name of the setting to save</param>
        /// <param name="tValue">The value of the setting</param>
        public static void SetStringConfigSetting(string settingName, string tValue)
        {
            ConfigurationManager.AppSettings[settingName] = tValue;
        }

        //Converts the most common string representations of boolean to an equilevent boolean value.
        public static bool ConvertBoolString(string boolString)
        {
            // Accepts "1", "true", "Y", "yes" and "on", in any case, as true. Every other text is
            // false, including "0", "no", "2" and " true" with a leading space. A null argument
            // throws NullReferenceException on the first Equals call.
            if (boolString.Equals("1", StringComparison.InvariantCultureIgnoreCase) || boolString.Equals("true", StringComparison.InvariantCultureIgnoreCase) || boolString.Equals("Y", StringComparison.InvariantCultureIgnoreCase) || boolString.Equals("yes", StringComparison.InvariantCultureIgnoreCase) || boolString.Equals("on", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Search for a Registry Value Recursively from a starting point, either Registry key or Sub key.
        /// </summary>
        /// <param name="registryPathToSearch">Registery key or Sub key path to start the search.</param>
        /// <param name="value">Value name to search for</param>
        /// <param name="location">If found, location where the Value was found.</param>
        /// <returns>The ojbect that was found</returns>
        public static object FindRegValueHKLM(StringWriter Log, string registryPathToSearch, string value, out string location, bool recursive = false)
        {
            // Wraps the recursive search so that a single access-denied flag is shared by every
            // level. The warning line is written only when some key was skipped because of a
            // SecurityException, and the value found (or null) is returned either way. Without
            // recursive, only the starting key itself is searched.
            Log.WriteLine("\nSearching {0} for {1} value...", registryPathToSearch, value);
            bool regAccessDenied = false;
            object o = Instance_FindRegValueHKLM(Log, registryPathToSearch, value, out location, ref regAccessDenied, recursive);
            if (regAccessDenied)
            {
                Log.WriteLine("\tWarning: Access was denied to one or more registry keys. If not found, value could still be present.\n");
                return o;
            }
            Log.WriteLine();
            return o;
        }

        /// <summary>
        /// Searches HKLM depth-first: first the key's own value names, then, when recursive, each
        /// subkey in GetSubKeyNames order, stopping at the first hit. Names are compared with
        /// Equals, which is case-sensitive, so "Version" will not find "version". On a hit,
        /// location is the path of the key holding the value; otherwise location is string.Empty
        /// and the result is null.
        /// </summary>
        private static object Instance_FindRegValueHKLM(StringWriter Log, string registryPathToSearch, string value, out string location, ref bool regAccesDenied, bool recursive = false)
        {
            object foundObject = null;
            RegistryKey registryKeyToCheck = null;
            try
            {
                registryKeyToCheck = Registry.LocalMachine.OpenSubKey(registryPathToSearch);
                if (registryKeyToCheck != null)
                {
                    string[] valueNames = registryKeyToCheck.GetValueNames();
                    foreach (string valueName in valueNames)
                    {
                        if (valueName.Equals(value))
                        {
                            location = registryPathToSearch;
                            foundObject = registryKeyToCheck.GetValue(value);
                            registryKeyToCheck.Close();
                            return foundObject;
                        }
                    }

                    if (recursive)
                    {
                        try
                        {
                            string[] subKeys = registryKeyToCheck.GetSubKeyNames();
                            // The key is closed before descending, so a deep tree does not hold
                            // one open handle per level while its subkeys are searched.
                            registryKeyToCheck.Close();

                            foreach (string subKey in subKeys)
                            {
                                // Path.Combine joins with a backslash on Windows, which is also
                                // the registry separator: SOFTWARE\A plus B gives SOFTWARE\A\B.
                                foundObject = Instance_FindRegValueHKLM(Log, Path.Combine(registryPathToSearch, subKey), value, out location, ref regAccesDenied, true);
                                if (foundObject != null)
                                    return foundObject;
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
                // Access denied only sets the shared flag; the caller's loop then moves on to the
                // next sibling subkey.
                regAccesDenied = true;
            }
            catch (Exception e)
            {
                Log.WriteLine(e);
                Log.WriteLine(e.StackTrace);
            }
            location = string.Empty;
            return null;
        }

        /// <summary>
        /// Returns the items of a REG_MULTI_SZ value as a list. An empty list comes back when the
        /// key is missing, access fails, the value is not a multi-string, or the value is missing.
        /// In that last case GetValue returns the defaultValue string, which the string[] cast
        /// rejects.
        /// </summary>
        public static List<string> GetRegValueMultiString(RegistryKey hiveKey, string keyPath, string valueName, string defaultValue)
        {
            List<string> retValue = new List<string>();
            try
            {
                RegistryKey regKey = hiveKey.OpenSubKey(keyPath);
                if (regKey != null)
                {
                    retValue = new List<string>((string[])regKey.GetValue(valueName, defaultValue));
                    regKey.Close();
                }
            }
            catch { }
            return retValue;
        }

        /// <summary>
        /// helper to add indention for consistency
        /// </summary>
        private static string AddIndent(int indent)
        {
            // Two spaces per level, so 3 gives six spaces; zero or a negative level gives an empty
            // string.
            string s = "";
            for (int i = 0; i < indent; i++)
            {
                s = s + "  ";
            }
            return s;
        }

        /// <summary>
        /// Appends one value's data to sw according to its .NET type and returns sw's whole text,
        /// so callers pass a fresh StringWriter to get just this value. Strings are quoted; Int32
        /// prints as dword: plus eight hex digits (255 gives dword:000000FF) and Int64 as qword:
        /// plus sixteen. String arrays print as multistring: with items joined by "; ", byte arrays
        /// go through ConvertFormatBinaryByteArray, and other types print their type name and a
        /// colon. The data is re-read from key by name, and o only feeds the default case. Errors
        /// are swallowed, leaving partial text.
        /// </summary>
        public static string DisplayRegistryItem(StringWriter sw, RegistryKey key, object o, string sType, string PropertyName, int indent)
        {
            try
            {
                switch (sType)
                {
                    case "System.String":
                        sw.WriteLine("\"" + key.GetValue(PropertyName) + "\"");
                        break;
                    case "System.Int32":
                        sw.WriteLine("dword:{0:X8}", key.GetValue(PropertyName));
                        break;
                    case "System.Int64":
                        sw.WriteLine("qword:{0:X16}", key.GetValue(PropertyName));
                        break;
                    case "System.String[]":
                        sw.Write("multistring:");
                        string[] aStrings = (string[])key.GetValue(PropertyName);
                        for (int i = 0; i < aStrings.Length; i++)
                        {
                            if (i == 0)
                                sw.Write(string.Format("{0}", aStrings[i]));
                            else
                                sw.Write(string.Format("; {0}", aStrings[i]));
                        }
                        sw.WriteLine();
                        break;
                    case "System.Byte[]":
                        byte[] b = (byte[])key.GetValue(PropertyName);
                        sw.Write(ConvertFormatBinaryByteArray(b));
                        sw.WriteLine();
                        break;
                    default:
                        sw.WriteLine(o.GetType().FullName + ":");
                        break;
                }
            }
            catch
            {
            }
            return sw.ToString();
        }

        /// <summary>
        /// Recursive function that traverses the Registry structures.
        /// </summary>
        public static string TraverseRegTree(StringWriter sw, RegistryKey key, int indent)
        {
            // Writes the key's full name, then each value sorted by name as "name"= followed by
            // its data, then each subkey recursively. Value lines and subkey names both sit one
            // level below the key. Each child is rendered into its own StringWriter and added with
            // WriteLine, so every value and subtree is followed by an extra line break. An
            // unreadable value, such as one whose data is null, is reported in sw and on the
            // console. A subkey that can't be opened is skipped silently. GetSubKeyNames itself
            // has no guard.
            sw.WriteLine(AddIndent(indent) + key.Name);
            indent++; // increase the indent to display values and subkeys.

            try
            {
                string[] aValueNames = key.GetValueNames();
                // Sorting by name means repeated dumps list values in the same order, whatever
                // order the registry returns them in.
                Array.Sort(aValueNames);

                foreach (string PropertyName in aValueNames)
                {
                    try
                    {
                        object o = key.GetValue(PropertyName);
                        string sType = o.GetType().FullName;
                        sw.Write(AddIndent(indent) + "\"" + PropertyName + "\"=");
                        sw.WriteLine(DisplayRegistryItem(new StringWriter(), key, o, sType, PropertyName, indent));
                    }
                    catch (Exception ex)
                    {
                        string sError = string.Format("Error reading reg key value. Message:{0}", ex.Message);
                        Console.Out.WriteLine(sError);
                        sw.WriteLine(sError);
                    }
                }
            }
            catch
            {
            }
            // The indent steps back here and forward again before the subkeys, so subkey names
            // line up with the value lines, one level below this key's name.
            indent--;// decrement the indent because we traverse subkeys next
            string[] aSubkeyNames = key.GetSubKeyNames();
            if (!aSubkeyNames.Length.Equals(0))
            {
                indent++;
                foreach (string Subkey in aSubkeyNames)
                {
                    try
                    {
                        string newPath = TraverseRegTree(new StringWriter(), key.OpenSubKey(Subkey), indent);
                        sw.WriteLine(newPath);
                    }
                    catch { }
                }
                indent--;
            }
            return sw.ToString();
        }

        /// <summary>
        /// Works like TraverseRegTree for a single value, but the "name"= line and the data go on
        /// separate lines, both one level below the key. A missing value makes o null, the type
        /// lookup throws, and only the key name is written.
        /// </summary>
        public static string TraverseSingleRegItem(StringWriter sw, RegistryKey key, string sProperty, int indent)
        {
            sw.WriteLine(AddIndent(indent) + key.Name);
            indent++; // increase the indent to display values and subkeys.

            //Get property name
            try
            {
                object o = key.GetValue(sProperty);
                string sType = o.GetType().FullName;
                sw.WriteLine(AddIndent(indent) + "\"" + sProperty + "\"=");
                sw.WriteLine(DisplayRegistryItem(new StringWriter(), key, o, sType, sProperty, indent));
            }
            catch
            {
            }
            indent--;
            return sw.ToString();
        }

        /// <summary>
        /// Lists the key and its sorted values like TraverseRegTree but never descends into
        /// subkeys. There is no per-value catch, so the first value that can't be read ends the
        /// listing; the values written before it stay in sw.
        /// </summary>
        public static string TraverseCutoffRegTree(StringWriter sw, RegistryKey key, int indent)
        {
            sw.WriteLine(AddIndent(indent) + key.Name);
            indent++; // increase the indent to display values and subkeys.

            try
            {
                string[] aValueNames = key.GetValueNames();
                Array.Sort(aValueNames);

                foreach (string PropertyName in aValueNames)
                {
                    object o = key.GetValue(PropertyName);
                    string sType = o.GetType().FullName;
                    sw.WriteLine(AddIndent(indent) + "\"" + PropertyName + "\"=");
                    sw.WriteLine(DisplayRegistryItem(new StringWriter(), key, o, sType, PropertyName, indent));
                }
            }
            catch
            {
            }
            indent--; // decrement the indent because we traverse subkeys next
            return sw.ToString();
        }

        /// <summary>
        /// Print the specified registry key, and all of its registry value sub-keys
        /// </summary>
        public static int PrintRegistryKeyPath(TextWriter textWriter, string regKeyPath, SearchOption searchOption, TextWriter objLog1)
        {
            // Resolves a text path such as HKLM\SOFTWARE\X and prints it with a depth limit of 10.
            // A path that can't be resolved prints "Key is null." and returns 0 lines.
            return Util.PrintRegistryKey(objLog1, textWriter, Util.RegistryKeyFromPath(regKeyPath, objLog1), 0, searchOption, 10);
        }

        /// <summary>
        /// Print the specified registry key, and all of its registry value sub-keys
        /// </summary>
        public static int PrintRegistryKey(TextWriter Log, TextWriter textWriter, RegistryKey regKey, int indentLevel, SearchOption searchOption, int maxDepth)
        {
            // Returns the number of lines counted for this key and everything below it: one for
            // the key name plus one per value name, whether or not that value printed anything.
            // The depth check comes after the name: with maxDepth 10, keys at levels 0 to 9 show
            // their values, a key at level 10 shows only its name, and nothing deeper is visited.
            // Subkeys are followed only for SearchOption.AllDirectories. Errors are logged with
            // the key name and end this key's listing, keeping the count so far.
            int line = 0;
            try
            {
                if (regKey == null)
                {
                    textWriter.WriteLine("Key is null.");
                    return line;
                }

                // The name line is written and counted even when the depth limit then stops all
                // further output for this key.
                textWriter.WriteLine(IndentString(regKey.Name, indentLevel)); line++;
                indentLevel++;
                if (indentLevel > maxDepth)
                {
                    Log.WriteLine("Max depth exceeded for PrintRegistryKey recursion. Level={0} MaxDepth={1}", indentLevel, maxDepth);
                    return line;
                }

                //Output the key's values
                string[] valueNames = regKey.GetValueNames();
                Array.Sort(valueNames);
                foreach (string valueName in valueNames)
                {
                    Util.PrintRegistryKeyvalue(Log, textWriter, regKey, valueName, indentLevel); line++;
                }

                //Output the sub-keys
                if (searchOption == SearchOption.AllDirectories)
                {
                    string[] subKeyNames = regKey.GetSubKeyNames();
                    foreach (string subkeyName in subKeyNames)
                    {
                        // A subkey that no longer exists comes back null and is skipped. One the
                        // process may not read throws SecurityException instead, which the catch
                        // below turns into a log line that ends this key's subkey loop.
                        RegistryKey subKey = regKey.OpenSubKey(subkeyName);
                        if (subKey != null)
                            line += Util.PrintRegistryKey(Log, textWriter, subKey, indentLevel, searchOption, maxDepth);
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
                Log.WriteLine("Access denied accessing RegKey: {0}", regKey);
            }
            catch (Exception)
            {
                Log.WriteLine("Failed to access RegKey: {0}", regKey);
            }
            return line;
        }

        /// <summary>
        /// Writes one value as tab-indented text. Strings print as name=text, Int32 as name=dword:
        /// with eight hex digits, and Int64 as name=qword: with sixteen. Multi-strings and binary
        /// data print a multistring: or hex: tag without the value name. A null value writes
        /// nothing. Example: bytes 01 02 FF at level 1 give a tab, "hex:", two tabs, then "01, 02,
        /// FF". Errors go to Log.
        /// </summary>
        public static void PrintRegistryKeyvalue(TextWriter Log, TextWriter textWriter, RegistryKey regKey, string valueName, int indentLevel)
        {
            try
            {
                object o = null;
                // The empty value name is the key's default value. GetValue(null) reads that same
                // slot, and the "(Default)" label keeps the printed line readable.
                if (valueName.Equals(string.Empty))
                {
                    valueName = "(Default)";
                    o = regKey.GetValue(null);
                }
                else
                {
                    o = regKey.GetValue(valueName);
                }

                if (o == null)
                {
                    return;
                }
                string sType = o.GetType().ToString();

                switch (sType)
                {
                    case "System.String":
                        textWriter.WriteLine(IndentString(string.Format("{0}={1}", valueName, o.ToString()), indentLevel));
                        break;
                    case "System.Int32":
                        textWriter.WriteLine(IndentString(string.Format("{0}={1}", valueName, string.Format("dword:{0:X8}", o)), indentLevel));
                        break;
                    case "System.Int64":
                        textWriter.WriteLine(IndentString(string.Format("{0}={1}", valueName, string.Format("qword:{0:X16}", o)), indentLevel));
                        break;
                    case "System.String[]":
                        textWriter.Write(IndentString("multistring:", indentLevel));
                        string[] aStrings = (string[])regKey.GetValue(valueName);
                        for (int i = 0; i < aStrings.Length; i++)
                        {
                            if (i == 0)
                                textWriter.Write(IndentString(string.Format("{0}", aStrings[i]), indentLevel + 1));
                            else
                                textWriter.Write(string.Format("; {0}", aStrings[i]));
                        }
                        textWriter.WriteLine();
                        break;
                    case "System.Byte[]":
                        textWriter.Write(IndentString("hex:", indentLevel));
                        byte[] b = (byte[])regKey.GetValue(valueName);
                        for (int i = 0; i < b.Length; i++)
                        {
                            // All bytes stay on one line. A byte at a multiple of 16, other than
                            // the first, only gets extra tabs through IndentString in front of its
                            // ", XX".
                            switch (i % 16)
                            {
                                case 0:
                                    if (i == 0)
                                        textWriter.Write(IndentString(string.Format("{0:X2}", b[i]), indentLevel + 1));
                                    else
                                        textWriter.Write(IndentString(string.Format(", {0:X2}", b[i]), indentLevel + 1));
                                    break;
                                case 15:
                                    if (i + 1 == b.Length)
                                        textWriter.Write(", {0:X2}", b[i]);
                                    else
                                        textWriter.Write(", {0:X2}", b[i]);
                                    break;
                                default:
                                    textWriter.Write(", {0:X2}", b[i]);
                                    break;
                            }
                        }
                        textWriter.WriteLine();
                        break;
                    default:
                        textWriter.WriteLine(IndentString(o.GetType().FullName, indentLevel));
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }
        }

        /// <summary>
        /// Prefixes one tab per level, so level 2 gives two tabs. A negative level makes the string
        /// constructor throw, and the catch then returns the text without indent.
        /// </summary>
        private static string IndentString(string sourceString, int indentLevel)
        {
            try
            {
                if (indentLevel == 0)
                    return sourceString;
                return string.Format("{0}{1}", new string('\t', indentLevel), sourceString);
            }
            catch { }

            return sourceString;
        }

        /// <summary>
        /// Parse the hive key from the string and return the proper Microsoft.Win32.RegistryKey.
        /// </summary>
        public static RegistryKey RegistryKeyFromPath(string regKeyPath, TextWriter objLog1)
        {
            // The part before the first backslash names the hive, and the rest is opened read-only
            // beneath it. An unknown hive, or a bare hive such as "HKLM" with no subkey, is logged
            // and gives null. A subkey that doesn't exist gives null with no log line. Closing the
            // returned key is left to the caller.
            try
            {
                string[] regKeyParts = regKeyPath.Split('\\');
                RegistryKey regHiveKey = Util.RegistryHiveKeyFromAbbreviation(regKeyParts[0]);
                if (regHiveKey == null)
                {
                    objLog1.WriteLine("Registry hive portion \"{0}\", of the reg key path is not recognized.", regKeyParts[0]);
                    return null;
                }
                // A path longer than its first part has a backslash after the hive. Remove drops
                // the hive and that backslash, so "HKCU\Software" opens "Software" under
                // CurrentUser.
                if (regKeyParts[0].Length < regKeyPath.Length)
                {
                    return regHiveKey.OpenSubKey(regKeyPath.Remove(0, regKeyParts[0].Length + 1));
                }
                else
                    objLog1.WriteLine("Unable to parse path from \"{0}\"", regKeyPath);
                return null;
            }
            catch (Exception ex)
            {
                objLog1.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// Return the corresponding Microsoft.Win32.RegistryKey whole registry hive from the abbreviaiton
        /// </summary>
        public static RegistryKey RegistryHiveKeyFromAbbreviation(string registryHiveKeyAbbreviation)
        {
            // Only these five short forms are recognised, in any letter case ("hklm" works). Full
            // names such as HKEY_LOCAL_MACHINE return null.
            switch (registryHiveKeyAbbreviation.ToUpper())
            {
                case "HKCR": return Registry.ClassesRoot;
                case "HKCU": return Registry.CurrentUser;
                case "HKLM": return Registry.LocalMachine;
                case "HKU": return Registry.Users;
                case "HKCC": return Registry.CurrentConfig;
                default: return null;

            }
        }

        /// <summary>
        /// Return list of files that match the pattern in SearchPattern in starting folder and below it depending of SearchOption.
        /// If permission denied on a folder, skip it.
        /// If invalid folder, skip it.
        /// </summary>
        public static string[] GetFiles(string rootPath, string searchPattern, SearchOption searchOption)
        {
            // Walks the tree with an explicit stack instead of recursion, so a deep folder tree
            // cannot exhaust the call stack, and a folder that can't be read is skipped without
            // ending the walk. Files are listed as each folder is popped. Because subfolders are
            // pushed in listing order, the last one listed is searched next, so results are
            // grouped by folder but not sorted. A missing root gives an empty array.
            var stackFindFilePatternPath = new Stack<string>();
            var lstFindFilePatternAbsoluteFileName = new List<string>();
            stackFindFilePatternPath.Push(rootPath);

            while (stackFindFilePatternPath.Count != 0)
            {
                string path = stackFindFilePatternPath.Pop();


                string[] filePath = null;

                try
                {
                    if (Directory.Exists(path))//Do not call getfile if directory does not exist
                    {
                        filePath = Directory.GetFiles(path, searchPattern);//Either it will throw exception due to access denied or return zero size array.
                    }
                }
                catch
                {
                    // ignored if result is UnauthorizedAccessExceptions or PathTooLongException
                }
                if (filePath != null && filePath.Length > 0)
                {
                    foreach (string s1 in filePath)
                        lstFindFilePatternAbsoluteFileName.Add(s1);
                }

                try
                {
                    // Subfolders are listed in a separate try, so a folder whose files couldn't be
                    // listed can still be descended into.
                    if (searchOption == SearchOption.AllDirectories && Directory.Exists(path))
                    {
                        filePath = Directory.GetDirectories(path);
                        foreach (string filename in filePath)
                        {
                            stackFindFilePatternPath.Push(filename);
                        }
                    }
                }
                catch { }

            }
            //return absolutefilenames
            return lstFindFilePatternAbsoluteFileName.ToArray();
        }

        /// <summary>
        /// Deletes the files first, then each subfolder through recursion, then the folder itself.
        /// The recursive DelTree logs its own failures instead of throwing, so the retry loop
        /// around it normally runs only once. Everything that goes wrong, including a final delete
        /// that fails because files remain, is logged rather than thrown.
        /// </summary>
        public static void DelTree(string path, TextWriter Log)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Log.WriteLine("The directory \"{0}\" was not found.", path);
                    return;
                }


                foreach (string file in Directory.GetFiles(path))
                {
                    int iCount = 0;
                    while (true) //Retry to delete the file for maximum of 5 times.
                    {
                        try
                        {
                            File.Delete(file);
                            break;
                        }
                        catch (Exception ex_1)
                        {
                            Log.WriteLine(ex_1);
                            Log.WriteLine(string.Format("Error in Deleting the file{0}", file));
                            // iCount reaches 6 on the sixth failure, so each file gets six
                            // attempts in all, one straight after another with no pause.
                            if (((iCount = iCount + 1)) > 5)
                            {
                                break;
                            }
                            else
                            {
                                Log.WriteLine(string.Format("{0}Retry Deleting the file", iCount));
                            }
                        }
                    }
                }
                foreach (string directory in Directory.GetDirectories(path))
                {
                    int iCount = 0;
                    while (true)//Retry to delete the directory for maximum of 5 times.
                    {
                        try
                        {
                            DelTree(directory, Log);
                            break;
                        }
                        catch (Exception ex_1)
                        {
                            Log.WriteLine(ex_1);
                            Log.WriteLine(string.Format("Error in Deleting the Directory{0}", directory));
                            if (((iCount = iCount + 1)) > 5)
                            {
                                break;
                            }
                            else
                            {
                                Log.WriteLine(string.Format("{0}Retry Deleting the Directory", iCount));
                            }
                        }
                    }
                }
                // The process's current directory is first moved to the parent, because Windows
                // will not remove a folder that is this process's current directory. The change
                // stays in effect for the whole process after this call.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(path));
                // Directory.Delete without recursion fails if any file or subfolder survived the
                // loops above; the catch logs that failure.
                Directory.Delete(path);
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }

        }

        /// <summary>
        /// Runs fileName with no arguments and copies every output line, blank lines included, to
        /// tw.
        /// </summary>
        public static bool ExecuteProcess(string fileName, TextWriter tw)
        {
            return ExecuteProcess(fileName, string.Empty, tw, false);
        }

        public static bool ExecuteProcess(string fileName, string arguments, TextWriter tw)
        {
            return ExecuteProcess(fileName, arguments, tw, false);
        }

        /// <summary>
        /// A list of commands runs through ExecuteProcessPSOld, which types them into PowerShell
        /// inside cmd.exe. There, fileName appears only in error messages.
        /// </summary>
        public static bool ExecuteProcess(string fileName, List<string> arguments, TextWriter tw)
        {
            return ExecuteProcessPSOld(fileName, arguments, tw, false);
        }

        /// <summary>
        /// Attempts to execute a process and waits for 5 minutes to give it time to complete. useful for pnputil and certinstall.
        /// </summary>
        /// <returns>True if the process returned a 0 for a successful execution, or false if anything else happens.</returns>
        public static bool ExecuteProcess(string fileName, string arguments, TextWriter tw, bool skipBlanks)
        {
            // Standard output is read line by line on this thread until the stream ends, so the
            // five-minute limit only starts once the process has closed its output. A process that
            // keeps its output open and never exits holds this thread in the read loop. A timeout
            // or a non-zero exit code becomes an exception, which the catch turns into one error
            // line in tw and a false result.
            Process process = new Process();
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = fileName;
                // Trim removes every double quote at either end of the whole argument string, not
                // per argument. "\"-File a.ps1\"" becomes -File a.ps1, and a string ending in a
                // quoted path such as -File "C:\a b.ps1" loses its closing quote.
                process.StartInfo.Arguments = arguments.Trim('"');
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();

                do
                {
                    // The line is read before EndOfStream is checked. A process with no output
                    // therefore still produces one null read, which the non-skipping branch writes
                    // as an empty line.
                    string sLine = process.StandardOutput.ReadLine();
                    if (skipBlanks)
                    {
                        if (sLine != null && !string.IsNullOrWhiteSpace(sLine.Trim()))
                        {
                            tw.WriteLine(sLine);
                        }
                    }
                    else
                    {
                        tw.WriteLine(sLine);
                    }

                } while (!process.StandardOutput.EndOfStream);

                TimeSpan maxExeTimeSpan = new TimeSpan(0, 5, 0);
                if (!process.WaitForExit((int)maxExeTimeSpan.TotalMilliseconds))
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", maxExeTimeSpan));
                }
                else
                {
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }
                    
                }
                tw.WriteLine();
            }
            catch (Exception e)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Attempts to execute a process and waits for it to complete.
        /// </summary>
        /// <returns>True if the process could be started and waited for, or false if anything else happens.</returns>
        public static bool ExecuteProcess(string exeFileName, string arguments)
        {
            // Waits with no time limit and ignores the exit code, so true means only that the
            // process started and ended. Errors are printed to the console, not to a log writer.
            Process process = new Process();
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = exeFileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = false;
                process.Start();
                process.WaitForExit();
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Error executing process {0} - {1}", exeFileName, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Attempts to execute a process and writes its output to a file.
        /// </summary>
        /// <param name="exeFileName">Filename to execute</param>
        /// <param name="arguments">Sommand line arguments to the filename being ran.</param>
        /// <param name="outputFile">the file to capture the output from the filenae</param>
        public static bool ExecuteProcess(string exeFileName, string arguments, string outputFile)
        {
            // Runs exeFileName with a visible console window and writes each standard-output line
            // to outputFile. The file is created or truncated and stays readable by others while
            // it is written. The exit code is ignored and there is no time limit. Start or file
            // errors are printed to the console and give false. A process with no output still
            // leaves one empty line in the file, from the first null read.
            Process process = new Process();
            string sTmp = string.Empty;
            try
            {
                FileStream outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.Read);
                StreamWriter sw = new StreamWriter(outputStream);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = exeFileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = false;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();

                do
                {
                    sTmp = process.StandardOutput.ReadLine();
                    sw.WriteLine(sTmp);
                }
                while (!process.StandardOutput.EndOfStream);
                process.WaitForExit();
                sw.Flush();
                sw.Close();
                outputStream.Close();
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Error executing process {0} - {1}", exeFileName, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Attempts to execute a process with a working directory and waits for 5 minutes to give it time to complete.
        /// </summary>
        /// <returns>True if the process returned a 0 for a successful execution, or false if anything else happens.</returns>
        public static bool ExecuteProcess(string fileName, string workingDir, string arguments, TextWriter tw, bool skipBlanks)
        {
            // Same contract as the four-argument version, with a working directory added and
            // standard error captured too. Error text is written to tw after the output lines, and
            // a non-zero exit code or a timeout gives false.
            Process process = new Process();
            string strLine = string.Empty;
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments.Trim('"');
                process.StartInfo.WorkingDirectory = workingDir;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();

                // stderr is read on a task while stdout is read below, so a process that fills
                // either pipe cannot stall both sides.
                Task<string> errorsTask = process.StandardError.ReadToEndAsync();

                do
                {
                    if (skipBlanks)
                    {
                        strLine = process.StandardOutput.ReadLine();
                        if ((strLine != null) && (!strLine.Trim().Equals(string.Empty)))
                        {
                            tw.WriteLine(strLine);
                        }
                    }
                    else
                    {
                        tw.WriteLine(process.StandardOutput.ReadLine());
                    }
                } while (!process.StandardOutput.EndOfStream);
                // Result blocks until standard error is closed, which normally happens when the
                // process exits. So this wait completes before the timed WaitForExit below starts.
                string errors = errorsTask.Result;
                TimeSpan maxExeTimeSpan = new TimeSpan(0, 5, 0);

                if (!process.WaitForExit((int)maxExeTimeSpan.TotalMilliseconds))
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", maxExeTimeSpan));
                }
                else
                {
                    if (!string.IsNullOrEmpty(errors))
                        tw.WriteLine(errors);
                    
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }
                }
                if (!string.IsNullOrEmpty(errors))
                    tw.WriteLine(errors);

                tw.WriteLine();
            }
            catch (Exception e)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, e.Message);
                return false;
            }
            return true;
        }

        //Execute commands in PowerShell
        public static bool ExecuteProcessPS(string arguments, string filepath, List<string> mylist, out string datetime1)
        {
            // Runs arguments as the command line of powershell.exe through RunPowershellCmd1, then
            // appends each non-empty output line to filepath and to mylist in order. datetime1
            // receives the start time as local-culture text. If PowerShell can't be run or exits
            // with a non-zero code, nothing is written and the result is still true. False comes
            // only from an exception, such as a failure to open filepath.
            Process process = new Process();
            var outputCommands = string.Empty;
            datetime1 = string.Empty;
            try
            {
                
                var now = DateTime.Now.ToString();
                datetime1 = now;

                StringWriter objErrOut = new StringWriter();
                // The PowerShell output is gathered into a string first, then split into lines.
                // Empty lines are dropped before the file and the list are written.
                bool bStatus = RunPowershellCmd1(arguments, objErrOut);

                if (bStatus)
                {
                    //create logfile for each command output
                    StreamWriter sw_1 = File.AppendText(filepath);

                    //split the output of the command into lines
                    var lines = objErrOut.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var line in lines)
                    {
                        sw_1.WriteLine(line);
                        mylist.Add(line);
                    }
                    sw_1.Flush();
                    sw_1.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error executing process {0} - {1}", "(PowerShellCallForWMI)PowerShell_CMD.exe", e.Message);
                return false;
            }
            return true;
        }
        
        //Execute commands in PowerShell
        public static bool ExecuteProcess(string exeFileName, string arguments, string filepath, List<string> mylist, out string datetime1)
        {
            // Starts exeFileName directly, appends each non-blank output line to filepath and
            // mylist as it arrives, then waits for exit with no time limit. The exit code is
            // ignored, so true means the process ran and its output was copied. Errors are printed
            // to the console and give false. datetime1 is set to the start time as local-culture
            // text before the process starts.
            Process process = new Process();
            var outputCommands = string.Empty;
            datetime1 = string.Empty;
            try
            {
                var now = DateTime.Now.ToString();
                datetime1 = now;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = exeFileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                //create logfile for each command output
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    //capture the output of the command in a string
                    do
                    {
                        outputCommands = process.StandardOutput.ReadLine();
                        //add the output of the command in logfile
                        if (outputCommands != null && !outputCommands.Trim().Equals(string.Empty))
                        {
                            sw.WriteLine(outputCommands);
                            mylist.Add(outputCommands);
                        }
                    }
                    while (!process.StandardOutput.EndOfStream);
                }

                process.WaitForExit();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error executing process {0} - {1}", exeFileName, e.Message);
                return false;
            }
            return true;
        }

        public static bool ExecuteProcessPSOld(string fileName, List<string> arguments, TextWriter tw, bool skipBlanks)
        {
            // Starts cmd.exe and types powershell into it, then each command with its outer quotes
            // trimmed, a blank line, and exit twice: the first exit leaves PowerShell, the second
            // leaves cmd. Closing standard input afterwards lets both shells see end of input.
            // Output arrives on thread-pool threads through OutputDataReceived, and non-blank
            // lines go to tw as they come. fileName is used only in the error message, and the
            // exit code checked is cmd's.
            Process process = new Process();
            string line = string.Empty;
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.CreateNoWindow = false;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived +=
                    delegate (object sender, DataReceivedEventArgs e)
                    {
                        line = e.Data;
                        if ((line != null) && (!line.Trim().Equals(string.Empty)))
                            tw.WriteLine(line);
                    };

                process.Start();
                // BeginOutputReadLine must come after Start. From here on, output lines reach the
                // handler while this thread writes to standard input, so neither side stalls on a
                // full pipe.
                process.BeginOutputReadLine();
                process.StandardInput.WriteLine("powershell");

                // Call all the arguments(commands) which are .ps1 files. 
                foreach (var commands in arguments)
                {
                    process.StandardInput.WriteLine(commands.Trim('"'));
                }

                process.StandardInput.WriteLine(string.Empty);// this blank line is required or the commands will be buffered
                process.StandardInput.WriteLine("exit");
                process.StandardInput.WriteLine("exit");
                process.StandardInput.Flush();
                process.StandardInput.Close();
                TimeSpan maxExeTimeSpan = new TimeSpan(0, 5, 0);
                if (!process.WaitForExit((int)maxExeTimeSpan.TotalMilliseconds))
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", maxExeTimeSpan));
                }
                else
                {
                    // When the timed wait succeeds, this untimed WaitForExit also waits until the
                    // asynchronous output events have been handled. Every output line is therefore
                    // in tw before the closing blank line is written.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }
                }
                tw.WriteLine();
            }
            catch (Exception e)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, e.Message);
                return false;
            }
            return true;
        }

        public static bool CheckExcludeLines(string line)
        {
            string[] arrExclude = { "PS", "Windows", "Copyright", "Try", "Microsoft", "(c)" };
            string[] arrExcludeEndStr = { "https://aka.ms/PSWindows" };

            bool bstartReturnVal = true;

            foreach (var item in arrExclude)
            {
                if (line.StartsWith(item) == true)
                {
                    bstartReturnVal = false;
                    break;
                }
            }

            foreach (var item in arrExcludeEndStr)
            {
                if (line.Trim().EndsWith(item) == true)
                {
                    bstartReturnVal = false;
                    break;
                }
            }

            if (bstartReturnVal == true)
            {
                if (line.Contains(@":\"))
                    bstartReturnVal = false;
            }


            return bstartReturnVal;
        }

        //Execute commands in PowerShell
        public static bool ExecuteProcessNew(string fileName, string WorkingDir, string arguments, TextWriter tw, bool skipBlanks)
        {
            // Starts fileName, which must read commands from standard input, since all the work is
            // typed into it. The input is two execution-policy queries, three Process-scope
            // Set-ExecutionPolicy lines, the arguments line, a blank line and exit. A background
            // task copies non-blank output lines to tw, so blank lines are always dropped.
            // Standard input is left open, so the process ends only through that exit line.
            Process process = new Process();
            string line = string.Empty;
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = fileName;
                process.StartInfo.WorkingDirectory = WorkingDir;

                process.StartInfo.CreateNoWindow = true;//same as WindowStyle = ProcessWindowStyle.Hidden 
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;

                process.Start();
                System.IO.StreamReader sr = process.StandardOutput;
                //read strems async
                Task reader = Task.Run(() =>
                {
                    // The reader task writes to tw from another thread. When the process ends in
                    // time, the caller waits for this task before it writes to tw again.
                    while (true)
                    {
                        try
                        {
                            // EndOfStream blocks until data or the end of output is available, so
                            // the task waits here rather than spinning while the process is quiet.
                            if (sr.EndOfStream)
                                break;

                            line = sr.ReadLine();
                            if ((line != null) && (!line.Trim().Equals(string.Empty)))
                            {
                                tw.WriteLine(line);
                            }
                        }
                        catch
                        {

                        }
                    }
                });

                // The two Get-ExecutionPolicy lines print the current policy and the list of
                // policies by scope. Those replies appear in tw ahead of the command's own output.
                process.StandardInput.WriteLine("Get-ExecutionPolicy");
                process.StandardInput.WriteLine(string.Empty);
                process.StandardInput.WriteLine("Get-ExecutionPolicy -l");
                process.StandardInput.WriteLine(string.Empty);
                // Each Set-ExecutionPolicy line uses -Scope Process, so the change lasts only for
                // this PowerShell process and leaves the machine and user policies unchanged.
                process.StandardInput.WriteLine("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force");
                process.StandardInput.WriteLine("Set-ExecutionPolicy -ExecutionPolicy AllSigned -Scope Process");
                process.StandardInput.WriteLine(" Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process ");
                process.StandardInput.WriteLine(arguments);

                process.StandardInput.WriteLine(string.Empty);// this blank line is required or the commands will be buffered

                //exit powershell sub-process
                process.StandardInput.WriteLine("exit");


                TimeSpan maxExeTimeSpan = new TimeSpan(0, 5, 0);
                if (!process.WaitForExit((int)maxExeTimeSpan.TotalMilliseconds))
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", maxExeTimeSpan));
                }
                else
                {
                    // The reader task has written the last line to tw once it ends.
                    reader.Wait();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... PowerShell command");
                    }
                }
                tw.WriteLine();
            }
            catch (Exception e)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, e.Message);
                return false;
            }
            return true;
        }
        //Execute commands in PowerShell
        public static bool ExecuteProcessNew1(string fileName, string WorkingDir, string arguments, TextWriter tw, bool skipBlanks)
        {
            // Works like ExecuteProcessNew, but sends a blank line after each policy command and,
            // after setting the Process-scope policy, starts a second powershell.exe with
            // arguments as its command line from inside the first. The nested process writes to
            // the same standard output, so its lines reach tw through the reader task.
            Process process = new Process();
            string line = string.Empty;
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = fileName;
                process.StartInfo.WorkingDirectory = WorkingDir;

                process.StartInfo.CreateNoWindow = true;//same as WindowStyle = ProcessWindowStyle.Hidden 
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;

                process.Start();
                System.IO.StreamReader sr = process.StandardOutput;

                //read streams async
                Task reader = Task.Run(() =>
                {
                    while (true)
                    {
                        try
                        {
                            if (sr.EndOfStream)
                                break;

                            line = sr.ReadLine();
                            if ((line != null) && (!line.Trim().Equals(string.Empty)))
                            {
                                tw.WriteLine(line);
                            }
                        }
                        catch
                        {

                        }
                    }
                });

                process.StandardInput.WriteLine("Get-ExecutionPolicy");
                process.StandardInput.WriteLine("");
                process.StandardInput.WriteLine("Get-ExecutionPolicy -l");
                process.StandardInput.WriteLine("");
                process.StandardInput.WriteLine("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force");
                process.StandardInput.WriteLine("");
                process.StandardInput.WriteLine("powershell.exe " + arguments);

                process.StandardInput.WriteLine("");// this blank line is required or the commands will be buffered

                //exit powershell sub-process
                process.StandardInput.WriteLine("exit");


                TimeSpan maxExeTimeSpan = new TimeSpan(0, 5, 0);
                if (!process.WaitForExit((int)maxExeTimeSpan.TotalMilliseconds))
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", maxExeTimeSpan));
                }
                else
                {
                    // The reader task has written the last line to tw once it ends.
                    reader.Wait();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... PowerShell command");
                    }
                }
                tw.WriteLine();
            }
            catch (Exception e)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, e.Message);
                return false;
            }
            return true;
        }

        //Execute commands in PowerShell
        public static bool ExecuteProcessPsNew(string fileName, string workingDir, List<string> arguments, TextWriter tw, bool skipBlanks)
        {
            // Uses the same cmd.exe-then-powershell sequence as ExecuteProcessPSOld, adding a
            // working directory, no console window and the CheckExcludeLines filter. Banner,
            // prompt and drive-path lines therefore never reach tw.
            Process process = new Process();
            string line = string.Empty;
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.WorkingDirectory = workingDir;
                process.StartInfo.CreateNoWindow = true;//same as WindowStyle = ProcessWindowStyle.Hidden 
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;

                process.OutputDataReceived +=
                    delegate (object sender, DataReceivedEventArgs e)
                    {
                        line = e.Data;
                        if ((line != null) && (!line.Trim().Equals(string.Empty)) && (CheckExcludeLines(line) == true))
                            tw.WriteLine(line);
                    };

                process.Start();
                process.BeginOutputReadLine();
                process.StandardInput.WriteLine("powershell");

                // Call all the arguments(commands) which are .ps1 files. 
                foreach (var commands in arguments)
                {
                    process.StandardInput.WriteLine(commands.Trim('"'));
                }

                process.StandardInput.WriteLine("");// this blank line is required or the commands will be buffered

                //exit powershell sub-process
                process.StandardInput.WriteLine("exit");
                //exit cmd shell
                process.StandardInput.WriteLine("exit");
                process.StandardInput.Flush();
                process.StandardInput.Close();

                TimeSpan maxExeTimeSpan = new TimeSpan(0, 5, 0);
                if (!process.WaitForExit((int)maxExeTimeSpan.TotalMilliseconds))
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", maxExeTimeSpan));
                }
                else
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }
                }
                tw.WriteLine();
            }
            catch (Exception e)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, e.Message);
                return false;
            }
            return true;
        }
        public static bool ExecuteProcessPsNew_01(string fileName, string workingDir, List<string> arguments, TextWriter tw, bool skipBlanks)
        {
            // Starts the powershell.exe found by PowershellPath_1 directly rather than through
            // cmd.exe, so no powershell line is typed, and the first exit ends PowerShell itself.
            // Standard input is flushed but not closed, so that exit line is what ends the
            // process. If the path lookup fails, the empty FileName makes Start throw and the
            // method returns false.
            Process process = new Process();
            string line = string.Empty;
            try
            {
                StringWriter sw = new StringWriter();
                string sPowershellPath = PowershellPath_1(sw);

                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = sPowershellPath;
                process.StartInfo.WorkingDirectory = workingDir;
                process.StartInfo.CreateNoWindow = true;//same as WindowStyle = ProcessWindowStyle.Hidden 
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;

                process.OutputDataReceived +=
                    delegate (object sender, DataReceivedEventArgs e)
                    {
                        line = e.Data;
                        if ((line != null) && (!line.Trim().Equals(string.Empty)) && (CheckExcludeLines(line) == true))
                        {
                            tw.WriteLine(line);
                        }
                    };

                process.Start();
                process.BeginOutputReadLine();
                // Call all the arguments(commands) which are .ps1 files. 
                foreach (var commands in arguments)
                {
                    process.StandardInput.WriteLine(commands.Trim('"'));
                }

                process.StandardInput.WriteLine("");// this blank line is required or the commands will be buffered

                //exit powershell sub-process
                process.StandardInput.WriteLine("exit");
                //exit cmd shell
                process.StandardInput.WriteLine("exit");

                process.StandardInput.Flush();

                TimeSpan maxExeTimeSpan = new TimeSpan(0, 5, 0);
                if (!process.WaitForExit((int)maxExeTimeSpan.TotalMilliseconds))
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", maxExeTimeSpan));
                }
                else
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }
                }
                tw.WriteLine();
            }
            catch (Exception e)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, e.Message);
                return false;
            }
            return true;
        }

        //Execute commands in PowerShell
        public static bool ExecuteProcessPsNew_WithExecutionPolicy(string fileName, string workingDir, List<string> arguments, TextWriter tw, string PSExeFileName, bool skipBlanks)
        {
            // Lines that pass CheckExcludeLines go to the local buffer sw2 until bFirstStream is
            // set, and to tw after that, so the early output is kept out of the main log. The two
            // three-second pauses give PowerShell time to run the policy commands and emit that
            // output before the switch. The policy commands use >> to redirect to PSExeFileName
            // relative to PowerShell's current folder, workingDir, while sw2 is appended at the
            // end to PSExeFileName under ToolPath. The two land in one file only when those
            // folders are the same.
            Process process = new Process();
            StringWriter sw2;
            bool bFirstStream = false;
            string line = string.Empty;
            try
            {
                StringWriter sw = new StringWriter();
                sw2 = new StringWriter();
                bFirstStream = false;
                string sPowershellPath = PowershellPath_1(sw);

                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = sPowershellPath;
                process.StartInfo.WorkingDirectory = workingDir;
                process.StartInfo.CreateNoWindow = true;//same as WindowStyle = ProcessWindowStyle.Hidden 
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;

                process.OutputDataReceived +=
                    delegate (object sender, DataReceivedEventArgs e)
                    {
                        line = e.Data;
                        if ((line != null) && (!line.Trim().Equals(string.Empty)) && (CheckExcludeLines(line) == true))
                        {
                            if (!bFirstStream)
                                sw2.WriteLine(line);
                            else
                                tw.WriteLine(line);
                        }
                    };

                process.Start();
                process.BeginOutputReadLine();

                process.StandardInput.WriteLine(string.Format("  Get-ExecutionPolicy  >> {0}", PSExeFileName));
                process.StandardInput.WriteLine(string.Format(
                  "  Get-ExecutionPolicy -l >> {0}", PSExeFileName));
                process.StandardInput.WriteLine(string.Format(
                 "  Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force   >> {0}", PSExeFileName));
                process.StandardInput.WriteLine(string.Format(
                  "  Set-ExecutionPolicy -ExecutionPolicy AllSigned -Scope Process  >> {0}", PSExeFileName));
                process.StandardInput.WriteLine(string.Format(
                " Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process  >> {0}", PSExeFileName));
                Thread.Sleep(3000);

                process.StandardInput.WriteLine("");
                Thread.Sleep(3000);
                bFirstStream = true;

                // Call all the arguments(commands) which are .ps1 files. 
                foreach (var commands in arguments)
                {
                    process.StandardInput.WriteLine(commands.Trim('"'));
                }

                process.StandardInput.WriteLine("");// this blank line is required or the commands will be buffered

                //exit powershell sub-process
                process.StandardInput.WriteLine("exit");
                //exit cmd shell
                process.StandardInput.WriteLine("exit");

                process.StandardInput.Flush();

                TimeSpan maxExeTimeSpan = new TimeSpan(0, 5, 0);
                if (!process.WaitForExit((int)maxExeTimeSpan.TotalMilliseconds))
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", maxExeTimeSpan));
                }
                else
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }
                }
                tw.WriteLine();
                try
                {
                    // Appends the buffered early output. Any failure here is ignored and does not
                    // change the result.
                    StreamWriter sw_1 = new StreamWriter(Path.Combine(ToolPath, PSExeFileName), true);
                    sw_1.Write(sw2.ToString());
                    sw_1.Flush();
                    sw_1.Close();
                }
                catch
                {

                }
            }
            catch (Exception e)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, e.Message);
                return false;
            }
            return true;
        }

        //Execute commands in PowerShell
        public static bool ExecuteProcessPsNew1All(string fileName, string workingDir, List<string> arguments, TextWriter tw, bool skipBlanks)
        {
            // Follows the same sequence as ExecuteProcessPsNew, and also prints each command's
            // second space-separated word to the console: "-File C:\s\a.ps1" prints C:\s\a.ps1. A
            // command without a space throws inside the inner try and prints nothing.
            Process process = new Process();
            string line = string.Empty;
            ProcessStartInfo processstar = new ProcessStartInfo();
            try
            {
                processstar.UseShellExecute = false;
                processstar.FileName = "cmd.exe";
                processstar.WorkingDirectory = workingDir;
                processstar.CreateNoWindow = false;
                processstar.WindowStyle = ProcessWindowStyle.Hidden;
                processstar.RedirectStandardInput = true;
                processstar.RedirectStandardOutput = true;
                process.StartInfo = processstar;

                process.OutputDataReceived +=
                    delegate (object sender, DataReceivedEventArgs e)
                    {
                        line = e.Data;
                        if ((line != null) && (!line.Trim().Equals(string.Empty)) && (CheckExcludeLines(line) == true))
                            tw.WriteLine(line);
                    };

                process.Start();
                process.BeginOutputReadLine();
                process.StandardInput.WriteLine("powershell");

                // Call all the arguments(commands) which are .ps1 files. 
                foreach (var commands in arguments)
                {
                    process.StandardInput.WriteLine(commands.Trim('"'));
                    try
                    {
                        Console.WriteLine(commands.Split(new string[] { " " }, StringSplitOptions.None)[1]);
                    }
                    catch
                    {

                    }
                }

                process.StandardInput.WriteLine("");// this blank line is required or the commands will be buffered

                //exit powershell sub-process
                process.StandardInput.WriteLine("exit");
                //exit cmd shell
                process.StandardInput.WriteLine("exit");
                process.StandardInput.Flush();
                process.StandardInput.Close();


                // Fifteen minutes, three times the limit of the other runners, counted from the
                // moment all commands have been written.
                TimeSpan maxExeTimeSpan = new TimeSpan(0, 15, 0);
                if (!process.WaitForExit((int)maxExeTimeSpan.TotalMilliseconds))
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", maxExeTimeSpan));
                }
                else
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }
                }
                tw.WriteLine();
            }
            catch (Exception e)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, e.Message);
                return false;
            }
            return true;
        }


        public static bool ExecuteProcessNewPS(string fileName, string arguments, TextWriter tw, bool skipBlanks)
        {
            // Behaves like the four-argument ExecuteProcess: output is read on this thread, quotes
            // are trimmed from both ends of arguments, the five-minute wait starts after output
            // ends, and a non-zero exit code is reported as false.
            Process process = new Process();
            string sLine = string.Empty;
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments.Trim('"');
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();

                do
                {
                    if (skipBlanks)
                    {
                        sLine = process.StandardOutput.ReadLine();
                        if ((sLine != null) && (!sLine.Trim().Equals(string.Empty)))
                        {
                            tw.WriteLine(sLine);
                        }
                    }
                    else
                    {
                        tw.WriteLine(process.StandardOutput.ReadLine());
                    }

                } while (!process.StandardOutput.EndOfStream);

                TimeSpan maxExeTimeSpan = new TimeSpan(0, 5, 0);
                if (!process.WaitForExit((int)maxExeTimeSpan.TotalMilliseconds))
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", maxExeTimeSpan));
                }
                else
                {
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }

                }
                tw.WriteLine();
            }
            catch (Exception e)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, e.Message);
                return false;
            }
            return true;
        }


        public static int ExecuteProcessExitCode(string exeFileName, string arguments)
        {
            // Returns the process's exit code after waiting with no time limit. A start failure is
            // printed to the console and returns 1, the same value a process can return itself, so
            // callers cannot tell the two apart.
            Process process = new Process();
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = exeFileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = false;
                process.Start();
                process.WaitForExit();
                return process.ExitCode;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Error executing process {0} - {1}", exeFileName, e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Keeps only bytes from 31 to 127 as characters and drops the rest, so UTF-16 text made of
        /// plain letters still reads naturally: 41 00 42 00 gives "AB". Only when no byte is in
        /// that range is the whole array decoded as UTF-16LE instead; E9 00 gives "é". An empty
        /// array gives an empty string. A null array throws inside the try and also gives an empty
        /// string.
        /// </summary>
        public static string ConvertFormatBinaryByteArray(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                int x = 0;
                foreach (byte b in data)
                {
                    if (b >= 31 && b <= 127)
                    {
                        sb.Append((char)b);
                    }
                    x = x + 1;
                }
                if (sb.ToString() == string.Empty)
                {
                    sb.Clear();
                    sb.Append(Encoding.Unicode.GetString(data));
                }
            }
            catch (Exception)
            {
            }
            return sb.ToString();
        }
        /// <summary>
        /// Sends three read requests through PrivateWMI.ExecuteMethod with the same method and
        /// command numbers, changing only the first input byte (3, then 7, then 8), and joins all
        /// converted readings with commas. Byte 0 of the first reply is used as a count n that also
        /// bounds the later loops; bytes 1 to n are single-byte readings. Each reading becomes
        /// 245760 divided by it, so 120 gives 2048 and 7 gives 35108. Any exception, including a
        /// zero reading in the division, returns an empty string, because the join comes last.
        /// </summary>
        public static string CollectFanStatus()
        {
            StringWriter sw = new StringWriter();
            List<string> myList = new List<string>();
            string strReturn = string.Empty;

            bool bRevFans = true;

            try
            {
                PrivateWMI pvWMI = new PrivateWMI();
                UInt32 iMethod = 1;
                UInt32 iCommand = PrivateWMI.FanStatusGetType;
                // Buffer sizes come from the PvtReadTypes entry for the fan-status command.
                // outData is passed by ref, so ExecuteMethod may hand back a different array.
                byte[] inData = new byte[PrivateWMI.PvtReadTypes[PrivateWMI.FanStatusGetType].insize];
                byte[] outData = new byte[PrivateWMI.PvtReadTypes[PrivateWMI.FanStatusGetType].outsize];
                string strErrMsg = null;
                UInt32 iSuccess = 0;

                const UInt32 PVT_FLAGS_PERMS_READ = 3;
                const UInt32 PVT_FAN_FAN_TACH_SPEEDS = 7;
                const UInt32 PVT_FAN_FAN_TARGET_TACH_SPEEDS = 8;

                StringWriter objLogDiag = new StringWriter();

                inData[0] = Convert.ToByte(PVT_FLAGS_PERMS_READ);
                pvWMI.ExecuteMethod(iMethod, iCommand, inData, ref outData, out strErrMsg);

                iSuccess = outData[0];
                if (iSuccess != 0)
                {
                    UInt32 ctFansSuccess = outData[1];
                    for (int i = 1; i <= iSuccess; i++)
                    {
                        UInt32 speed = outData[i];
                        objLogDiag.WriteLine("Fan{0:##} Speed:{1} RPM", i, speed);

                        if (bRevFans == true)
                        {
                            myList.Add((RPM_CONVERSION_FACTOR / (speed)).ToString());
                        }
                        else
                        {
                            myList.Add(((speed) * 100 / 6).ToString());
                        }

                    }
                }

                // When the first reply's count is 0, this request and the next are still sent, but
                // their loops add nothing.
                inData[0] = Convert.ToByte(PVT_FAN_FAN_TACH_SPEEDS);
                pvWMI.ExecuteMethod(iMethod, iCommand, inData, ref outData, out strErrMsg);

                objLogDiag.WriteLine("Get Fan Tach Speeds Data");
                // Each 32-bit reading is taken in machine byte order from offset i + 2, with i
                // stepping by 2 while it stays below n. With n = 4 the offsets are 2 and 4, and
                // with n = 3 they are again 2 and 4.
                for (int i = 0; i < iSuccess; i += 2)
                {
                    UInt32 Data = BitConverter.ToUInt32(outData, i + 2);
                    objLogDiag.WriteLine(string.Format("i{0:##} Data:{1} ", i, Data));
                    if (bRevFans == true)
                    {
                        myList.Add((RPM_CONVERSION_FACTOR / (Data)).ToString());
                    }
                    else
                    {
                        myList.Add((((Data) * 100 / 6)).ToString());
                    }
                }

                inData[0] = Convert.ToByte(PVT_FAN_FAN_TARGET_TACH_SPEEDS);
                pvWMI.ExecuteMethod(iMethod, iCommand, inData, ref outData, out strErrMsg);

                objLogDiag.WriteLine("Get Fan Target Tach Speeds Data");
                for (int i = 0; i < iSuccess; i += 2)
                {
                    UInt32 Data = BitConverter.ToUInt32(outData, i + 2);
                    objLogDiag.WriteLine(string.Format("i{0:##} Data:{1} ", i, Data));
                    if (bRevFans == true)
                    {
                        myList.Add((RPM_CONVERSION_FACTOR / (Data)).ToString());
                    }
                    else
                    {
                        myList.Add(((Data) * 100 / 6).ToString());
                    }
                }
                strReturn = string.Join(",", myList);

            }
            catch (Exception e)
            {
                sw.WriteLine(e.Message);
                return strReturn;
            }
            return strReturn;
        }

        /// <summary>
        /// Builds the version from the four numeric file-version parts, such as "10.0.19041.1",
        /// rather than the FileVersion text, which can carry extra words. A missing file or a read
        /// error is logged to sw and gives string.Empty.
        /// </summary>
        public static string GetFileVersionString(string filePath, StringWriter sw)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException(string.Format("The file \"{0}\" was not found.", filePath));
                }
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(filePath);
                return string.Format("{0}.{1}.{2}.{3}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
            }
            catch (Exception ex)
            {
                sw.WriteLine(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Formats like Instance_WriteCollectionToTable, except that rows keep the list's order,
        /// the fields are passed as params, and no blank line follows the table.
        /// WriteListToTable(tw, items, "Name", "Status") writes a two-column table.
        /// </summary>
        public static void WriteListToTable(TextWriter tw, List<CollectionObjectBase> collection, params string[] fields)
        {
            try
            {
                //Get max widths
                Dictionary<string, int> widths = new Dictionary<string, int>();
                foreach (string prop in fields)
                {
                    widths.Add(prop, prop.Length);
                }
                foreach (CollectionObjectBase collectionObject in collection)
                {
                    foreach (string prop in fields)
                    {
                        widths[prop] = Math.Max(collectionObject.getPropertyValue(prop).Length, widths[prop]);
                    }
                }

                //Build the format string
                StringBuilder formatSB = new StringBuilder();
                int formatIndex = 0;
                foreach (string prop in fields)
                {
                    formatSB.Append('{');
                    formatSB.Append(string.Format("{0}, -{1}", formatIndex, widths[prop] + 1));// pad it 1 on the right
                    formatSB.Append('}');
                    if (formatIndex < (fields.Length - 1))
                    {
                        formatSB.Append(' ');
                    }
                    formatIndex++;
                }
                string formatString = formatSB.ToString();

                //Build the headers strings
                List<string> formatParameters = new List<string>();
                foreach (string prop in fields)
                {
                    formatParameters.Add(new String('-', widths[prop]));//Dash's are the default
                }

                //Write Headers
                tw.WriteLine(string.Format(formatString, fields));
                tw.WriteLine(string.Format(formatString, formatParameters.ToArray()));
                List<string> attribs = new List<string>();

                //Write contents
                foreach (CollectionObjectBase collectionObject in collection)
                {
                    foreach (string prop in fields)
                    {
                        attribs.Add(collectionObject.getPropertyValue(prop));
                    }
                    tw.WriteLine(string.Format(formatString, attribs.ToArray()));
                    attribs.Clear();
                }
            }
            catch (Exception e)
            {
                tw.WriteLine(e);
            }
        }

        /// <summary>
        /// Reads the whole resource from the executing assembly, the one that contains this class.
        /// The name must match exactly. An unknown name gives a null stream, and the StreamReader
        /// constructor then throws ArgumentNullException to the caller.
        /// </summary>
        public static string GetManifestResourceText(string resourceName)
        {
            return new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)).ReadToEnd();
        }

        /// <summary>
        /// Matches ignoring case and hands back the name as the assembly spells it, so the result
        /// can be passed to the resource calls that need an exact match.
        /// </summary>
        public static bool ResourceNameExists(string resourceName, out string resourceNameFound)
        {
            resourceNameFound = string.Empty;
            var assem = System.Reflection.Assembly.GetExecutingAssembly();
            var files = assem.GetManifestResourceNames();
            foreach (string file in files)
            {
                if (file.Equals(resourceName, StringComparison.InvariantCultureIgnoreCase))
                {
                    resourceNameFound = file;
                    return true; ;
                }
            }
            return false;
        }

        /// <summary>
        /// Selects names that start with prefix. With recursive true the prefix may differ in case;
        /// with false it must also match case exactly. Either way, names at any depth under the
        /// prefix are included. No dot is required after the prefix, so "A.Res" matches
        /// "A.Res.x.txt", "A.Res.sub.y.txt" and also "A.Results.txt".
        /// </summary>
        public static string[] GetEmbeddedResourceNamesWithPrefix(string prefix, bool recursive)
        {
            List<string> filesFound = new List<string>();
            var assem = System.Reflection.Assembly.GetExecutingAssembly();
            var files = assem.GetManifestResourceNames();
            foreach (string file in files)
            {
                if (file.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (recursive)
                    {
                        filesFound.Add(file);
                    }
                    else
                    {
                        if (file.StartsWith(prefix))
                        {
                            filesFound.Add(file);
                        }
                    }
                }
            }
            return filesFound.ToArray();
        }

        public static string[] ExtractEmbeddedResourcesWithPrefix(string prefix, string path, StringWriter sw)
        {
            return ExtractEmbeddedResourcesWithPrefix(prefix, path, false, sw);
        }

        /// <summary>
        /// Writes each resource under path, with the prefix and the character after it (normally
        /// the dot) cut from the name. Example: prefix "App.Res" and resource
        /// "App.Res.Scripts.run.ps1" give "Scripts.run.ps1". When path contains DISK, names with
        /// more than two dot-separated parts become folders, and the last two parts stay together
        /// as the file name: Scripts\run.ps1. Only files written without error are returned;
        /// failures are written to sw.
        /// </summary>
        public static string[] ExtractEmbeddedResourcesWithPrefix(string prefix, string path, bool recursive, StringWriter sw)
        {
            string[] resourceNames = GetEmbeddedResourceNamesWithPrefix(prefix, recursive);
            List<string> extractedFiles = new List<string>();

            foreach (string fileName in resourceNames)
            {
                try
                {
                    // Remove prefix from file name
                    string thisFilePath = fileName.Substring(prefix.Length + 1, fileName.Length - prefix.Length - 1);
                    // The test is a case-sensitive substring search anywhere in path: C:\Out\DISK\
                    // matches, but C:\out\disk\ does not.
                    if (path.Contains("DISK"))
                    {
                        string[] tmpTokens = thisFilePath.Split('.');
                        string thisFolderStructure = string.Empty;
                        if (tmpTokens.Length > 2)
                        {
                            for (int i = 0; i < tmpTokens.Length - 2; i++)
                            {
                                thisFolderStructure = Path.Combine(thisFolderStructure, tmpTokens[i]);
                            }
                            thisFolderStructure = Path.Combine(thisFolderStructure, tmpTokens[tmpTokens.Length - 2] + "." + tmpTokens[tmpTokens.Length - 1]);
                        }
                        if (thisFolderStructure != string.Empty)
                        {
                            thisFilePath = Path.Combine(new string[] { thisFolderStructure });
                        }
                    }
                    string tmpOutputPath = Path.Combine(path, thisFilePath);
                    ExtractEmbeddedResource(fileName, tmpOutputPath);
                    extractedFiles.Add(tmpOutputPath);
                }
                catch (Exception e)
                {
                    sw.WriteLine(e);
                }
            }

            return extractedFiles.ToArray();
        }

        /// <summary>
        /// Copies a resource from the executing assembly to filePath in 4096-byte blocks, creating
        /// the folder first. An existing file gets up to ten passes to be deleted. If it remains,
        /// only a console message is printed, and FileMode.Create truncates the file if it can
        /// still be opened. An unknown resource name leaves an empty file. Errors are printed and
        /// rethrown, and both streams are closed in the finally block either way.
        /// </summary>
        public static void ExtractEmbeddedResource(string resourceName, string filePath)
        {
            FileStream outputStream = null;
            Stream inputStream = null;
            try
            {
                if (!WaitForFileDelete(filePath, 10))
                {
                    Console.WriteLine("Skipping extraction. Failed to delete fle \"{0}\"", filePath);
                }
                if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }
                outputStream = new FileStream(filePath, FileMode.Create);
                inputStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

                byte[] data = new byte[4096];
                if (inputStream != null)
                {
                    int i;
                    while ((i = inputStream.Read(data, 0, 4096)) > 0)
                    {
                        outputStream.Write(data, 0, i);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw ex;
            }
            finally
            {
                if (outputStream != null)
                {
                    outputStream.Close();
                }
                if (inputStream != null)
                {
                    inputStream.Close();
                }
            }
        }

        /// <summary>
        /// Returns true as soon as a pass finds the file gone. Each pass that finds the file waits
        /// a second, tries to delete it (ignoring errors), then waits another second, so a delay of
        /// 10 can take about 20 seconds. A successful delete is only noticed by the check at the
        /// start of the next pass. A delay of 0 or less returns false at once, without checking.
        /// </summary>
        public static bool WaitForFileDelete(string filePath, int delayInSeconds)
        {
            for (int i = 0; i < delayInSeconds; i++)
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        return true;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1000);
                        File.Delete(filePath);
                    }
                }
                catch { }
                System.Threading.Thread.Sleep(1000);
            }
            return false;
        }

        public static string CreateRelatedFileAnnotation(string filepath)
        {
            return string.Format("@RelatedFile -> {0}", filepath);
        }

        /// <summary>
        /// Copies the files of sourceDirName into destDirName, overwriting files with the same
        /// name, and with copySubDirs repeats this for each subfolder. A missing source throws
        /// DirectoryNotFoundException; other IO errors are not caught, so a failure leaves a
        /// partial copy. Subfolders are listed before the destination is created, so a destination
        /// newly made directly inside the source is not copied into itself at that level.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Checks up to delayInSeconds times, one second apart, and returns true on the first hit.
        /// The last check is followed by one more sleep before false is returned, so a file that
        /// appears during that final second is not seen.
        /// </summary>
        public static bool WaitForFileExists(string filePath, int delayInSeconds)
        {
            for (int i = 0; i < delayInSeconds; i++)
            {
                if (File.Exists(filePath))
                {
                    return true;
                }
                Thread.Sleep(1000);
            }
            return false;
        }

        /// <summary>
        /// Runs powershell.exe with Commands as its command line. The located path, each non-blank
        /// output line and any error are written to sw. The result is true only for a zero exit
        /// code within the time limit. Formatting with "{0}" turns a null Commands into an empty
        /// string, which starts PowerShell with no arguments.
        /// </summary>
        public static bool RunPowershellCmd(string Commands, StringWriter sw)
        {

            string arguments = string.Format(@"{0}", Commands);
            string sPowershellPath = PowershellPath(sw);
            if (sPowershellPath != string.Empty)
                return Util.ExecuteProcess(sPowershellPath, arguments, sw, true);
            else
            {
                sw.WriteLine("Error in getting PowerShell Path. Skipping this CMD run");
                return false;
            }
        }
        /// <summary>
        /// Same as RunPowershellCmd, but the path lookup through PowershellPath_1 writes to sw only
        /// on failure. On success, sw therefore holds just the command's output, which
        /// ExecuteProcessPS relies on when it splits sw into lines.
        /// </summary>
        public static bool RunPowershellCmd1(string Commands, StringWriter sw)
        {

            string arguments = string.Format(@"{0}", Commands);
            string sPowershellPath = PowershellPath_1(sw);
            if (sPowershellPath != string.Empty)
                return Util.ExecuteProcess(sPowershellPath, arguments, sw, true);
            else
            {
                sw.WriteLine("Error in getting PowerShell Path. Skipping this CMD run");
                return false;
            }
        }

        /// <summary>
        /// Adds a working directory and uses the ExecuteProcess overload that also captures
        /// standard error into sw.
        /// </summary>
        public static bool RunPowershellCmd1(string Commands, string workingDirectory, StringWriter sw)
        {

            string arguments = string.Format(@"{0}", Commands);
            string sPowershellPath = PowershellPath_1(sw);
            if (sPowershellPath != string.Empty)
                return Util.ExecuteProcess(sPowershellPath, workingDirectory, arguments, sw, true);
            else
            {
                sw.WriteLine("Error in getting PowerShell Path. Skipping this CMD run");
                return false;
            }
        }

        /// <summary>
        /// Like RunPowershellCmd, but the caller chooses whether blank output lines are kept.
        /// </summary>
        public static bool RunPowershellCmd(string Commands, StringWriter sw, bool bSkipEmptyLine)
        {

            string arguments = string.Format(@"{0}", Commands);
            string sPowershellPath = PowershellPath(sw);
            if (sPowershellPath != string.Empty)
                return Util.ExecuteProcess(sPowershellPath, arguments, sw, bSkipEmptyLine);
            else
            {
                sw.WriteLine("Error in getting PowerShell Path. Skipping this CMD run");
                return false;
            }
        }

        /// <summary>
        /// Reads ApplicationBase from the PowerShell engine key under 1, falls back to the key
        /// under 3, and appends powershell.exe. The folder found is logged to sw. A missing
        /// ApplicationBase value makes Path.Combine throw on null, which is logged like any other
        /// error. Every failure returns string.Empty, which callers test before starting a process.
        /// </summary>
        public static string PowershellPath(StringWriter sw)
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine");
                if (rk == null)
                {
                    rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine");
                }

                if (rk != null)
                {
                    string sPsPath = (string)rk.GetValue("ApplicationBase");//C:\Windows\System32\WindowsPowerShell\v1.0
                    sw.WriteLine("PowerShell Path:" + sPsPath);
                    rk.Close();

                    return Path.Combine(sPsPath, "powershell.exe"); //retrun powershell.exe path
                }
                else
                {
                    sw.WriteLine("Not able to get PowerShell Path");
                }
            }
            catch (Exception ex)
            {
                sw.WriteLine("Error in getting PoweShell Path");
                sw.WriteLine("Error Details:" + ex.ToString());
                sw.WriteLine("Error Details1:" + ex.Message);
            }
            return string.Empty;
        }
        
        /// <summary>
        /// Performs the same lookup as PowershellPath but does not log the folder on success.
        /// </summary>
        public static string PowershellPath_1(StringWriter sw)
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine");
                if (rk == null)
                {
                    rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine");
                }

                if (rk != null)
                {
                    string sPsPath = (string)rk.GetValue("ApplicationBase");//C:\Windows\System32\WindowsPowerShell\v1.0
                    rk.Close();

                    return Path.Combine(sPsPath, "powershell.exe"); //retrun powershell.exe path
                }
                else
                {
                    sw.WriteLine("Not able to get PowerShell Path");
                }
            }
            catch (Exception ex)
            {
                sw.WriteLine("Error in getting PoweShell Path1");
                sw.WriteLine("Error Details:" + ex.ToString());
                sw.WriteLine("Error Details1:" + ex.Message);
            }
            return string.Empty;
        }
  
        /// <summary>
        /// Tries to open the file for reading. This constructor shares the file for reading only,
        /// so if another process holds it open for writing, the open fails. Any failure counts as
        /// in use, including a missing file, a folder path or access denied.
        /// </summary>
        public static bool IsFileInUse(string path)
        {
            try
            {
                var f = new FileStream(path, FileMode.Open, FileAccess.Read);
                f.Close();
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Helper method to retrieve the tool's working directory.
        /// </summary>
        public static string ApplicationPath
        {
            // The folder the application was loaded from, usually ending in a backslash;
            // Path.Combine handles the path with or without it.
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }
        /// <summary>
        /// Returns the application folder, not the executable's file path.
        /// </summary>
        public static string GetExePath()
        {
            return ApplicationPath;
        }

        /// <summary>
        /// Extracts the embedded resource whose name ends with the file name into the application
        /// folder. False when no resource has that name or the file was not written.
        /// </summary>
        public static bool ExtractResourceWithFilename(string fileName)
        {
            // The name must come right after a dot: "tool.exe" matches "App.Res.tool.exe" but not
            // "App.Restool.exe". The first match in manifest order wins. Errors from
            // ExtractEmbeddedResource are rethrown to the caller rather than turned into false.
            string resourceName = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith("." + fileName, StringComparison.InvariantCultureIgnoreCase));
            if (resourceName == null)
            {
                return false;
            }
            string filePath = Path.Combine(GetExePath(), fileName);
            ExtractEmbeddedResource(resourceName, filePath);
            return File.Exists(filePath);
        }

        /// <summary>
        /// A fixed subfolder of the user's temp folder; it is not created here.
        /// </summary>
        public static string ApplicationTempPath
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), "MimeRa");
            }
        }

        /// <summary>
        /// When the tool runs from the browser cache folder, the path points to a fixed folder on
        /// the desktop instead of one beside the executable. Either way, the folder is only named
        /// here, not created.
        /// </summary>
        public static string ToolPath
        {
            get
            {
                string path;
                if (LaunchedFromTemporaryInternetFiles)
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "MimeRa");
                }
                else
                {
                    path = Path.Combine(ApplicationPath, "MimeRa");
                }

                return path;
            }
        }

        public static bool LaunchedFromTemporaryInternetFiles
        {
            get
            {
                // This is a prefix match on the application base folder, ignoring case. Where the
                // system has no such folder (an empty path), nothing is launched from it.
                string internetCache = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                if (internetCache != string.Empty && ApplicationPath.StartsWith(internetCache, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
                return false;
            }
        }
    }
}
