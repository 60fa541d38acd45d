/*
 * Finishes a diagnostic batch by building an HTML report and a log file from the tool results
 * stored for the batch, zipping the batch's log files through the archive, and, when NOUI is set,
 * copying that zip to a configured NTPATH folder. A report failure is logged and the zip step
 * still runs. The copy step reads the first path that the zip step stored, so it relies on the zip
 * having succeeded. Text written to Log, including any caught exception, becomes the returned
 * result.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.HTMLReportHelper;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace MimeRa.Systems.Tools
{
    public class SaveLogTool : BaseTool, ISaveLogTool
    {
        private readonly IArchive archive;
        private readonly ApplicationSessionHelper applicationSessionHelper;
        private readonly ILogger<SaveLogTool> _logger;
        /// <summary>
        /// The caller may set this before Run. If it is empty, Run fills it from GetBatchIds. If it
        /// is still empty after that, no report is built and no zip is saved.
        /// </summary>
        public string BatchId { get; set; }
        public SaveLogTool(IArchive archive, IToolResult toolResult, ApplicationSessionHelper applicationSessionHelper, ILogger<SaveLogTool> logger) : base("SAVELOG", toolResult)
        {
            this.archive = archive;
            this._logger = logger;
            this.applicationSessionHelper = applicationSessionHelper;
        }

        public override IToolResult Run()
        {
            try
            {
                string collection_Type = Util.GetStringConfigSetting("COLLECTION_TYPE");
                string userNotes = Util.GetStringConfigSetting("UserNotes");

                string problemDescription = Util.GetStringConfigSetting("ProblemDescription");
                string problemDateTimes = Util.GetStringConfigSetting("ProblemDateTimes");

                //Generate HTML Report
                try
                {
                    if (string.IsNullOrEmpty(BatchId))
                    {
                        _logger.LogInformation("BatchId is not provided, using the latest BatchId from ApplicationSessionHelper.");
                        BatchId = applicationSessionHelper.GetBatchIds();
                    }

                    if (!string.IsNullOrEmpty(BatchId))
                    {
                        _logger.LogInformation("BatchId: {BatchId}", BatchId);
                        // The returned timestamp goes into the HTMLReport constructor along with
                        // the results for this batch.
                        var (toolResults, now) = applicationSessionHelper.getToolResults(BatchId);

                        if (toolResults != null && toolResults.Count > 0)
                        {
                            _logger.LogInformation("Generating HTML report for BatchId: {BatchId}", BatchId);
                            // Log is shared with the report so that its messages end up in the
                            // same text that becomes toolResult.Result.
                            var htmlReport = new HTMLReport(archive, BatchId, collection_Type, userNotes, now, _logger, problemDescription, problemDateTimes)
                            {
                                Log = this.Log
                            };

                            htmlReport.BuildReport(toolResults);
                            _logger.LogInformation("HTML report generated successfully for BatchId: {BatchId}", BatchId);
                            _logger.LogInformation("Generating log file for BatchId: {BatchId}", BatchId);
                            htmlReport.GenerateLogFile(toolResults);

                            // The stored results are removed only after both outputs are
                            // generated. If either call throws, the results stay stored for this
                            // BatchId.
                            applicationSessionHelper.RemoveToolResult(BatchId);
                        }
                        else
                        {
                            _logger.LogWarning("No tool results found for BatchId: {BatchId}", BatchId);

                        }
                    }
                }
                catch (Exception e)
                {
                    // The error is caught here so that a failed report does not stop the zip and
                    // copy steps below.
                    _logger.LogError(e, "Got Error to generate HTML Report");
                }


                //Save ZIP of Log Files 
                while (archive.IsThermalLogRuning)
                {

                }
                // The zip step is reached only after archive.IsThermalLogRuning becomes false.
                _logger.LogInformation("Trying to Save zip files.");

                // With no batch, success is still reported, but with an empty path list and no
                // zip.
                if (string.IsNullOrEmpty(BatchId))
                {
                    this.toolResult.LogFilePaths = new List<string>();
                    Log.WriteLine("Log Files Save Successfully.");
                }
                else
                {

                    var (success, path) = archive.SaveZIP(BatchId);
                    if (success)
                    {
                        // A fresh list holding one path replaces any earlier LogFilePaths, so
                        // index 0 is this zip.
                        this.toolResult.LogFilePaths = new List<string>();
                        this.toolResult.LogFilePaths.Add(path);

                        Log.WriteLine("Log Files Save Successfully.");
                    }
                    else
                    {
                        // On failure, LogFilePaths keeps whatever it held before, and no success
                        // line is written to Log.
                        _logger.LogError("Got Error to Save zip files");
                    }
                }

                //Save to NTPath
                if (Util.GetBoolConfigSetting("NOUI"))
                {
                    try
                    {
                        var nTPath = Util.GetStringConfigSetting("NTPATH");
                        if (nTPath != string.Empty && nTPath.Length > 0)
                        {

                            if (Directory.Exists(nTPath))
                            {
                                // If LogFilePaths is empty, this indexer throws, and the catch
                                // below logs the error instead of copying.
                                var sourceFilePath = toolResult.LogFilePaths[0];
                                var destinationFilePath = Path.Combine(nTPath, Path.GetFileName(sourceFilePath));
                                // Passing true overwrites a file with the same name already in
                                // NTPATH.
                                File.Copy(sourceFilePath, destinationFilePath, true);
                                Log.WriteLine("Log Files Copy to NTPath Successfully.");
                            }
                            else
                            {
                                Log.WriteLine("NTPath does not exist.");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Got Error to copy log files to NTPath");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text goes into Log as well, so the caller sees it in Result and
                // not only in the logger.
                this.Log.WriteLine(ex.ToString());
                _logger.LogError(ex, "Got Error under SaveLogTool.Run method");
            }
            // This runs on every path, so Result always carries the accumulated Log text.
            toolResult.Result = Log.ToString();
            return toolResult;
        }
    }
}
