/*
 * Collects a series of Windows diagnostics and returns them as one text report. The sources are
 * PowerShell commands and scripts, sc.exe, WMI and registry reads, and the report carries an
 * ordered list of section subheadings. Run drives the whole sequence: it checks that PowerShell is
 * present, records the execution policy and changes it, then works through the sections. For each
 * section it adds a subheading, writes a header into a reusable StringWriter and into
 * oPSLogWriter, runs the commands from toolPath, and hands the buffered text on before clearing
 * it. Private helpers start PowerShell either directly or through cmd.exe, and most of them copy
 * every non-blank output line into oPSLogWriter and filter report lines through CheckExcludeLines.
 * bRunPrePowerShellScript is set by the first policy checks and makes later command batches begin
 * with process-scope policy commands; Run saves oPSLogWriter as PSCommandRunLog.log when it
 * finishes.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Management;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace MimeRa.Systems.Tools
{
    using Abstraction;
    using Common;
    using Utils;

    public class MSPowershellTool : BaseTool, IMSPowershellTool
    {
        /// <summary>
        /// Receives every produced file through AddFile, always together with BatchId, commandName
        /// and toolResult.
        /// </summary>
        private readonly IArchive archive;
        private readonly ILogger<MSPowershellTool> _logger;
        /// <summary>
        /// Section titles in the order their sections begin; Run hands this list to
        /// toolResult.SubHeaders. It is only created in the constructor and never cleared, so a
        /// second Run on the same instance appends the titles again.
        /// </summary>
        private List<string> Subheadings;
        /// <summary>
        /// Starts false. Run sets it to true when either Get-ExecutionPolicy call fails, and to
        /// false when Set-ExecutionPolicy RemoteSigned fails, so the last failing step decides.
        /// When true, ExecuteProcessNew, the speculation-control batch and RunCVECheckerScript
        /// prepend Get/Set-ExecutionPolicy commands.
        /// </summary>
        private bool bRunPrePowerShellScript;
        /// <summary>
        /// Accumulates section headers, policy status lines and the raw non-blank output that most
        /// helpers read. Run's finally block writes it out as PSCommandRunLog.log; nothing resets
        /// it between runs.
        /// </summary>
        private StringWriter oPSLogWriter;

        /// <summary>
        /// Passed as the first argument to every archive.AddFile call, so it must be assigned
        /// before Run or GetCMSLInstallCall archive anything.
        /// </summary>
        public string BatchId { get; set; }

        /// <summary>
        /// Default installer location; GetCMSLInstallCall replaces it with the url of the first
        /// JSON entry marked isLatest, and its last path segment becomes the local file name.
        /// </summary>
        private string strCMSLlibraryUrl = "https://downloads.vendor.example/cmsl/cmsl-1.8.6.exe";
        /// <summary>
        /// Default version compared against the installed module version; it may be replaced by the
        /// latest entry's version, reduced to three parts.
        /// </summary>
        private string strCMSLibraryVersion = "1.8.6";
        /// <summary>
        /// JSON index that GetCMSLInstallCall downloads and parses by hand to find the entry
        /// flagged isLatest.
        /// </summary>
        private string strCMSLibraryURLJson = "https://downloads.vendor.example/cmsl/wl/client-prereq.json";

        /// <summary>
        /// The base class receives the tool name and the shared IToolResult. ExtractFiles runs
        /// before Subheadings and oPSLogWriter exist, and Dispose undoes it through
        /// ClearExtractFiles.
        /// </summary>
        public MSPowershellTool(IArchive archive, IToolResult toolResult, ILogger<MSPowershellTool> logger ) : 
            base("MSPowershell", toolResult) 
        {
            this.archive = archive;
            this._logger = logger;
            ExtractFiles();
            Subheadings = [];
            oPSLogWriter = new StringWriter();
        }
        public void Dispose() {  ClearExtractFiles(); }
        /// <summary>
        /// OS architecture string from WMI, filled at the start of Run; it stays empty when the
        /// query throws. RunDiskspdScript switches executables when the string contains "ARM".
        /// </summary>
        string sOSArch = string.Empty;
        private void AddSubheading(string subheading) { Subheadings.Add(subheading); }
        /// <summary>
        /// Runs every section in a fixed order and returns toolResult with Result taken from Log
        /// and SubHeaders from Subheadings. It returns null when PowerShell is missing. Because
        /// that return sits inside the try, the finally block still writes and archives the command
        /// log. An exception inside any section aborts all the sections after it; the exception
        /// message is written, and the finally block still runs.
        /// </summary>
        public override IToolResult Run()
        {
            StringWriter sw = new StringWriter();
            // Fixed log path under toolPath; the finally block overwrites this file on each run.
            string oPSLogPath = Path.Combine(toolPath, "PSCommandRunLog.log");
            try
            {
                // Selects a single value such as "64-bit" or "ARM 64-bit processor"; any failure
                // leaves the architecture empty, and the benchmark then uses the default
                // diskspd.exe.
                sOSArch = Util.QueryWMISingleValue(@"root\CIMV2", "SELECT OSArchitecture FROM Win32_OperatingSystem");
            }
            catch
            {
                sOSArch = string.Empty;
            }
            //Get the Execution POLICY
            StringWriter swPSExecutionPolicy = new StringWriter();
            string oOrigWorkingDir;

            //Output StringWriter
            sw.WriteLine("");

            try
            {
                // Checked before any section is written, so a machine without PowerShell produces
                // no report text at all.
                if (!MSPowershellHelper.IsInstalled())
                {
                    Console.WriteLine($" Powershell is not installed.");
                    _logger.LogInformation($"Powershell is not installed.");
                    return null;
                }
                eg.WriteLine(sw.ToString());
                //Check PowerShell ExecutionPolicy Setting
                Console.WriteLine($" Checking current ExecutionPolicy Settings.");
                AddSubheading("[ExecutionPolicy Settings]");
                sw.WriteLine("[ExecutionPolicy Settings]");
                sw.WriteLine("--------------------------");
                oPSLogWriter.WriteLine("[ExecutionPolicy Settings]");
                oPSLogWriter.WriteLine("--------------------------");
                // Lists the policy for every scope. A failure marks bRunPrePowerShellScript, and
                // the status line records the flag's current value, so "False" means no failure so
                // far.
                if (!RunPowershellCmd1("Get-ExecutionPolicy -l", sw))
                {
                    bRunPrePowerShellScript = true;
                    Console.WriteLine($" Error running Powershell.");
                    _logger.LogError($" Error running Powershell.");
                }
                sw.WriteLine("");
                oPSLogWriter.WriteLine("Get-ExecutionPolicy -l . Status:" + bRunPrePowerShellScript.ToString());

                // Captured separately so that the single effective policy name can be fed back to
                // Set-ExecutionPolicy at the end of Run.
                if (!RunPowershellCmd1("Get-ExecutionPolicy", swPSExecutionPolicy))
                {
                    bRunPrePowerShellScript = true;
                    Console.WriteLine($" Error running Powershell.");
                    _logger.LogError($" Error running Powershell.");
                }
                oPSLogWriter.WriteLine("Get-ExecutionPolicy . Status:" + bRunPrePowerShellScript.ToString());

                // The policy listing goes straight to Log, and a fresh writer starts the next
                // step.
                Log.Write(sw.ToString());
                sw = new StringWriter();

                //These should not work where only Constrained is set. So if received error this indicates Constrained mode.
                if (!RunPowershellCmd1("Set-ExecutionPolicy RemoteSigned", sw))
                {
                    bRunPrePowerShellScript = false;
                    Console.WriteLine($" Error running Powershell to Set-ExecutionPolicy settings to RemoteSigned.");
                    _logger.LogError($" Error running Powershell to Set-ExecutionPolicy settings to RemoteSigned.");
                }
                oPSLogWriter.WriteLine("Set-ExecutionPolicy RemoteSigned . Status:" + bRunPrePowerShellScript.ToString());
                string opLogString = sw.ToString();

                // The success message goes only to the command log. Any other output, including
                // error text, is kept in the report through Log.
                if (opLogString.Contains("Windows PowerShell updated your execution policy successfully"))
                {
                    oPSLogWriter.WriteLine("Set-ExecutionPolicy RemoteSigned . Result:" + opLogString);
                }
                else
                {
                    Log.Write(opLogString);
                }
                
                sw.GetStringBuilder().Clear();


                //Diskspd script
                oOrigWorkingDir = Environment.CurrentDirectory;
                Environment.CurrentDirectory = toolPath;

                AddSubheading("[Diskspd Disk Benchmarks]");
                sw.WriteLine("[Diskspd Disk Benchmarks]");
                sw.WriteLine("-------------------------");
                oPSLogWriter.WriteLine("[Diskspd Disk Benchmarks]");
                oPSLogWriter.WriteLine("-------------------------");
                // Writes the benchmark output into sw; the pending-reboot script then appends to
                // the same buffer before it is passed on.
                RunDiskspdScript(sw);
                if (!RunPowershellWithArgumentsNew(Path.Combine(toolPath, "Test-PendingReboot.ps1"), ".\\Test-PendingReboot.ps1", sw))
                { sw.WriteLine(" Error running Powershell and Test-PendingReboot script."); }
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();

                // Setting the NOEFI configuration flag skips collection of the EFI directory
                // listing and the boot files.
                if (!Util.GetBoolConfigSetting("NOEFI"))
                {
                    //EFI Boot Files
                    string sEFIFileName = "EFL_Fiiles.log";
                    if (!RunPowershellWithArgumentsNew(Path.Combine(toolPath, "Get-UEFIDirs.ps1"), ".\\Get-UEFIDirs.ps1", sw))
                    { sw.WriteLine(" Error running Powershell to Get-UEFIDirs script."); }
                    // Waits a bounded time for efi.log so that the archive does not miss a file
                    // the script is still writing. On timeout only a note is added to the report.
                    if (Util.WaitForFileExists(Path.Combine(toolPath, "efi.log"), 15))
                        archive.AddFile(BatchId, Path.Combine(toolPath, "efi.log"), commandName, eg, toolResult);
                    else
                        sw.WriteLine("Timed out waiting for powershell to exit - efi.log not collected.");
                        
                    // Any failure while opening or reading the list is swallowed, so EFI problems
                    // never stop the remaining sections.
                    try
                    {
                        string sEFIFullPath = Path.Combine(toolPath, sEFIFileName);
                        if (File.Exists(sEFIFullPath))
                        {
                            Log.WriteLine("EFI Boot Files");
                            Log.WriteLine("--------------");
                            using (StreamReader sr = new StreamReader(sEFIFullPath))
                            {
                                string? sFilepath = string.Empty;
                                // Reads until ReadLine returns null. Errors on one entry are
                                // swallowed, so the loop moves on to the next line.
                                do
                                {
                                    try
                                    {
                                        sFilepath = sr.ReadLine();
                                        if (sFilepath != null)
                                        {
                                            // Only the file name is kept. For example, the entry
                                            // \EFI\Boot\bootx64.efi is looked up as
                                            // toolPath\bootx64.efi, and it is logged and archived
                                            // only if that file exists there.
                                            string sPathFile = Path.Combine(toolPath, Path.GetFileName(sFilepath));
                                            FileInfo fi = new FileInfo(sPathFile);
                                            if (File.Exists(sPathFile))
                                            {
                                                // Uses fixed columns: the path is left-aligned in 80
                                                // characters and the date in 25, with the size
                                                // right-aligned in 10. The size uses integer
                                                // division by 1024, so 2047 bytes shows as 1 KB.
                                                Log.WriteLine($"{sFilepath,-80} FileDate:{fi.LastAccessTimeUtc,-25} FileSize:{fi.Length / 1024,10} KB");
                                                archive.AddFile(BatchId, sPathFile, commandName, Log, toolResult);
                                            }
                                        }
                                    }
                                    catch { }
                                } while (sFilepath != null);
                            }
                        }
                    }
                    catch { }
                }

                // Restores the directory saved before the benchmark, so later relative paths
                // resolve as they did before.
                Environment.CurrentDirectory = oOrigWorkingDir;
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();

                Console.WriteLine($" Running Windows Modern-UI Application report.");
                //Get Appx Package
                AddSubheading("[Windows Modern-UI Application Report]");
                sw.WriteLine("[Windows Modern-UI Application Report]");
                sw.WriteLine("--------------------------------------");
                oPSLogWriter.WriteLine("[Windows Modern-UI Application Report]");
                oPSLogWriter.WriteLine("--------------------------------------");
                // Stays true unless Get-AppxPackage succeeds with at least 10 characters buffered.
                // If it stays true, the package listing is tried a second way below.
                bool bIsAppXempty = true;

                // Passes Get-AppxPackage as command-line arguments to powershell through
                // ExecuteProcessNewPS.
                if (!RunPowershellCmd("Get-AppxPackage", sw))
                {
                    Console.WriteLine($" Error running Powershell to Get-AppxPackage to report on Modern-UI Applications.");
                    _logger.LogInformation($" Error running Powershell to Get-AppxPackage to report on Modern-UI Applications.");
                }
                else
                {
                    if(sw.ToString().Length >= 10)
                    {
                        // On success the buffered section goes directly to Log, followed by the
                        // ::.:: marker, and sw is cleared.
                        Log.Write(sw.ToString()); sw.GetStringBuilder().Clear();
                        Log.Write("::.::"); bIsAppXempty = false;
                    }
                }

                if(bIsAppXempty)
                {
                    // The blank scriptPath makes RunPowershellWithArgumentsNew1 use PowerShell's
                    // own directory as the working directory, and the command is sent through
                    // Util.ExecuteProcessNew1.
                    RunPowershellWithArgumentsNew1(" ", " Get-AppxPackage ", sw);
                }

                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();
                sw.WriteLine("");

                AddSubheading("[SC Service Report]");
                sw.WriteLine("[SC Service Report]");
                sw.WriteLine("------------------");
                oPSLogWriter.WriteLine("[SC Service Report]");
                oPSLogWriter.WriteLine("------------------");

                // Runs sc.exe directly rather than through PowerShell. Every service and driver
                // entry is copied into the report with a leading space.
                Process process = new Process();
                try
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = @"sc.exe";
                    process.StartInfo.Arguments = "query type=all";
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.Start();
                    // The do-while reads one line before it tests EndOfStream, so an empty output
                    // still writes one line containing a single space.
                    do
                    {
                        String? output = process.StandardOutput.ReadLine();
                        sw.WriteLine($" " + output);
                    }
                    while (!process.StandardOutput.EndOfStream);
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    sw.WriteLine(" sc.exe problem - " + ex.Message);
                }

                sw.WriteLine("");
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();

                //Get List of Services
                Console.WriteLine($" Running Windows Service Status report.");
                AddSubheading("[Windows Service Status Report]");
                sw.WriteLine("[Windows Service Status Report]");
                sw.WriteLine("----------------------------------");
                sw.WriteLine("");
                oPSLogWriter.WriteLine("[Windows Service Status Report]");
                oPSLogWriter.WriteLine("----------------------------------");

                // Format-List prints one property per line. CheckExcludeLines then drops any line
                // that contains a drive path such as C:\.
                if (!RunPowershellCmd("Get-Service | Format-List", sw))
                { Console.WriteLine($" Error running Powershell to Get-Service to report on running services."); }
                sw.WriteLine("");
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();

                Console.WriteLine($" Running Driver report.");
                AddSubheading("[Windows Driver Report]");
                sw.WriteLine("[Windows Driver Report]");
                sw.WriteLine("-----------------------");
                sw.WriteLine("");
                oPSLogWriter.WriteLine("[Windows Driver Report]");
                oPSLogWriter.WriteLine("-----------------------");
                //Get List of Drivers
                if (!RunPowershellCmd("Get-WindowsDriver -Online -ALL", sw))
                { Console.WriteLine($" Error running Powershell to Get-WindowsDriver report on drivers."); }
                sw.WriteLine("");
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();

                Console.WriteLine($" Running Filter Driver report.");
                AddSubheading("[Filter Driver Report]");
                sw.WriteLine("[Filter Driver Report]");
                sw.WriteLine("-----------------------");
                sw.WriteLine("");
                oPSLogWriter.WriteLine("[Filter Driver Report]");
                oPSLogWriter.WriteLine("-----------------------");
                //Get Filter List
                if (!RunPowershellCmd("fltmc", sw))
                { Console.WriteLine($" Error running Powershell to fltmc for filter driver report."); }
                sw.WriteLine("");
                if (!RunPowershellCmd("fltmc instances", sw))
                { Console.WriteLine($" Error running Powershell to fltmc filters for filter driver report."); }
                sw.WriteLine("");
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();

                Console.WriteLine($" Running Scheduled Tasks report.");
                AddSubheading("[Scheduled Tasks Report]");
                sw.WriteLine("[Scheduled Tasks Report]");
                sw.WriteLine("-----------------------");
                sw.WriteLine("");
                oPSLogWriter.WriteLine("[Scheduled Tasks Report]");
                oPSLogWriter.WriteLine("-----------------------");
                //Get Scheduled Task List
                if (!RunPowershellCmd("Get-ScheduledTask", sw))
                { Console.WriteLine($" Error running Powershell to Get-ScheduledTask report."); }
                sw.WriteLine("");
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();


                Console.WriteLine($" Running Scheduled Tasks HTML report.");
                // The script runs with toolPath as the current directory and is expected to leave
                // ScheduledTaskInfo.html and ScheduledTasks.log there.
                string sScheduledTaskFileName = "Get-ScheduledTaskv4.ps1";
                string sScheduledTaskFileFullPath = Path.Combine(toolPath, sScheduledTaskFileName);
                oOrigWorkingDir = Environment.CurrentDirectory;
                Environment.CurrentDirectory = toolPath;
                if (!RunPowershellWithArgumentsNew(sScheduledTaskFileFullPath, ".\\" + sScheduledTaskFileName, sw))
                { Console.WriteLine($" Error running Powershell to Get-ScheduledTaskv4 report."); }
                Environment.CurrentDirectory = oOrigWorkingDir;
                sw.WriteLine("");
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();

                // Each of the two outputs is archived only if it exists, while Custom.css is
                // archived without any check.
                if (File.Exists(Path.Combine(toolPath, "ScheduledTaskInfo.html")))
                {
                    archive.AddFile(BatchId, Path.Combine(toolPath, "ScheduledTaskInfo.html"), commandName, eg, toolResult);
                }
                if (File.Exists(Path.Combine(toolPath, "ScheduledTasks.log")))
                {
                    archive.AddFile(BatchId, Path.Combine(toolPath, "ScheduledTasks.log"), commandName, eg, toolResult);
                }
                archive.AddFile(BatchId, Path.Combine(toolPath, "Custom.css"), commandName, eg, toolResult);

                //Get-WindowsOptionalFeature ReportInfo
                Console.WriteLine($" Getting Windows Optional Features Report.");
                AddSubheading("[Get-WindowsOptionalFeature Report]");
                sw.WriteLine("[Get-WindowsOptionalFeature Report]");
                sw.WriteLine("-----------------------------------");
                sw.WriteLine("");
                oPSLogWriter.WriteLine("[Get-WindowsOptionalFeature Report]");
                oPSLogWriter.WriteLine("-----------------------------------");
                // sw is not passed on here, so the optional-feature output and the
                // speculation-control section leave sw as one block.
                if (!RunPowershellCmd("Get-WindowsOptionalFeature -Online", sw))
                { Console.WriteLine($" Error running Powershell to Get-WindowsOptionalFeature report."); }
                sw.WriteLine("");


                Console.WriteLine($" Get Speculation Control Settings using script version 1.0.16 please wait... ");
                AddSubheading("[Get Speculation Control Settings]");
                sw.WriteLine("");
                sw.WriteLine("[Get Speculation Control Settings]");
                sw.WriteLine("----------------------------------");
                oPSLogWriter.WriteLine("[Get Speculation Control Settings]");
                oPSLogWriter.WriteLine("----------------------------------");
                sw.WriteLine("For help correcting errors below please refer to Vendor Security Bulletins at the link below.");
                sw.WriteLine("https://support.vendor.example/us-en/document/bulletin-6396323");
                sw.WriteLine("https://support.vendor.example/us-en/document/c05869091");
                sw.WriteLine("");
                sw.WriteLine("Note:  Results based on SpeculationControl script version 1.0.16.  Refer to these Microsoft links for more details on how to interpret the results.");
                sw.WriteLine("https://support.microsoft.com/en-in/help/4074629/understanding-the-output-of-get-speculationcontrolsettings-powershell");
                sw.WriteLine("https://support.microsoft.com/en-us/topic/kb4073757-protect-windows-devices-against-silicon-based-microarchitectural-and-speculative-execution-side-channel-vulnerabilities-a0b9f66c-f426-d854-fdbb-0e6beaeeee87");
                sw.WriteLine("       Refer to the below Vendor Security Bulletin or below MS advisories for more details.");
                sw.WriteLine("       As additional updates become available to address these derivative methods you will want to ensure you have the latest System BIOS and ");
                sw.WriteLine("       Windows updates installed.");
                sw.WriteLine("https://support.vendor.example/us-en/document/c06001626");
                sw.WriteLine("Microsoft’s Security Advisory");
                sw.WriteLine("https://portal.msrc.microsoft.com/en-US/security-guidance/advisory/ADV180012 -Microsoft Guidance for Speculative Store Bypass for CVE - 2018 - 3639");
                sw.WriteLine("https://portal.msrc.microsoft.com/en-us/security-guidance/advisory/ADV180013 -Microsoft Guidance for Rogue System Register Read for CVE - 2018 - 3640");
                // When bRunPrePowerShellScript is set, the batch starts with the policy commands.
                // The two Get-ExecutionPolicy lines append to ExecutionPOLICY_LIST.log in
                // toolPath, which the finally block archives.
                List<string> Commands = new List<string>();
                if (bRunPrePowerShellScript)
                {
                    Commands.Add(@"  Get-ExecutionPolicy  >> ExecutionPOLICY_LIST.log");
                    Commands.Add(@"  Get-ExecutionPolicy -l >> ExecutionPOLICY_LIST.log");
                    Commands.Add(@"  Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force  ");
                    Commands.Add(@"  Set-ExecutionPolicy -ExecutionPolicy AllSigned -Scope Process ");
                    Commands.Add(@" Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process ");
                }
                // The helper's result decides whether the module is imported from the .psm1 file
                // or the .psd1 manifest. Both branches then run the same command.
                if (!MSPowershellHelper.IsPS3Installed())
                {
                    Console.WriteLine($" Newer Powershell versions are not installed.");
                    // The trailing quote is removed by Trim('"') in ExecuteProcessPsNew. For
                    // example, " import-module .\\SpeculationControl.psm1 \"" is sent as "
                    // import-module .\SpeculationControl.psm1 ".
                    Commands.Add(" import-module .\\SpeculationControl.psm1 \"");
                    Commands.Add("   Get-SpeculationControlSettings \"");
                    // Runs through cmd.exe with toolPath as the working directory, so the relative
                    // module path resolves there.
                    if (!RunPowershellCmd(Commands, toolPath, sw))
                    {Console.WriteLine($" Error running Powershell for Get-SpeculationControlSettings.");}
                    sw.WriteLine("");
                }
                else
                {
                    Commands.Add(" import-module .\\SpeculationControl.psd1 \"");
                    Commands.Add("   Get-SpeculationControlSettings \"");
                    if (!RunPowershellCmd(Commands, toolPath, sw))
                    { Console.WriteLine($" Error running Powershell for Get-SpeculationControlSettings."); }
                    sw.WriteLine("");
                }
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();

                Console.WriteLine($" Checking FeatureSettingsOverride Keys... ");
                AddSubheading("[FeatureSettingsOverrideKeys]");
                sw.WriteLine("");
                sw.WriteLine("[FeatureSettingsOverrideKeys]");
                oPSLogWriter.WriteLine("[FeatureSettingsOverrideKeys]");
                oPSLogWriter.WriteLine("----------------------------");
                sw.WriteLine("----------------------------------------------------------------------------------------------------------");
                sw.WriteLine(@"HKLM\System\CurrentControlSet\Control\Session Manager\Memory Management");
                sw.Flush();
                // Opened read-only. A missing key yields one "not found" line; otherwise only the
                // two override value names are reported, as "name: value".
                RegistryKey oRegSubKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager\Memory Management");
                if (oRegSubKey == null)
                {
                    sw.WriteLine(@"FeatureSettingsOverride \HKLM\System\CurrentControlSet\Control\Session Manager\Memory Management\FeatureSettingsOverride Key not found.");
                }
                else
                {
                    foreach (string sKeyName in oRegSubKey.GetValueNames())
                    {
                        if (sKeyName == "FeatureSettingsOverride" || sKeyName == "FeatureSettingsOverrideMask")
                        {
                            sw.WriteLine("{0}: {1}", sKeyName, oRegSubKey.GetValue(sKeyName).ToString());
                        }
                    }
                }
                // Closed only when it was opened, since OpenSubKey returns null for a missing key.
                if (oRegSubKey != null) oRegSubKey.Close();
                sw.WriteLine(@"Note:  If FeatureSettingsOverride keys or FeatureSettingsOverrideMask keys are found they will be shown above this line.");
                sw.WriteLine(@"Refer to the below two MS articles for more details on the proper use of these keys.");
                sw.WriteLine(@"https://support.microsoft.com/en-us/help/4072699/january-3-2018-windows-security-updates-and-antivirus-software.");
                sw.WriteLine(@"https://support.microsoft.com/en-us/help/4073119/protect-against-speculative-execution-side-channel-vulnerabilities-in");
                sw.WriteLine("");
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();

                AddSubheading("[AntivirusCompatibleKeyCheck]");
                sw.WriteLine("");
                sw.WriteLine("[AntivirusCompatibleKeyCheck]");
                oPSLogWriter.WriteLine("[AntivirusCompatibleKeyCheck]");
                oPSLogWriter.WriteLine("-----------------------------");
                
                sw.WriteLine("----------------------------------------------------------------------------------------------------------");
                sw.WriteLine(@"HKLM\Software\Microsoft\Windows\CurrentVersion\QualityCompat");
                // The header is passed on before the key is read, so it appears even if the
                // registry access throws.
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();
                RegistryKey? oRegSubKeyAV = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\QualityCompat");
                if (oRegSubKeyAV == null)
                {
                    sw.WriteLine("Antivirus Compatibility Check QualityCompat Key not found.");
                }
                else
                {
                    // Unlike the memory-management key, every value under QualityCompat is listed.
                    foreach (string sKeyName in oRegSubKeyAV.GetValueNames())
                    {
                        sw.WriteLine("{0}: {1}", sKeyName, oRegSubKeyAV.GetValue(sKeyName).ToString());
                    }
                }
                if (oRegSubKeyAV != null) oRegSubKeyAV.Close();
                sw.WriteLine(@"Note:  Most Antivirus vendors like McAfee and Symantec have already implemented support so this key should be found in the registry.");
                sw.WriteLine("       If we don't find this key, it is an indicator that most likely that we have an older version of AV or their vendor has not configured this yet.");
                sw.WriteLine(@"https://kc.mcafee.com/corporate/index?page=content&id=KB90167");
                sw.WriteLine(@"https://support.symantec.com/en_US/article.INFO4797.html");
                sw.WriteLine("");
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();


                Console.WriteLine($" Finding Missing Microsoft updates or QFEs, please wait... ");
                AddSubheading("[Missing Microsoft QFEs]");
                sw.WriteLine("");
                sw.WriteLine("[Missing Microsoft QFEs]");
                sw.WriteLine("-------------------");
                oPSLogWriter.WriteLine("[Missing Microsoft QFEs]");
                oPSLogWriter.WriteLine("-------------------");
                //Get List of Missing Microsoft updates
                string sQFEFileName = "FindAvailableQFEs.ps1";
                string sQFEFileNameFullPath = Path.Combine(toolPath, sQFEFileName);
                // The try covers the script run and the check of its output, so an exception is
                // turned into report text and does not abort Run.
                try
                {
                    if (!RunPowershellWithArgumentsNew(sQFEFileNameFullPath, ".\\" + sQFEFileName, sw))
                    {
                        Console.WriteLine($" Error running Powershell.");
                    }
                    // The same HRESULT text is matched in the script output and, below, in an
                    // exception message. Either match adds the guidance lines.
                    if (sw.ToString().Contains("HRESULT: 0x80072EE6"))
                    {
                        sw.WriteLine("The access to Windows Updates id Disabled.");
                        sw.WriteLine("Ask your Administrator to enable it in the Registry.");
                        sw.WriteLine(@"Check HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate for DisableDualScan=1");
                        sw.WriteLine(@" DisableDualScan should be = 0 for this to work properly.");
                    }
                }
                catch (Exception expObj)
                {
                    if (expObj.Message.StartsWith("Exception from HRESULT: 0x80072EE6"))
                    {
                        sw.WriteLine("The access to Windows Updates id Disabled.");
                        sw.WriteLine("Ask your Administrator to enable it in the Registry.");
                        sw.WriteLine("Error Details:" + expObj.Message);
                    }
                    else
                    {
                        sw.WriteLine("Some error occurred while running the script. Find the details below");
                        sw.WriteLine("Error Details:" + expObj.Message);
                    }
                }

                (bool, string) IsHP_OEM = Util.IsHPComputer(sw);
                if (IsHP_OEM.Item1)
                {
                    AddSubheading("[CVE Checker]");
                    sw.WriteLine("");
                    sw.WriteLine("[CVE Checker]");
                    sw.WriteLine("-------------");
                    oPSLogWriter.WriteLine("[CVE Checker]");
                    oPSLogWriter.WriteLine("-------------");

                    RunCVECheckerScript(sw);
                }

                //Restore Original ExecutionPolicy
                if (!RunPowershellCmd($"Set-ExecutionPolicy {swPSExecutionPolicy.ToString().Trim()}", sw))
                {Console.WriteLine($" Error running Powershell."); }
                eg.WriteLine(sw.ToString());
                sw.GetStringBuilder().Clear();
            }
            catch (Exception expObj)
            {
                // The writer is closed here, but the finally block can still read its text through
                // ToString.
                sw.WriteLine($"Exception: " + expObj.Message);
                sw.Flush();
                sw.Close();
            }
            finally
            {
                eg.WriteLine(sw.ToString());

                // Creates or overwrites PSCommandRunLog.log with everything oPSLogWriter gathered,
                // including partial output from a run that failed.
                StreamWriter streamWriter = new StreamWriter(oPSLogPath);
                streamWriter.Write(oPSLogWriter.ToString());
                streamWriter.Flush();
                streamWriter.Close();

                oPSLogPath = Path.Combine(toolPath, "PSCommandRunLog.log");
                archive.AddFile(BatchId, oPSLogPath, commandName, eg, toolResult);

                //Execution Policy log
                oPSLogPath = Path.Combine(toolPath, "ExecutionPOLICY_LIST.log");
                archive.AddFile(BatchId, oPSLogPath, commandName, eg, toolResult);
            }
            // The returned text comes from Log, so sections passed only through eg do not appear
            // in Result.
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = Subheadings;
            return toolResult;
        }


        /// <summary>
        /// Despite its name, the script is not passed as a process argument. scriptArgs, prefixed
        /// with a space, is typed into an interactive PowerShell's standard input, and the script's
        /// own directory is the working directory. For example, toolPath\Test-PendingReboot.ps1
        /// runs " .\Test-PendingReboot.ps1" in toolPath.
        /// </summary>
        private bool RunPowershellWithArgumentsNew(string scriptPath, string scriptArgs, StringWriter sw)
        {
            string arguments = string.Format(" {0}", scriptArgs);
            string powershellPath = MSPowershellHelper.PowershellPath();
            return ExecuteProcessNew(powershellPath, Path.GetDirectoryName(scriptPath), arguments, sw, true);
        }

        /// <summary>
        /// Makes sure the management module is installed and current. It imports the module and
        /// reads its listing, then downloads the JSON index to learn the latest version and url. It
        /// downloads and silently installs the package when the module is missing or older. It
        /// returns true when the module is present and not older, or when installation succeeds. It
        /// returns false when the import command fails, installation reports failure, or every
        /// download attempt fails.
        /// </summary>
        public bool GetCMSLInstallCall(bool bRunPrePowerShellScript,StringWriter sw)
        {
            bool bIsCMSLibSucceded = false;
            StringWriter swPOVPSExecutionPolicy = new StringWriter();
            sw.Write("Importing the PS Module HPCMSL & Check for the HP.ClientManagement: ");
            List<string> Commands = new List<string>();
            if (bRunPrePowerShellScript)
            {
                Commands.Add(@"  Get-ExecutionPolicy  ");
                Commands.Add(@"  Get-ExecutionPolicy -l  ");
                Commands.Add(@"  Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force  ");
                Commands.Add(@"  Set-ExecutionPolicy -ExecutionPolicy AllSigned -Scope Process ");
                Commands.Add(@" Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process ");
            }
            Commands.Add(" import-module HPCMSL \"");
            Commands.Add("  Get-Module HP.ClientManagement \"");

            // The list helper runs through cmd.exe without a working directory. It writes every
            // non-blank line unfiltered and skips oPSLogWriter, so the module table reaches
            // swPOVPSExecutionPolicy intact.
            if (RunPowershellCmd(Commands, swPOVPSExecutionPolicy))
            {
                sw.WriteLine("Done");
                sw.WriteLine("");
                // Get-Module prints a table header containing ExportedCommands only when the
                // module is loaded. If the header is missing, the module is treated as not
                // installed.
                bool bCMScanbefound = swPOVPSExecutionPolicy.ToString().Contains("ExportedCommands");
                string[] szcontent = swPOVPSExecutionPolicy.ToString().Split(new string[] { " ", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                // The version is taken to be the token after "Script", the module-type column. For
                // example, "Script 1.6.8 HP.ClientManagement" gives 1.6.8. If "Script" is absent,
                // IndexOf returns -1, iIndex becomes 0 and the version comparison is skipped.
                int iIndex = Array.IndexOf(szcontent, "Script") + 1;
                bool bIseverwrite = false;
                try
                {
                    using (WebClient myWebClient = new WebClient())
                    {
                        // Enables TLS 1.0, 1.1 and 1.2 for the process-wide ServicePointManager
                        // before the download.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        //Check for the Latest version json file url to see any update.
                        string[] text = myWebClient.DownloadString(strCMSLibraryURLJson).Split(new string[] { "[", "]", Environment.NewLine, "\t" }, StringSplitOptions.RemoveEmptyEntries);
                        List<CmslItems> json_obj = new List<CmslItems>();
                        for (int i = 1; i < text.Length; i++)
                        {
                            
                            if (text[i].StartsWith(@"{""version"))
                            {
                                CmslItems obj = new CmslItems();
                                // Splitting on braces and commas leaves one "key": value fragment
                                // per field. Entries with fewer than three fragments are ignored.
                                string[] datas = text[i].Split(new string[] { "{", "}", ",", }, StringSplitOptions.RemoveEmptyEntries);
                                bool bConterinue = true;
                                if (datas.Length >= 3)
                                {
                                    try
                                    {
                                        foreach (string data in datas)
                                        {
                                            string[] dataval = data.Split(new string[] { ":" }, StringSplitOptions.None);
                                            switch (dataval[0].Trim())
                                            {
                                                case @"""version""":
                                                    obj.Version = dataval[1].Trim().Replace("\"", "");
                                                    continue;
                                                case @"""url""":
                                                    string unsplitUrl = dataval[1].Trim().Replace("\"", "") + ":" + dataval[2].Trim().Replace("\"", "");
                                                    obj.Url = unsplitUrl;
                                                    continue;
                                                case @"""isLatest""":
                                                    // Case-insensitive after removing quotes, so both
                                                    // true and "True" count as latest.
                                                    obj.IsLatest = dataval[1].Trim().ToLower().Replace("\"", "").Equals("true");
                                                    break;
                                                default:
                                                    continue;
                                            }
                                        }
                                        // The first entry flagged latest wins: its url is adopted,
                                        // and the break ends the scan of the remaining fragments.
                                        if (obj.IsLatest)
                                        {
                                            if (!obj.Version.StartsWith(strCMSLibraryVersion))
                                            {
                                                if (obj.Version.Count(c => c == '.') == 3)
                                                {
                                                    string[] checkVersion = obj.Version.Split('.');
                                                    int lastIndx = obj.Version.LastIndexOf(".");
                                                    strCMSLibraryVersion = obj.Version.Substring(0, lastIndx);//Major.Minor.Build.0
                                                }
                                                else
                                                {
                                                    strCMSLibraryVersion = obj.Version; // Major.Minor.Build
                                                }
                                            }
                                            strCMSLlibraryUrl = obj.Url;
                                            json_obj.Add(obj);
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                        // A malformed entry, such as a field without a colon,
                                        // throws on dataval[1]. It is then not added, and parsing
                                        // continues with the next fragment.
                                        bConterinue = false;
                                    }
                                    if(bConterinue)
                                    {
                                        json_obj.Add(obj);
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // If the index cannot be downloaded or parsed, the default url and version
                    // stay in use.
                    _logger.LogError(ex, "Error occurred while processing CMSL items");
                }

                // Compares the installed version with the latest version. For example, installed
                // 1.6.8 against latest 1.7.2 requests a reinstall and sets the shared bCMSLLAtest
                // flag. If either string is not a valid Version, no reinstall is requested.
                if (iIndex > 0)
                {
                    try
                    {
                        Version VersionofCMSLLatestObj = new Version(szcontent[iIndex]);
                        Version CMSLibraryVersionObj = new Version(strCMSLibraryVersion);
                        sw.WriteLine($"CMSL System Version:{VersionofCMSLLatestObj}       Latest Version:{CMSLibraryVersionObj}");
                        if (VersionofCMSLLatestObj < CMSLibraryVersionObj)
                        {
                            bIseverwrite = true;
                            MSPowershellHelper.bCMSLLAtest = true;
                        }
                    }
                    catch
                    {
                        bIseverwrite = false;
                    }
                }

                // Installs when the module listing lacked ExportedCommands or the installed
                // version is older. Otherwise the module is taken as usable.
                if (!(bCMScanbefound) | bIseverwrite)
                {
                    // The local installer name is the last segment of the chosen url, saved under
                    // toolPath.
                    string sExeZipFilename = Path.GetFileName(strCMSLlibraryUrl);
                    string sExeZipFileFullPath = Path.Combine(toolPath, sExeZipFilename);

                    try
                    {
                        WebClient CMSLibraryInfo = new WebClient();
                        Uri CMSLibraryAddress = new Uri(strCMSLlibraryUrl);
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        // Tries up to MAX_ATTEMPTS times, sleeping 3000 ms between attempts. An
                        // exception from either the download or the silent install triggers a
                        // retry. The last failure writes the reason to sw and returns false.
                        for (int i = 1; i <= MAX_ATTEMPTS; i++)
                        {
                            try
                            {
                                CMSLibraryInfo.DownloadFile(CMSLibraryAddress, sExeZipFileFullPath);
                                sw.WriteLine("Downloaded the CMSLibraryTool from the URL Complete");

                                // Runs the downloaded installer with /SILENT. Success also sets
                                // the shared static flag, so later calls skip the install check.
                                if (Util.ExecuteProcess(sExeZipFileFullPath, " /SILENT", sw))
                                {
                                    bIsCMSLibSucceded = true;
                                    MSPowershellHelper.bCMSLLAtest = true;
                                }
                                else
                                {
                                    bIsCMSLibSucceded = false;
                                }
                                break;
                            }
                            catch (Exception ex)
                            {
                                if (i < MAX_ATTEMPTS)
                                {
                                    Thread.Sleep(3000);
                                    continue;
                                }
                                sw.WriteLine($"Failed to download {sExeZipFilename} from {strCMSLlibraryUrl}. Exception displayed below:\n");
                                sw.WriteLine(ex.Message);
                                sw.WriteLine();
                                sw.WriteLine("Skipping the execution CVECheckerScript due to the above error(CMSLibrary Need to be installed to run this script).");
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                }
                else
                {
                    // The module was found and is not older, so no download is needed.
                    bIsCMSLibSucceded = true;
                }
            }

            return bIsCMSLibSucceded;
        }

        /// <summary>
        /// Number of download attempts in GetCMSLInstallCall; it is static and shared by all
        /// instances.
        /// </summary>
        private static int MAX_ATTEMPTS = 3;
 

        /// <summary>
        /// Chooses the working directory before running through Util.ExecuteProcessNew1. A blank or
        /// whitespace scriptPath, such as " ", falls back to PowerShell's own directory, as does a
        /// path that makes GetDirectoryName throw. Otherwise the script's directory is used.
        /// </summary>
        public static bool RunPowershellWithArgumentsNew1(string scriptPath, string scriptArgs, StringWriter sw)
        {
            string arguments = string.Format(" {0}", scriptArgs);
            string powershellPath = MSPowershellHelper.PowershellPath();
            string workingDir = string.Empty;
            if (scriptPath.Trim().Length <= 0)
            {
                workingDir = Path.GetDirectoryName(powershellPath);
            }
            else
            {
                try{
                    workingDir = Path.GetDirectoryName(scriptPath);
                }
                catch {  workingDir = Path.GetDirectoryName(powershellPath); }
            }
            return Util.ExecuteProcessNew1(powershellPath, workingDir, arguments, sw, true);
        }

        /// <summary>
        /// Runs a single command as powershell's command-line arguments. The output is filtered
        /// into tw and mirrored into oPSLogWriter by ExecuteProcessNewPS.
        /// </summary>
        private bool RunPowershellCmd(String Commands, StringWriter tw)
        {
            string arguments = string.Format("{0}", Commands);
            string powershellPath = MSPowershellHelper.PowershellPath();
            return ExecuteProcessNewPS(powershellPath, arguments, tw, true);
        }
        /// <summary>
        /// Used for the first execution-policy checks; the process runs through Util.ExecuteProcess
        /// and not through this class's process helpers.
        /// </summary>
        private bool RunPowershellCmd1(String Commands, StringWriter tw)
        {
            string arguments = string.Format("{0}", Commands);
            string powershellPath = MSPowershellHelper.PowershellPath();
            return Util.ExecuteProcess(powershellPath, arguments, tw, true);
        }

        /// <summary>
        /// The batch goes through ExecuteProcessPSOld, so it inherits the current directory, and
        /// output is neither filtered nor mirrored to the command log.
        /// </summary>
        private bool RunPowershellCmd(List<String> Commands, StringWriter tw)
        {
            string powershellPath = MSPowershellHelper.PowershellPath();
            return ExecuteProcessPSOld(powershellPath, Commands, tw, true);
        }

        /// <summary>
        /// Runs the batch with an explicit working directory. Filtering and mirroring are done by
        /// ExecuteProcessPsNew, so relative script and module paths resolve against workingDir.
        /// </summary>
        private bool RunPowershellCmd(List<String> Commands, string workingDir,StringWriter tw)
        {
            string powershellPath = MSPowershellHelper.PowershellPath();
            return ExecuteProcessPsNew(powershellPath, workingDir, Commands, tw, true);
        }

        private void RunDiskspdScript(StringWriter sw)
        {
            // Benchmarks the drive the application runs from. For example, a base directory of
            // C:\app\ gives the drive C:\.
            string sDrive = Path.GetPathRoot(AppContext.BaseDirectory);
            string sDiskSpdExePath = Path.Combine(toolPath, "diskspd.exe");
            if(sOSArch != string.Empty && sOSArch.Contains("ARM"))
            {
                sDiskSpdExePath = Path.Combine(toolPath, "ARM.diskspd.exe");
            }
            string sBenchmarkScriptFileFullPath = Path.Combine(toolPath, "BenchmarkDrive.ps1");
            // Produces, for example, .\BenchmarkDrive.ps1 -drive C:\ -diskspd
            // "toolPath\diskspd.exe" -testfilepath "toolPath", which is then typed into PowerShell
            // running in toolPath.
            string sBenchmarkScriptArgs = string.Format(@".\BenchmarkDrive.ps1 -drive {0} -diskspd ""{1}"" -testfilepath ""{2}""", sDrive, sDiskSpdExePath, toolPath);
            if (!RunPowershellWithArgumentsNew(sBenchmarkScriptFileFullPath,sBenchmarkScriptArgs, sw))
            {
                sw.WriteLine("Error running BenchmarkDrive.ps1 script");
            }
        }

        /// <summary>
        /// Runs CVEChecker.ps1 after importing the module, redirecting its output to CVECheck.log
        /// in toolPath, and then copies that file line by line into sw. If the module is neither
        /// marked current nor installable, it writes an error note instead.
        /// </summary>
        public void RunCVECheckerScript(StringWriter sw)
        {
            bool bIsCMScanbeloaded = false;
            string sCVEReportName = "CVECheck.log";
            // Installation messages from GetCMSLInstallCall go to this separate writer, so they do
            // not appear in the report.
            StringWriter swNoCMS = new StringWriter();
            // Once bCMSLLAtest is set by an earlier check or install, the module is assumed usable
            // and the check is skipped.
            if (!MSPowershellHelper.bCMSLLAtest)
            {
              bIsCMScanbeloaded =  GetCMSLInstallCall(true, swNoCMS);
            }
            else
            {
                bIsCMScanbeloaded = MSPowershellHelper.bCMSLLAtest;
            }
              
            
            List<string> Commands = new List<string>();

            if (bRunPrePowerShellScript)
            {
                Commands.Add(@"  Get-ExecutionPolicy  ");
                Commands.Add(@"  Get-ExecutionPolicy -l  ");
                Commands.Add(@"  Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force  ");
                Commands.Add(@"  Set-ExecutionPolicy -ExecutionPolicy AllSigned -Scope Process ");
                Commands.Add(@" Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process ");
            }
            Commands.Add(" import-module HPCMSL \"");
            Commands.Add("  Get-Module HP.ClientManagement \"");

            if (bIsCMScanbeloaded)
            {
                string sCVEReportNameFullPath = Path.Combine(toolPath, sCVEReportName);
                string sCVEScriptNameFullPath = Path.Combine(toolPath, "CVEChecker.ps1");
                // The trailing quote is removed by Trim('"') before sending, so PowerShell
                // receives .\CVEChecker.ps1 -ShowCVEs -NoDots > "CVECheck.log" followed by a
                // space.
                string sCVEScriptArgs = string.Format(@".\CVEChecker.ps1 -ShowCVEs -NoDots > ""{0}"" """, sCVEReportName);
                Commands.Add(sCVEScriptArgs);
                if (!RunPowershellCmd(Commands, toolPath,sw))
                {
                    sw.WriteLine("Error running CVEChecker.ps1 script");
                }
                // The report file is read only if it exists. Its lines go straight into sw without
                // CheckExcludeLines.
                if (File.Exists(sCVEReportNameFullPath))
                {
                    foreach (string sCVECheckLine in File.ReadAllLines(sCVEReportNameFullPath))
                    {
                        sw.WriteLine(sCVECheckLine);
                    }
                }
            }
            else
            {
                sw.WriteLine(@"Error");
                sw.WriteLine(@"Not able to Import HPCMSL Module. Skipping...");
            }
        }

        /// <summary>
        /// Starts PowerShell with redirected stdin and stdout. A background task copies output
        /// while the commands are typed in: the optional policy prefix, then arguments, a blank
        /// line and exit. It waits up to 5 minutes. It returns false, with an error line in tw, on
        /// timeout, a non-zero exit code or any exception, and true otherwise.
        /// </summary>
        private bool ExecuteProcessNew(string fileName,string WorkingDir, string arguments, TextWriter tw, bool skipBlanks)
        {
            Process process = new Process();

            StreamReader outStream;
            
            string line = string.Empty;
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = fileName;
                process.StartInfo.WorkingDirectory = WorkingDir;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                outStream = process.StandardOutput;
                // Reading on a separate task keeps the output pipe draining while stdin is being
                // written. Each non-blank line goes to oPSLogWriter, and to tw only when
                // CheckExcludeLines keeps it.
                Task reader = Task.Run(() =>
                {
                    while (true)
                    {
                        try
                        {
                            if (outStream.EndOfStream) break;
                            line = outStream.ReadLine();
                            if (line != null && !line.Trim().Equals(string.Empty))
                            {
                                oPSLogWriter.WriteLine(line);
                                if (CheckExcludeLines(line))
                                {
                                    tw.WriteLine(line);
                                }
                            }
                        }
                        catch { }
                    }
                });

                if (bRunPrePowerShellScript)
                {
                    // The policy listings are appended to ExecutionPOLICY_LIST.log in WorkingDir.
                    // The Set commands affect only this PowerShell process.
                    process.StandardInput.WriteLine(@"Get-ExecutionPolicy  >> ExecutionPOLICY_LIST.log");
                    process.StandardInput.WriteLine("");
                    process.StandardInput.WriteLine(@"Get-ExecutionPolicy -l  >> ExecutionPOLICY_LIST.log");
                    process.StandardInput.WriteLine("");
                    process.StandardInput.WriteLine("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force  ");
                    process.StandardInput.WriteLine("Set-ExecutionPolicy -ExecutionPolicy AllSigned -Scope Process ");
                    process.StandardInput.WriteLine(@" Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process ");
                }
                process.StandardInput.WriteLine(arguments);
                process.StandardInput.WriteLine("");
                // Without exit, the interactive PowerShell would keep waiting for input until the
                // 5-minute timeout.
                process.StandardInput.WriteLine("exit");

                // The timeout is 5 minutes, which is 300000 ms when converted for WaitForExit.
                var timeout = new TimeSpan(0, 5, 0);
                if (process.WaitForExit((int)timeout.TotalMilliseconds))
                {
                    // The reader task has written the last line to tw once it ends.
                    reader.Wait();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... PowerShell command");
                    }
                }
                else
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", timeout));
                }
                tw.WriteLine();
            }
            catch (Exception exp)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, exp.Message);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Starts cmd.exe in workingDir and types powershell, then each command with surrounding
        /// double quotes trimmed, then a blank line and exit twice. The first exit leaves
        /// PowerShell and the second leaves cmd. The exit code checked is cmd's. Output arrives
        /// through OutputDataReceived, is mirrored to oPSLogWriter and filtered into tw.
        /// </summary>
        private bool ExecuteProcessPsNew(string fileName, string workingDir, List<string> arguments, TextWriter tw, bool skipBlanks)
        {
            Process process = new Process();

            string line = string.Empty;
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.WorkingDirectory = workingDir;
                process.StartInfo.CreateNoWindow = false;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += (s, e) =>
                {
                    line = e.Data;
                    if (line != null && !line.Trim().Equals(string.Empty))
                    {
                        oPSLogWriter.WriteLine(line);
                        if (CheckExcludeLines(line))
                        {
                            tw.WriteLine(line);
                        }
                    }
                };
                process.Start();
                process.BeginOutputReadLine();
                process.StandardInput.WriteLine("powershell");
                foreach (string arg in arguments)
                {
                    // Trim('"') removes only quotes at either end. For example, "  Get-Module X
                    // \"" loses only its last quote.
                    process.StandardInput.WriteLine(arg.Trim('"'));
                }
                process.StandardInput.WriteLine("");
                process.StandardInput.WriteLine("exit");
                process.StandardInput.WriteLine ("exit");
                process.StandardInput.Flush();
                // Closing stdin signals end of input, so cmd cannot block waiting for more
                // commands.
                process.StandardInput.Close();
                var timeout = new TimeSpan(0, 5, 0);
                if (process.WaitForExit((int)timeout.TotalMilliseconds))
                {
                    // After the timed wait succeeds, the parameterless wait lets the asynchronous
                    // output handler finish delivering the remaining lines before the exit code is
                    // read.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }
                }
                else
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", timeout));
                }
                tw.WriteLine();
            }
            catch (Exception exp)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, exp.Message);
                return false;
            }
            return true;
        }
 

        /// <summary>
        /// Same cmd.exe-then-powershell sequence as ExecuteProcessPsNew, but no working directory
        /// is set, so the current directory is used. Every non-blank line goes to tw unfiltered and
        /// nothing is added to oPSLogWriter. GetCMSLInstallCall depends on this raw output.
        /// </summary>
        private bool ExecuteProcessPSOld(string fileName, List<string> arguments, TextWriter tw, bool skipBlanks)
        {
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
                process.OutputDataReceived += (s, e) =>
                {
                    line = e.Data;
                    if (line != null && !line.Trim().Equals(string.Empty))
                    {
                        tw.WriteLine(line);
                    }
                };
                process.Start();
                process.BeginOutputReadLine();
                process.StandardInput.WriteLine("powershell");
                foreach (string arg in arguments )
                {
                    process.StandardInput.WriteLine(arg.Trim('"'));
                }
                process.StandardInput.WriteLine("");
                process.StandardInput.WriteLine("exit");
                process.StandardInput.WriteLine("exit");
                process.StandardInput.Flush();
                process.StandardInput.Close();
                var timeout = new TimeSpan(0, 5, 0);
                if (process.WaitForExit((int)timeout.TotalMilliseconds))
                {
                    // Lets asynchronous output delivery complete after the timed wait has already
                    // succeeded.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }
                }
                else
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", timeout));
                }
                tw.WriteLine();
            }
            catch (Exception exp)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, exp.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs fileName with arguments stripped of outer double quotes and reads stdout
        /// synchronously until end of stream, then waits up to 5 minutes for the exit. With
        /// skipBlanks, non-blank lines are mirrored to oPSLogWriter and filtered into tw. Without
        /// it, every line is written raw. It returns false with an error line on a non-zero exit, a
        /// timeout or an exception.
        /// </summary>
        private bool ExecuteProcessNewPS(string fileName, string arguments, TextWriter tw, bool skipBlanks)
        {
            Process process = new Process();

            string line = string.Empty;
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments.Trim('"'); ;

                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();

                // The do-while reads before it checks EndOfStream, so an empty output still
                // attempts one read, which returns null and is skipped when skipBlanks is true.
                do
                {
                    if (skipBlanks)
                    {
                        line = process.StandardOutput.ReadLine();
                        if (line != null && !line.Trim().Equals(string.Empty))
                        {
                            oPSLogWriter.WriteLine(line);
                            if (CheckExcludeLines(line))
                            {
                                tw.WriteLine(line);
                            }
                        }
                    }
                    else
                    {
                        tw.WriteLine(process.StandardOutput.ReadLine());
                    }
                } while (!process.StandardOutput.EndOfStream);
                var timeout = new TimeSpan(0, 5, 0);
                if (process.WaitForExit((int)timeout.TotalMilliseconds))
                {
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... command");
                    }
                }
                else
                {
                    throw new Exception(string.Format("process timed out after waiting {0}", timeout));
                }
                tw.WriteLine();
            }
            catch (Exception exp)
            {
                tw.WriteLine("Error executing process {0} - {1}", fileName, exp.Message);
                return false;
            }
            return true;
        }

        private bool CheckExcludeLines(string line)
        {
            string[] partsToIgnore = { "PS", "Windows", "Copyright","Try"};
            bool bIncludeLogLine = true;
            foreach (string partToIgnore in partsToIgnore)
            {
                if (line.StartsWith(partToIgnore))
                {
                    bIncludeLogLine = false;
                    break;
                }
            }
            if (bIncludeLogLine && line.Contains(":\\"))
            {
                bIncludeLogLine = false;
            }

            return bIncludeLogLine;
        }

    }
}
