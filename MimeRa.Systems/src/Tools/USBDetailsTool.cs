/*
 * Runs the bundled EtdUsbBandwidth.exe twice, once exporting XML and once exporting text, adds
 * each export that exists to the archive under BatchId, and writes the captured process output
 * under a USB bandwidth heading in the tool's Log. Log then becomes toolResult.Result, even after
 * an error. Files are extracted in the constructor and cleared in Dispose.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System.IO.Compression;

namespace MimeRa.Systems.Tools
{
    public class USBDetailsTool : BaseTool, IUSBDetailsTool
    {
        public required string BatchId { get; set; }

        private readonly IArchive archive;
        private readonly ILogger<USBDetailsTool> _logger;

        public USBDetailsTool(IArchive archive, IToolResult toolResult, ILogger<USBDetailsTool> logger)
            : base("USB", toolResult)
        {
            ExtractFiles();
            this.archive = archive;
            _logger = logger;
            SubHeadersList = new List<string>();
        }

        /// <summary>
        /// Pairs with the ExtractFiles call in the constructor.
        /// </summary>
        public void Dispose()
        {
            ClearExtractFiles();
        }

        public override IToolResult Run()
        {
            try
            {
                Log.WriteLine("[USB Bandwidth/Connected List]");
                Log.WriteLine(GetUSBEtdBandwidth());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while running USBDetailsTool.");
            }
            // The result is set even after an exception, so it holds whatever Log had gathered.
            toolResult.Result = Log.ToString();
            return toolResult;
        }

        private string GetUSBEtdBandwidth()
        {
            try
            {
                var exePath = Path.Combine(toolPath, "EtdUsbBandwidth.exe");
                var xmlPath = Path.Combine(toolPath, "IDC_EtdUsbBandwidth.xml");
                var txtPath = Path.Combine(toolPath, "IDC_EtdUsbBandwidth.txt");
                StringWriter processLog = new StringWriter();
                // Both runs write into the same processLog, so the returned text holds the output
                // of the XML export followed by the text export.
                Util.ExecuteProcess(exePath, " /q /f /savexml:\"" + xmlPath + "\"", processLog);
                Util.ExecuteProcess(exePath, " /q /f /saveall:\"" + txtPath + "\"", processLog);

                var filePathsToAdd = new List<string> { xmlPath, txtPath };
                foreach (var file in filePathsToAdd)
                {
                    // Only exports that were actually written are archived; a missing file is
                    // skipped without a message.
                    if (File.Exists(file))
                    {
                        Log.WriteLine("File generated and Added :" + Path.GetFileName(file));
                        archive.AddFile(BatchId, file, CommandName, Log, toolResult);
                    }
                }

                return processLog.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while executing GetUSBEtdBandwidth.");
                // On failure the exception message is returned in place of the process output and
                // is written under the heading by Run.
                return ex.Message;
            }
        }
    }
}
