/*
 * Builds an inventory of installed software and related machine state on Windows and returns it as
 * one text result. Run is the only entry point. It first fills InstalledApps from the two
 * Uninstall registry views and adds entries for fixed product folders, then prints them as a
 * table. After that it calls each section method in a fixed order; each section adds a subheading
 * and its own text. Sections read the registry, run PowerShell or external processes, and some
 * pass the files they produce to archive under BatchId, so BatchId must be set before Run. Most
 * sections catch their own exceptions or are wrapped by Run, so one failing section usually leaves
 * the later ones running.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;


namespace MimeRa.Systems.Tools
{
   /// <summary>
   /// Passes the command name APPINFO to its base and implements IApplicationInformationTool.
   /// InstalledApps is never cleared, so a second Run on the same instance adds to the entries the
   /// first one found instead of starting empty.
   /// </summary>
   public class ApplicationInformationTool : BaseTool, IApplicationInformationTool
    {
        /// <summary>
        /// Passed to every archive.AddFile call and to ProvisioningPackage. The constructor does
        /// not set it, so callers assign it before Run.
        /// </summary>
        public string BatchId { get; set; }

        /// <summary>
        /// One row of the installed-software table. The property names match the entries of
        /// tableFields, and each property starts as a single space rather than null.
        /// </summary>
        public class AppInfoObject : CollectionObjectBase
        {
            public string Name { get; set; } = " ";
            public string DisplayVersion { get; set; } = " ";
            public string InstallDate { get; set; } = " ";
            public string Publisher { get; set; } = " ";
            public string HelpLink { get; set; } = " ";
        }

        public static string PS_GetProvisionPKG_Script = "GetProvisionPackage.ps1";

        /// <summary>
        /// Column order for the table printed by Util.WriteCollectionToTable; each name equals an
        /// AppInfoObject property name.
        /// </summary>
        private string[] tableFields = new string[] { "Name", "DisplayVersion", "InstallDate", "Publisher", "HelpLink" };
        private readonly IArchive archive;

        private readonly ILogger<ApplicationInformationTool> _logger;
        /// <summary>
        /// Installed software keyed by display name. The first entry added under a name is kept and
        /// later ones with the same name are dropped, so scan order decides which version and date
        /// are shown.
        /// </summary>
        public Dictionary<string, CollectionObjectBase> InstalledApps = new Dictionary<string, CollectionObjectBase>();

        /// <summary>
        /// ExtractFiles runs before archive and _logger are assigned, so both fields are still null
        /// during that call.
        /// </summary>
        public ApplicationInformationTool(IArchive archive, IToolResult toolResult,
            ILogger<ApplicationInformationTool> logger) :
            base(commandName: "APPINFO", toolResult)
        {
            ExtractFiles();
            this.archive = archive;
            _logger = logger;
        }
        /// <summary>
        /// Undoes the constructor's ExtractFiles by calling ClearExtractFiles.
        /// </summary>
        public void Dispose()
        {
            ClearExtractFiles();
        }

        /// <summary>
        /// Runs every section in a fixed order and returns toolResult. The inventory table comes
        /// first because GetFullZoomVersions and the table printer both work on the InstalledApps
        /// that the two registry scans fill.
        /// </summary>
        public override IToolResult Run()
        {
            try
            {
                // The native Uninstall view is read first, so when a display name also appears
                // under Wow6432Node, the entry from this view is the one kept.
                string RegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
                if (rk is not null)
                {
                    foreach (string skName in rk.GetSubKeyNames())
                    {
                        RegistryKey sk = rk.OpenSubKey(skName);
                        // Subkeys with no DisplayName value are skipped entirely, and sk is still
                        // closed for them after the if.
                        var columnValue = (string)sk.GetValue("DisplayName");
                        if (columnValue != null)
                        {
                            AppInfoObject aio = new AppInfoObject();

                            aio.Name = columnValue;

                            // A missing DisplayVersion defaults to 12 spaces, and the format pads
                            // every value on the right to at least 15 characters so the column
                            // lines up. For example, 1.2.3 becomes 1.2.3 followed by 10 spaces,
                            // while longer values stay whole.
                            string displayVersion = (string)sk.GetValue("DisplayVersion", "            ");
                            string displayVersion2 = String.Format("{0,-15:S}", displayVersion);
                            aio.DisplayVersion = displayVersion2;


                            // The eight-space default marks a missing InstallDate and is compared
                            // by value just below, so it must stay identical to the literal in the
                            // if.
                            string installDate = (string)sk.GetValue("InstallDate", "        ");

                            if (installDate == "        ")
                            {
                                aio.InstallDate = installDate;
                            }
                            else
                            {
                                try
                                {
                                    // An eight-digit yyyyMMdd value is rewritten as yyyy-MM-dd
                                    // with the invariant culture. Any other text makes ParseExact
                                    // throw, and the catch keeps the raw value.
                                    aio.InstallDate = DateTime.ParseExact(installDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");

                                }
                                catch (Exception)
                                {
                                    aio.InstallDate = installDate;
                                }

                            }

                            aio.Publisher = (string)sk.GetValue("Publisher", "        ");
                            aio.HelpLink = (string)sk.GetValue("HelpLink", "        ");

                            // ContainsKey guards Add, which would throw on a repeated display name
                            // and end the whole scan through the outer catch.
                            if (!InstalledApps.ContainsKey(columnValue))
                            {
                                InstalledApps.Add(columnValue, aio);
                            }
                        }
                        sk.Close();
                    }
                    rk.Close();
                }
            }
            catch (Exception e)
            {
                // A failure in the first scan is only logged; the second scan and the table below
                // still run with whatever entries were collected.
                _logger.LogError(e, "ApplicationInformationTool");
            }

            #region SoftwareName  

            try
            {
                var val = Util.QueryWMISingleValue(@"root\CIMV2", "SELECT OSArchitecture FROM Win32_OperatingSystem");
                // The Wow6432Node copy of the Uninstall key exists only on 64-bit Windows, so it
                // is read only when the reported OS architecture holds "64", as "64-bit" does and
                // its translations do.
                if (val.Contains("64"))
                {
                    // Entries here get the same per-field handling as in the first scan. Names
                    // already taken from the native view are skipped by the ContainsKey check.
                    string RegistryKeyPath3 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                    RegistryKey rk3 = Registry.LocalMachine.OpenSubKey(RegistryKeyPath3);
                    if (rk3 is not null)
                    {
                        foreach (string skName in rk3.GetSubKeyNames())
                        {
                            RegistryKey sk = rk3.OpenSubKey(skName);
                            var columnValue = (string)sk.GetValue("DisplayName");
                            if (columnValue != null)
                            {
                                AppInfoObject aio = new AppInfoObject();

                                aio.Name = columnValue;

                                string displayVersion = (string)sk.GetValue("DisplayVersion", "            ");
                                string displayVersion2 = String.Format("{0,-15:S}", displayVersion);
                                aio.DisplayVersion = displayVersion2;


                                string installDate = (string)sk.GetValue("InstallDate", "        ");

                                if (installDate == "        ")
                                {
                                    aio.InstallDate = installDate;
                                }
                                else
                                {
                                    try
                                    {
                                        aio.InstallDate = DateTime.ParseExact(installDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");

                                    }
                                    catch (Exception)
                                    {
                                        aio.InstallDate = installDate;
                                    }
                                }

                                aio.Publisher = (string)sk.GetValue("Publisher", "        ");
                                aio.HelpLink = (string)sk.GetValue("HelpLink", "        ");

                                if (!InstalledApps.ContainsKey(columnValue))
                                {
                                    InstalledApps.Add(columnValue, aio);
                                }
                            }
                            sk.Close();
                        }
                        rk3.Close();
                    }
                }

                // The count is written before GetFullZoomVersions runs, so entries that call adds
                // from folder checks are not counted here, though they do appear in the table.
                eg.WriteLine("\nNumber of apps detected = " + InstalledApps.Count.ToString());
                // Adds or updates entries for three fixed product folders. It must run before the
                // table is written so that their versions appear in it.
                GetFullZoomVersions(ref InstalledApps);

                // Prints every InstalledApps entry using the tableFields column order.
                Util.WriteCollectionToTable(InstalledApps, tableFields, eg);

            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
            }
            #endregion

            #region SoftwareName2

            try
            {
                AddSubheading("[System Applicaton Info]");
                eg.WriteLine("[System Applicaton Info]");
                StringWriter swMessage = new StringWriter();
                // PowerShell gathers both Uninstall views, tagging Wow6432Node rows 32Bit and
                // native rows 64Bit through a calculated Bits property, then sorts by DisplayName
                // and renders a table. Out-String -Width 9999 keeps wide rows from being cut.
                // Unlike InstalledApps, this listing keeps duplicates from both views.
                Util.RunPowershellCmd(@" $IDRALLAPPs = @();  $IDRALLAPPs +=  Get-ItemProperty ""HKLM:\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*"" | Select-Object *, @{Label='Bits' ; Expression  ={'32Bit'}};  $IDRALLAPPs += Get-ItemProperty ""HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*""  | Select-Object *, @{Label='Bits' ; Expression  ={'64Bit'}}; ;  $IDRALLAPPs | Sort-Object DisplayName |Format-Table -AutoSize DisplayName , DisplayVersion, Publisher ,Bits, Description, PSChildName, InstallDate, InstallSource, Language,  ProductID, HelpLink, HelpTelephone  | Out-String -Width 9999 ", swMessage, true);
                eg.WriteLine(swMessage.ToString());
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
            }
            #endregion

            #region ModernsystemapInfo
            try
            {
                AddSubheading("[All Modern App Info]");
                eg.WriteLine("[All Modern App Info]");
                StringWriter swMessage = new();
                // Lists packages for all users, not only the current one. With this many selected
                // properties and no Format-Table, PowerShell prints them in list form.
                Util.RunPowershellCmd(@" Get-AppxPackage -AllUsers | Sort-Object Name | Select-Object Name, Publisher, Architecture, ResourceId,  Version,  PackageFullName, InstallLocation, IsFramework, PackageFamilyName, PublisherId, IsResourcePackage,   IsBundle, IsDevelopmentMode,  NonRemovable, IsPartiallyStaged, SignatureKind, Status ", swMessage, true);
                eg.WriteLine(swMessage.ToString());
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
            }
            #endregion


            #region Dotnet Versions
            RunDotNEtVersions();
            #endregion

            #region User Profile Info
            try
            {
                AddSubheading("[User Profile Info]");
                eg.WriteLine("[User Profile Info]");
                StringWriter swMessage = new();
                // The first line ends with a pipe, which lets PowerShell continue the pipeline
                // after Environment.NewLine. Out-String -Width 1500 keeps the three columns from
                // wrapping.
                Util.RunPowershellCmd(@"get-ciminstance win32_userprofile | select LastUseTime, LocalPath, SID |" + Environment.NewLine + @" Format-Table -auto | Out-String -Width 1500", swMessage, true);
                eg.WriteLine(swMessage.ToString());
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");

            }
            #endregion
            #region MSTeamversion
            AddSubheading("[MS Teams Version Info]");
            eg.WriteLine("[MS Teams Version Info]");
            // GetMSTeamsVersion fills strProfilePAth with the first profile that has a settings
            // file. GetMSTeamsVersionProfileUsingPS then reads that profile, or falls back to the
            // current user when the path stays empty, so the two calls must keep this order.
            String strProfilePAth = string.Empty;
            GetMSTeamsVersion(ref strProfilePAth);
            GetMSTeamsVersionProfileUsingPS(strProfilePAth);
            #endregion

            #region HP Printer info (PC Only)
            // Item1 of the returned tuple decides the gate. HPFramework.Log is assigned before
            // either write call so both write to eg.
            if (Util.IsHPComputer(eg).Item1)
            {
                AddSubheading("[HP Application Driver]");
                HPFramework.Log = eg;
                HPFramework.writeFusionInfoToLog();

                AddSubheading("[HP SW Framework]");
                HPFramework.writeCASLInfoToLog();
            }
            #endregion

            #region Add-ins 
            AddSubheading("[Office Add-ins]");
            eg.WriteLine("[Office Add-ins]");
            GetOfficeAddIns();
            #endregion

            #region Resiliency
            AddSubheading("[Office Resiliency Reg Info]");
            eg.WriteLine("[Office Resiliency Reg Info]");
            GetOfficeResiliencyInfo();

            #endregion

            #region PendingfileRenames
            // From here on, each called method adds its own subheading instead of Run doing it.
            GetPendingFileRenames();
            #endregion

            #region bitsJobsPending
            GetPendingBITSJobs();
            #endregion
            #region TechpulseInfo
            // RunTechpulse and GetActiveCareEnrollmentStatus both start the same report executable
            // with /get, and each run archives any ZIP tokens it prints.
            RunTechpulse();
            #endregion
            #region ActiveCareEnrolmemntStatus
            GetActiveCareEnrollmentStatus();
            #endregion
            #region RunningProceessInfoDetails
            GetProcessRunningInfoDetails();
            #endregion
            #region WindowsDevModInfoDetails
            RunWindowsDevModeDetails();
            #endregion
            #region WindowsStartUpDetails
            this.GetWindowsStartUpDetails();
            #endregion


            // GetProvisioningPackage already catches inside; this outer catch writes anything that
            // still escapes to Log.
            try
            {
                GetProvisioningPackage();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            // Set only after every section has run, so Result holds the text that all of them
            // wrote to eg, with ee passed as SubHeaders.
            toolResult.Result = eg.ToString();
            toolResult.SubHeaders = ee;
            return toolResult;
        }

        /// <summary>
        /// Delegates to ProvisioningPackage, giving it the same Log, command name, archive, BatchId
        /// and toolResult this tool uses, plus toolPath and a fixed log file name. With zero
        /// packages only the count line is written; the table is printed only when at least one
        /// package is returned.
        /// </summary>
        private void GetProvisioningPackage()
        {
            try
            {
                Log.WriteLine("");
                AddSubheading("[Provisioning Package]");
                Log.Write("[Provisioning Package]");
                Log.WriteLine("");

                ProvisioningPackage provisioningPackage = new(Log, commandName, archive, BatchId, toolResult);
                string PSexecutionPolicyFileName = "AppInfo_PSExecutionPOLICY_LIST.log";

                var result = provisioningPackage.GetProvisioningPackages(toolPath, PSexecutionPolicyFileName);

                Log.WriteLine("package count: " + result.Count);
                if (result.Count > 0)
                {
                    Log.WriteLine(provisioningPackage.FormatPackageTable(result));
                }

                Log.WriteLine();
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex.ToString());
            }
        }

        #region Resiliency
        /// <summary>
        /// Reads per-user resiliency data for four fixed product names under the 16.0 key, skipping
        /// a product that has no Resiliency key. Only three named subkeys are printed, each as a
        /// header, a dash rule and one line per value.
        /// </summary>
        private void GetOfficeResiliencyInfo()
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                var productNames = new List<string> { "Outlook", "Excel", "Word", "PowerPoint" };

                foreach (var productName in productNames)
                {
                    using (RegistryKey resiliencyKey = Registry.CurrentUser.OpenSubKey(string.Format(@"Software\Microsoft\Office\16.0\{0}\Resiliency", productName)))
                    {
                        if (resiliencyKey is null)
                        {
                            continue;
                        }

                        foreach (string skName in resiliencyKey.GetSubKeyNames())
                        {
                            if (skName.Equals("CrashingAddinList") || skName.Equals("DisabledItems") || skName.Equals("DoNotDisableAddinList"))
                            {
                                sb.AppendLine(string.Format("{0} - {1}", productName, skName));
                                // The rule is as long as the header: the product name, the subkey
                                // name and the three characters of the separator. For a
                                // four-letter product and DisabledItems that is 4 + 13 + 3 = 20
                                // dashes.
                                sb.AppendLine(new string('-', productName.Length + skName.Length + 3));

                                RegistryKey sk = resiliencyKey.OpenSubKey(skName);
                                // Binary values go through Util.ConvertFormatBinaryByteArray,
                                // DWORDs print as decimal and strings as they are. Any other kind,
                                // such as QWORD or multi-string, keeps the text unable to parse.
                                foreach (var item in sk.GetValueNames())
                                {
                                    try
                                    {
                                        string value = "unable to parse";
                                        if (sk.GetValueKind(item).ToString().Equals("Binary"))
                                        {
                                            value = Util.ConvertFormatBinaryByteArray((Byte[])sk.GetValue(item));
                                        }

                                        if (sk.GetValueKind(item).ToString().Equals("DWord"))
                                        {
                                            value = ((Int32)sk.GetValue(item)).ToString();
                                        }

                                        if (sk.GetValueKind(item).ToString().Equals("String"))
                                        {
                                            value = (String)sk.GetValue(item);
                                        }

                                        sb.AppendLine($"{item,-25} {value}");
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure on one value is logged, and the loop moves on
                                        // to the next value.
                                        _logger.LogError(ex.ToString());
                                    }
                                }
                                sb.AppendLine();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Whatever was built before a failure is still written, because the outer catch is
            // empty and this write comes after it.
            eg.WriteLine(sb.ToString());
        }
        #endregion

        #region AddOns
        /// <summary>
        /// Returns one line per add-in subkey of key: the name padded to 70 characters, then
        /// LoadBehavior. Names already in seenBefore are skipped, and the caller shares one list
        /// across all three keys of a product, so the first key to list a name wins. A null key
        /// gives an empty string, which the caller skips.
        /// </summary>
        private string GetAddinSubkeyValues(RegistryKey key, ref IList<string> seenBefore)
        {
            StringBuilder sb = new StringBuilder();

            if (key == null)
            {
                return string.Empty;
            }

            foreach (string skName in key.GetSubKeyNames())
            {
                try
                {
                    RegistryKey sk = key.OpenSubKey(skName);
                    // FriendlyName falls back to the subkey name, and that name is the
                    // duplicate-check key, so two subkeys with the same FriendlyName print only
                    // once.
                    var friendlyName = (string)sk.GetValue("FriendlyName", skName);

                    if (!seenBefore.Contains(friendlyName))
                    {
                        seenBefore.Add(friendlyName);


                        // -1 marks a missing LoadBehavior and prints as not found. A value that is
                        // not a DWORD makes the cast throw, and the catch prints problem accessing
                        // subkey; the name is already in seenBefore by then, so later keys will
                        // not list it again.
                        int loadBehavior = (int)sk.GetValue("LoadBehavior", -1);
                        string loadvalue = loadBehavior == -1 ? "not found" : loadBehavior.ToString();
                        sb.AppendLine($"{friendlyName,-70} {loadvalue}");
                    }
                }
                catch (Exception)
                {
                    sb.AppendLine("problem accessing subkey");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// For each of four product names, collects add-ins from the current-user key, the machine
        /// key and the machine Wow6432Node key. Each product prints as a heading with a dash rule,
        /// followed by its merged, de-duplicated list.
        /// </summary>
        private void GetOfficeAddIns()
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                // The first format is the plain path and is used for both CurrentUser and
                // LocalMachine; the second adds Wow6432Node and is used only for LocalMachine.
                var wowKeyStringFormatter = @"SOFTWARE\Microsoft\Office\{0}\Addins";
                var wow64KeyStringFormatter = @"SOFTWARE\Wow6432Node\Microsoft\Office\{0}\Addins";

                sb.AppendLine("Note: AddIns listed in the form {Name} {LoadBehavior} ");
                var productNames = new List<string> { "Outlook", "Excel", "Word", "PowerPoint" };

                foreach (var productName in productNames)
                {
                    sb.AppendLine(productName);
                    sb.AppendLine(new string('-', productName.Length));

                    try
                    {
                        var addinKeyCurrentUser = Registry.CurrentUser.OpenSubKey(string.Format(wowKeyStringFormatter, productName));
                        var addinKeyLocalMachine = Registry.LocalMachine.OpenSubKey(string.Format(wowKeyStringFormatter, productName));
                        var addinKeyLocalMachineWow64 = Registry.LocalMachine.OpenSubKey(string.Format(wow64KeyStringFormatter, productName));

                        //Order of keys must be important. Order provided by test team
                        IList<string> seenBefore = new List<string>();
                        // A key that does not exist is null in this list and adds no lines.
                        var addinKeys = new List<RegistryKey> { addinKeyCurrentUser, addinKeyLocalMachine, addinKeyLocalMachineWow64 };

                        foreach (var key in addinKeys)
                        {
                            var addins = GetAddinSubkeyValues(key, ref seenBefore);
                            if (!string.IsNullOrEmpty(addins))
                            {
                                sb.Append(addins);
                            }
                        }

                        sb.AppendLine();
                    }
                    catch (Exception)
                    {
                        // A failure while opening a product's keys prints a marker line, and the
                        // next product is still processed.
                        sb.AppendLine("problem accessing regkey");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
            }

            eg.WriteLine(sb.ToString());
        }
        #endregion

        #region BITSJobs

        /// <summary>
        /// Captures bitsadmin /list output through Util.ExecuteProcess and writes it as is. An
        /// exception is written into the same output instead of the logger, so it shows in the
        /// report.
        /// </summary>
        private void GetPendingBITSJobs()
        {
            AddSubheading("[Background Intelligent Transer Service (BITS) Jobs]");
            eg.WriteLine("[Background Intelligent Transer Service (BITS) Jobs]");
            try
            {
                StringWriter sw = new StringWriter();
                Util.ExecuteProcess("bitsadmin.exe", "/list", sw);
                eg.WriteLine(sw.ToString());
            }
            catch (Exception e)
            {
                eg.WriteLine(e);
            }
        }
        #endregion

        #region PendingFileRenames
        /// <summary>
        /// Reads the multi-string PendingFileRenameOperations value from Session Manager. The
        /// subheading is added only after that read returns, so an exception there leaves no
        /// section at all, since the catch is empty.
        /// </summary>
        private void GetPendingFileRenames()
        {
            try
            {
                
                List<string> msList = Util.GetRegValueMultiString(Registry.LocalMachine,
                    @"System\CurrentControlSet\Control\Session Manager",
                    "PendingFileRenameOperations", "no files found");

                AddSubheading("[" + "Pending file rename operations" + "]");
                eg.WriteLine("[" + "Pending file rename operations" + "]");
                eg.WriteLine("--------------------------------");

                // An empty list gets a fixed message and returns early; otherwise each entry is
                // written on its own line.
                if (msList.Count == 0)
                {
                    eg.WriteLine("No pending file renames found.\n");
                    return;
                }
                msList.ForEach(filepath =>
                {
                    eg.WriteLine(filepath);
                });
                eg.WriteLine("\n");
            }
            catch (Exception)
            {
            }
        }
        #endregion

        /// <summary>
        /// Runs the report executable with /get only when it exists at the fixed path, and copies
        /// every output line. For each line containing ZIP, it passes each space-separated token
        /// that contains ZIP to archive.AddFile under the name TechPulse. The return value is
        /// always an empty string.
        /// </summary>
        public string RunTechpulse()
        {
            StringWriter msglogs = new StringWriter();
            try
            {
                string techPulsePath = @"C:\Program Files (x86)\Hewlett-Packard\HP Touchpoint Manager\Tools\hpReport.exe";
                if (File.Exists(techPulsePath))
                {
                    AddSubheading("[Techpulse]");
                    eg.WriteLine("[Techpulse]");
                    Process proc1 = new();
                    ProcessStartInfo procinfo1 = new();

                    procinfo1.FileName = techPulsePath;
                    procinfo1.Arguments = string.Format(" /get");
                    procinfo1.UseShellExecute = false;
                    procinfo1.CreateNoWindow = true;
                    procinfo1.WindowStyle = ProcessWindowStyle.Hidden;
                    // Output redirection needs UseShellExecute set to false; the loop below reads
                    // the redirected stream until it ends.
                    procinfo1.RedirectStandardOutput = true;
                    proc1.StartInfo = procinfo1;
                    proc1.Start();

                    // The do-while reads one line before EndOfStream is first checked. For a line
                    // such as Saved C:\out\report.ZIP, splitting on spaces gives Saved and
                    // C:\out\report.ZIP, and only the second is archived. Contains is
                    // case-sensitive, so a lower-case .zip token is not archived.
                    do
                    {

                        string lineValue = proc1.StandardOutput.ReadLine();
                        msglogs.WriteLine(lineValue);
                        if (lineValue.Contains("ZIP"))
                        {
                            string[] sarray = lineValue.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var item in sarray)
                            {
                                if (item.Contains("ZIP"))
                                {
                                    archive.AddFile(BatchId, item, "TechPulse", msglogs, toolResult);
                                }
                            }
                        }


                    } while (proc1.StandardOutput.EndOfStream == false);

                    eg.WriteLine(msglogs.ToString());
                }

            }

            catch (Exception e)
            {
                _logger.LogError(e, "");
            }

            return "";
        }

        /// <summary>
        /// Writes .NET Framework install data in two parts: a PowerShell listing of version values
        /// under the NDP setup key, then a check of the v4 Full Release value against fixed
        /// minimums.
        /// </summary>
        public void RunDotNEtVersions()
        {
            try
            {
                AddSubheading("[.NET Framework Version Details Info]");
                eg.WriteLine("[.NET Framework Version Details Info]");

                StringWriter msglogs = new StringWriter();

                // The Where clause keeps child keys whose names start with a letter other than S.
                // The replace strips the registry provider prefix so each row shows only the path
                // below NDP, next to its version.
                String Command = @"Get-ChildItem 'HKLM:\SOFTWARE\Microsoft\NET Framework Setup\NDP' -Recurse |  Get-ItemProperty -Name version -EA 0 | Where { $_.PSChildName -Match '^(?!S)\p{L}'} |  Select @{Name='.NET'; Expression={($_.PSParentPath +$_.PSChildName) -replace ""Microsoft.PowerShell.Core\\Registry::HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP"", """" }}, version  """;


                List<string> cmdlst = new List<string>();
                cmdlst.Add(Command);
                // The single command runs through ExecuteProcessPsNew with the PowerShell path and
                // toolPath, and its output is collected in msglogs.
                Util.ExecuteProcessPsNew(MSPowershellHelper.PowershellPath(), toolPath, cmdlst, msglogs, true);

                eg.WriteLine(msglogs.ToString());

                #region newstuff

                string newStuffRegistryKeyPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(String.Format(newStuffRegistryKeyPath, "")))
                {
                    if (rk is not null)
                    {
                        string PSVersionv1 = rk.GetValue("Release").ToString();
                        try
                        {
                            // A Release that does not parse as Int32 lands in the empty catch, so
                            // neither the labels nor the Release line are written.
                            Int32 Result = (Convert.ToInt32(PSVersionv1));
                            string retValue1 = Result.ToString();
                            // The checks are independent and rise in order, so every label at or
                            // below the installed Release is printed. For example, Release 461808
                            // passes the first nine checks and prints 4.5 through 4.7.2, but not
                            // 4.8.
                            if (Result >= 378389)
                            {
                                eg.WriteLine(string.Format("{0}\t\t Installed", ".NET Framework 4.5"));
                            }

                            if (Result >= 378675)
                            {
                                eg.WriteLine(string.Format("{0}\t\t Installed", ".NET Framework 4.5.1"));
                            }

                            if (Result >= 379893)
                            {
                                eg.WriteLine(string.Format("{0}\t\t Installed", ".NET Framework 4.5.2"));
                            }

                            if (Result >= 393295)
                            {
                                eg.WriteLine(string.Format("{0}\t\t Installed", ".NET Framework 4.6"));
                            }

                            if (Result >= 394254)
                            {
                                eg.WriteLine(string.Format("{0}\t\t Installed", ".NET Framework 4.6.1"));
                            }

                            if (Result >= 394802)
                            {
                                eg.WriteLine(string.Format("{0}\t\t Installed", ".NET Framework 4.6.2"));
                            }

                            if (Result >= 460798)
                            {
                                eg.WriteLine(string.Format("{0}\t\t Installed", ".NET Framework 4.7"));
                            }

                            if (Result >= 461308)
                            {
                                eg.WriteLine(string.Format("{0}\t\t Installed", ".NET Framework 4.7.1"));
                            }

                            if (Result >= 461808)
                            {
                                eg.WriteLine(string.Format("{0}\t\t Installed", ".NET Framework 4.7.2"));
                            }

                            if (Result >= 528040)
                            {
                                eg.WriteLine(string.Format("{0}\t\t Installed", ".NET Framework 4.8"));
                            }

                            eg.WriteLine(string.Empty);
                            eg.WriteLine("Release :" + retValue1);
                            eg.WriteLine(string.Empty);
                        }
                        catch
                        {

                        }

                    }
                }
                #endregion
            }

            catch (Exception e)
            {
                _logger.LogError(e, "");
            }
        }


        /// <summary>
        /// Prints the values of the Appx policy key to Log, then prints each subkey as a header, a
        /// dash rule and its values. Value kinds are formatted as in the resiliency section, with
        /// names padded to 35 characters at the top level and 25 in subkeys. A missing key produces
        /// only the subheading.
        /// </summary>
        public void RunWindowsDevModeDetails()
        {
            try
            {
                AddSubheading("[Windows Development Mode]");
                Log.WriteLine("[Windows Development Mode]");

                string appXRegistryKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\Appx";

                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(String.Format(appXRegistryKeyPath, "")))
                {
                    if (rk is not null)
                    {
                        foreach (var item in rk.GetValueNames())
                        {
                            try
                            {
                                string value = "unable to parse";
                                if (rk.GetValueKind(item).ToString().Equals("Binary"))
                                {

                                    value = Util.ConvertFormatBinaryByteArray((Byte[])rk.GetValue(item));
                                }

                                if (rk.GetValueKind(item).ToString().Equals("DWord"))
                                {
                                    value = ((Int32)rk.GetValue(item)).ToString();
                                }

                                if (rk.GetValueKind(item).ToString().Equals("String"))
                                {
                                    value = (String)rk.GetValue(item);
                                }

                                Log.WriteLine(String.Format("{0,-35} {1}", item, value));


                            }
                            catch (Exception ex)
                            {
                                // A value that fails is logged and skipped, so the remaining
                                // values still print.
                                _logger.LogError(ex, "");

                            }
                        }

                        Log.WriteLine();
                        foreach (string skName in rk.GetSubKeyNames())
                        {
                            Log.WriteLine(string.Format("{0} - {1}", "Appx", skName));
                            Log.WriteLine(new string('-', skName.Length + 3));

                            RegistryKey sk = rk.OpenSubKey(skName);
                            foreach (var item in sk.GetValueNames())
                            {
                                try
                                {
                                    string value = "unable to parse";
                                    if (sk.GetValueKind(item).ToString().Equals("Binary"))
                                    {
                                        value = Util.ConvertFormatBinaryByteArray((Byte[])sk.GetValue(item));
                                    }

                                    if (sk.GetValueKind(item).ToString().Equals("DWord"))
                                    {
                                        value = ((Int32)sk.GetValue(item)).ToString();
                                    }

                                    if (sk.GetValueKind(item).ToString().Equals("String"))
                                    {
                                        value = (String)sk.GetValue(item);
                                    }

                                    Log.WriteLine(String.Format("{0,-25} {1}", item, value));


                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "");

                                }

                            }
                            Log.WriteLine();


                        }

                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// For each of three fixed folders, checked both under Program Files (x86) and under the
        /// roaming AppData folder, adds an entry when the Uninstall scans did not already list that
        /// name. It then sets the entry's version from the installed executable. Entries found in
        /// the registry keep their own install date and publisher but have their version replaced.
        /// </summary>
        private void GetFullZoomVersions(ref Dictionary<string, CollectionObjectBase> InstalledApps)
        {
            if (Directory.Exists(@"C:\Program Files (x86)\zoom\bin") || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Zoom\bin")))
            {
                if (!InstalledApps.ContainsKey("Zoom"))
                {
                    ApplicationInformationTool.AppInfoObject aio = new ApplicationInformationTool.AppInfoObject();
                    aio.Name = "Zoom";
                    aio.HelpLink = "https://support.zoom.us/home";
                    aio.Publisher = "Zoom";
                    // The install date is the last write time of the roaming AppData folder,
                    // formatted with the current culture's default date and time pattern.
                    DirectoryInfo fi = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Zoom\bin"));
                    aio.InstallDate = fi.LastWriteTime.ToString();
                    InstalledApps.Add("Zoom", aio);
                }

                ReadZoomVersionFromPath(ref InstalledApps, "Zoom", @"bin\zoom.exe");
            }

            if (Directory.Exists(@"C:\Program Files (x86)\Zoom\Zoom Outlook Plugin") || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Zoom\Zoom Outlook Plugin")))
            {
                if (!InstalledApps.ContainsKey("Zoom Outlook Plugin"))
                {
                    ApplicationInformationTool.AppInfoObject aio = new ApplicationInformationTool.AppInfoObject();
                    aio.Name = "Zoom Outlook Plugin";
                    aio.HelpLink = "https://support.zoom.us/hc";
                    aio.Publisher = "Zoom";
                    DirectoryInfo fi = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Zoom\Zoom Outlook Plugin"));
                    aio.InstallDate = fi.LastWriteTime.ToString();
                    InstalledApps.Add("Zoom Outlook Plugin", aio);
                }

                ReadZoomVersionFromPath(ref InstalledApps, "Zoom Outlook Plugin", @"Zoom Outlook Plugin\plugin_Launcher.exe");
            }

            if (Directory.Exists(@"C:\Program Files (x86)\Zoom\Zoom Skype for Business Plugin") || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Zoom\Zoom Skype for Business Plugin")))
            {
                if (!InstalledApps.ContainsKey("Zoom Skype for Business Plugin"))
                {
                    ApplicationInformationTool.AppInfoObject aio = new ApplicationInformationTool.AppInfoObject();
                    aio.Name = "Zoom Skype for Business Plugin";
                    aio.HelpLink = "https://support.zoom.us/hc";
                    aio.Publisher = "Zoom";
                    DirectoryInfo fi = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Zoom\Zoom Skype for Business Plugin"));
                    aio.InstallDate = fi.LastWriteTime.ToString();
                    InstalledApps.Add("Zoom Skype for Business Plugin", aio);
                }

                ReadZoomVersionFromPath(ref InstalledApps, "Zoom Skype for Business Plugin", @"Zoom Skype for Business Plugin\plugin_Launcher.exe");
            }
        }

        /// <summary>
        /// Looks up appListKeyName and sets its DisplayVersion from the file's ProductVersion,
        /// preferring the copy under Program Files (x86) and otherwise using the one under roaming
        /// AppData. Commas become dots, so 5,1,2,3 reads 5.1.2.3. Nothing changes when the name is
        /// absent.
        /// </summary>
        private void ReadZoomVersionFromPath(ref Dictionary<string, CollectionObjectBase> InstalledApps, string appListKeyName, string zoomDirPath)
        {
            if (InstalledApps.ContainsKey(appListKeyName))
            {
                // The cast holds because every entry this class adds to InstalledApps is an
                // AppInfoObject.
                ApplicationInformationTool.AppInfoObject aio = (ApplicationInformationTool.AppInfoObject)InstalledApps[appListKeyName];

                aio.DisplayVersion = File.Exists(string.Format(@"C:\Program Files (x86)\zoom\{0}", zoomDirPath)) ? FileVersionInfo.GetVersionInfo(string.Format(@"C:\Program Files (x86)\zoom\{0}", zoomDirPath)).ProductVersion.ToString().Replace(',', '.') : FileVersionInfo.GetVersionInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), string.Format(@"Zoom\{0}", zoomDirPath))).ProductVersion.ToString().Replace(',', '.');
                InstalledApps[appListKeyName] = aio;
            }

        }

        /// <summary>
        /// Walks the ProfileList subkeys, whose names are turned into SecurityIdentifier values.
        /// For each full profile with a settings.json, it prints one row with the version, ring and
        /// environment from the JSON, plus install time, account name and executable architecture.
        /// The first such profile path goes back to the caller through strProfilePAth.
        /// </summary>
        private void GetMSTeamsVersion(ref string strProfilePAth)
        {
            StringBuilder strTeamsVersion = new StringBuilder();
            string win32ProfileListRegistryKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(win32ProfileListRegistryKeyPath))
            {
                if (key == null)
                {
                    return;
                }
                bool blnHeaderWritten = false;
                foreach (string skName in key.GetSubKeyNames())
                {
                    try
                    {
                        RegistryKey objSubKey = key.OpenSubKey(skName);
                        // A missing FullProfile defaults to -1 and is skipped; only the value 1
                        // counts.
                        int fullProfile = (int)objSubKey.GetValue("FullProfile", -1);

                        if (fullProfile == 1)
                        {
                            string profilePath = (string)objSubKey.GetValue("ProfileImagePath", "");
                            if (profilePath != "")
                            {
                                string settingsPath = Path.Combine(profilePath, @"AppData\Roaming\Microsoft\Teams\settings.json");
                                // Profiles without the settings file are skipped before the path
                                // is recorded, so strProfilePAth only ever holds a profile that
                                // has one.
                                if (!File.Exists(settingsPath))
                                {
                                    continue;
                                }
                                if (strProfilePAth == string.Empty)
                                {
                                    strProfilePAth = profilePath;
                                }


                                // JSON keys are read by exact lower-case name; a missing key
                                // yields null, which prints as an empty column.
                                JObject jSettingContent = JObject.Parse(File.ReadAllText(settingsPath));
                                string strVersion = (string)jSettingContent["version"];
                                string strRing = (string)jSettingContent["ring"];
                                string strEnvironment = (string)jSettingContent["environment"];

                                // A missing installTime.txt or a SID that cannot be translated
                                // throws, and the catch writes the message as a row instead.
                                string installTime = (string)File.ReadAllText(Path.Combine(profilePath, @"AppData\Roaming\Microsoft\Teams\installTime.txt"));

                                string securityId = new SecurityIdentifier(skName).Translate(typeof(NTAccount)).ToString();

                                var architecture = Util.GetMachineType(Path.Combine(profilePath, @"AppData\Local\Microsoft\Teams\current\Teams.exe"));

                                // The header and dash rule are written once, before the first data
                                // row, so no header appears when no profile matches.
                                if (!blnHeaderWritten)
                                {
                                    strTeamsVersion.AppendLine($"{"Profile",-40} {"ProfilePath",-45} {"Version",-13} {"Architecture",-13} {"InstallDate",-13} {"Ring",-8} {"Environment"}");
                                    strTeamsVersion.AppendLine($"{new string('-', "Profile".Length),-40} {new string('-', "ProfilePath".Length),-45} {new string('-', "Version".Length),-13} {new string('-', "Architecture".Length),-13} {new string('-', "InstallDate".Length),-13} {new string('-', "Ring".Length),-8} {new string('-', "Environment".Length)}");
                                    blnHeaderWritten = true;
                                }

                                strTeamsVersion.AppendLine($"{securityId,-40} {profilePath,-45} {strVersion,-13} {architecture,-13} {installTime,-13} {strRing,-8} {strEnvironment}");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors go into the same output as rows, so one bad profile does not stop
                        // the rest.
                        strTeamsVersion.AppendLine(e.Message);
                    }
                }
                // This note goes to Log whenever ProfileList opens, even if no row was found.
                Log.WriteLine("Notes (MS Team Update History): https://learn.microsoft.com/en-us/officeupdates/teams-admin");
                Log.WriteLine("");
            }

            // The table is written only when it holds at least one row or error line.
            if (strTeamsVersion.Length > 0)
            {
                eg.WriteLine(strTeamsVersion.ToString());
            }

        }

        /// <summary>
        /// Lists packages matching *MSTeams*. It then prints the settings file and log folder
        /// listing, either for the profile found earlier or, when none was found, for the
        /// PowerShell session's own profile, and archives every file in that log folder.
        /// </summary>
        private void GetMSTeamsVersionProfileUsingPS(string strProfilePAth)
        {
            StringWriter msglogs = new StringWriter();
            string strPSCommand = @" Get-AppXPackage *MSTeams*  ";
            Util.RunPowershellCmd1(strPSCommand, msglogs);
            Log.Write(msglogs.ToString());

            // $env:UserProfile is read through PowerShell and stripped of line breaks, so it names
            // the profile of the account running these commands.
            strPSCommand = "$env:UserProfile";
            StringWriter msgUserProfile = new StringWriter();
            Util.RunPowershellCmd1(strPSCommand, msgUserProfile);
            string strProfile = msgUserProfile.ToString().Trim().Replace(Environment.NewLine, "");

            try
            {
                msglogs = new StringWriter();
                string settingPath = string.Empty;
                bool bYetoRunCommand = false;
                if (strProfilePAth != string.Empty)
                {
                    settingPath = Path.Combine(strProfilePAth, @"AppData\Roaming\Microsoft\Teams\settings.json");
                    if (File.Exists(settingPath))
                    {
                        // Single quotes are doubled because the path sits inside a single-quoted
                        // PowerShell string; a path containing a'b becomes a''b.
                        strPSCommand = string.Format("Get-Content '{0}' | ConvertFrom-Json | Select Version, Ring, Environment ", settingPath.Replace("'", "''"));
                        bYetoRunCommand = true;
                    }
                }
                else
                {
                    settingPath = Path.Combine(strProfile, @"AppData\Roaming\Microsoft\Teams\settings.json");
                    if (File.Exists(settingPath))
                    {
                        // The fallback command expands $env:UserProfile inside PowerShell instead
                        // of using the strProfile text checked just above.
                        strPSCommand = @"Get-Content $env:UserProfile'\AppData\Roaming\Microsoft\Teams\settings.json' | ConvertFrom-Json | Select Version, Ring, Environment ";
                        bYetoRunCommand = true;
                    }
                }

                if (bYetoRunCommand)
                {
                    Util.RunPowershellCmd1(strPSCommand, msglogs);
                    Log.Write(msglogs.ToString());
                }

                Log.WriteLine("Notes (MS Team Update History): https://learn.microsoft.com/en-us/officeupdates/teams-admin");
                Log.WriteLine("");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");

            }

            try
            {
                msglogs = new StringWriter();
                string settingPath = string.Empty;
                bool bYetoRunCommand = false;
                if (strProfilePAth != string.Empty)
                {
                    settingPath = Path.Combine(strProfilePAth, @"AppData\Roaming\Microsoft\Teams\logs\");
                    if (Directory.Exists(settingPath))
                    {
                        strPSCommand = string.Format(" Get-ChildItem '{0}' ", settingPath.Replace("'", "''"));
                        bYetoRunCommand = true;
                    }
                }
                else
                {
                    settingPath = Path.Combine(strProfile, @"AppData\Roaming\Microsoft\Teams\logs\");
                    if (Directory.Exists(settingPath))
                    {
                        strPSCommand = string.Format(" Get-ChildItem '{0}' ", settingPath.Replace("'", "''"));
                        bYetoRunCommand = true;
                    }
                }

                if (bYetoRunCommand)
                {
                    Util.RunPowershellCmd1(strPSCommand, msglogs);
                    if (msglogs.ToString().Length > 0)
                    {
                        // Get-ChildItem output has a line starting with Directory: followed by the
                        // listed folder. After trimming, that prefix is removed to recover the
                        // folder path, and every file directly in that folder is archived under
                        // CommandName.
                        foreach (string sLine in msglogs.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string strLine = sLine.Trim();
                            

                            if (strLine.StartsWith("Directory:"))
                            {
                                foreach (string file in Directory.GetFiles(strLine.Replace("Directory:", "").Trim()))
                                {
                                    archive.AddFile(BatchId, file, CommandName, msglogs, toolResult);
                                    
                                }
                            }
                        }
                    }
                    // msglogs was also passed to archive.AddFile, so anything that call writes
                    // into it appears in this output.
                    Log.Write(msglogs.ToString());
                }
                
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");

            }
        }
        /// <summary>
        /// Runs the same report executable with /get when it is present, archiving ZIP tokens and
        /// waiting for it to exit. It then prints the DeviceEnrolled and DeviceEntitlement values,
        /// plus every value and subkey under the agent registry key. It always returns an empty
        /// string.
        /// </summary>
        public string GetActiveCareEnrollmentStatus()
        {
            StringWriter strTechPulse = new StringWriter();
            try
            {
                AddSubheading("[Active Care Enrollment]");
                Log.WriteLine("[Active Care Enrollment]");

                string techPulsePath = @"C:\Program Files (x86)\Hewlett-Packard\HP Touchpoint Manager\Tools\hpReport.exe";

                if (File.Exists(techPulsePath))
                {
                    using Process processReport = new();
                    ProcessStartInfo infoTechPulse = new();

                    infoTechPulse.FileName = techPulsePath;
                    infoTechPulse.Arguments = string.Format(" /get");
                    infoTechPulse.UseShellExecute = false;
                    infoTechPulse.CreateNoWindow = true;
                    infoTechPulse.WindowStyle = ProcessWindowStyle.Hidden;
                    infoTechPulse.RedirectStandardOutput = true;
                    processReport.StartInfo = infoTechPulse;
                    processReport.Start();

                    do
                    {


                        string lineValue = processReport.StandardOutput.ReadLine();
                        strTechPulse.WriteLine(lineValue);
                        if (lineValue.Contains("ZIP"))
                        {
                            string[] sarray = lineValue.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var item in sarray)
                            {
                                if (item.Contains("ZIP"))
                                {

                                    archive.AddFile(BatchId, item, "TechPulse", Log, toolResult);
                                }
                            }
                        }

                    } while (processReport.StandardOutput.EndOfStream == false);
                    // WaitForExit after the stream ends makes sure the process has finished before
                    // its output is printed. The using declaration disposes the Process at the end
                    // of the if block.
                    processReport.WaitForExit();

                    Log.Write(strTechPulse.ToString());

                }
                string strTouchpointRegPath = @"SOFTWARE\Hewlett-Packard\HP Touchpoint Manager\Agent";
                // false and an empty string are passed as the defaults for these two reads.
                bool bDeviceEnrolled = Util.GetRegValue(Registry.LocalMachine, strTouchpointRegPath, "DeviceEnrolled", false);
                string strDeviceEntitlement = Util.GetRegValue(Registry.LocalMachine, strTouchpointRegPath, "DeviceEntitlement", "");
                

                Log.WriteLine("DeviceEnrolled :" + bDeviceEnrolled.ToString());
                Log.WriteLine("DeviceEntitlement :" + strDeviceEntitlement);

                RegistryKey rk = Registry.LocalMachine.OpenSubKey(strTouchpointRegPath);
                if (rk is not null)
                {
                    foreach (string valueName in rk.GetValueNames())
                    {
                        var retValue = Convert.ToString(rk.GetValue(valueName));
                        // Convert.ToString of a string array gives its type name, System.String[],
                        // which is how multi-string values are detected here. Each element then
                        // gets its own line under the same value name.
                        if (retValue != "System.String[]")
                        {
                            strTechPulse.WriteLine(string.Format("{0,-35} - {1,-150}", valueName, retValue));
                        }
                        else
                        {
                            foreach (string vulneroutput in (string[])rk.GetValue(valueName))
                            {
                                strTechPulse.WriteLine(string.Format("{0,-35} - {1,-150}", valueName, vulneroutput));
                            }
                        }
                    }
                }

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strTouchpointRegPath))
                {
                    if (key != null)
                    {

                        // Util.TraverseRegTree gets 4 as its last argument and writes into
                        // strTechPulse, which is printed to Log right after.
                        Util.TraverseRegTree(strTechPulse, key, 4);
                    }
                }

                Log.WriteLine(strTechPulse.ToString());
            }

            catch (Exception e)
            {
                _logger.LogError(e, "");
            }

            return "";
        }

        /// <summary>
        /// Builds two text tables of running processes, one ordered by working set and one by
        /// handle count, and writes both to Log. The first is also written as HTML rows into
        /// IDR_Process_Running_Info.html under toolPath. Processes whose details cannot be read are
        /// logged and left out.
        /// </summary>
        public void GetProcessRunningInfoDetails()
        {
            string strWriteToHTMLPath = Path.Combine(toolPath, @"IDR_Process_Running_Info.html");
            StringWriter swMessage = new StringWriter();
            StringWriter swMessage2 = new StringWriter();
            using StreamWriter procInfologs = new(strWriteToHTMLPath);

            try
            {

                AddSubheading("[Running Process Info(MemoryUtilizationbyProcess)]");
                Log.WriteLine("[Running Process Info(MemoryUtilizationbyProcess)]");

                Process[] processes = Process.GetProcesses();
                List<ProcessInfo> processData = new List<ProcessInfo>();
                // Dividing by 2^20 turns working-set bytes into MB; for example, 104857600 /
                // 1048576 = 100, which prints as 100.00 with F2.
                double mb = Math.Pow(2, 20); //1048576

                // One pass records the longest process name and fills processData in descending
                // working-set order, which the first table keeps.
                int maxProcessLength = 0;
                //First iteration: getting max length for process name for formatting and getting Memory usage details
                foreach (Process process in processes.OrderByDescending(p => p.WorkingSet64))
                {
                    try
                    {
                        //Getting process length
                        int proLength = process.ProcessName.Length;
                        if (maxProcessLength < proLength)
                        {
                            maxProcessLength = proLength;
                        }

                        //Getting memory usage
                        ProcessInfo proInfo = new ProcessInfo();
                        proInfo.ProcessName = process.ProcessName;
                        proInfo.MemoryUsage = process.WorkingSet64 / mb;
                        proInfo.PCount = process.HandleCount;
                        processData.Add(proInfo);


                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error retrieving information for process: " + process.ProcessName);
                        Console.WriteLine(ex.Message);
                        _logger.LogError(ex, "");
                    }
                }

                // The name column uses the longest name's length when it exceeds 10 and 50
                // otherwise. With a longest name of 27, the format becomes {0,-27} {1,-19:F2}
                // {2,-15}.
                string headerPath = maxProcessLength > 10 ? maxProcessLength.ToString() : "50";
                string NewFormat = "{0,-" + headerPath + "} {1,-19:F2} {2,-15}";
                string strHTMLTableFormat = "<tr><td>{0}</td><td>{1}</td><td>{2}</td><tr>";
                string stringformat = string.Format(NewFormat, "Process Name", "Memory Usage (MB)", "Handle Count");
                // The header underline is one dash shorter than the first two column widths, which
                // leaves a gap before the next column; the closing line uses the full widths.
                string underline = string.Format(NewFormat, new string('-', Convert.ToInt32(headerPath) - 1), new string('-', 18),
                       new string('-', 15));

                string linetobeprinted1 = string.Format(NewFormat, new string('-', Convert.ToInt32(headerPath)), new string('-', 19),
                        new string('-', 15));

                swMessage.WriteLine("[MemoryUtilizationbyProcess]");
                swMessage.WriteLine("---------------------------");
                swMessage.WriteLine(stringformat);
                swMessage.WriteLine(underline);

                foreach (ProcessInfo info in processData)
                {
                    swMessage.WriteLine(string.Format(NewFormat, info.ProcessName, info.MemoryUsage, info.PCount));
                    // HTML rows get the raw MemoryUsage double, so they are not rounded to two
                    // places as the text rows are.
                    swMessage2.WriteLine(string.Format(strHTMLTableFormat, info.ProcessName, info.MemoryUsage, info.PCount));
                }
                swMessage.WriteLine(linetobeprinted1);
                swMessage.WriteLine("");

                // The HTML file wraps the collected rows in a table and is flushed here; the using
                // declaration closes it when the method returns.
                procInfologs.WriteLine("<table>");
                procInfologs.Write(swMessage2.ToString());
                procInfologs.WriteLine("</table>");
                procInfologs.Flush();

                Log.WriteLine(swMessage.ToString());

                swMessage = new StringWriter();

                AddSubheading("[Running Process Info(HandlesByProcess)]");
                Log.WriteLine("[Running Process Info(HandlesByProcess)]");

                swMessage.WriteLine("[HandlesByProcess]");
                swMessage.WriteLine("-----------------");
                swMessage.WriteLine(stringformat);
                swMessage.WriteLine(underline);

                // The second table reuses processData and the same format but orders by handle
                // count, highest first; the HTML file is not rewritten.
                foreach (ProcessInfo info in processData.OrderByDescending(p => p.PCount))
                {
                    swMessage.WriteLine(string.Format(NewFormat, info.ProcessName, info.MemoryUsage, info.PCount));
                }
                Log.WriteLine(swMessage.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());

                _logger.LogError(ex, "");
            }
        }
        /// <summary>
        /// Delegates collection to WindowStartup with toolPath, Log and three true flags. It then
        /// archives whichever of the HTML and CSV report paths are non-empty and exist. Failures go
        /// only to the console.
        /// </summary>
        public void GetWindowsStartUpDetails()
        {
            try
            {
                AddSubheading("[Windows Startup Details]");
                Log.WriteLine("[Windows Startup Details]");

                WindowStartup windowStartup = new WindowStartup();
                windowStartup.CollectThewindowStartupDetails(toolPath, Log, true, true, true);
                Log.WriteLine("");

                // The report paths are static members of WindowStartup and are read after the
                // collect call has run.
                string[] filenames = new string[] { WindowStartup.strHTMLReportPath, WindowStartup.strCSVReportPath };

                foreach (string filename in filenames)
                {
                    if ((filename != String.Empty) && File.Exists(filename))
                    {
                        archive.AddFile(BatchId, filename, commandName, eg, toolResult);
                        Log.WriteLine("        Added the file:" + Path.GetFileName(filename));
                    }
                }
                Log.WriteLine("");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }


    }
}
