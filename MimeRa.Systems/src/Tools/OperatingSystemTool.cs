/*
 * Collects a text report about the running Windows installation and returns it through the tool
 * result. Run writes three sections in order into the Log writer inherited from BaseTool. The
 * first is an OEM image block read from the registry, shown only when it has a build date. The
 * second is a heading built from the WMI caption and version values from the CurrentVersion key.
 * The third is a table of name/value pairs followed by the block from GetWindowsBuildDetails. Most
 * lookups sit in their own try so that one missing value leaves the rest of the report intact.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;

namespace MimeRa.Systems.Tools
{
    public class OperatingSystemTool : BaseTool, IOperatingSystemTool
    {
        /// <summary>
        /// Passes the fixed name "OS" and the shared result object to BaseTool; Run fills and
        /// returns that same toolResult instance.
        /// </summary>
        public OperatingSystemTool(IToolResult toolResult) : base("OS", toolResult) { }
        /// <summary>
        /// Errors inside the first two sections are swallowed. An exception in the final table
        /// section is rethrown to the caller, so in that case nothing is returned and
        /// toolResult.Result is not set.
        /// </summary>
        public override IToolResult Run()
        {
            // These stay empty when their lookup fails, so the heading lines below print with
            // blanks instead of aborting the section.
            string osName = string.Empty;
            string displayVersion = string.Empty;
            string currentBuildNumber = string.Empty;
            string ubr = string.Empty;

            #region [ IXVEVO ProSvs modern image ]
            try
            {
                // OpenSubKey returns null when the OEM key is absent, which skips the whole block;
                // the using declaration disposes the key when the try block exits.
                using var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\OEM");
                if (regKey != null)
                {
                    string hpProSvsModBuildDate = string.Empty;
                    string hpProSvsModBuildId = string.Empty;
                    string hpProSvsModBuildManufacturer = string.Empty;
                    string hpProSvsModBuildName = string.Empty;
                    string hpProSvsModBuildOS = string.Empty;
                    string hpProSvsModBuildServicePack = string.Empty;
                    string hpProSvsModBuildVersion = string.Empty;

                    // Each value is read in its own try so that one failing read keeps only its
                    // own field empty. Convert.ToString turns a missing value (null from GetValue)
                    // into an empty string.
                    try
                    {
                        hpProSvsModBuildDate = Convert.ToString(regKey.GetValue("BuildDate"));
                    }
                    catch { }
                    try
                    {
                        hpProSvsModBuildId = Convert.ToString(regKey.GetValue("BuildID"));
                    }
                    catch { }
                    try
                    {
                        hpProSvsModBuildManufacturer = Convert.ToString(regKey.GetValue("BuildManufacturer"));
                    }
                    catch { }
                    try
                    {
                        hpProSvsModBuildName = Convert.ToString(regKey.GetValue("BuildName"));
                    }
                    catch { }
                    try
                    {
                        hpProSvsModBuildOS = Convert.ToString(regKey.GetValue("BuildOS"));
                    }
                    catch { }
                    try
                    {
                        hpProSvsModBuildServicePack = Convert.ToString(regKey.GetValue("BuildServicePack"));
                    }
                    catch { }
                    try
                    {
                        hpProSvsModBuildVersion = Convert.ToString(regKey.GetValue("BuildVersion"));
                    }
                    catch { }

                    // BuildDate decides for the whole block: if it is empty, none of the other OEM
                    // values are written, even when they are present.
                    if (hpProSvsModBuildDate != string.Empty)
                    {
                        Log.WriteLine();
                        Log.WriteLine($"[IXVEVO ProSvs Modern Image]");
                        Log.WriteLine($"Build Date          = {hpProSvsModBuildDate}");
                        Log.WriteLine($"Build ID            = {hpProSvsModBuildId}");
                        Log.WriteLine($"Build Manufacturer  = {hpProSvsModBuildManufacturer}");
                        Log.WriteLine($"Build Name          = {hpProSvsModBuildName}");
                        Log.WriteLine($"Build OS            = {hpProSvsModBuildOS}");
                        Log.WriteLine($"Build ervicePack    = {hpProSvsModBuildServicePack}");
                        Log.WriteLine($"Build Version       = {hpProSvsModBuildVersion}");
                    }
                }
                // Written whether or not the OEM key exists, so a blank line always separates this
                // section from the next.
                Log.WriteLine();
            }
            catch { }
            #endregion

            #region [ WMI,Registry OS Info ]
            try
            {
                try
                {
                    // If the WMI query throws, osName stays empty and the heading below becomes an
                    // empty title with an empty underline.
                    osName = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Caption FROM Win32_OperatingSystem");
                }
                catch { }

                // Example: the caption "Microsoft Windows 11 Pro" becomes "Windows 11 Pro". It is
                // printed as a title and underlined with the same number of dashes, 14.
                string osNameBuildOnly = osName.Replace("Microsoft ", "");
                try
                {
                    // If the key cannot be opened, regSubKey is null. Each GetValue below then
                    // throws into its own empty catch, and Close throws into the outer catch,
                    // which logs the exception and skips the heading.
                    var regSubKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
                    try { var i = regSubKey.GetValue("ProductName").ToString(); } catch { }
                    // A missing value makes GetValue return null and ToString throw, so the field
                    // keeps its empty default.
                    try { displayVersion = regSubKey.GetValue("DisplayVersion").ToString(); } catch { }
                    try { currentBuildNumber = regSubKey.GetValue("CurrentBuildNumber").ToString(); } catch { }
                    try { ubr = regSubKey.GetValue("UBR").ToString(); } catch { }
                    regSubKey.Close();

                    Log.WriteLine($"{osNameBuildOnly}");
                    Log.WriteLine($"{new String('-', osNameBuildOnly.Length)}");
                    Log.WriteLine($"{osName}");
                    // Example: DisplayVersion "23H2", CurrentBuildNumber "22631" and UBR "3007"
                    // give "Version 23H2(OS Build 22631.3007)".
                    Log.WriteLine($"Version {displayVersion}(OS Build { currentBuildNumber}.{ubr})");
                    Log.WriteLine();
                }
                catch (Exception ex)
                {
                    Log.WriteLine(ex);
                }
            }
            catch { }
            #endregion

            try
            {
                // Every entry is evaluated while the list is built, and no single call has its own
                // catch. An exception from any WMI or registry call ends the section and is
                // rethrown below. GetServicePack and GetLocal turn their own errors into text
                // instead.
                List<PropertyValueInfoDto> list = new(){
                    new PropertyValueInfoDto{DisplayText = "Name",          Value = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Caption FROM Win32_OperatingSystem")},
                    new PropertyValueInfoDto{DisplayText = "Version",       Value = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Version FROM Win32_OperatingSystem")},
                    new PropertyValueInfoDto{DisplayText = "Release",       Value = Util.GetRegValue(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", string.Empty)},
                    new PropertyValueInfoDto{DisplayText = "Build Version", Value = Util.QueryWMISingleValue("root\\CIMV2", "SELECT BuildVersion FROM Win32_WMISetting")},
                    new PropertyValueInfoDto{DisplayText = "Service Pack",  Value = GetServicePack()},
                    new PropertyValueInfoDto{DisplayText = "Architecture",  Value = Util.QueryWMISingleValue("root\\CIMV2", "SELECT OSArchitecture FROM Win32_OperatingSystem")},
                    new PropertyValueInfoDto{DisplayText = "Language Id",   Value = Util.QueryWMISingleValue("root\\CIMV2", "SELECT OSLanguage FROM Win32_OperatingSystem")},
                    new PropertyValueInfoDto{DisplayText = "Locale",        Value = GetLocal()},
                    new PropertyValueInfoDto{DisplayText = "Markerfile",    Value = Util.GetMarkerFileName()},
                    new PropertyValueInfoDto{DisplayText = "Computer Name", Value = Util.QueryWMISingleValue("root\\CIMV2", "SELECT DNSHostName FROM Win32_ComputerSystem")},
                    new PropertyValueInfoDto{DisplayText = "Domain",        Value = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Domain FROM Win32_ComputerSystem")},
                };

                // The format {…,-26} left-aligns the label in a 26-character column; for example,
                // "Name" is padded with 22 spaces before the colon.
                foreach (PropertyValueInfoDto item in list)
                    Log.WriteLine($"{item.DisplayText,-26}: {item.Value}");

                // The build details block is appended after the table; it reports its own errors
                // inline rather than throwing.
                Log.WriteLine(GetWindowsBuildDetails());

                // Log holds every section written above, so Result receives the complete report
                // text.
                toolResult.Result = Log.ToString();
                return toolResult;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Formats the service pack from the WMI major and minor numbers. Major "0" gives "n/a";
        /// major "2" with minor "0" gives "2"; major "2" with minor "1" gives "2.1". The comparison
        /// is on the returned strings, so only the exact text "0" counts as zero. Any exception is
        /// returned as an "Execute with Error" message.
        /// </summary>
        private string GetServicePack()
        {
            try
            {
                string servicePack = string.Empty;
                string mayorNo = Util.QueryWMISingleValue("root\\CIMV2", "SELECT ServicePackMajorVersion FROM Win32_OperatingSystem");
                string minorNo = Util.QueryWMISingleValue("root\\CIMV2", "SELECT ServicePackMinorVersion FROM Win32_OperatingSystem");
                if (mayorNo.Equals("0"))
                    servicePack = "n/a";
                else
                {
                    if (!minorNo.Equals("0"))
                        servicePack = string.Format("{0}.{1}", mayorNo, minorNo);
                    else
                        servicePack = mayorNo;
                }
                return servicePack;
            }
            catch (Exception exp)
            {
                return string.Format("Execute with Error - {0}", exp.Message);
            }
        }

        /// <summary>
        /// Parses the WMI Locale value as hexadecimal and maps it to a culture name; for example,
        /// "0409" parses to 1033, which CultureInfo resolves to "en-US". If the culture name is
        /// empty, the decimal id is returned instead. A parse failure or an unknown id becomes an
        /// "Execute with Error" message.
        /// </summary>
        private string GetLocal()
        {
            try
            {
                string localeName = string.Empty;
                int localeId = 0;
                localeId = int.Parse(Util.QueryWMISingleValue("root\\CIMV2", "SELECT Locale FROM Win32_OperatingSystem"), NumberStyles.HexNumber);
                CultureInfo ci = CultureInfo.GetCultureInfo(localeId);
                localeName = ci.Name;
                return (string.IsNullOrEmpty(localeName)) ? Convert.ToString(localeId) : localeName;
            }
            catch (Exception exp)
            {
                return string.Format("Execute with Error - {0}", exp.Message);
            }
        }

        /// <summary>
        /// Builds a separate text block from a fixed list of value names under the CurrentVersion
        /// key, then adds notes chosen by the OS caption. Values are written in list order. A name
        /// with no value is left out, except InstallDate, which is always written. An exception
        /// after the heading appends an "Error:" line, and the partial text is still returned.
        /// </summary>
        private string GetWindowsBuildDetails()
        {
            List<string> regValues;
            Microsoft.Win32.RegistryKey regKey;
            // The code treats InstallDate as a count of seconds added to this UTC base.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            StringWriter sw = new StringWriter();
            sw.WriteLine();
            sw.WriteLine("[Windows Specific Build Details]");
            try
            {
                regValues = new List<string>();
                regValues.Add("Default");
                regValues.Add("BuildBranch");
                regValues.Add("BuildGUID");
                regValues.Add("BuildLab");
                regValues.Add("BuildLabEx");
                regValues.Add("CompositionEditionID");
                regValues.Add("CurrentBuild");
                regValues.Add("CurrentBuildNumber");
                regValues.Add("CurrentMajorVersionNumber");
                regValues.Add("CurrentMinorVersionNumber");
                regValues.Add("CurrentType");
                regValues.Add("CurrentVersion");
                regValues.Add("EditionID");
                regValues.Add("EditionSubstring");
                regValues.Add("InstallationType");
                regValues.Add("InstallDate");
                regValues.Add("PathName");
                regValues.Add("ProductId");
                regValues.Add("ProductName");
                regValues.Add("ProductOrganization");
                regValues.Add("RegisteredOwner");
                regValues.Add("ReleaseId");
                regValues.Add("DisplayVersion");
                regValues.Add("UBR");

                // If the key is missing, regKey is null and the first GetValue throws, ending the
                // block with the error line.
                regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
                regValues.ForEach(value =>
                {
                    // Convert.ToString maps a missing value to an empty string, which the else
                    // branch then skips.
                    string regKeyValue = Convert.ToString(regKey.GetValue(value));
                    if (value == "InstallDate")
                    {
                        int seconds;
                        // TryParse leaves seconds at 0 when the value is missing, not a number or
                        // larger than int.MaxValue, so the line then shows the epoch itself. A
                        // value of 86400 shows one day after the epoch.
                        int.TryParse(regKeyValue, out seconds);
                        DateTime dt2 = epoch.AddSeconds(seconds);
                        sw.WriteLine($"{value,-26}: {dt2.ToString()}");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(regKeyValue))
                            sw.WriteLine($"{value,-26}: {regKeyValue.ToString()}");
                    }
                });
                regKey.Close();

                string osName = string.Empty;
                osName = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Caption FROM Win32_OperatingSystem");

                sw.WriteLine();
                sw.WriteLine("Note: UBR is the least significant number of the Windows specific build version reported by Winver.  Refer to the proper link below for build history.");
                // The prefix match needs the full WMI caption, including the leading "Microsoft";
                // any other caption gets only the general UBR note.
                if (osName.StartsWith("Microsoft Windows 10"))
                {
                    sw.WriteLine("Note: Windows 10 update history https://support.microsoft.com/en-us/help/4464619/windows-10-update-history");
                    sw.WriteLine("Note: Windows 10 release information https://learn.microsoft.com/en-us/windows/release-health/release-information");
                }
                else if (osName.StartsWith("Microsoft Windows 11"))
                {
                    sw.WriteLine("Note: Windows 11 update history https://support.microsoft.com/en-us/topic/windows-11-update-history-a19cd327-b57f-44b9-84e0-26ced7109ba9");
                    sw.WriteLine("Note: Windows 11 release information https://learn.microsoft.com/en-us/windows/release-health/windows11-release-information");
                }

            }
            catch (Exception exp)
            {
                sw.WriteLine($"Error: {exp.Message}");
            }
            return sw.ToString();
        }

        #region [ private properties to support Operating System Tool ]
        /// <summary>
        /// Reads SystemSKU from the BIOS description key. It returns a fixed message when the value
        /// or the key is missing. The value is cast directly to string, so it must be stored as a
        /// string type.
        /// </summary>
        private string SystemSKU
        {
            get
            {
                string skuNumber = string.Empty;
                string biosKey = @"HARDWARE\DESCRIPTION\System\\BIOS";
                var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(biosKey);

                if (regKey != null)
                {
                    skuNumber = (string)regKey.GetValue("SystemSKU", "Product ID (SKU) not found.");
                    regKey.Close();
                }
                else
                {
                    skuNumber = @"HKLM\HARDWARE\DESCRIPTION\System\BIOS key not found";
                }
                return skuNumber;
            }
        }
        #endregion

        public string BatchId { get; set; }
    }
}
