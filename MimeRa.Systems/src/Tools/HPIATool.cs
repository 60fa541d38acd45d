/*
 * Runs the HPIA analyzer on the local machine and files its output into an archive, then
 * separately runs a PowerShell analyzer script and archives what that script writes. Run checks
 * the machine with Util.IsHPComputer and refuses to start if an HPIA process is already running.
 * If the executable is missing under C:\SWSetup, Run installs the bundled softpaq, then lets
 * CheckForPreReleases overwrite the install with a newer zipped build before calling RunHPIA.
 * RunHPIA writes its reports into an HPIA folder beside the executable; Run archives that folder,
 * and ParseHPIAReport turns its XML report into per-category tables through
 * CreateRecommendationObject. Progress is published through the static HPIA_RunStatus, and the
 * text gathered in eg becomes the tool result.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Registered as the "HPIA" tool with the base class, which supplies eg, Log, ToolPath,
    /// toolResult and the extract helpers used below.
    /// </summary>
    public class HPIATool : BaseTool, IHPIATool
    {
        private readonly IArchive archive;
        private readonly ILogger<HPIATool> _logger;
        private bool isHPSpecific;
        /// <summary>
        /// Holds the last HPIA exit code from RunHPIA, or 5 when HPIA's log file is absent after a
        /// run.
        /// </summary>
        private int exitCode;
        /// <summary>
        /// Install compares softpaq exit codes against this value, alongside the extra code 12 it
        /// also accepts.
        /// </summary>
        private static int ERROR_SUCCESS = 0;
        public string BatchId { get; set; }
        /// <summary>
        /// Static, so it holds the base name of the last HTML report seen by any instance; Run sets
        /// it while walking the HPIA output folder.
        /// </summary>
        public static string HTML_LOGNAME { get; set; }
        /// <summary>
        /// CheckForPreReleases compares against this constant rather than the version read from the
        /// installed executable, so a pre-release zip is only extracted when its version is above
        /// 5.3.7.
        /// </summary>
        public static Version CURRENT_HPIA_VERSION = new Version("5.3.7");

        public static string HPIA_EXE = "HPImageAssistant.exe";
        public static string HPIC_EXE = "ImageCapture.exe";

        public static string HPIA_SOFTPAQ = "sp174326";
        public static string HPIA_SOFTPAQ_EXE = "hp-hpia-5.3.7.exe";
        public static string AMDGRAPHIC_SOFTPAQ_EXE = "sp142415.exe";
        /// <summary>
        /// Derived from AMDGRAPHIC_SOFTPAQ_EXE: "sp142415.exe" is upper-cased to "SP142415.EXE" and
        /// stripped of ".EXE", giving C:\SWSetup\SP142415\src\Driver\Bin64\MimeRa.log.
        /// </summary>
        public static string AMD_MIMERA_LOGFILE = $"C:\\SWSetup\\{AMDGRAPHIC_SOFTPAQ_EXE.ToUpper().Replace(".EXE", "")}\\src\\Driver\\Bin64\\MimeRa.log";
        /// <summary>
        /// Built by appending the softpaq file name to a fixed download folder, so changing
        /// AMDGRAPHIC_SOFTPAQ_EXE changes both this URL and the log path above.
        /// </summary>
        public static string AMDGRAPHIC_SOFTPAQ_URL = $"https://ftp.hp.com/pub/softpaq/sp142001-142500/{AMDGRAPHIC_SOFTPAQ_EXE}";
        public enum RunResult
        {
            Exception = 0,
            NewVersionDownloaded = 1,
            NoCSV = 2,
            Success = 3
        }
        /// <summary>
        /// Lifecycle written to the static HPIA_RunStatus; Complted is used as it stands by Run and
        /// RunHPIA.
        /// </summary>
        public enum RunStatus
        {
            NotStarted = 0,
            Started = 1,
            Errored = 2,
            Complted = 3
        }
        /// <summary>
        /// Static and public, so every instance and any outside reader share one status: Started on
        /// entry for a matching machine, Errored when HPIA is already running or exits non-zero,
        /// Complted on a zero exit or a non-matching machine.
        /// </summary>
        public static RunStatus HPIA_RunStatus = RunStatus.NotStarted;
        public static RunStatus HPIA_RunStatusNew = RunStatus.NotStarted;
        /// <summary>
        /// Maps HPIA process exit codes to readable text for RunHPIA; codes not listed fall back to
        /// a generic message there.
        /// </summary>
        private static Dictionary<int, string> ErrorCodes = new Dictionary<int, string>()
        {
            {1 , "The /VerifySoftPaq command returns that the SoftPaq binary verification could not be found."},
            {2 , "The /VerifySoftPaq command returns that an exception occurred."},
            {3 , "The /VerifySoftPaq command returns that the SoftPaq binary verification was signed by an invalid company."},
            {4 , "The /VerifySoftPaq command returns that the SoftPaq binary verification authenticode failed."},
            {5 , "The /VerifySoftPaq command returns that the SoftPaq binary verification certificate chain failed."},
            {256 , "The analysis returned no recommendations."},
            {257 , "There were no recommendations selected for the analysis."},
            {3010 , "Install Reboot Required — SoftPaq installations are successful, and at least one requires a reboot."},
            {3011 , "A SoftPaq was not autoinstallable and was skipped because it could not be installed without manual intervention"},
            {3020 , "Install failed — One or more SoftPaq installations failed."},
            {4096 , "The platform is not supported."},
            {4097 , "The parameters are invalid."},
            {4098 , "There is no Internet connection."},
            {4099 , "Invalid SoftPaq number in SPList file."},
            {4100 , "SoftPaq My Product List is empty, so no data was processed."},
            {4101 , "The parameter is no longer supported."},
            {4102 , "TLS 1.2 or higher is required."},
            {4103 , "A complete request could not be sent to a remote server."},
            {4104 , "HPIA cannot find a supported Operating System for a platform, so a “generic\" reference file for analyze and recommendations is used. Use switch /IgnoreGenericOsError to tell HPIA to return the normal return codes (3010, 3020) instead of the new 4104 return code."},
            {8192 , "The operation failed"},
            {8193 , "The image capture failed."},
            {8194 , "The output folder was not created."},
            {8195 , "The download folder was not created."},
            {8196 , "The supported platforms list download failed."},
            {8197 , "The KB download failed."},
            {8198 , "The extract folder was not created."},
            {8199 , "The SoftPaq download failed."},
            {8200 , "The SoftPaq extraction failed."},
            {12288 , "The target file failed to open."},
            {12289 , "The target file is invalid."},
            {16384 , "The reference file failed to open."},
            {16385 , "The reference file is invalid."},
            {16386 , "The reference file is not supported on platforms running the Windows 10 operating system."},
            {20480 , "The operating system migration cannot be performed because the operating system architecture is not supported."},
            {32768 , "Used internally to tell HPIA to keep running and not exit when this code is returned by an internal check"},
            {9527 , "Requires elevated privileges"},
            {9537 , "Bypass the return code of install.cmd"},
            {9547 , "Failed to install DCHU / Fusion driver"},
            {9557 , "Failed to install UWP application" },
            {9627 , "Unable to locate anything for installation" }
        };
        /// <summary>
        /// One row of a recommendation table; every property starts as a single space so a field
        /// left unset by a failed parse still prints as a blank cell.
        /// </summary>
        public class RecommendationInfoObject : CollectionObjectBase
        {
            public string TargetComponent { get; set; } = " ";
            public string LocalVersion { get; set; } = " ";
            public string LatestVersion { get; set; } = " ";
            public string Comments { get; set; } = " ";
            public string Softpaq { get; set; } = " ";
            public string Url { get; set; } = " ";
            public string ReleaseNotesUrl { get; set; } = " ";
            public string CvaUrl { get; set; } = " ";
            public RecommendationInfoObject()
            {
            }
        }
        /// <summary>
        /// Column names passed to Util.WriteCollectionToTable; they match the
        /// RecommendationInfoObject property names and fix the column order.
        /// </summary>
        private string[] tableFields = new string[] { "TargetComponent", "LocalVersion", "LatestVersion", "Comments", "Softpaq", "Url", "ReleaseNotesUrl", "CvaUrl" };
        /// <summary>
        /// Run calls this script from toolPath, so the script file must sit in the tool's folder.
        /// </summary>
        public static string PS_HPIA_Analyzer_Script = "Analyzer_HPIA_01.ps1";
        /// <summary>
        /// ExtractFiles runs before the fields are set; Dispose's ClearExtractFiles is its
        /// counterpart.
        /// </summary>
        public HPIATool(IArchive archive, IToolResult toolResult, ILogger<HPIATool> logger) : base("HPIA", toolResult)
        {
            ExtractFiles();
            this.archive = archive;
            _logger = logger;
            IsHPSpecific = true;
        }

        public void Dispose()
        {
            ClearExtractFiles();
        }

        /// <summary>
        /// Two independent phases, each in its own try: the HPIA executable run and the PowerShell
        /// script run. An exception in the first is logged and the second still runs, including on
        /// non-matching machines.
        /// </summary>
        public override IToolResult Run()
        {
            try
            {
                // Item1 says whether the machine qualifies and Item2 carries the message printed
                // when it does not.
                var hpsreocrdResult = Util.IsHPComputer(eg);
                bool isHPComputer = hpsreocrdResult.Item1;
                string noHPMessage = hpsreocrdResult.Item2;

                if (isHPComputer)
                {
                    HPIA_RunStatus = RunStatus.Started;

                    //Check for the HPIA is running
                    if (Process.GetProcessesByName(HPIA_EXE.Replace(".exe","")).Length > 0)
                    {
                        // HPIA is not started here, and no HPIA files are archived or parsed in
                        // this branch.
                        eg.WriteLine($"Error       : {"An instance of HPIA is already running. Please close HPIA before running MimeRa."}");
                        eg.WriteLine($"Exit Code   : {"1"}");
                        HPIA_RunStatus = RunStatus.Errored;
                    }
                    else
                    {
                        //Check for the exe of HPIA existed or not
                        string installationLocation = $"C:\\SWSetup\\{HPIA_SOFTPAQ}\\{HPIA_EXE}";
                        // The fixed path combines the softpaq folder name and the executable name,
                        // e.g. C:\SWSetup\sp174326\HPImageAssistant.exe.
                        if (!File.Exists(installationLocation))
                        {
                            eg.Write("HPIA file not found in the location " + installationLocation);
                        
                            // The softpaq installer is expected in ToolPath; its existence is only
                            // logged, and Install runs either way.
                            var hpiaSoftpaqLocation = Path.Combine(ToolPath, HPIA_SOFTPAQ_EXE);
                            eg.Write("Trying to install the HPIA SOFTPAQ(" + hpiaSoftpaqLocation + ")");
                            eg.Write("File Check (" + hpiaSoftpaqLocation + ") Status:" + File.Exists(hpiaSoftpaqLocation));

                            // The install result is only logged; later steps still try the fixed
                            // installation path, and failures surface as exceptions or exit codes
                            // there.
                            bool installstatus = Install(hpiaSoftpaqLocation);
                            eg.Write("HPIA SOFTPAQ Install Result:" + installstatus.ToString());

                        }

                        eg.Write("Pre Release Check. Start");
                        // Must precede RunHPIA so a newer pre-release build, when present,
                        // replaces the files before they are executed.
                        CheckForPreReleases(installationLocation);
                        eg.Write("Pre Release Check. Stop");

                        eg.Write("Running the HPIA Exe Start");
                        // RunHPIA's return value is not checked; the output folder is walked
                        // regardless.
                        RunHPIA(installationLocation);
                        eg.Write("Running the HPIA Exe Stop");

                        // "HPIA" is the report and log folder named in RunHPIA's arguments,
                        // resolved against the executable's directory. If it does not exist,
                        // GetFiles throws and the first catch below handles it, skipping
                        // ParseHPIAReport.
                        foreach (var hpiaSubFile in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(installationLocation), "HPIA"), "*.*"))
                        {
                            // Matches "htm" anywhere in the full path, so with several matches the
                            // last one enumerated sets HTML_LOGNAME.
                            if (hpiaSubFile.Contains("htm"))
                            {
                                HTML_LOGNAME = Path.GetFileNameWithoutExtension(hpiaSubFile);

                            }
                            // Files named like the softpaq installer are not archived; every other
                            // file in the folder is.
                            if (!Path.GetFileName(hpiaSubFile).Equals(HPIA_SOFTPAQ_EXE))
                                archive.AddFile(BatchId, hpiaSubFile, commandName, eg, toolResult);
                        }

                        // Runs after archiving, so the tables are added to eg even though the raw
                        // XML has already been filed.
                        ParseHPIAReport();
                    }
                }
                else
                {
                    // A non-matching machine counts as Complted, not Errored.
                    eg.WriteLine(noHPMessage);
                    HPIA_RunStatus = RunStatus.Complted;
                }
            }
            catch (Exception ex)
            {
                eg.Write("Exception running HP Image Assistant.");
                eg.Write(ex);
            }

            // Start Runnign the PowerShell commands

            #region PowerShell Execution Start

            try
            {
                Log.WriteLine("---------------");
                Log.WriteLine("PowerShell HPIA");
                Log.WriteLine("---------------");

                StringWriter sw = new StringWriter();
                // Relative script invocation with the Scan action; it resolves because toolPath is
                // passed as the working location below.
                string installationLocation = $" .\\{PS_HPIA_Analyzer_Script} -Action Scan -cve -d";

                Log.WriteLine("");
                Log.WriteLine($"Running the HPIA PS Script :{PS_HPIA_Analyzer_Script}");
                // On success, the script's output captured in sw is written to Log before the
                // generated files are collected.
                if (Util.RunPowershellCmd1(installationLocation, toolPath, sw))
                {
                    Log.WriteLine(sw.ToString());

                    // Picks up every csv, json, html and log file in ToolPath, not only ones
                    // written by this run.
                    string[] csv = Directory.GetFiles(ToolPath, "*.csv");
                    string[] json = Directory.GetFiles(ToolPath, "*.json");
                    string[] html = Directory.GetFiles(ToolPath, "*.html");
                    string[] logfile = Directory.GetFiles(ToolPath, "*.log");

                    foreach (var fileType in new string[][] { csv, json, html, logfile })
                    {
                        foreach (var outFile in fileType)
                        {
                            // Each path was just enumerated, so the else branch is reached only if
                            // a file disappears between listing and archiving.
                            if (File.Exists(outFile))
                            {
                                Log.WriteLine($"Generated the file({Path.GetFileName(outFile)}) and added to the Archive.");
                                archive.AddFile(BatchId, outFile, commandName, eg, toolResult);
                            }
                            else
                            {
                                Log.WriteLine($"File Not found{Path.GetFileName(outFile)}");
                            }
                        }
                    }
                }
                else
                {
                    // Failure goes to the injected logger with the captured output, and only a
                    // short line goes to Log.
                    _logger.LogError("Error in Running the PowerShell HPIA Analyzer Script. Please check the log for more details.");
                    _logger.LogError(sw.ToString());
                    Log.WriteLine("Error in Running the PowerShell HPIA Analyzer.");
                }

            }
            catch (Exception ex)
            {
                Log.WriteLine("Exception running HP PowerShell HP Image Assistant Script.");
                _logger.LogError(ex, "Exception running HP PowerShell HP Image Assistant Script.");
            }

            #endregion PowerShell Execution end
            // The accumulated eg text from both phases becomes the result body, whatever either
            // phase produced.
            toolResult.Result = eg.ToString();
            toolResult.SubHeaders = subheader;
            return toolResult;
        }

        /// <summary>
        /// Runs a softpaq executable and waits for it; returns true only for exit code 0 or 12, and
        /// false on any other code or exception.
        /// </summary>
        private bool Install(string softpaqExe)
        {
            Process process = new Process();
            try
            {
                process.StartInfo.FileName = softpaqExe;
                // The argument string is passed to the softpaq unchanged.
                process.StartInfo.Arguments = "/s /e \"cmd.exe\" -a /c exit /b 0";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = false;

                Console.WriteLine(" Installing HP ImageAssistant, please wait... ");
                process.Start();
                process.WaitForExit();

                //https://support.hp.com/hk-en/document/c04780217#:~:text=The%20following%20exit%20codes%20are,5%20-%20Authenticode%20Verification%20Failed
                if (process.ExitCode != ERROR_SUCCESS && process.ExitCode != 12)
                {
                    // Only codes other than ERROR_SUCCESS and 12 are reported as failures.
                    eg.Write($" Error running installing HP ImageAssistant. Return code: {process.ExitCode}");
                    return false;
                }
                else return true;

            }
            catch (Exception ex)
            {
                eg.Write(@"Exception installing HP Image Assistant.");
                eg.Write(ex.Message);
            }
            finally
            {
                process.Dispose();
            }
            // Reached only when an exception was caught, since both exit-code branches return
            // earlier.
            return false;
        }

        /// <summary>
        /// Reads the installed executable's file version through PowerShell, then extracts the
        /// highest-versioned PreRelease zip from ToolPath over the install folder when that version
        /// exceeds CURRENT_HPIA_VERSION. Any failure is logged as a skipped pre-release and does
        /// not stop Run.
        /// </summary>
        public void CheckForPreReleases(string HPIALocation)
        {
          
            try
            {

                //Collecting The Current HPIA Version
                var hpiaCmd = $"(Get-Command {HPIALocation}).FileVersionInfo.FileVersion";
                var out1 = new StringWriter();
                string hpiaVersionResult = string.Empty;
                // If the command fails, hpiaVersionResult stays empty, the Version constructor on
                // the next statement throws, and the outer catch logs the skip.
                if (Util.RunPowershellCmd1(hpiaCmd, out1))
                {
                    hpiaVersionResult = out1.ToString();
                }


                Version SYSTEM_HPIA_VERSION = new Version(hpiaVersionResult);
                eg.Write("Current HPIA Version:" + CURRENT_HPIA_VERSION?.ToString() + " System Version:" + SYSTEM_HPIA_VERSION?.ToString());

                // Matches any extension, but every match is parsed below as a zip name.
                var preReleaseFiles = Directory.GetFiles(ToolPath, "PreRelease*.*");

                // Parallel to preReleaseFiles, so maxIndex chosen here indexes straight back into
                // the file list.
                Version[] prereleaseVersions = new Version[preReleaseFiles.Length];
                Version maxVersion = new Version("0.0.0.0");
                int maxIndex = 0;
                int index = 0;

                eg.WriteLine("PreRelease Files Count:" + preReleaseFiles.Length);
                foreach (var f in preReleaseFiles)
                {
                    // Splits the full path, so the check below needs exactly two hyphens across
                    // the whole path.
                    var fileNameChunks = f.Split('-');
                    if (fileNameChunks.Length == 3)
                    {
                        // For a path ending PreRelease-x-5.4.0.zip, the third chunk "5.4.0.zip"
                        // becomes Version 5.4.0; a non-version remainder throws and skips the
                        // whole pre-release step.
                        prereleaseVersions[index] = new Version(fileNameChunks[2].Replace(".zip", ""));
                        if (maxVersion < prereleaseVersions[index])
                        {
                            maxVersion = prereleaseVersions[index];
                            maxIndex = index;
                        }
                    }
                    else
                    {
                        // Names of any other shape get a zero version and can never be chosen.
                        prereleaseVersions[index] = new Version("0.0.0.0");
                    }

                    index++;
                }

                eg.Write("System Version:" + SYSTEM_HPIA_VERSION?.ToString() + ", Max Version Found in PreRelease:" + maxVersion?.ToString());
                if (CURRENT_HPIA_VERSION < maxVersion)
                {
                    try
                    {
                        string dirName = Path.GetDirectoryName(HPIALocation);
                        eg.Write("Trying to Extrace the PreRelease File:" + preReleaseFiles[maxIndex]);
                        // The overwrite flag lets the zip replace the existing executable and its
                        // files in the install folder.
                        ZipFile.ExtractToDirectory(preReleaseFiles[maxIndex], dirName, true);
                    
                    }
                    catch (Exception ex)
                    {
                        eg.Write("Error in PreRelease Extract. Error:" + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                eg.WriteLine("Skipping Pre-Release. Error:" + ex.ToString());
            }
        }
        /// <summary>
        /// Runs HPIA in analyze-and-list mode from its own folder, records the exit code and run
        /// status, and reports success only if HPIA's log file exists afterwards.
        /// </summary>
        public RunResult RunHPIA(string installationLocation)
        {
            Console.WriteLine(" HP Image Assistant Analyzing image, please wait... ");

            var proxy = Util.GetStringConfigSetting("PROXY");

            Process process = new Process();
            try
            {
                // UseShellExecute must be false for the WorkingDirectory below to decide where the
                // relative HPIA report and log folders are created.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = installationLocation;
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(installationLocation);

                // ReportFolder and LogFolder are relative, so output lands in an HPIA folder
                // beside the executable, which Run and ParseHPIAReport then read.
                string arguments = $"/Operation:Analyze /category:all,Accessories /selection:all /Action:List /Silent /ReportFolder:HPIA /LogFolder:HPIA /Debug:Verbose /LogZip";
                process.StartInfo.Arguments = arguments;
                process.Start();
                // Waits for the process to reach an idle message loop before the blocking wait for
                // exit.
                process.WaitForInputIdle();
                process.WaitForExit();

                exitCode = process.ExitCode;
                if (exitCode != 0)
                {
                    HPIA_RunStatus = RunStatus.Errored;

                    eg.WriteLine($"HPIA RunError Exitcode: {process.ExitCode}");
                    // A code missing from ErrorCodes makes the lookup throw, and the catch prints
                    // the generic text; e.g. 3010 prints the reboot message, while an unlisted
                    // code such as 42 prints "An unspecified error occured.".
                    try
                    {
                        eg.WriteLine(ErrorCodes[process.ExitCode]);
                    }
                    catch
                    {
                        eg.WriteLine("An unspecified error occured.");
                    }
                }
                else
                {
                    HPIA_RunStatus = RunStatus.Complted;
                }
                // Points into the same HPIA folder set by the LogFolder argument.
                string HPIALogFileLocation = Path.Combine(Path.Combine(Path.GetDirectoryName(installationLocation), "HPIA"), "HP Image Assistant.log");
                if (!File.Exists(HPIALogFileLocation))
                {
                    // A missing log overrides any earlier exit code with 5, even after a zero
                    // exit.
                    exitCode = 5;
                    eg.WriteLine(" Error running installing HP ImageAssistant. HPIA logfile \"{0}\" was not found.", HPIALogFileLocation);
                    return RunResult.Exception;
                }

                return RunResult.Success;
            }
            catch (Exception ex)
            {
                eg.WriteLine(@"Exception running HP Image Assistant.");
                eg.WriteLine(ex);

                return RunResult.Exception;
            }
            finally
            {
                process.Dispose();
            }

        }
        /// <summary>
        /// Builds recommendation tables from HPIA's XML report; returns silently if the report is
        /// absent and discards any load or parse error.
        /// </summary>
        private void ParseHPIAReport()
        {
            // The report name comes from the WMI product Name of Win32_ComputerSystemProduct, so a
            // different Name finds no file.
            var installationLocation = $@"C:\SWSetup\{HPIA_SOFTPAQ}\HPIA\{Util.QueryWMISingleValue(@"root\CIMV2", "SELECT Name FROM Win32_ComputerSystemProduct")}.xml";

            if (!File.Exists(installationLocation))
            {
                return;
            }

            try
            {
                XElement Root_XML = XElement.Load(installationLocation);

                Dictionary<string, CollectionObjectBase> collection = new Dictionary<string, CollectionObjectBase>();

                // Each category produces its own table, in this order, titled "HPIA Recommended "
                // plus the category.
                List<string> componentTypes = new string[] { "Drivers", "BIOS", "Accessories" }.ToList();

                componentTypes.ForEach(componentType =>
                {

                    // Takes the category child of every Recommendations element and walks its
                    // Recommendation descendants.
                    foreach (var recommendationElement in Root_XML.Descendants("Recommendations").Select(category => category.Element(componentType))
                                        .Descendants("Recommendation"))
                    {
                        try
                        {

                            RecommendationInfoObject recObject = CreateRecommendationObject(recommendationElement);

                            // Deduplicates by TargetComponent within a category; the first
                            // recommendation wins and later ones with the same name are dropped.
                            if (!collection.ContainsKey(recObject.TargetComponent))
                            {
                                collection.Add(recObject.TargetComponent, recObject);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine(ex.ToString());
                        }
                    }

                    // The collection is shared across the lambda's iterations, so the Clear after
                    // this call keeps one category's rows out of the next table.
                    Util.WriteCollectionToTable(collection, tableFields, eg, "HPIA Recommended " + componentType, false, "TargetComponent");
                    collection.Clear();
                });
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Fills a row from one Recommendation element; on an exception the fields already set are
        /// kept and the rest stay as single spaces.
        /// </summary>
        private RecommendationInfoObject CreateRecommendationObject(XElement rec)
        {
            RecommendationInfoObject recObject = new RecommendationInfoObject();

            try
            {
                // Casting a missing element to string gives null, so absent simple fields become
                // "not found".
                recObject.TargetComponent = (string)rec.Element("TargetComponent") ?? "not found";
                recObject.LocalVersion = (string)rec.Element("TargetVersion") ?? "not found";
                recObject.LatestVersion = (string)rec.Element("ReferenceVersion") ?? "not found";
                recObject.Comments = (string)rec.Element("Comments") ?? "not found";
                // A missing Solution or Softpaq element makes this chain throw, leaving Softpaq
                // and the three URLs at their blank defaults.
                recObject.Softpaq = (string)rec.Element("Solution").Element("Softpaq").Element("Id") ?? "not found";

                var url = (string)rec.Element("Solution").Element("Softpaq").Element("Url") ?? "not found";
                var releaseNotesUrl = (string)rec.Element("Solution").Element("Softpaq").Element("ReleaseNotesUrl") ?? "not found";
                var cvaUrl = (string)rec.Element("Solution").Element("Softpaq").Element("CvaUrl") ?? "not found";

                recObject.Url = url == "not found" ? url : "https://" + url;
                recObject.ReleaseNotesUrl = releaseNotesUrl == "not found" ? releaseNotesUrl : "https://" + releaseNotesUrl;
                recObject.CvaUrl = cvaUrl == "not found" ? cvaUrl : "https://" + cvaUrl;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                _logger.LogError(ex, "Error creating recommendation object from HPIA XML element.");
            }

            // Always returned, so ParseHPIAReport adds even a partially filled row keyed by its
            // TargetComponent.
            return recObject;
        }
    }
}
