/***************************************************************************************************
 * Header File Inclusions
 **************************************************************************************************/

using System.IO;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;
using System;
using System.Diagnostics.Eventing.Reader;
using Microsoft.Win32;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// This will be an EngineeringReports test class.
    /// </summary>
    public sealed class EngineeringReportsCollector : BaseTool
    {
        #region Private member variables

        /// <summary>
        /// Shared instance created during type initialization, so the first touch of the class runs
        /// the constructor, which parses both embedded resources and walks every configured folder.
        /// A failure there surfaces as a type initialization error rather than from Run. Other
        /// instances can still be built through the public constructor, each with its own table.
        /// </summary>
        private static readonly EngineeringReportsCollector instance = new EngineeringReportsCollector(new ToolResult());

        /// <summary>
        /// Every configuration line must split on '|' into exactly this many fields. For example,
        /// "REQ|%SystemRoot%\Logs|*.log|AllDirectories|Setup" gives priority, path, type or file
        /// pattern, search option and category. Lines with any other field count are dropped
        /// without a log entry.
        /// </summary>
        const int NUM_FIELDS = 5;
        const int PRIORITY_INDEX = 0;
        const int PATH_INDEX = 1;
        const int TYPE_INDEX = 2;
        const int SEARCH_OPT_INDEX = 3;
        const int CATEGORY_INDEX = 4;

        /// <summary>
        /// Manifest resource names read by PopulateCollectionTable and GetNotesForEntries. Both
        /// resources must be embedded in the executing assembly: a missing one yields a null
        /// stream, and the StreamReader constructor then throws during construction.
        /// </summary>
        private const string REPORT_STRING = "MimeRa.Systems.Content.EngineeringReports.txt";
        private const string NOTES_STRING = "MimeRa.Systems.Content.EngineeringReportsNotes.txt";

        /// <summary>
        /// Type value that marks a registry row. PopulateCollectionTable compares it ignoring case,
        /// while GetNotesForEntries, Instance_Collect and WriteRegKeys compare Type with plain
        /// equality, so only rows spelled exactly this way reach the registry branches there.
        /// </summary>
        private const string REG_KEY_STR = "regkey";
        /// <summary>
        /// Priority codes read by ParsePriority. Matching ignores case, and any other text,
        /// including the FULL code, maps to NotSpecified.
        /// </summary>
        private const string PRIORITY_REQUIRED = "REQ";
        private const string PRIORITY_RECOMMENDED = "REC";
        private const string PRIORITY_COMPLETE = "FULL";

        /// <summary>
        /// Rows built once in the constructor from the configuration resource. File rows hold paths
        /// that existed at construction time, not at Run time. Run's stages read this list, and
        /// WriteRegKeys removes registry rows from it as it dumps them.
        /// </summary>
        private List<TableRowType> table = new List<TableRowType>();
        /// <summary>
        /// Note text keyed by the section key from the notes resource. Registry sections are keyed
        /// by the resolved key name, so WriteRegKeys can look them up with regKey.Name.
        /// </summary>
        private IDictionary<string, string> ReportNotes = new Dictionary<string, string>();

        /// <summary>
        /// Target of every AddFile call in Run's stages, including the background measured-boot
        /// task, so it must be assigned before Run is called.
        /// </summary>
        public MimeRa.Systems.Abstraction.IArchive archive;
        /// <summary>
        /// Set to true just before the measured-boot task starts and cleared by that task when it
        /// finishes, whether or not its work succeeded. Run waits on it before building the result.
        /// </summary>
        private bool bMeasuredBootLogsConvertonInProgress = false;
        /// <summary>
        /// Exclusion rule parsed from an AllDirectoriesExclude search-option field. None is also
        /// used for unrecognized rule names, and then every matched file is collected normally.
        /// </summary>
        public enum ExcludeType
        {
            None = 1,
            File = 2,
            Directory = 3,
            FileSize = 4
        }


        #endregion

        #region Test Variables

        /// <summary>
        /// Maps full registry paths to the bracketed headings WriteRegKeys prints before each dump.
        /// WriteRegKeys walks this map sorted by heading, shortens each key to HKLM or HKCU form
        /// and matches rows whose path is exactly equal, case included. Several keys share one
        /// heading, so that heading is written once per matching key.
        /// </summary>
        private IDictionary<string, string> ReadableRegKeyNames = new Dictionary<string, string>()
        {
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Power", "[AlwaysOnAlwaysConnected or Connected Standby]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Session Manager\Power", "[Fast Startup]" },
            { @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\AutoRotation", "[Autorotation]" },
            { @"HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer", "[Internet Explorer Settings]" },
            { @"HKEY_LOCAL_MACHINE\Software\Intel\Infinst", "[Intel Chipset Installation]" },
            { @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Windows\WcmSvc", "[Windows Connection Manager Service and MBB Group Policies]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\Sysmain", "[Superfetch]" },

            { @"HKEY_CURRENT_USER\Software\Policies\Microsoft\UEV\Agent", "[UEV Precedence 1. User-targeted settings managed by group policy.]" },
            { @"HKEY_CURRENT_USER\Software\Policies\Microsoft\UEV\Management", "[UEV Precedence 1. User-targeted settings managed by group policy.]" },
            { @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\UEV\Agent", "[UEV Precedence 2. Computer-targeted settings managed by group policy.]" },
            { @"HKEY_CURRENT_USER\Software\Microsoft\UEV\Agent", "[UEV Precedence 3. Configuration Settings defined by the current user using Powershell or WMI.]" },
            { @"HKEY_LOCAL_MACHINE\Software\Microsoft\UEV\Agent", "[UEV Precedence 4. Configuration settings defined for the computer using Powershell or WMI.]" },

            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\DeviceGuard", "[DeviceGuard]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\DeviceGuard\Scenarios", "[DeviceGuard Scenarios]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\DeviceGuard\Scenarios\SystemGuard", "[DeviceGuard Scenarios SystemGuard]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\DeviceGuard\Scenarios\CredentialGuard", "[DeviceGuard Scenarios CredentialGuard]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "[HypervisorEnforcedCodeIntegrity Scenarios]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\LSA", "[Credential Guard]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\SecureBoot", "[Secure Boot UEFI Forbidden List DBX and Code Integrity Boot Policy]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\CrashControl", "[Crash Dump Settings]" },

            { @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\System", "[AutomaticRestartSignOn - ARSO]" },

            { @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002bE10318}", "[Advanced Network Properties]" },
            { @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "[Internet Settings]" },
            { @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "[TCPIP Parameters or DHCP Settings]" },

            //uninstall stuff
            { @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "[Uninstall strings for x32 applications]" },
            { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",            "[Uninstall strings for x64 applications]" },

            { @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall", "[Uninstall strings for current user]" },

            { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Appraiser\GWX", "[Microsoft Appraiser Key 1]" },
            { @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\OneSettings\compat\appraiser\QueryParameters", "[Microsoft Appraiser Key 2]" },

            { @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\FVE", "[Bitlocker Settings]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\BitLocker", "[Bitlocker Settings]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\BitLockerStatus", "[Bitlocker Settings]" },
            { @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\BitLocker", "[Bitlocker Settings]" },


            { @"HKEY_LOCAL_MACHINE\Software\Policies\IXVEVO\Consent", "[IXVEVO Consent Registry Settings]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Power\User\PowerSchemes", "[Power Slider Settings]" },

            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\NlaSvc\Parameters\Internet", "[NetworkConnectivityStatusIndicatorKey1]" },
            { @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Windows\NetworkConnectivityStatusIndicator", "[NetworkConnectivityStatusIndicatorKey2]" },

            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\WlanSvc", "[WLAN Service Settings]" },
            { @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\WlanSvc\Parameters", "[WLAN Service Settings Parameters]" },

            { @"HKEY_LOCAL_MACHINE\Software\MellaDor\IXVEVO Touchpoint Manager\Agent", "[WXP Enrollment]" },

        };

        private IList<string> LongKeys = new List<string>()
        {
            @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002bE10318}",
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"
        };

		#endregion

		/// <summary>
		/// Builds the collection table before the notes, reading both embedded resources; any
		/// exception from either propagates out of the constructor.
		/// </summary>
		public EngineeringReportsCollector(IToolResult toolResult) : base("LOGS", toolResult)
		{
            PopulateCollectionTable();
            GetNotesForEntries();
		}

		#region Public static methods

		/// <summary>
		/// Singleton property provides thread safe instance of this class.
		/// </summary>
		public static EngineeringReportsCollector Instance
		{
			get
			{
				return instance;
			}
		}

        /// <summary>
        /// Returns the shared instance's own list, so changes a caller makes to it change what Run
        /// later collects.
        /// </summary>
        public static List<TableRowType> GetEngineeringReportsCollectionTable()
        {
            return instance.table;
        }

        #endregion

        #region Private Methods
        private void PopulateCollectionTable()
        {
            // Reads the whole configuration resource and splits on both CR and LF.
            // RemoveEmptyEntries drops the empty piece between each CR LF pair, so Windows line
            // endings produce no blank lines.
            string[] lines = new StreamReader((Assembly.GetExecutingAssembly()).GetManifestResourceStream(REPORT_STRING)).ReadToEnd().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {

                // Only lines starting exactly with "//" are comments. An indented comment line is
                // parsed as data and usually fails the field count check.
                if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("//"))
                {
                    var curLine = line.Split('|');
                    if (curLine.Length == NUM_FIELDS)
                    {
                        // Any exception while expanding one configuration line is logged and that
                        // line is abandoned; rows it already added stay in the table.
                        try
                        {

                            SearchOption subFolderOption = SearchOption.TopDirectoryOnly;
                            // A search-option field starting with AllDirectoriesExclude, such as
                            // AllDirectoriesExclude[Dir:{"Temp","Cache"}], searches recursively
                            // and applies an exclusion rule. Splitting on "[", ":" and "]" must
                            // give exactly three parts: the prefix, the rule name and the brace
                            // list. A colon inside the list adds parts, and the line is then
                            // skipped with a configuration error.
                            if (curLine[SEARCH_OPT_INDEX].StartsWith("AllDirectoriesExclude"))
                            {
                                subFolderOption = SearchOption.AllDirectories;

                                string[] sExcludeConfig = curLine[SEARCH_OPT_INDEX].Split(new string[] { "[", ":", "]" }, StringSplitOptions.RemoveEmptyEntries);
                                ExcludeType eRule = ExcludeType.None;
                                if (sExcludeConfig.Length == 3)
                                {
                                    // Rule names are trimmed and lowercased, so "Dir",
                                    // "DIRECTORY", "File" and "FileSize" are all accepted;
                                    // anything else becomes None.
                                    string sRuleKey = sExcludeConfig[1].Trim().ToLower();
                                    switch(sRuleKey)
                                    {
                                        case "dir":
                                        case "directory" :
                                            eRule = ExcludeType.Directory;
                                            break;
                                        case "file":
                                            eRule = ExcludeType.File;
                                            break;
                                        case "filesize":
                                            eRule = ExcludeType.FileSize;
                                            break;
                                        default:
                                            eRule = ExcludeType.None;
                                            break;
                                    }

                                    // The path field is expanded for environment variables, and
                                    // the type field serves as the file search pattern. With no
                                    // matching files, the loop moves on to the next configuration
                                    // line.
                                    string expandedPath = Environment.ExpandEnvironmentVariables(curLine[1]);
                                    string[] sfiles = Util.GetFiles(expandedPath, curLine[2], subFolderOption);
                                    if (sfiles.Length == 0)
                                        continue;

                                    // Strips braces, splits on commas and removes double quotes,
                                    // so {"Temp","Cache"} yields Temp and Cache. Spaces are not
                                    // trimmed: {"a", "b"} yields a and " b", and the leading space
                                    // then takes part in matching.
                                    string[] sExclusion = sExcludeConfig[2].Trim().Split(new string[] { "{", "}",","}, StringSplitOptions.RemoveEmptyEntries);
                                    for(int i = 0;i<sExclusion.Length;i++)
                                    {
                                        sExclusion[i] = sExclusion[i].Replace("\"","");
                                    }

                                    foreach(string sfile in sfiles)
                                    {
                                        FileInfo fileInfo = new FileInfo(sfile);

                                        // Stays true unless an exclusion matches. A matching file
                                        // gets a row flagged ExcludeFile, carrying size text and
                                        // an empty ToFolderPath, which Instance_Collect only logs;
                                        // otherwise a normal copy row is added below.
                                        bool bInclude = true;
                                        switch (eRule)
                                        {
                                            case ExcludeType.Directory:
                                                foreach(string skey in sExclusion)
                                                {
                                                    // The directory rule is a case-sensitive substring
                                                    // test on the full path, so Temp excludes
                                                    // C:\Logs\Temp\a.log but also
                                                    // C:\Logs\Temperature.log.
                                                    if(sfile.Contains(skey))
                                                    {

                                                        TableRowType item = new TableRowType(ParsePriority(curLine[PRIORITY_INDEX]), sfile, "file", subFolderOption, curLine[CATEGORY_INDEX], true, eRule);
                                                        long fLen = fileInfo.Length;
                                                        // Size text uses truncating integer division with
                                                        // 1024-based units. 3,500,000 bytes is above
                                                        // 1,048,576, so it shows as "3 MB"; 5,000 bytes
                                                        // shows as "4 KB"; 900 bytes shows as "900 Bytes".
                                                        if (fLen > (1 * 1024 * 1024))
                                                        {
                                                            try
                                                            {
                                                                item.FileSize = (fileInfo.Length / (1024 * 1024)).ToString() + " MB";
                                                            }
                                                            catch
                                                            {
                                                                item.FileSize = fileInfo.Length.ToString() + "Bytes";
                                                            }
                                                        }
                                                        else if (fLen > 1024)
                                                        {
                                                            try
                                                            {
                                                                item.FileSize = (fileInfo.Length / 1024).ToString() + " KB";
                                                            }
                                                            catch
                                                            {
                                                                item.FileSize = fileInfo.Length.ToString() + " Bytes";
                                                            }
                                                        }
                                                        else
                                                            item.FileSize = fileInfo.Length.ToString() + " Bytes";

                                                        item.ToFolderPath = String.Empty;
                                                        table.Add(item);

                                                        bInclude = false;
                                                        // Leaves the key loop after the first match, so each
                                                        // file yields at most one excluded row.
                                                        break;
                                                    }
                                                }
                                                break;
                                            case ExcludeType.File:
                                                //check if file contains "*", split and look for all char arround the "*"
                                                foreach(string skey in sExclusion)
                                                {
                                                    // Only entries containing '*' are used by the file
                                                    // rule; an entry without one never excludes
                                                    // anything. The pattern is split at each '*', and
                                                    // every fragment must occur somewhere in the full
                                                    // path, in any order: *setup*.log gives setup and
                                                    // .log, matching C:\Logs\setupact.log.
                                                    if (skey.Contains("*"))
                                                    {
                                                        string[] sFileCongfig = skey.Split( new char[] {'*' },StringSplitOptions.RemoveEmptyEntries);
                                                        bool Incl = true;
                                                        foreach (string sfilename in sFileCongfig)
                                                        {
                                                            if (!sfile.Contains(sfilename))
                                                            {
                                                                Incl = false;
                                                                break;
                                                            }
                                                        }
                                                        if (Incl)
                                                        {
                                                            TableRowType item = new TableRowType(ParsePriority(curLine[PRIORITY_INDEX]), sfile, "file", subFolderOption, curLine[CATEGORY_INDEX],true,eRule);
                                                            long fLen = fileInfo.Length;
                                                            // Same banding as the directory rule plus a GB band,
                                                            // with the matching pattern appended: a
                                                            // 2,500,000,000-byte file matched by *.etl gets "2
                                                            // GB(*.etl)".
                                                            if (fLen > (1024 * 1024 * 1024))
                                                            {
                                                                try
                                                                {
                                                                    item.FileSize = (fileInfo.Length / (1024 * 1024 * 1024)).ToString() + " GB("+skey+")";
                                                                }
                                                                catch
                                                                {
                                                                    item.FileSize = fileInfo.Length.ToString() + " Bytes";
                                                                }

                                                            }
                                                            else if (fLen > (1 * 1024 * 1024))
                                                            {
                                                                try
                                                                {
                                                                    item.FileSize = (fileInfo.Length / (1024 * 1024)).ToString() + " MB(" + skey + ")";
                                                                }
                                                                catch
                                                                {
                                                                    item.FileSize = fileInfo.Length.ToString() + "Bytes";
                                                                }
                                                            }
                                                            else if (fLen > 1024)
                                                            {
                                                                try
                                                                {
                                                                    item.FileSize = (fileInfo.Length / 1024).ToString() + " KB(" + skey + ")";
                                                                }
                                                                catch
                                                                {
                                                                    item.FileSize = fileInfo.Length.ToString() + " Bytes";
                                                                }
                                                            }
                                                            else
                                                                item.FileSize = fileInfo.Length.ToString() + " Bytes(" + skey + ")";

                                                            item.ToFolderPath = String.Empty;
                                                            table.Add(item);
                                                            bInclude = false;
                                                            break;
                                                        }
                                                    }
                                                }
                                                break;
                                            // Each entry is a threshold: a number with an optional
                                            // GB, MB or KB suffix scaled in 1024 steps, a BYTES
                                            // suffix, or a bare byte count. The first threshold
                                            // the file size strictly exceeds excludes it. For
                                            // "1GB" the threshold is 1,073,741,824 bytes, and a
                                            // 2,147,483,648-byte file gets size text "2 GB (1
                                            // GB)": the rounded actual size, then the configured
                                            // limit.
                                            case ExcludeType.FileSize:
                                                //Possible Unit GB, MB, KB, Bytes
                                                //default unit is size in bytes
                                                //example config "ExcludeFileSize:{"1GB","1234MB","12KB","123455"}
                                                double Bytes1 = fileInfo.Length;          //Get file real size in bytes

                                                double Bytes2 = 1.0;
                                                string textLog = string.Empty;
                                                string AsonRanAtsize = string.Empty;
                                                foreach(string skey in sExclusion)
                                                {
                                                    string skey1 = skey.Trim().ToUpper();
                                                    if(skey1.EndsWith("GB",StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        // Removes the two-letter suffix before parsing.
                                                        // skey1 is already uppercase, so any input casing of
                                                        // the suffix is accepted.
                                                        bool bResult = double.TryParse(skey1.Substring(0, skey1.Length - 2).Trim(), out Bytes2);
                                                        if(bResult)
                                                        {
                                                            AsonRanAtsize = " GB";
                                                            textLog = Bytes2.ToString() + AsonRanAtsize;
                                                            Bytes2   = Bytes2 * 1024 * 1024 * 1024;
                                                            AsonRanAtsize = Math.Round((double)Bytes1 / (1024 * 1024 * 1024), 2).ToString() + " GB";

                                                        }
                                                    }
                                                    else if (skey1.EndsWith("MB", StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        bool bResult = double.TryParse(skey1.Substring(0, skey1.Length - 2).Trim(), out Bytes2);
                                                        if (bResult)
                                                        {
                                                            AsonRanAtsize = " MB";
                                                            textLog = Bytes2.ToString() + AsonRanAtsize;
                                                            Bytes2 = Bytes2 * 1024 * 1024;
                                                            AsonRanAtsize = Math.Round((double)Bytes1 / (1024 * 1024), 2).ToString() + " MB";
                                                        }
                                                    }
                                                    else if (skey1.EndsWith("KB", StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        bool bResult = double.TryParse(skey1.Substring(0, skey1.Length - 2).Trim(), out Bytes2);
                                                        if (bResult)
                                                        {
                                                            AsonRanAtsize = " KB";
                                                            textLog = Bytes2.ToString() + AsonRanAtsize;
                                                            Bytes2 = Bytes2 * 1024 ;
                                                            AsonRanAtsize = Math.Round((double)Bytes1 / (1024), 2).ToString() + " KB";
                                                        }
                                                    }
                                                    else if (skey1.EndsWith("BYTES", StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                         // BYTES is five letters long. For this branch and
                                                         // the bare-number branch, the value is used unscaled
                                                         // and the size text shows the raw byte count.
                                                         double.TryParse(skey1.Substring(0, skey1.Length - 5).Trim(), out Bytes2);
                                                        
                                                            AsonRanAtsize = " BYTES";
                                                            textLog = Bytes2.ToString() + AsonRanAtsize;
                                                            AsonRanAtsize = Bytes1.ToString() + " Bytes";
                                                    }
                                                    else
                                                    {
                                                        double.TryParse(skey1.Trim(), out Bytes2);
                                                        AsonRanAtsize = " Bytes";
                                                        textLog = Bytes2.ToString() + AsonRanAtsize;
                                                        AsonRanAtsize = Bytes1.ToString() + " Bytes";
                                                    }


                                                    // Strict comparison: a file exactly at the threshold
                                                    // size is kept.
                                                    if(Bytes1>Bytes2)
                                                    {
                                                        TableRowType item = new TableRowType(ParsePriority(curLine[PRIORITY_INDEX]), sfile, "file", subFolderOption, curLine[CATEGORY_INDEX], true, eRule);
                                                        item.FileSize = AsonRanAtsize+" (" +textLog+")";
                                                        item.ToFolderPath = String.Empty;
                                                        table.Add(item);
                                                        bInclude = false;
                                                        break;
                                                    }
                                                }
                                                break;
                                            default:
                                                break;
                                        }

                                        // Normal rows go under "System Logs\<category>", or under
                                        // the category alone when it starts with "-", followed by
                                        // the file's folder relative to the searched path. With
                                        // path C:\Windows\Logs, file C:\Windows\Logs\CBS\CBS.log
                                        // and category Setup, the relative part is CBS\CBS.log and
                                        // ToFolderPath becomes System Logs\Setup\CBS; with
                                        // category -Extra it becomes Extra\CBS.
                                        if (bInclude)
                                        {
                                            TableRowType item = new TableRowType(ParsePriority(curLine[PRIORITY_INDEX]), sfile, "file", subFolderOption, curLine[CATEGORY_INDEX]);

                                            item.FileSize = fileInfo.Length.ToString();

                                            string sRelativePath = Path.Combine("System Logs", item.Category);
                                            if (item.Category.StartsWith("-"))
                                                sRelativePath = Path.Combine(new string[] { item.Category.Substring(1) });
                                            // The +1 skips the separator after the expanded path,
                                            // so the path field is expected to have no trailing
                                            // backslash.
                                            string folderPath = Path.Combine(sRelativePath, Path.GetDirectoryName(sfile.Substring(expandedPath.Length+1, sfile.Length - expandedPath.Length-1)));

                                            item.ToFolderPath = folderPath;
                                            table.Add(item);

                                        }
                                    }
                                }
                                else
                                    Log.Write($"Error in Configuration {curLine[3]}, \n {line}: Config line skipped");
                                // Exclusion lines never fall through to the normal handling below,
                                // whether their rule parsed or not.
                                continue;
                            }
                            // Outside the exclusion form, only the exact text AllDirectories gives
                            // a recursive search; anything else searches the top folder only.
                            if (curLine[3].Equals("AllDirectories"))
                                subFolderOption = SearchOption.AllDirectories;
                            else
                                subFolderOption = SearchOption.TopDirectoryOnly;

                            // Registry rows keep their path unexpanded and always go under System
                            // Logs\<category>; the "-" category prefix applies only to file rows.
                            if (curLine[TYPE_INDEX].Equals(REG_KEY_STR, StringComparison.InvariantCultureIgnoreCase))
                            {
                                TableRowType item = new TableRowType(ParsePriority(curLine[PRIORITY_INDEX]), curLine[PATH_INDEX], curLine[TYPE_INDEX], subFolderOption, curLine[CATEGORY_INDEX]);
                                item.ToFolderPath = Path.Combine("System Logs", item.Category);
                                table.Add(item);
                            }
                            else
                            {
                                string expandedPath = Environment.ExpandEnvironmentVariables(curLine[PATH_INDEX]);
                                // Plain file entries: each match becomes a row with its byte count
                                // as size text, and its ToFolderPath is built the same way as for
                                // included files in the exclusion branch.
                                string[] files = Util.GetFiles(expandedPath, curLine[TYPE_INDEX], subFolderOption);
                                if (files.Length == 0)
                                    continue;

                                foreach (var file in files)
                                {
                                    TableRowType item = new TableRowType(ParsePriority(curLine[PRIORITY_INDEX]), file, "file", subFolderOption, curLine[CATEGORY_INDEX]);
                                    FileInfo fileInfo = new FileInfo(file);
                                    item.FileSize = fileInfo.Length.ToString();

                                    string sRelativePath = Path.Combine("System Logs", item.Category);
                                    if (item.Category.StartsWith("-"))
                                        sRelativePath = Path.Combine(new string[] { item.Category.Substring(1) });

                                    string folderPath = Path.Combine(sRelativePath, Path.GetDirectoryName(file.Substring(expandedPath.Length + 1, file.Length - expandedPath.Length - 1)));

                                    item.ToFolderPath = folderPath;
                                    table.Add(item);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Failed to read engineering report \"{0}\". Message: \"{1}\" Continuing...", "EngineeringReportsCollection.Collect", curLine[1], ex.Message);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Maps the priority field to ToolPriority; Instance_Collect compares the result with the
        /// configured collection level.
        /// </summary>
        private ToolPriority ParsePriority(string priorityString)
        {
            if (priorityString.Equals(PRIORITY_REQUIRED, StringComparison.InvariantCultureIgnoreCase))
                return ToolPriority.Required;
            else if (priorityString.Equals(PRIORITY_RECOMMENDED, StringComparison.InvariantCultureIgnoreCase))
                return ToolPriority.MinimumRecommended;
            else
                return ToolPriority.NotSpecified;
        }

        /// <summary>
        /// Parses the notes resource into ReportNotes. A line wrapped in square brackets, such as
        /// [HKLM\Software\X|regkey], starts a section. Lines after it are appended to the current
        /// body until the next header, at which point the finished body is stored under the
        /// previous key. Lines starting with "//" are ignored anywhere.
        /// </summary>
        private void GetNotesForEntries()
        {
            StreamReader sr = new StreamReader((Assembly.GetExecutingAssembly()).GetManifestResourceStream(NOTES_STRING));
            string line = "";
            string lastKey = "";
            StringBuilder sb = new StringBuilder();

            while ((line = sr.ReadLine()) != null)
            {
                try
                {
                    if (line.StartsWith("//"))
                        continue;

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Bodies after the first start with an empty line, because the fresh
                        // builder receives one AppendLine before any text.
                        if (lastKey != "")
                        {
                            ReportNotes[lastKey] = sb.ToString();
                            sb = new StringBuilder();
                            sb.AppendLine();
                        }

                        // The header must contain '|'. Without it, parts[1] throws, the catch
                        // below prints the exception to the console, and the header is not
                        // applied.
                        var parts = line.Trim(new char[] { '[', ']' }).Split('|');

                        if (parts[1] == REG_KEY_STR)
                        {
                            // Registry sections are keyed by the name of the key as resolved on
                            // this machine, matching the regKey.Name lookup in WriteRegKeys. When
                            // the key does not exist, lastKey is cleared, so the section's body
                            // lines are ignored.
                            var regKey = MimeRa.Systems.Utils.Util.RegistryKeyFromPath(parts[0], Log);
                            if (regKey == null)
                            {
                                lastKey = "";
                                continue;
                            }

                            parts[0] = regKey.Name;
                        }

                        lastKey = parts[0];
                    }
                    else if (lastKey != "")
                    {
                        sb.AppendLine(line);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }

            // Stores the body of the last section, which has no following header to trigger the
            // store.
            ReportNotes[lastKey] = sb.ToString();
        }

        #endregion

        #region Test Case Methods

        /// <summary>
        /// Batch identifier passed to every archive.AddFile call; set it before Run.
        /// </summary>
        public string BatchId { get; set; }
        /// <summary>
        /// Runs the collection in a fixed order. SKIPLOGS or an empty table returns an empty result
        /// at once. Otherwise FVE logs are gathered, the measured-boot conversion starts in the
        /// background, configured files and registry dumps are archived, and WriteRegKeys writes
        /// registry sections into Log. WriteRegKeys must follow Instance_Collect: it removes the
        /// rows it dumps from the table, so running it first would keep those rows from being
        /// written to files.
        /// </summary>
        public override IToolResult Run()
        {

            bool bSkipLogCollection = Util.GetBoolConfigSetting("SKIPLOGS");
            if (bSkipLogCollection)

            {
                toolResult.Result = string.Empty;
                return toolResult;
            }

            if (table.Count == 0)
            {
                Log.WriteLine("\nNo search paths found.");
                toolResult.Result = string.Empty;
                return toolResult;
            }

            //getting fve logs
            GetFVELogs();

            //Measured Boot Logs
            GenerateMeasuredBootLogs();

            //Copy the file listings defined in the text file.
            Instance_Collect();


            WriteRegKeys();

            // Spins, printing a console line on every pass, until the background task clears the
            // flag, so the task's final Log line lands in the result built below.
            while (bMeasuredBootLogsConvertonInProgress)
            {
                Console.WriteLine("Waiting for MeasuredBootLogs Converton to Complete.");
            };


            // The result text is everything written to Log by the stages above, including the FVE,
            // Secure Boot and registry sections; subHeaders holds the headings added through
            // AddSubheading.
            this.toolResult.Result = this.Log.ToString();
            this.toolResult.SubHeaders = subHeaders;
            return toolResult;
        }

        /// <summary>
        /// Starts the measured-boot work on a thread-pool task and returns at once. The task reads
        /// restart-related event times from the System log and keeps the MeasuredBoot .log files
        /// created on those days. It converts each with TBSLogGenerator.exe into a .txt file in
        /// toolPath, copies the source timestamps onto it and archives it under System
        /// Logs\MeasuredBoot.
        /// </summary>
        private void GenerateMeasuredBootLogs()
        {
            bMeasuredBootLogsConvertonInProgress = true;
            Task.Run(() =>
            {
                try
                {
                    //Reboot Collection
                    List<Tuple<int, DateTime>> lstRestartTime = new List<Tuple<int, DateTime>>(); 
                    try
                    {
                        //Collecting Restart times from systemlog
                        int[] EventIDs = new int[] { 41, 1001, 24652 };
                        var queryCondition = new List<string>();
                        for (int i = 0; i < EventIDs.Length; i++)
                        {
                            queryCondition.Add(string.Format("System/EventID={0}", EventIDs[i]));
                        }
                        // Builds an XPath filter over the event IDs, for example
                        // *[System/EventID=41 or System/EventID=1001 or System/EventID=24652 ];
                        // the reader returns newest events first.
                        string evtlogQuery = "*[" + string.Join(" or ", queryCondition) + " ]";
                        var systemlogReader = QueryEventLog("System", evtlogQuery, false);
                        //Get the Events in the System Log file.
                        GetEventsFromReader(systemlogReader, ref lstRestartTime);
                        systemlogReader.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    
                    //MeasuredBootLogs Collection
                    SearchOption subFolderOption = SearchOption.TopDirectoryOnly;
                    // Only the top level of the MeasuredBoot folder is listed, and files whose
                    // details cannot be read are skipped silently.
                    var files = Util.GetFiles(Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Logs\MeasuredBoot"), "*.log", subFolderOption);
                    List<FileDetails> lstFD = new List<FileDetails>();
                    List<string> sFilestoBeProcessed = new List<string>();
                    foreach (var file in files)
                    {
                        try
                        {
                            string filename = Path.GetFileName(file);
                            FileInfo fileinfo = new FileInfo(file);
                            
                            // Stores the UTC creation time; FileDetails.FileDate is its date part,
                            // used for day matching below.
                            lstFD.Add(new FileDetails(filename, fileinfo.CreationTimeUtc,file));
                        }
                        catch
                        {

                        }

                    }

                    foreach (var iDate in lstRestartTime)
                    {
                        // Picks log files whose creation day has the same year, month and day as
                        // the event time.
                        var affectedList = lstFD.Where(p => p.FileDate.Year.Equals(iDate.Item2.Year)
                                                            && p.FileDate.Month.Equals(iDate.Item2.Month)
                                                            && p.FileDate.Day.Equals(iDate.Item2.Day)
                                                          ).ToList();
                        // When exactly one file matches an event's day, files created on the
                        // previous and next days are added as well; with zero or several matches,
                        // no neighbouring days are added. For an event on day 5 with a single log
                        // from day 5, logs from days 4 and 6 also qualify.
                        if(affectedList.Count == 1)
                        {
                            var affectedList2 = lstFD.Where(p => p.FileDate.Equals(iDate.Item2.Date.AddDays(1))).ToList();
                            affectedList.AddRange(affectedList2);

                            affectedList2 = lstFD.Where(p => p.FileDate.Equals(iDate.Item2.Date.AddDays(-1))).ToList();
                            affectedList.AddRange(affectedList2);
                        }
                        foreach (var item in affectedList)
                        {

                            // Several events can select the same file, so each path is added once.
                            if(!sFilestoBeProcessed.Contains(item.FilePath))
                                sFilestoBeProcessed.Add(item.FilePath);
                        }

                    }

                    List<MSBootLogFileDetails> lstFD1 = new List<MSBootLogFileDetails>();
                    List<string> msbftbp = new List<string>();

                    foreach (var file in sFilestoBeProcessed)
                    {
                        try
                        {
                            string filename = Path.GetFileName(file);
                            FileInfo fileInfo = new FileInfo(file);
                            // The output name appends the UTC creation date as _MMddyyyy, the
                            // local creation time as _HHmmtt, and .txt to the original name. Two
                            // logs with the same name therefore stay apart when their creation
                            // times differ.
                            filename = filename + fileInfo.CreationTimeUtc.ToString("_MMddyyyy")+fileInfo.CreationTime.ToString("_HHmmtt")+".txt";
                            string outFile = Path.Combine(toolPath, filename);
                            try
                            {
                                // Each command runs TBSLogGenerator.exe from the working directory
                                // with -LF and the source file, redirecting output into the
                                // target. Single quotes in the target are doubled, the escape used
                                // inside single-quoted strings.
                                string command = string.Format("{2} -LF \"{0}\" > '{1}'", file, outFile.Replace("'", "''"),"./TBSLogGenerator.exe");
                                lstFD1.Add(new MSBootLogFileDetails(outFile,command,fileInfo.CreationTime,fileInfo.LastAccessTime,fileInfo.LastWriteTime));
                                msbftbp.Add(command);
                            }
                            catch
                            {

                            }
                        }
                        catch
                        {

                        }

                    }

                    //start the read
                    try
                    {
                        StringWriter stringWriter = new StringWriter();
                        // Runs every queued command in toolPath. A failure is ignored, so
                        // archiving below still tries each expected output.
                        MimeRa.Systems.Utils.Util.ExecuteProcessPsNew1All("", toolPath, msbftbp, stringWriter,true);
                    } catch
                    {

                    }
                    foreach (var file in lstFD1)
                    {
                        try
                        {
                            string filename = Path.GetFileName(file.FileName);
                            string outFile = Path.Combine(toolPath, filename);
                            // Copies the source log's creation, access and write times onto the
                            // generated text file before it is archived.
                            File.SetCreationTime(outFile, file.CreationTime);
                            File.SetLastAccessTime(outFile, file.LastAccessTime);
                            File.SetLastWriteTime(outFile, file.LastWriteTime);
                            archive.AddFile(BatchId, outFile, @"System Logs\MeasuredBoot", Log, toolResult);
                        }
                        catch
                        {

                        }
                    }



                    // Reports how many source logs were selected and how many conversions were
                    // queued; the second count includes outputs that may not exist.
                    Log.WriteLine($"Measured Boot log Source File's Count:{sFilestoBeProcessed.Count}. Generated File's Count:{lstFD1.Count} log files.");
                }
                catch
                {
                }
                // Cleared after the catch, so Run's wait loop ends even when the work above
                // throws.
                bMeasuredBootLogsConvertonInProgress = false;
            });
        }


        /// <summary>
        /// Archives the configured rows and then two fixed sources. Windows Update ETL rows are
        /// converted with Get-WindowsUpdateLog and archived with their originals. Other file rows
        /// are copied into a mirror under ApplicationTempPath and archived, and registry rows are
        /// dumped to text files. Then WinPVT folders are copied, and when setup Panther or Rollback
        /// logs exist, SetupDiag is downloaded and run. Each part has its own try, so a failure in
        /// one does not stop the next.
        /// </summary>
        private void Instance_Collect()
        {

            try
            {

                List<string> cmdlist = new List<string>();
                // Matches only ETL rows whose ToFolderPath is exactly System Logs\WindowsUpdate,
                // that is, category WindowsUpdate with the file directly in the searched folder.
                // An ETL in a subfolder gets a longer ToFolderPath and is copied as a plain file
                // instead. The .etl test is case-sensitive.
                var toolTable = table
                    .Where(row => row.ToFolderPath.Equals(@"System Logs\WindowsUpdate",StringComparison.OrdinalIgnoreCase) && row.Type.Equals("file") && row.FromPath.EndsWith(".etl"))
                    .OrderBy(row => row.ToFolderPath);

                //removing from the list to avoid duplicates.
                var nonMSdata = table.Select(row => row).Except(toolTable);

                // Rows are collected when their priority compares at or below this level, or when
                // a boolean setting named after their category is true; "Fast and Light" raises
                // the level to MinimumRecommended.
                var configToolPriority = ToolPriority.NotSpecified;
                if (Util.GetStringConfigSetting("COLLECTION_TYPE") == "Fast and Light")
                    configToolPriority = ToolPriority.MinimumRecommended;

                // toolTable and nonMSdata are deferred queries, evaluated again at each loop over
                // them. Except compares rows by reference, because TableRowType does not override
                // Equals, so it removes exactly the rows of toolTable.
                foreach (var row in toolTable)
                {
                    if (row.Priority <= configToolPriority || Util.GetBoolConfigSetting(row.Category))
                    {
                        try
                        {

                            string localFolderPath = Path.Combine(Util.ApplicationTempPath, row.ToFolderPath);

                            if (!Directory.Exists(localFolderPath))
                                Directory.CreateDirectory(localFolderPath);

                            // The converted log keeps the ETL's file name with a .log extension:
                            // X.etl becomes <temp>\System Logs\WindowsUpdate\X.log.
                            string localFilePath = Path.ChangeExtension(Path.Combine(localFolderPath, Path.GetFileName(row.FromPath)), "log");

                            cmdlist.Add(string.Format("Get-WindowsUpdateLog '{0}' '{1}'", row.FromPath.Replace("'", "''"), localFilePath.Replace("'", "''")));
                        }
                        catch (Exception)
                        {
                            Log.WriteLine("File not found: \"{0}\"", row.FromPath);
                        }
                    }
                }

                try
                {
                    StringWriter stringWriter = new StringWriter();
                    // All conversions run in one call through the PowerShell path from Util before
                    // any archiving, so the loop below finds the converted files already written.
                    MimeRa.Systems.Utils.Util.ExecuteProcess(Util.PowershellPath(Log), cmdlist, stringWriter);
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Error in Executing Windows Update logs. Error:" + ex.ToString());
                }


                // Recomputes the same local path and archives both the converted log and the
                // original ETL into the same folder; an exception from either is logged as file
                // not found.
                foreach (var row in toolTable)
                {
                    if (row.Priority <= configToolPriority || Util.GetBoolConfigSetting(row.Category))
                    {

                        try
                        {
                            string localFilePath = Path.ChangeExtension(Path.Combine(Path.Combine(Util.ApplicationTempPath, row.ToFolderPath), Path.GetFileName(row.FromPath)), "log");

                            //Pinpoint the files in the directory
                            archive.AddFile(BatchId, localFilePath, row.ToFolderPath, Log, toolResult);

                            archive.AddFile(BatchId, row.FromPath, row.ToFolderPath, Log, toolResult);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine("File not found: \"{0}\"", row.FromPath);
                        }
                    }
                }

                foreach (var row in nonMSdata)
                {
                    if (row.Priority <= configToolPriority || Util.GetBoolConfigSetting(row.Category))
                    {

                        if (row.Type.Equals("file"))
                        {
                            try
                            {

                                // Rows produced by exclusion rules are logged with their size text
                                // and rule and are never copied.
                                if (row.ExcludeFile)
                                {
                                    Log.WriteLine($"File {row.FromPath}, size {row.FileSize} Skipped. Exclude condition match {row.ExcludeType.ToString()}");
                                    continue;
                                }
                                // Rows with a folder path are copied into the same relative folder
                                // under ApplicationTempPath, overwriting a previous copy, and
                                // archived under that folder. Rows without one are copied to the
                                // temp root and archived at the archive root.
                                if (!string.IsNullOrEmpty(row.ToFolderPath))
                                {
                                    string localFolderPath = Path.Combine(Util.ApplicationTempPath, row.ToFolderPath);
                                    
                                    if (!Directory.Exists(localFolderPath))
                                        Directory.CreateDirectory(localFolderPath);
                                    
                                    string localFilePath = Path.Combine(localFolderPath, Path.GetFileName(row.FromPath));
                                    if (!File.Exists(localFilePath))
                                        File.Copy(row.FromPath, localFilePath);
                                    else
                                        File.Copy(row.FromPath, localFilePath, true);

                                    archive.AddFile(BatchId, localFilePath, row.ToFolderPath, Log, toolResult);
                                }
                                else
                                {
                                    string localFilePath = Path.Combine(Util.ApplicationTempPath, Path.GetFileName(row.FromPath));
                                    if(File.Exists(row.FromPath))
                                        File.Copy(row.FromPath, localFilePath);
                                    archive.AddFile(BatchId, localFilePath, "", Log, toolResult);
                                }
                            }
                            catch (Exception ex1)
                            {
                                Log.WriteLine("File not found: \"{0}\"", row.FromPath);
                            }
                        }
                        else if (row.Type.Equals(REG_KEY_STR))
                        {
                            try
                            {
                                // The registry dump is written to a file named after the path with
                                // backslashes turned into underscores, so HKLM\Software\X becomes
                                // HKLM_Software_X.log, and archived under System Logs\<category>.
                                StringWriter swregKeys = new StringWriter();
                                SearchOption subFolderOption = SearchOption.TopDirectoryOnly;
                                if (row.FileSearchOption.Equals(SearchOption.AllDirectories))
                                    subFolderOption = SearchOption.AllDirectories;
                                else
                                    subFolderOption = SearchOption.TopDirectoryOnly;

                                MimeRa.Systems.Utils.Util.PrintRegistryKeyPath(swregKeys, row.FromPath, subFolderOption, Log);

                                Directory.CreateDirectory(Util.ApplicationTempPath);
                                string filePath = Path.Combine(Util.ApplicationTempPath, String.Format("{0}.log", row.FromPath.Replace('\\', '_')));
                                // UTF-8 with empty replacement fallbacks drops characters that
                                // cannot be encoded or decoded, such as unpaired surrogates,
                                // instead of inserting substitutes.
                                Encoding encoding = Encoding.GetEncoding("utf-8", new EncoderReplacementFallback(string.Empty), new DecoderReplacementFallback(string.Empty));
                                File.WriteAllText(filePath, swregKeys.ToString(), encoding);

                                if (File.Exists(filePath))
                                    archive.AddFile(BatchId, filePath, Path.Combine("System Logs", row.Category), Log, toolResult);
                            }
                            catch (Exception ex1)
                            {
                                Log.WriteLine("RegKey not found: {0}", row.FromPath);
                            }
                        }

                    }
                }

                Log.WriteLine("Log file collection completed successfully!");
            }
            catch (Exception ex2)
            {
                Log.WriteLine(ex2);
            }


            //for BitLockerChain Directory
            try
            {
                // Collects every directory starting with WinPVT under a fixed ProgramData folder.
                // When that folder is absent, GetDirectories throws, the catch below logs it, and
                // the Panther check still runs.
                var dircollection = Directory.GetDirectories(Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\MellaDor"), "WinPVT*");
                foreach (var fpath in dircollection)
                {
                    
                        if (Directory.Exists(fpath)) 
                    {
                        var winpvtFiles = Directory.GetFiles(fpath, "*.*", SearchOption.AllDirectories);
                        string folderName = Path.GetFileName(fpath);
                        // Logs the file count before copying; the count includes files that later
                        // fail to copy.
                        Log.WriteLine("{0} Files copied from {1}", winpvtFiles.Length,fpath);
                        if (winpvtFiles.Length != 0)
                        {
                            foreach (var file in winpvtFiles)
                            {
                                try
                                {
                                    //set the toFolderPath
                                    string fparent = Path.GetFileName(Path.GetDirectoryName(file)); //Get the directory of the file.
                                    // folderName carries over between files and is recomputed only
                                    // when it does not already end with the file's parent folder
                                    // name. The new value runs from "WinPVT" through the first
                                    // occurrence of that parent name. For ...\WinPVT_A\Sub\f.txt,
                                    // folderName becomes WinPVT_A\Sub and the target is System
                                    // Logs\WinPVT\WinPVT_A\Sub.
                                    if (!folderName.EndsWith(fparent))
                                    {
                                        var Indx = file.IndexOf(fparent) + fparent.Length;
                                        var Indx1 = file.IndexOf("WinPVT");
                                        Indx =Indx - Indx1;
                                        folderName = file.Substring(Indx1, Indx);
                                    }
                                                
                                    
                                    // Spaces in the folder part become underscores in the archive
                                    // path.
                                    string toPath = string.Format("System Logs\\WinPVT\\{0}", folderName.Replace(" ","_"));
                                    string localFolderPath = Path.Combine(Util.ApplicationTempPath, toPath);
                                    try
                                    {
                                        if (!Directory.Exists(localFolderPath))
                                            Directory.CreateDirectory(localFolderPath);

                                        string localFilePath = Path.Combine(localFolderPath, Path.GetFileName(file));
                                        if (!File.Exists(localFilePath))
                                            File.Copy(file, localFilePath);
                                        else
                                            File.Copy(file, localFilePath, true);

                                        archive.AddFile(BatchId, localFilePath, toPath, Log, toolResult);
                                        Log.WriteLine("File copied: \"{0}\"",file);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteLine("Error copying the file \"{0}\":\n Error Details {1}", file, ex);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteLine("File not found: \"{0}\"", file);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }

            //check for $Windows.~BT\Sources\Panther and $Windows.~BT\Sources\Rollback logs collection
            bool bPantherUpdate, bRollbackUpdate;
            // These flags record only whether the setup Panther and Rollback folders hold any
            // files. The files themselves are not copied here; they only decide whether SetupDiag
            // runs.
            bPantherUpdate = bRollbackUpdate = false;
            try
            {
                var winpvtStatsPath = Environment.ExpandEnvironmentVariables(@"%SystemDrive%\$Windows.~BT\Sources\Panther");
                if (Directory.Exists(winpvtStatsPath))
                {
                    var winpvtFiles = Directory.GetFiles(winpvtStatsPath, "*.*", SearchOption.AllDirectories);
                    Log.WriteLine("{0} Files copied from {1}", winpvtFiles.Length, winpvtStatsPath);
                    if (winpvtFiles.Length != 0)
                    {
                        bPantherUpdate = true;


                    }
                }

                winpvtStatsPath = Environment.ExpandEnvironmentVariables(@"%SystemDrive%\$Windows.~BT\Sources\Rollback");
                if (Directory.Exists(winpvtStatsPath))
                {
                    var winpvtFiles = Directory.GetFiles(winpvtStatsPath, "*.*", SearchOption.AllDirectories);
                    Log.WriteLine("{0} Files copied from {1}", winpvtFiles.Length, winpvtStatsPath);
                    if (winpvtFiles.Length != 0)
                    {
                        bRollbackUpdate = true;

                    }
                }

                try
                {
                    Log.WriteLine("Panther Update files found: {0}, Panther Rollback files found: {1}", bPantherUpdate, bRollbackUpdate);
                    if(bPantherUpdate | bRollbackUpdate)
                    {
                        try
                        {
                            // Fixed download link for SetupDiag, saved into the temp System Logs
                            // folder.
                            const string url = @"https://go.microsoft.com/fwlink/?linkid=870142";
                            string downloadedPath = Path.Combine(Util.ApplicationTempPath, @"System Logs\SetupDiag.exe");

                            MimeRa.Systems.Utils.WebDownloader webDownload = new MimeRa.Systems.Utils.WebDownloader(url, downloadedPath, "", "");
                            webDownload.Run();

                            // After the download call, the code waits one second and then polls
                            // once a second with up to seven retries, about eight seconds in total
                            // before giving up.
                            Thread.Sleep(1000);



                            //Check if the binary got downloaded. Else loop for max 7 seconds
                            int maxrety = 0;
                            while (true)
                            {
                                //Check if the file got downloaded successfully before executing it.
                                if (File.Exists(downloadedPath))
                                {
                                    Log.WriteLine("SetupDiag.exe found at \"{0}\"", downloadedPath);
                                    break;
                                }
                                else if (maxrety >= 7)
                                    break;
                                else
                                {
                                    Log.WriteLine("SetupDiag.exe not found, retrying download attempt {0} of 7", maxrety);
                                    maxrety++;
                                    Thread.Sleep(1000);
                                }

                            }

                            if (File.Exists(downloadedPath))
                            {

                                string sd = string.Empty;


                                Log.WriteLine("Starting the SetupDiag.exe process."+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                                try
                                {
                                    Process rec = new Process();
                                    rec.StartInfo.FileName = downloadedPath;
                                    rec.StartInfo.WorkingDirectory = Path.GetDirectoryName(downloadedPath);
                                    // Points SetupDiag at the folder holding the executable;
                                    // SetupDiagResults.log and Log*.zip files are looked for in
                                    // that same folder afterwards.
                                    rec.StartInfo.Arguments = $@" /LogsPath:""{Path.GetDirectoryName(downloadedPath)}""";
                                    rec.StartInfo.UseShellExecute = false;
                                    rec.StartInfo.RedirectStandardOutput = true;
                                    rec.Start();
                                    // Reading standard output to the end before waiting keeps a
                                    // full output pipe from blocking the child. ReadToEnd returns
                                    // only when the child closes its output, and only then does
                                    // the five-minute WaitForExit limit apply.
                                    sd = rec.StandardOutput.ReadToEnd();
                                    rec.WaitForExit(300000);
                                    // Reading ExitCode on a process that has not exited throws;
                                    // the catch below logs it, and sd keeps whatever output was
                                    // read.
                                    Log.WriteLine("SetupDiag.exe process completed with exit code {0} :{1}",rec.ExitCode,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    rec.Close();


                                }
                                catch (Exception ex)
                                {
                                    Log.WriteLine(ex);
                                }


                                // The running log name carries a FILETIME-based number from the
                                // current UTC time, so each run writes a new file; sd is written
                                // even when empty.
                                string wind = Path.Combine(Util.ApplicationTempPath, "System Logs", $"SetupDiags_running_log{ DateTime.Now.ToFileTimeUtc().ToString().Replace(" ", "_").Replace(":", "_")}.log");
                                string res = Path.Combine(Util.ApplicationTempPath, "System Logs", "SetupDiagResults.log");

                                File.WriteAllText(wind, sd);
                                Log.WriteLine("SetupDiag.exe output written to \"{0}\"", wind);

                                if (File.Exists(downloadedPath))
                                {
                                    try
                                    {
                                        // The downloaded executable is deleted after the run; a
                                        // failure to delete is only logged.
                                        File.Delete(downloadedPath);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteLine("Error Deleting the file \"{0}\":\n Error Details {1}", downloadedPath, ex);
                                    }
                                }

                                    //if generated add the file to archive
                                    if (File.Exists(wind))
                                {
                                    //Add the file to the archive.

                                    archive.AddFile(BatchId, wind, @"System Logs", Log, toolResult);
                                    Log.WriteLine("File Added: \"{0}\"", Path.GetFileName(wind));

                                }
                                if (File.Exists(res))
                                {
                                    //Add the file to the archive.

                                    archive.AddFile(BatchId, res, @"System Logs", Log, toolResult);
                                    Log.WriteLine("File Added: \"{0}\"", Path.GetFileName(res));

                                }

                                //get the zip file   Log*.zip
                                var files = Directory.GetFiles(Path.Combine(Util.ApplicationTempPath, @"System Logs"), "Log*.zip", SearchOption.TopDirectoryOnly);
                                Log.WriteLine("Found {0} Log*.zip files in \"{1}\"", files.Length, Path.Combine(Util.ApplicationTempPath, @"System Logs"));
                                foreach (var file in files)
                                {
                                    //Add the file to the archive.
                                    archive.AddFile(BatchId, file, @"System Logs", Log, toolResult);
                                    Log.WriteLine("File Added: \"{0}\"", file);
                                }

                            }
                        }
                        catch (Exception ex1)
                        {
                            Log.WriteLine(ex1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine(ex);
                }
            }
            catch (Exception ex1)
            {
                Log.WriteLine(ex1);
            }
        }

        /// <summary>
        /// Writes registry dumps into Log in two passes. The first follows ReadableRegKeyNames
        /// sorted by heading and uses its readable headings. The second covers the remaining
        /// registry rows, sorted by path, with the key name as heading. Each dump gets a
        /// subheading, optional long-section markers and any note text from ReportNotes.
        /// </summary>
        private void WriteRegKeys()
        {
            Log.WriteLine("[Registry Key Dumps]");

            // OrderBy buffers the table's rows when each enumeration starts, so removing rows from
            // table inside the loops below does not break them. Each regKeyRows.Where re-reads the
            // table, so rows already removed are not seen again.
            var regKeyRows = table
                .Where(row => row.Type.Equals(REG_KEY_STR))
                .OrderBy(r => r.FromPath);

            foreach (var pair in ReadableRegKeyNames.OrderBy(row => row.Value))
            {
                // Row paths use the short HKLM and HKCU forms, so the full prefix is shortened
                // before an exact, case-sensitive comparison:
                // HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Power matches only a row
                // with path HKLM\System\CurrentControlSet\Control\Power.
                string sKey = pair.Key.Replace($"HKEY_LOCAL_MACHINE", "HKLM").Replace($"HKEY_CURRENT_USER", "HKCU");
                foreach (var row in regKeyRows.Where(r=> r.FromPath.Equals(sKey)))
                {
                    try
                    {
                        StringWriter swregKeys = new StringWriter();

                        var regKey = MimeRa.Systems.Utils.Util.RegistryKeyFromPath(row.FromPath, Log);
                        if (regKey == null)
                        {
                            Log.WriteLine("Key:" + row.FromPath + " Not Found.");
                            // continue skips the Remove below, so a missing key's row stays in
                            // table and comes up again in the second pass.
                            continue;
                        }

                        else
                        {
                            AddSubheading(pair.Value);

                            swregKeys.WriteLine(pair.Value);

                            // LongKeys and ReportNotes are checked against the opened key's own
                            // name, not the row's short path.
                            if (LongKeys.Contains(regKey.Name))
                            {
                                swregKeys.WriteLine("@StartLongSection");
                            }

                            SearchOption subFolderOption = SearchOption.TopDirectoryOnly;
                            if (row.FileSearchOption.Equals(SearchOption.AllDirectories))
                                subFolderOption = SearchOption.AllDirectories;
                            else
                                subFolderOption = SearchOption.TopDirectoryOnly;

                            MimeRa.Systems.Utils.Util.PrintRegistryKeyPath(swregKeys, row.FromPath, subFolderOption, Log);



                            if (ReportNotes.ContainsKey(regKey.Name))
                            {
                                swregKeys.WriteLine(ReportNotes[regKey.Name]);
                            }

                            if (LongKeys.Contains(regKey.Name))
                            {
                                swregKeys.WriteLine("@EndLongSection");
                            }

                            Log.WriteLine(swregKeys.ToString());
                        }
                    }
                    catch (Exception ex1)
                    {
                        Console.WriteLine(ex1.ToString());
                        Log.WriteLine("RegKey not found: {0}: ", row.FromPath);
                    }
                    // Removing the dumped row keeps it out of the second pass; this also runs
                    // after a caught exception.
                    table.Remove(row);
                }
            }

            //remove the registry keys which are already dumped.
            regKeyRows = table
                .Where(row => row.Type.Equals(REG_KEY_STR))
                .OrderBy(r => r.FromPath);

            // Rows left here are registry rows with no readable heading, plus rows whose key was
            // missing in the first pass; their subheading is the key name in brackets.
            foreach (var regKeyRow in regKeyRows)
            {
                    try
                    {
                        StringWriter swregKeys = new StringWriter();

                        var regKey = MimeRa.Systems.Utils.Util.RegistryKeyFromPath(regKeyRow.FromPath, Log);
                        if (regKey == null)
                        {
                            swregKeys.WriteLine("Key:" + regKeyRow.FromPath + " Not Found.");
                            continue;
                        }
                        else
                        {
                            AddSubheading("["+regKey.Name+"]");

                        if (LongKeys.Contains(regKey.Name))
                            {
                                swregKeys.WriteLine("@StartLongSection");
                            }

                            SearchOption subFolderOption = SearchOption.TopDirectoryOnly;
                            if (regKeyRow.FileSearchOption.Equals(SearchOption.AllDirectories))
                                subFolderOption = SearchOption.AllDirectories;
                            else
                                subFolderOption = SearchOption.TopDirectoryOnly;

                            MimeRa.Systems.Utils.Util.PrintRegistryKeyPath(swregKeys, regKeyRow.FromPath, subFolderOption, Log);



                        if (ReportNotes.ContainsKey(regKey.Name))
                            {
                                swregKeys.WriteLine(ReportNotes[regKey.Name]);
                            }

                            if (LongKeys.Contains(regKey.Name))
                            {
                                swregKeys.WriteLine("@EndLongSection");
                            }

                            Log.WriteLine(swregKeys.ToString());
                        }
                    }
                    catch (Exception ex1)
                    {
                        Console.WriteLine(ex1.ToString());
                        Log.WriteLine("RegKey not found: {0}: ",  regKeyRow.FromPath);
                    }


            }

        }

        /// <summary>
        /// Opens a reader over a named log, or over a log file when filepath is true, in which case
        /// a missing file throws FileNotFoundException. ReverseDirection makes it return the newest
        /// events first. The caller disposes the reader.
        /// </summary>
        private EventLogReader QueryEventLog(string logname, string query, bool filepath = false)
        {
            EventLogQuery eventlogQuery;

            if (filepath)
            {
                if (File.Exists(logname))
                    eventlogQuery = new EventLogQuery(logname, PathType.FilePath, query);
                else
                    throw new FileNotFoundException(logname + " not found on system");
            }
            else
                eventlogQuery = new EventLogQuery(logname, PathType.LogName, query);

            eventlogQuery.ReverseDirection = true;
            return new EventLogReader(eventlogQuery);
        }

        /// <summary>
        /// Replaces the caller's list through ref with a new one, then reads events until ReadEvent
        /// returns null, adding each event ID with its creation time. Events without a creation
        /// time, or that throw, are skipped. An exception from ReadEvent ends the read, and the
        /// events gathered so far stay in the caller's list.
        /// </summary>
        private void GetEventsFromReader(EventLogReader logReader, ref List<Tuple<int,DateTime>> objDesc)
            
        {

            objDesc = new List<Tuple<int, DateTime>>();

            try
            {
                EventRecord eventdetail = logReader.ReadEvent();
                while (eventdetail != null)
                {
                    
                    try
                    {
                        var itime = eventdetail.TimeCreated;
                        if(itime != null)
                        {
                            var itime1 = (DateTime)itime;
                            objDesc.Add(new Tuple<int, DateTime>(eventdetail.Id, itime1));
                        }
                    }
                    catch
                    {

                    }

                    eventdetail = logReader.ReadEvent();
                }


            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }


        }

        /// <summary>
        /// One collection entry: either a file found at construction, with FromPath the full file
        /// path and Type "file", or a registry key, with FromPath the configured path and Type as
        /// given. ToFolderPath is the folder inside the archive and the temp mirror. FileSize is
        /// display text: raw bytes for normal rows, unit text for excluded rows.
        /// </summary>
        public class TableRowType
        {
            public ToolPriority Priority { get; set; }
            public string FromPath { get; set; }
            public string ToFolderPath { get; set; }
            public string Type { get; set; }
            public SearchOption FileSearchOption { get; set; }
            public string Category { get; set; }
            public string FileSize { get; set; }

            /// <summary>
            /// True only for rows built by an exclusion rule; Instance_Collect logs and skips them.
            /// </summary>
            public bool ExcludeFile { get; set; }
            public ExcludeType ExcludeType { get; set; }

            public TableRowType()
            { }

            public TableRowType(ToolPriority priority, string path, string entryType, SearchOption searchOption, string category)
            {
                Priority = priority;
                FromPath = path;
                Type = entryType;
                Category = category;
                ExcludeFile = false;
                ExcludeType = ExcludeType.None; 
            }

            public TableRowType(ToolPriority priority, string path, string entryType, SearchOption searchOption, string category,bool bExclude,ExcludeType sExcludeType)
            {
                Priority = priority;
                FromPath = path;
                Type = entryType;
                Category = category;
                ExcludeFile = bExclude;
                ExcludeType = sExcludeType;
            }
        }

        /// <summary>
        /// Pairs a measured-boot log's name and path with its creation time; FileDate drops the
        /// time of day, so days can be compared directly.
        /// </summary>
        public class FileDetails
        {
            public string FileName { get; set; }
            public DateTime  FileCreatedDate { get; set; }
            public string FilePath { get; set; }
            public DateTime FileDate
            {  get
                {
                    return FileCreatedDate.Date;
                }
            }
            public TimeSpan FileTime
            {
                get
                {
                    return new TimeSpan(FileCreatedDate.Hour, FileCreatedDate.Minute, FileCreatedDate.Second);
                }
            }

            public FileDetails(string sFileName,DateTime dFileDateTime,string sFilePAth)
            {
                FileName = sFileName;
                FileCreatedDate = dFileDateTime;
                FilePath = sFilePAth;
            }
        }
        /// <summary>
        /// Holds the five configuration fields as raw strings.
        /// </summary>
        public class EngineeringReportInfo
        {
            public string Priority { get; set; }
            public string Path { get; set; }
            public string Type { get; set; }
            public string SearchOption { get; set; }
            public string Category { get; set; }
        }
        #endregion

        #region Function to get the drive Alphabet
        /// <summary>
        /// Function to get the EFI drive
        /// </summary>
        /// <returns></returns>
        string GetEFIDrive()
        {
            // Finds the EFI system partition's drive letter by scripting a cmd session: diskpart's
            // LIST VOL, then mountvol /L. Returns an empty string when nothing is found or any
            // step throws.
            string driveAlpha = string.Empty;
            List<string> cmds = new List<string>() { "DISKPART", "", "LIST VOL", "", "exit", "mountvol /L", "exit" };

            try
            {
                //Generic 
                Process proc = new Process();
                string line = string.Empty;
                StringWriter tempout = new StringWriter();
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.FileName = "cmd.exe";
                proc.StartInfo.WorkingDirectory = this.toolPath;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardOutput = true;
                
                // Only non-blank output lines are kept, so the parsing below sees diskpart and
                // mountvol output without empty lines.
                proc.OutputDataReceived += (s, e) => { line = e.Data; if (line != null && !line.Trim().Equals(string.Empty)) { tempout.WriteLine(line); } };
                proc.Start();
                proc.BeginOutputReadLine();
                // playback Command list
                foreach (string cmd in cmds)
                {
                    // Commands are typed one per second into the shared session. The first exit
                    // leaves diskpart and the second ends cmd, which lets WaitForExit return.
                    proc.StandardInput.WriteLine(cmd);
                    Thread.Sleep(1000);
                }

                proc.WaitForExit();

                List<string> lDetails = tempout.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();

                List<string> sVol = new List<string>();
                //Get the lines with Volume
                foreach(string line1 in lDetails)
                {
                    // Keeps lines starting with "Vol", which covers diskpart's volume rows and its
                    // "Volume ###" header.
                    if(line1.Trim().StartsWith("Vol"))
                    {
                        sVol.Add(line1);
                    }
                }

                //clean the values
                List<int> indx = new List<int>();
                List<string[]> sValues = new List<string[]>();
                for(int i = 0;i< sVol.Count;i++)
                {
                    var values = sVol[i].Trim().Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                    // A volume row whose last column is System is a candidate, and its third token
                    // is taken as the letter when it is one character long. For tokens Volume, 1,
                    // S, ..., System the letter is S; a row without a letter has a longer word
                    // there and is passed over. The last matching row wins.
                    if (values[values.Length - 1] == "System")
                    {
                        indx.Add(i);
                        sValues.Add(values);
                    }
                }

                for(int i=0;i<indx.Count;i++)
                {
                    if(sValues[i][2].Trim().Length==1)
                    {
                        driveAlpha = sValues[i][2].Trim();
                    }
                }

                // Fallback: scans the last four output lines, from the bottom, for a line
                // containing EFI whose last token is three characters long, like S:\, and takes
                // its first character. With fewer than four lines and no earlier match, the index
                // goes negative, the catch below prints the error, and the result stays empty.
                if (driveAlpha == string.Empty)
                {
                    // Else likely that last line will be EFI
                    int line1 = lDetails.Count - 1;
                    int thread1 = 0;
                    while (thread1 <= 3)
                    {
                        if (lDetails[line1].Contains("EFI"))
                        {
                            var values = lDetails[line1].Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (values[values.Length - 1].Length == 3)
                            {
                                driveAlpha = values[values.Length - 1][0].ToString();
                                break;
                            }
                        }
                        thread1 = thread1 + 1;
                        line1 = line1 - 1;
                    }
                }

            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }


            return driveAlpha;
        }
        #endregion

        #region Function to get the FVE Logs
        /// <summary>
        /// Function to get the FVE logs:
        /// 
        /// </summary>
        void GetFVELogs()
        {
            
            // Gathers BitLocker and boot files from the EFI system partition. A cmd session mounts
            // the partition on the found letter, or on S when none is found, lists it into
            // efi.log, and copies FVE TCG logs, BOOTSTAT.DAT and boot .efi files to toolPath. A
            // PowerShell session then writes Secure Boot and bootloader signature details into
            // Log, after which the partition is unmounted and the copies are archived. Command
            // output and errors go into FVERunning_Details.log under DevLogs.
            string line = string.Empty;
            Log.WriteLine();
            Log.WriteLine("[FVE Logs]");
            AddSubheading("[FVE Logs]");
            //Bit locker files
            string   bitLockerfveLogFile = Path.Combine(toolPath, "FVERunning_Details.log");
            List<string> fiels2collect = new List<string>() { "FveTcg_0.log", "FveTcg_1.log", "FveTcg_2.log", @"BOOTSTAT.DAT" };
            string driveAlphabet = GetEFIDrive();

            if (driveAlphabet == string.Empty)
                driveAlphabet = "S";



            List<string> FverunningCommands = new List<string>();

            FverunningCommands.Add($"mountvol {driveAlphabet}: /S");

            List<string> sEFILog = new List<string>();
            string EFIlogFile = Path.Combine(toolPath, "efi.log");
            FverunningCommands.Add($"dir /s {driveAlphabet}:  >> \"{EFIlogFile}\"");
            sEFILog.Add(EFIlogFile);

            //Fetch the .efi file names for respective firmware
            StringWriter tempout = new StringWriter();

            // This listing runs before the cmd session below issues mountvol, so it finds .efi
            // files only if the letter already maps to the partition; otherwise the error is
            // printed and only the fixed names are copied.
            try
            {
                
                //S:\enter\Microsoft\Boot\
                var efiFiles = Directory.GetFiles(string.Format(@"{0}:\efi\Microsoft\Boot\",driveAlphabet), "*.efi");
                foreach (var fileName in efiFiles)
                {
                    fiels2collect.Add(Path.GetFileName(fileName));
                }
                
            } catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            string[] fiels2collect1 = fiels2collect.ToArray();
            
            try
            {
                foreach (string file0 in fiels2collect1)
                {

                    string filepath = Path.Combine(string.Format(@"{0}:\efi\Microsoft\Boot\", driveAlphabet), file0);
                    string targfilepath = Path.Combine(toolPath, file0);
                    sEFILog.Add(targfilepath);
                    // System and hidden attributes are cleared before copying; they are set again
                    // on the same files further down.
                    FverunningCommands.Add($"attrib -S -H \"{filepath}\"");
                    FverunningCommands.Add($"copy \"{filepath}\" \"{targfilepath}\" ");

                }

                Process proc = new Process();
                line = string.Empty;

                try
                {
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.FileName = "cmd.exe";
                    proc.StartInfo.WorkingDirectory = toolPath;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.StartInfo.RedirectStandardInput = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.OutputDataReceived += (s, e) => { line = e.Data; if (line != null && !line.Trim().Equals(string.Empty)) { tempout.WriteLine(line); } };
                    proc.Start();
                    proc.BeginOutputReadLine();

                    // All commands are written at once and run asynchronously in cmd; the fixed
                    // 2.1-second sleep is the only wait before the Secure Boot checks start.
                    foreach (string cmd in FverunningCommands)
                    {
                        proc.StandardInput.WriteLine(cmd);
                    }

                    Thread.Sleep(2100);

                    try
                    {
                        List<string> sDetects = new List<string>();
                        List<string> objLOut = new List<string>();
                        // Eleven checks in a fixed order. Their outputs are read back by position
                        // below, so the order of these Add calls and the indexes used in the
                        // report must stay in step.
                        sDetects.Add(" Confirm-SecureBootUEFI ");
                        sDetects.Add(" ([Text.Encoding]::ASCII.GetString((Get-SecureBootUEFI -Name db).Bytes) -match 'Windows UEFI CA 2023') ");
                        sDetects.Add(" ([Text.Encoding]::ASCII.GetString((Get-SecureBootUEFI -Name dbDefault).Bytes) -match 'Windows UEFI CA 2023') ");

                        //Path to EFI Windows Bootmgr 
                        var WinBootMgrShim = string.Format(@"{0}:\EFI\Microsoft\Boot\bootmgfw.efi", driveAlphabet);
                        if (!File.Exists(WinBootMgrShim))
                        {
                            // Falls back to the removable-media boot path when the Windows boot
                            // manager is not at its usual place.
                            WinBootMgrShim = string.Format(@"{0}:\EFI\Boot\bootx64.efi", driveAlphabet);
                        }
                        //Get Status of Bootmgr
                        sDetects.Add("( Get-AuthenticodeSignature -FilePath " + WinBootMgrShim + ").Status");
                        //Get Authenticode signing certificate subject
                        sDetects.Add("(( Get-AuthenticodeSignature -FilePath " + WinBootMgrShim + ").SignerCertificate).Subject");
                        //Get Authenticode signing certificate issuer
                        sDetects.Add("(( Get-AuthenticodeSignature -FilePath " + WinBootMgrShim + ").SignerCertificate).Issuer");
                        //Get Authenticode signing certificate thumbprint
                        sDetects.Add("(( Get-AuthenticodeSignature -FilePath " + WinBootMgrShim + ").SignerCertificate).Thumbprint");
                        //Get Authenticode signing certificate notAfter
                        sDetects.Add("(( Get-AuthenticodeSignature -FilePath " + WinBootMgrShim + ").SignerCertificate).NotAfter");
                        //Get Authenticode signing certificate notBefore
                        sDetects.Add("(( Get-AuthenticodeSignature -FilePath " + WinBootMgrShim + ").SignerCertificate).NotBefore");

                        //Windows bootloaders
                        sDetects.Add("(Get-FileHash -Algorithm SHA256 " + WinBootMgrShim + ").Hash");
                        sDetects.Add("(Get-FileHash -Algorithm SHA256 \"C:\\Windows\\Boot\\EFI\\bootmgfw.efi\").Hash ");

                        StringWriter sw = new StringWriter();

                        try
                        {
                            StringWriter tw1 = new StringWriter();
                            Process proc1 = new Process();

                            proc1.StartInfo.UseShellExecute = false;
                            proc1.StartInfo.FileName = @"powershell.exe";
                            proc1.StartInfo.WorkingDirectory = toolPath;
                            proc1.StartInfo.CreateNoWindow = true;
                            proc1.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            proc1.StartInfo.RedirectStandardInput = true;
                            proc1.StartInfo.RedirectStandardOutput = true;
                            // Lines are gathered until the ::Completed:: marker echoed after each
                            // command, and each finished block becomes one entry in objLOut, so
                            // objLOut[i] is the output of the i-th check. Util.CheckExcludeLines
                            // filters lines before that.
                            proc1.OutputDataReceived += (s, e) =>
                            {
                                line = e.Data;
                                if (line != null && !line.Trim().Equals(string.Empty) && Util.CheckExcludeLines(line))
                                {
                                    if (!line.Contains("::Completed::"))
                                    {
                                        tw1.WriteLine(line);
                                    }
                                    else
                                    {
                                        objLOut.Add(tw1.ToString());
                                        tw1.GetStringBuilder().Clear();
                                    }
                                }
                            };

                            proc1.Start();
                            proc1.BeginOutputReadLine();

                            // playback Command list
                            foreach (string cmd in sDetects)
                            {
                                proc1.StandardInput.WriteLine(cmd);
                                // The echoed marker closes each check's block, including checks
                                // that printed nothing, giving one block per check.
                                proc1.StandardInput.WriteLine("ECHO ::Completed::");
                            }

                            proc1.StandardInput.WriteLine("exit");

                            proc1.StandardInput.Flush();
                            proc1.StandardInput.Close();

                            TimeSpan waitTime = new TimeSpan(0, 5, 0);
                            // Waits up to five minutes. After a successful timed wait, the
                            // parameterless WaitForExit lets the asynchronous output handler
                            // finish, so objLOut is complete before it is read.
                            if (proc1.WaitForExit((int)waitTime.TotalMilliseconds))
                            {
                                proc1.WaitForExit();
                                if (proc1.ExitCode != 0)
                                {
                                    tempout.WriteLine("Failed run... SecureBoot Details");
                                }
                            }
                            else
                            {
                                tempout.WriteLine($"process timed out after waiting {waitTime}");
                            }

                            try
                            {
                                // The report is written only when exactly eleven blocks arrived;
                                // otherwise nothing about Secure Boot is written to Log.
                                if (objLOut.Count == 11)
                                {
                                    // Compares the SHA256 of the bootloader on the partition with
                                    // that of the copy under C:\Windows\Boot\EFI.
                                    bool bIsHashValid = objLOut[9].Trim() == objLOut[10].Trim();

                                    sw.WriteLine("Secure Boot and Bootloader Details:");
                                    sw.WriteLine("-----------------------------------");
                                    sw.WriteLine($"  SecureBootEnabled                  =  {objLOut[0].Trim()}");

                                    // An error in a database check is shown as five dashes instead
                                    // of the error text.
                                    if (objLOut[1].Contains("Exception") || objLOut[1].Contains("ResourceUnavailable"))
                                    {
                                        sw.WriteLine($"  ActiveDB_Has_Windows_UEFI_CA_2023  =  {new string('-', 5)}");
                                    }
                                    else
                                    {
                                        sw.WriteLine($"  ActiveDB_Has_Windows_UEFI_CA_2023  =  {objLOut[1].Trim()}");
                                    }


                                    if (objLOut[2].Contains("Exception") || objLOut[2].Contains("ResourceUnavailable"))
                                    {
                                        sw.WriteLine($"  DefaultDB_Has_Windows_UEFI_CA_2023 =  {new string('-', 5)}");
                                    }
                                    else
                                    {
                                        sw.WriteLine($"  DefaultDB_Has_Windows_UEFI_CA_2023 =  {objLOut[2].Trim()}");
                                    }

                                    sw.WriteLine($"  BootloaderPathExamined             =  {WinBootMgrShim}");

                                    sw.WriteLine($"  AuthenticodeStatus                 =  {objLOut[3].Trim()}");

                                    sw.WriteLine($"  SignerSubject                      =  {objLOut[4].Trim()}");

                                    sw.WriteLine($"  SignerIssuer                       =  {objLOut[5].Trim()}");

                                    sw.WriteLine($"  SignerThumbprint                   =  {objLOut[6].Trim()}");

                                    sw.WriteLine($"  SignerNotAfter                     =  {objLOut[7].Trim()}");

                                    sw.WriteLine($"  SignerNotBefore                    =  {objLOut[8].Trim()}");

                                    sw.WriteLine($"  Bootloader_SHA256                  =  {objLOut[9].Trim()}");

                                    sw.WriteLine($"  OS_Copy_SHA256                     =  {objLOut[10].Trim()}");

                                    sw.WriteLine($"  HashMatches_OS_Copy                =  {bIsHashValid.ToString()}");

                                    Log.WriteLine(sw.ToString());
                                    sw.Close();
                                }
                            }
                            catch (Exception exOut)
                            {
                                Console.WriteLine(exOut.Message);
                            }
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine(exc.Message);
                        }
                    }
                    catch (Exception ex3)
                    {
                        Console.WriteLine(ex3.Message);
                    }

                    try
                    {
                        // Copies firmware-update logs from a fixed folder on the partition through
                        // the still-open cmd session. If that folder is missing, GetFiles throws,
                        // the error goes to the FVE log, and the attribute restore below is
                        // skipped.
                        foreach (string fwLogFile in Directory.GetFiles(string.Format(@"{0}:\efi\hp\FwUPDLOG", driveAlphabet), "*.log"))
                        {
                            string targfilepath = Path.Combine(toolPath, Path.GetFileName(fwLogFile));
                            sEFILog.Add(targfilepath);
                            proc.StandardInput.WriteLine($"copy \"{fwLogFile}\" \"{targfilepath}\" ");
                        }

                        Thread.Sleep(2100);

                        foreach (string file0 in fiels2collect1)
                        {
                            string filepath = Path.Combine(string.Format(@"{0}:\efi\Microsoft\Boot\", driveAlphabet), file0);
                            // Puts the system and hidden attributes back on the files made visible
                            // earlier.
                            proc.StandardInput.WriteLine($"attrib +S +H \"{filepath}\"");
                        }
                    }
                    catch (Exception exFur)
                    {
                        tempout.WriteLine("Error executing FUR {0}", exFur.Message);
                    }

                    proc.StandardInput.WriteLine("");
                    // Unmounts the letter and exits; WaitForExit returns once cmd ends, after all
                    // queued copies have run.
                    proc.StandardInput.WriteLine($"mountvol {driveAlphabet}: /d");
                    proc.StandardInput.WriteLine("");
                    proc.StandardInput.WriteLine("exit");
                    
                    proc.StandardInput.Flush();
                    proc.StandardInput.Close();
                    proc.WaitForExit();

                    tempout.WriteLine();
                    // Only files that were actually copied are archived, under System
                    // Logs\MeasuredBoot_FVE; efi.log is in this list too.
                    foreach (string file in sEFILog)
                    {
                        if (File.Exists(file))
                        {
                            archive.AddFile(BatchId, file, @"System Logs\MeasuredBoot_FVE", Log, toolResult);
                            Log.WriteLine("File Added to FVE Folder:" + Path.GetFileName(file));
                        }
                    }

                } catch (Exception ex)
                {
                    tempout.WriteLine("Error executing process {0} - {1}", "FVL/EFI Commands", ex.Message);
                }


            } catch (Exception ex)
            {
                tempout.WriteLine("Error executing process {0} - {1}", "FVL Method", ex.Message);
            }

            // The FVE log is written and archived even when the steps above failed; it holds cmd
            // output, timeout notes and error messages.
            StreamWriter writeFveLogFile = new StreamWriter(bitLockerfveLogFile);
            writeFveLogFile.Write(tempout.ToString());
            writeFveLogFile.Flush();
            writeFveLogFile.Close();

            archive.AddFile(BatchId, bitLockerfveLogFile, @"DevLogs", Log, toolResult); // Adding to DevLogs
        }

        #endregion
    }
}
