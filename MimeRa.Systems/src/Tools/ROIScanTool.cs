/*
 * Runs the ROIScan.vbs script from the tool's extracted files under cscript and waits for it to
 * finish, then collects its outputs. Every file in the ROIScan log folder under ToolPath, plus an
 * XML file named after the machine, is added to the archive for BatchId. The main log's text is
 * copied into Log. The constructor extracts the files and Dispose clears them. Any exception is
 * written to Log, and toolResult always returns with the Log text.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace MimeRa.Systems.Tools
{
    public class ROIScanTool : BaseTool, IROIScanTool, IDisposable
    {
        private readonly IArchive archive;
        public string BatchId { get; set; }

        public ROIScanTool(IArchive archive, IToolResult toolResult) : base("ROIScan", toolResult)
        {
            base.ExtractFiles();
            this.archive = archive;
        }

        public void Dispose() { base.ClearExtractFiles(); }

        private readonly ILogger<ROIScanTool> _logger;
        

        private const String ROI_FILENAME = @"ROIScan.vbs";
        private const String CSCRIPT_FILENAME = @"cscript.exe";

        /// <summary>
        /// Per-machine base name: on machine PC01 it gives "PC01_ROIScan", which yields
        /// PC01_ROIScan.xml and PC01_ROIScan.log.
        /// </summary>
        private String RAW_FILENAME = String.Format("{0}_ROIScan", Environment.MachineName);

        public override IToolResult Run()
        {
            try
            {
                // Note: 
                // Logs output folder hardcoded within ROI script
                // Not easy to read .dat files, only taking log(s) and xml
                string scriptPath = Path.Combine(ToolPath, ROI_FILENAME);
                // Expected locations: logs in a ROIScan subfolder of ToolPath, and the XML
                // directly in ToolPath.
                string rawLollectionFolder = string.Format(@"{0}\ROIScan", ToolPath);
                string rawOutputPath = string.Format(@"{0}.xml", Path.Combine(ToolPath, RAW_FILENAME));
                string logOutputPath = string.Format(@"{0}.log", Path.Combine(rawLollectionFolder, RAW_FILENAME));

                ProcessStartInfo roiScanProcessStartInfo = new ProcessStartInfo();
                // Only the file name is given, so cscript.exe is found through the normal
                // executable search; UseShellExecute false with CreateNoWindow keeps the console
                // hidden.
                roiScanProcessStartInfo.FileName = CSCRIPT_FILENAME;
                roiScanProcessStartInfo.UseShellExecute = false;
                roiScanProcessStartInfo.CreateNoWindow = true;
                roiScanProcessStartInfo.WindowStyle = ProcessWindowStyle.Normal;
                roiScanProcessStartInfo.RedirectStandardOutput = false;
                roiScanProcessStartInfo.Arguments = string.Format(@"""{0}"" /Full /LogVerbose /Quiet /Logfolder ""{1}""", scriptPath, ToolPath);

                using (Process process = new Process())
                {
                    process.StartInfo = roiScanProcessStartInfo;
                    process.Start();
                    // Run blocks here until the script ends; the outputs are looked for only after
                    // that.
                    process.WaitForExit();
                }
                
                if (Directory.Exists(rawLollectionFolder))
                {
                    // Every file in the folder is archived, including the log whose text is copied
                    // below.
                    foreach (var filePath in Directory.EnumerateFiles(rawLollectionFolder))
                    {
                        archive.AddFile(BatchId, filePath, CommandName, Log, toolResult);
                    }

                    if (File.Exists(logOutputPath))
                    {
                        Log.WriteLine(File.ReadAllText(logOutputPath));
                    }
                }
                else
                {
                    // The {0} placeholder is filled with the folder path.
                    Log.WriteLine("Logs directory not found: {0}", rawLollectionFolder);
                }

                if (File.Exists(rawOutputPath))
                {
                    archive.AddFile(BatchId, rawOutputPath, CommandName, Log, toolResult);
                }
                else
                {
                    Log.WriteLine(".xml file not found: {0}", rawOutputPath);
                }
            }
            catch (Exception exp)
            {
                Log.WriteLine(exp);
            }            

            toolResult.Result = Log.ToString();
            return toolResult;
        }
    }
}
