/*
 * Builds a list of installed Windows provisioning packages and can render it as a fixed-width text
 * table. GetProvisioningPackages first reads the provisioning event log and the top level of the
 * packages folder into two name-keyed maps. It then runs Get-ProvisioningPackage through
 * PowerShell helpers, retrying with other command lists or a script when the module fails to load,
 * and parses the comma-separated output into ProvisioningPackageInfo rows. On the main path each
 * row's install time is then chosen from the registry key's last-write time, the event log map or
 * a matching .ppkg file's timestamp. The log writer, archive, batch id and command name are fixed
 * per instance and shared by all these steps.
 */
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Management;
using System.Text;
using System.Diagnostics;

using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// One parsed package row; the string properties hold the values exactly as split from the
    /// PowerShell output, so they may still carry the double quotes ConvertTo-Csv puts round each
    /// field.
    /// </summary>
    public class ProvisioningPackageInfo
    {
        public string PackageId { get; set; }
        public string PackageName { get; set; }
        public string Version { get; set; }
        public string OwnerType { get; set; }
        public string Rank { get; set; }
        public DateTime? InstallDateTime { get; set; }
        /// <summary>
        /// Labels where InstallDateTime came from: "PowerShell", "Registry", "EventLog", "PpkgFile"
        /// or "Unknown", or on the script path whatever text the seventh column held.
        /// </summary>
        public string InstallSource { get; set; }
    }

    public static class ProvRegHelper
    {
        /// <summary>
        /// Only the last-write time is requested, so every other optional output pointer is passed
        /// as IntPtr.Zero; the FILETIME comes back as one 64-bit count of 100-nanosecond ticks
        /// since 1601 UTC.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int RegQueryInfoKey(
        IntPtr hKey,
        IntPtr lpClass,
        IntPtr lpcbClass,
        IntPtr lpReserved,
        IntPtr lpcSubKeys,
        IntPtr lpcbMaxSubKeyLen,
        IntPtr lpcbMaxClassLen,
        IntPtr lpcValues,
        IntPtr lpcbMaxValueNameLen,
        IntPtr lpcbMaxValueLen,
        IntPtr lpcbSecurityDescriptor,
        out long lpftLastWriteTime);

        /// <summary>
        /// Returns null when the key under HKLM does not exist, when RegQueryInfoKey returns
        /// non-zero, or when any exception is thrown, so callers treat null as no registry time.
        /// </summary>
        public static DateTime? GetRegLastWriteTime(string subKeyPath)
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                using RegistryKey subKey = baseKey.OpenSubKey(subKeyPath);
                if (subKey == null) return null;

                // The raw handle is borrowed from subKey and stays valid only while subKey is
                // undisposed; the using declaration keeps it open until after the native call.
                IntPtr handle = subKey.Handle.DangerousGetHandle();
                int result = RegQueryInfoKey(
                    handle,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, IntPtr.Zero,
                    out long fileTime);

                // Zero is ERROR_SUCCESS; DateTime.FromFileTime converts the UTC FILETIME to local
                // time.
                return result == 0 ? DateTime.FromFileTime(fileTime) : (DateTime?)null;
            }
            catch { return null; }
        }

    }
    /// <summary>
    /// Collects and formats provisioning package data; callers use GetProvisioningPackages for the
    /// rows and FormatPackageTable to turn them into text.
    /// </summary>
    public class ProvisioningPackage
    {
        /// <summary>
        /// CommandName and BatchId are passed to archive.AddFile along with the first PowerShell
        /// run's output.
        /// </summary>
        private String CommandName = "ProvisioningPackage";
        private String BatchId = string.Empty;
        private readonly TextWriter Log;

        /// <summary>
        /// Event channel whose EventID 1 records are scanned for applied package names.
        /// </summary>
        private const string Provisioning_LOG = "Microsoft-Windows-Provisioning-Diagnostics-Provider/Admin";

        private const string PKG_INFO_REG_BASE = @"SOFTWARE\Microsoft\Provisioning\PackageInfo";
        /// <summary>
        /// Only .ppkg files directly in this folder are read into the file map.
        /// </summary>
        private const string PPKG_PATH = @"C:\Windows\Provisioning\Packages";

        private readonly MimeRa.Systems.Abstraction.IArchive archive;
        private MimeRa.Systems.Abstraction.IToolResult toolResult;
        public ProvisioningPackage(TextWriter log, string commandName, MimeRa.Systems.Abstraction.IArchive archive, string batchId, MimeRa.Systems.Abstraction.IToolResult toolResult)
        {
            Log = log;
            this.CommandName = commandName;
            this.archive = archive;
            this.BatchId = batchId;
            this.toolResult = toolResult;
        }


        // Name → Timestamp
        private Dictionary<string, DateTime> LoadProvisioningEventLog()
        {
            // Maps package name to event time with case-insensitive keys; if reading fails
            // partway, the warning is logged and the names gathered so far are still returned.
            var eventMap = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var query = new EventLogQuery(
                    Provisioning_LOG,
                    PathType.LogName,
                    "*[System[EventID=1]]"
                );

                // Captures the shortest text between "Package" and "was applied"/"applied", e.g.
                // "Package Kiosk Setup was applied" yields "Kiosk Setup".
                var parseRegEx = new System.Text.RegularExpressions.Regex(
                    @"Package\s+(.+?)\s+(was applied|applied)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                using var reader = new EventLogReader(query);
                EventRecord record;

                // ReadEvent returns null once the query has no more records, ending the loop.
                while ((record = reader.ReadEvent()) != null)
                {
                    using (record)
                    {
                        var description = record.FormatDescription();
                        if (string.IsNullOrEmpty(description))
                            continue;

                        var match = parseRegEx.Match(description);
                        if (!match.Success)
                            continue;

                        var pkgName = match.Groups[1].Value.Trim();

                        // The first record read for a name is kept and later ones for the same
                        // name are ignored.
                        if (!eventMap.ContainsKey(pkgName))
                        {
                            // A record without TimeCreated is stored as DateTime.MinValue, which
                            // still counts as an event-log hit later.
                            eventMap[pkgName] = record.TimeCreated ?? DateTime.MinValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Warning: Could not read provisioning event log: " + ex.Message);
            }

            return eventMap;
        }

        /// <summary>
        /// Maps lower-cased file name stem to FileInfo; a missing folder or an enumeration error
        /// leaves the map empty or partial, never null.
        /// </summary>
        private Dictionary<string, FileInfo> LoadPpkgFiles()
        {
            var ppkgMap = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (Directory.Exists(PPKG_PATH))
                {
                    var di = new DirectoryInfo(PPKG_PATH);

                    // Only Root Directory files !!! Recursive won't be helpful
                    // Recursive can cause delay in Scan process on gathering all packages.
                    foreach (var file in di.GetFiles("*.ppkg", SearchOption.TopDirectoryOnly))
                    {
                        // For "Kiosk.ppkg" the key is "kiosk", matching the lower-cased stem
                        // lookup in DetermineInstallDateTime.
                        var fileNameWithoutExt = Path.GetFileNameWithoutExtension(file.Name).ToLower();
                        ppkgMap[fileNameWithoutExt] = file;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Warning: Could not read .ppkg files: " + ex.Message);
            }

            return ppkgMap;
        }

        /// <summary>
        /// Runs the PowerShell query, falls back to other command lists and finally a script when
        /// the Provisioning module cannot load, then parses each output line into a package;
        /// parsing errors are logged per row or for the whole pass, and whatever was parsed is
        /// returned.
        /// </summary>
        private List<ProvisioningPackageInfo> GetInstalledProvisioningPackages(string toolPath,
            string PSExecutionPolicy,
           Dictionary<string, DateTime> eventMap,
           Dictionary<string, FileInfo> ppkgMap)
        {

            //PowerShell logic for the ProvisioningPackages.
            var packages = new List<ProvisioningPackageInfo>();
            string sResult = string.Empty;

            // Set when every attempt still reports the assembly load failure; it switches parsing
            // to the fallback script's output.
            bool m = false;
            StringWriter sw = new StringWriter();
            try
            {
                List<string> sCmdCollection = new List<string>();
                sCmdCollection.Add("Import-Module Provisioning");
                // Skip 1 drops the CSV header that ConvertTo-Csv emits, so every remaining line is
                // a data row with quoted fields.
                string cmdToExec = @"   Get-ProvisioningPackage -AllInstalledPackages |   Select-Object PackageId, PackageName, Version, OwnerType, Rank, InstallDateTime |  ConvertTo-Csv -NoTypeInformation |  Select-Object -Skip 1";
                sCmdCollection.Add(cmdToExec);

                Utils.Util.ExecuteProcessPsNew_WithExecutionPolicy("", toolPath, sCmdCollection, sw, PSExecutionPolicy, true);
                sResult = sw.ToString();
                // The archive receives the first run's writer; the retry below assigns a new
                // StringWriter, so its output is not archived.
                archive.AddFile(this.BatchId, Path.Combine(toolPath, PSExecutionPolicy), this.CommandName, sw, this.toolResult);
                // The failure is detected by the error text in the captured output, not by an
                // exception, and the retry imports the arm64 provpackageapi.dll by full path.
                if (sResult.Contains("Import-Module : Could not load file or assembly"))
                {
                    sCmdCollection = new List<string>();
                    sCmdCollection.Add(@"Import-Module C:\Windows\System32\WindowsPowerShell\v1.0\Modules\Provisioning\arm64\provpackageapi.dll");
                    cmdToExec = @"   Get-ProvisioningPackage -AllInstalledPackages |   Select-Object PackageId, PackageName, Version, OwnerType, Rank, InstallDateTime |  ConvertTo-Csv -NoTypeInformation |  Select-Object -Skip 1";
                    sCmdCollection.Add(cmdToExec);

                    sw = new StringWriter();
                    Utils.Util.ExecuteProcessPsNew_WithExecutionPolicy("", toolPath, sCmdCollection, sw, PSExecutionPolicy, true);
                    sResult = sw.ToString();

                    if (sResult.Contains("Import-Module : Could not load file or assembly"))
                    {
                        m = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error in collecting Provisioning Details. Error:" + ex.Message);
                // When the first attempt throws, a separate command list is run through
                // ExecuteProcessPsNew_01; it ends with the same arm64 import and query, and its
                // output replaces sResult.
                List<string> sCmdCollection = new List<string>();
                sCmdCollection.Add("  Get-ExecutionPolicy  >> ExecutionPOLICY_LIST.log");
                sCmdCollection.Add("  Get-ExecutionPolicy -l >> ExecutionPOLICY_LIST.log");
                sCmdCollection.Add("  Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force  ");
                sCmdCollection.Add("  Set-ExecutionPolicy -ExecutionPolicy AllSigned -Scope Process ");
                sCmdCollection.Add(" Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process ");
                sCmdCollection.Add(@"Import-Module C:\Windows\System32\WindowsPowerShell\v1.0\Modules\Provisioning\arm64\provpackageapi.dll");
                string cmdToExec = @"   Get-ProvisioningPackage -AllInstalledPackages |   Select-Object PackageId, PackageName, Version, OwnerType, Rank, InstallDateTime |  ConvertTo-Csv -NoTypeInformation |  Select-Object -Skip 1";
                sCmdCollection.Add(cmdToExec);

                sw = new StringWriter();
                Utils.Util.ExecuteProcessPsNew_01("", toolPath, sCmdCollection, sw, true);
                sResult = sw.ToString();
                if (sResult.Contains("Import-Module : Could not load file or assembly"))
                {
                    m = true;
                }
            }

            try
            {
                List<string> processItems = new List<string>();
                // Script path: rows are read from the script's output and are not passed through
                // DetermineInstallDateTime.
                if (m)
                {
                    Log.WriteLine(string.Format("Running the PS Script :{0}", ApplicationInformationTool.PS_GetProvisionPKG_Script));
                    StringWriter sw1 = new StringWriter();
                    bool sa = Utils.Util.RunPowershellCmd1(string.Format(".\\{0}", ApplicationInformationTool.PS_GetProvisionPKG_Script), toolPath, sw1);
                    if (sa)
                    {
                        Log.Write(sw1.ToString());
                        sResult = sw1.ToString();
                        processItems = sResult.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        // The first line is taken as a header, so at least two lines are needed to
                        // yield any package.
                        if (processItems.Count() > 1)
                        {

                            foreach (string item in processItems.Skip(1))
                            {
                                string[] parts = item.Split(',');

                                // Lines with fewer than five comma-separated values are skipped;
                                // splitting is on every comma, so quoted values keep their quotes.
                                if (parts != null && parts.Length >= 5)
                                {
                                    try
                                    {
                                        var package = new ProvisioningPackageInfo
                                        {
                                            PackageId = parts[0].ToString(),
                                            PackageName = parts[1].ToString(),
                                            Version = parts[2].ToString(),
                                            OwnerType = parts[3].ToString(),
                                            Rank = parts[4].ToString()
                                        };

                                        DateTime dt;
                                        // InstallSource is read from a seventh column when a
                                        // date parses in the sixth and that column is present.
                                        if (parts.Length > 5 && DateTime.TryParse(parts[5], out dt))
                                        {
                                            package.InstallDateTime = dt;
                                            package.InstallSource = parts.Length > 6 ? parts[6].ToString() : null;
                                        }

                                        packages.Add(package);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.WriteLine("Error processing package: " + e.Message);
                                    }
                                }
                            }

                        }
                    }
                    else
                    {
                        Log.Write(sw1.ToString());
                        Log.WriteLine("Error executing fallback PowerShell script for provisioning packages.");
                    }

                }
                else
                {
                    // Main path: the header was already dropped by the query, so every non-empty
                    // line is parsed as data.
                    processItems = sResult.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (processItems.Count() >= 1)
                    {
                        foreach (string item in processItems)
                        {
                            string[] parts = item.Split(',');

                            if (parts != null && parts.Length >= 5)
                            {
                                try
                                {
                                    string sPkgId = string.Empty;
                                    string sPkgName = string.Empty;
                                    string sVersion = string.Empty;
                                    string sOwnerType = string.Empty;
                                    string sRank = string.Empty;
                                    try
                                    {
                                        sPkgId = parts[0].ToString();
                                        sPkgName = parts[1].ToString();
                                        sVersion = parts[2].ToString();
                                        sOwnerType = parts[3].ToString();
                                        sRank = parts[4].ToString();
                                    }
                                    catch { }

                                    var package = new ProvisioningPackageInfo
                                    {
                                        PackageId = sPkgId,
                                        PackageName = sPkgName,
                                        Version = sVersion,
                                        OwnerType = sOwnerType,
                                        Rank = sRank
                                    };

                                    DateTime dt;
                                    // These assignments are provisional: DetermineInstallDateTime,
                                    // called next, sets both InstallDateTime and InstallSource in
                                    // every branch.
                                    if (parts.Length > 5 && DateTime.TryParse(parts[5], out dt))
                                    {
                                        package.InstallDateTime = dt;
                                            package.InstallSource = "PowerShell";
                                    }

                                    // Enrich timestamp - Source detected in DetermineInstallDateTime
                                    DetermineInstallDateTime(package, eventMap, ppkgMap);
                                    // Packages are added even when no time source matched, with
                                    // InstallDateTime null and source "Unknown".
                                    packages.Add(package);
                                }
                                catch (Exception e)
                                {
                                    Log.WriteLine("Error processing package: " + e.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure outside the per-row handlers stops parsing but still returns the rows
                // added so far.
                Log.WriteLine("Error in getting ProvisioningPackage details. Error: " + e.Message);
            }
            return packages;
        }


        /// <summary>
        /// Picks the install time by priority: registry key last-write time, then event log entry
        /// for the name, then an exact .ppkg stem match, then a substring .ppkg match, else null
        /// with source "Unknown".
        /// </summary>
        private void DetermineInstallDateTime(
           ProvisioningPackageInfo package,
           Dictionary<string, DateTime> eventMap,
           Dictionary<string, FileInfo> ppkgMap)
        {
            // Quotes are stripped because the CSV values still carry them; the stored PackageId
            // and PackageName keep their quotes.
            string sPackageId = package.PackageId.Replace("\"", "").Trim();
            string sPackageName = package.PackageName.Replace("\"", "").Trim();
            // An id of "\"1234-ab\"" becomes the key
            // SOFTWARE\Microsoft\Provisioning\PackageInfo\{1234-ab}.
            DateTime? regtime = ProvRegHelper.GetRegLastWriteTime(@"SOFTWARE\Microsoft\Provisioning\PackageInfo\{" + sPackageId + "}");
            if (regtime.HasValue)
            {
                package.InstallDateTime = regtime.Value;
                package.InstallSource = "Registry";
            }
            else if (eventMap.ContainsKey(sPackageName))
            {
                package.InstallDateTime = eventMap[sPackageName];
                package.InstallSource = "EventLog";
            }
            else
            {
                // The exact match uses the name with its CSV quotes stripped; when that misses,
                // the lookup falls back to substring matching either way round. FirstOrDefault
                // takes whichever hit the dictionary enumerates first, so with several overlapping
                // stems the chosen file is not fixed by name.
                string stem = sPackageName.ToLower();
                FileInfo ppkgFile = null;

                // The map is case-insensitive, so the lower-cased stem matches however the file
                // name was cased.
                if (ppkgMap.ContainsKey(stem))
                {
                    ppkgFile = ppkgMap[stem];
                }
                else
                {
                    ppkgFile = ppkgMap
                        .Where(kvp => kvp.Key.Contains(stem) || stem.Contains(kvp.Key))
                        .Select(kvp => kvp.Value)
                        .FirstOrDefault();
                }

                // The file's last-write time is used as the install time.
                if (ppkgFile != null)
                {
                    package.InstallDateTime = ppkgFile.LastWriteTime;
                    package.InstallSource = "PpkgFile";
                }
                else
                {
                    package.InstallDateTime = null;
                    package.InstallSource = "Unknown";
                }
            }
        }

        /// <summary>
        /// Each call reads the event log and folder afresh; both maps must exist before parsing
        /// because DetermineInstallDateTime reads them per row.
        /// </summary>
        public List<ProvisioningPackageInfo> GetProvisioningPackages(String toolPath, string sExecPolicy)
        {
            var eventMap = LoadProvisioningEventLog();
            var ppkgMap = LoadPpkgFiles();


            var packages = GetInstalledProvisioningPackages(toolPath,
                sExecPolicy,
                eventMap,
                ppkgMap);

            return packages;
        }

        /// <summary>
        /// Produces a header line, a dash rule and one left-aligned row per package, with date and
        /// source wrapped in double quotes.
        /// </summary>
        public string FormatPackageTable(List<ProvisioningPackageInfo> packages)
        {
            var sb = new StringBuilder();

            // Calculate column widths
            int maxPackageId = Math.Max(9, packages.Select(p => p.PackageId?.Length ?? 0).DefaultIfEmpty(0).Max());
            // Each width starts at its header's length (9, 11, 7, 9, 4) and grows to the longest
            // value; DefaultIfEmpty keeps Max from throwing on an empty list.
            int maxPackageName = Math.Max(11, packages.Select(p => p.PackageName?.Length ?? 0).DefaultIfEmpty(0).Max());
            int maxVersion = Math.Max(7, packages.Select(p => p.Version?.Length ?? 0).DefaultIfEmpty(0).Max());
            int maxOwnerType = Math.Max(9, packages.Select(p => p.OwnerType?.Length ?? 0).DefaultIfEmpty(0).Max());
            int maxRank = Math.Max(4, packages.Select(p => p.Rank?.Length ?? 0).DefaultIfEmpty(0).Max());

            // Limit widths to reasonable maximums
            maxPackageId = Math.Min(maxPackageId, 40);
            // Only the first three columns are capped; OwnerType and Rank widths stay uncapped, so
            // TruncateString never shortens those values.
            maxPackageName = Math.Min(maxPackageName, 50);
            maxVersion = Math.Min(maxVersion, 15);

            // Headers
            sb.AppendLine(string.Format(
                $"{{0,-{maxPackageId}}} {{1,-{maxPackageName}}} {{2,-{maxVersion}}} {{3,-{maxOwnerType}}} {{4,-{maxRank}}} {{5,-20}} {{6,-12}}",
                "PackageId", "PackageName", "Version", "OwnerType", "Rank", "InstallDateTime", "InstallSource"));

            // Rule length is the five computed widths plus 20 and 12 for the last two columns plus
            // 6 separating spaces.
            sb.AppendLine(new string('-', maxPackageId + maxPackageName + maxVersion + maxOwnerType + maxRank + 20 + 12 + 6));

            // Data rows
            foreach (var package in packages)
            {
                // Dates use a sortable 24-hour format; null dates print as "N/A".
                string installDateStr = package.InstallDateTime.HasValue
                    ? package.InstallDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss")
                    : "N/A";

                // With maxPackageId 12 the interpolated format begins "{0,-12}", padding the id on
                // the right to 12 characters.
                sb.AppendLine(string.Format(
                    $"{{0,-{maxPackageId}}} {{1,-{maxPackageName}}} {{2,-{maxVersion}}} {{3,-{maxOwnerType}}} {{4,-{maxRank}}} {{5,-20}} {{6,-12}}",
                    TruncateString(package.PackageId, maxPackageId),
                    TruncateString(package.PackageName, maxPackageName),
                    TruncateString(package.Version, maxVersion),
                    TruncateString(package.OwnerType, maxOwnerType),
                    TruncateString(package.Rank, maxRank),
                    "\"" + installDateStr + "\"",
                    "\"" + package.InstallSource + "\""));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns empty for null or empty input and leaves values within the limit unchanged.
        /// </summary>
        private string TruncateString(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (value.Length <= maxLength)
                return value;

            // Keeps the result exactly maxLength long: "ABCDEFGHIJ" with limit 8 becomes
            // "ABCDE..."; limits here are at least 4, so at least one character is kept.
            return value.Substring(0, maxLength - 3) + "...";
        }
    }
}
