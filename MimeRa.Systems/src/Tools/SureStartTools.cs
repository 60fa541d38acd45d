/*
 * Collects a firmware audit log and the reports built from it on machines that pass two vendor
 * checks, then hands the files to the archive. The constructor calls ExtractFiles and Dispose
 * calls ClearExtractFiles, and Run uses executables from toolPath between those calls. Run
 * executes read-audit-log.exe and saves its output as a UTF-8 file. It then runs a summary
 * executable over the tool folder and archives the log, the HTML report and any dms_*.txt files
 * under BatchId. Failures are caught and written to Log, and Run then returns toolResult with
 * Log's text as Result.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System.Text;

namespace MimeRa.Systems.Tools
{
    public class SureStartTools : BaseTool, ISureStartTools
    {
        private readonly ILogger<SureStartTools> _logger;
        /// <summary>
        /// Because the property is required, an object initializer must set BatchId. Run passes it
        /// to every archive.AddFile call.
        /// </summary>
        public required string BatchId { get; set; }
        private readonly IArchive archive;
        /// <summary>
        /// Holds a bare file name until Run combines it with toolPath. From then on it holds the
        /// full path used for writing, the existence checks and archiving.
        /// </summary>
        private string sLogFileName = "HPSurestartLog.txt";

        private string sExePyPath = "HPSureStart_summary.exe";
        /// <summary>
        /// Output the summary step may leave in toolPath. It is archived only if it exists after
        /// that step.
        /// </summary>
        private string sHtmlFileName = "HPSurestartLog_Report.html";


        public SureStartTools(IArchive archive, IToolResult toolResult, ILogger<SureStartTools> logger) : base("SURESTART", toolResult)
        {
            // Runs before _logger and archive are assigned, so whatever ExtractFiles does cannot
            // use them.
            ExtractFiles();
            _logger = logger;
            this.archive = archive;
            IsHPSpecific = true;
        }
        /// <summary>
        /// Undoes the constructor's ExtractFiles through ClearExtractFiles, so Run depends on being
        /// called before this.
        /// </summary>
        public void Dispose()
        {
            ClearExtractFiles();

        }
        public override IToolResult Run()
        {
            bool bIsHPComputer;
            string sComputerMessage;
            try
            {
                
                (bIsHPComputer, sComputerMessage) = Util.IsHPComputer(tw);
                if (bIsHPComputer)
                {
                    StringWriter bios=new StringWriter();
                    // Second check reads the BIOS manufacturer through PowerShell. Line breaks are
                    // stripped so the comparison sees a single string.
                    Util.RunPowershellCmd1("Get-WmiObject Win32_BIOS -Namespace root\\CIMV2 | Select -Exp Manufacturer ", bios);
                    string value = bios.ToString().Replace(Environment.NewLine, "");
                // The upper-cased substring test accepts a lower-case "hp" anywhere in the string.
                // When the test fails, nothing further is written.
                if (value == "HP" || value.ToUpper().Contains("HP"))
                {
                    string strExePath = Path.Combine(toolPath, "read-audit-log.exe");

                    StringWriter tw = new StringWriter();

                    try
                    {
                        // The output of read-audit-log.exe with /v goes both to Log and to the log
                        // file. An exception here or while writing skips the summary and the
                        // archiving and is reported by the outer catch.
                        Util.ExecuteProcess(strExePath, "/v", tw);
                        Log.WriteLine(tw.ToString());
                        sLogFileName = Path.Combine(toolPath, sLogFileName);
                        // FileMode.Create overwrites any file left in the tool folder, and the
                        // byte count passed matches the UTF-8 bytes written.
                        FileStream fs = new FileStream(sLogFileName, FileMode.Create, FileAccess.Write);
                        fs.Write(Encoding.UTF8.GetBytes(tw.ToString()), 0, Encoding.UTF8.GetByteCount(tw.ToString()));
                        fs.Flush();
                 
                        fs.Close();
                        // Waits five seconds after the file is closed. The rest runs only if the
                        // file is then found.
                        Thread.Sleep(5000);
                        if (File.Exists(sLogFileName))

                        {
                            try
                            {
                                string logFilePath = FileLocations.LogFilePath;

                                StringWriter twSummary = new StringWriter();
                                strExePath = Path.Combine(toolPath, sExePyPath);
                                Log.WriteLine("Log Path : " + logFilePath);

                                // bRetVal does not gate the archiving below. A false result only
                                // adds an error line at the end.
                                bool bRetVal = Util.ExecuteProcess(strExePath, toolPath, logFilePath, twSummary, true);
                                Log.WriteLine(twSummary.ToString());

                                if (File.Exists(sLogFileName))
                                {
                                    // Each AddFile receives the summary tool's output in
                                    // twSummary, together with CommandName and toolResult.
                                    archive.AddFile(BatchId, sLogFileName, CommandName, twSummary, toolResult);
                                }
                                if (File.Exists(Path.Combine(toolPath, sHtmlFileName)))
                                {
                                    Log.WriteLine("Saving report to " + sHtmlFileName);
                                    archive.AddFile(BatchId, Path.Combine(toolPath, sHtmlFileName), CommandName, twSummary, toolResult);

                                }
                                // Every dms_*.txt file in the tool folder is archived, and an
                                // empty match makes no calls.
                                var fileNames = Directory.GetFiles(toolPath, "dms_*.txt");

                                foreach(var fileName in fileNames)
                                {
                                    archive.AddFile(BatchId, fileName, CommandName, twSummary, toolResult);
                                }
                                // Uses the report's bare file name rather than its tool-folder
                                // path. The element is written even when no report file was found.
                                Log.WriteLine("<object data=\""+ sHtmlFileName + "\" width=\"600\" height=\"400\"></object>");

                                if (!bRetVal)
                                {
                                    Log.WriteLine("Error noted while execute " + sExePyPath);
                                }

                            }
                            catch (Exception e1)
                            {
                                    // An exception from the summary executable or from any AddFile
                                    // call skips the remaining archive calls and the error line.
                                    _logger.LogError(e1, @"Failed to execute HPSureStart_summery.exe, the summary report will not be generated.");
                                    Log.WriteLine("Failed to execute " + sExePyPath + ", the summary report will not be generated.");
                                    Log.WriteLine(e1);

                            }
                        }
                    }
                    catch (Exception e2)
                    {
                            _logger.LogError(e2, @"Failed to execute read-audit-log.exe, the logs will not be collected.");
                            Log.WriteLine("Failed to execute read-audit-log.exe, the logs will not be collected.");
                            Log.WriteLine(e2);

                    }
                }
                } else
                {
                    Log.WriteLine(sComputerMessage);
                }
            }
            catch (Exception exc)
            {
                Log.WriteLine(exc);
            }

            toolResult.Result = Log.ToString();
            return toolResult;
        }
    }
}
