/*
 * Builds an HTML report and a plain-text log from a list of tool results, writes both under a
 * HTMLReport folder beneath the tool path, and adds each file to the batch archive. BuildReport
 * first extracts the stylesheet and script through LoadSupportedFile. It then assembles the whole
 * page in memory: a header, a table of contents, and one section per tool with sub-section anchors
 * and clickable links in the encoded result text. GenerateLogFile writes the same results as plain
 * text and also writes a benchmark log of completion times plus the total time since the batch
 * started. Both methods log failures instead of throwing, delete an older file of the same name
 * before writing, and archive whatever file exists at the end, passing the caller's Log writer to
 * every archive call.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MimeRa.Systems.HTMLReportHelper
{
    /// <summary>
    /// Builds the HTML and plain-text reports from tool results and adds them to the batch archive.
    /// </summary>
    public class HTMLReport
    {
        private readonly IArchive archive;
        private readonly ILogger logger;
        private readonly string batchId;
        private readonly string collectionType;
        private readonly string userNotes;
        private readonly string problemDescription;
        private readonly string problemDateTimes;
        private readonly DateTime batchStartTime;
        /// <summary>
        /// The head element is left open here so the style block can be written into it.
        /// BuildReport then writes the closing head and opening body tags itself.
        /// </summary>
        private static string openingTags = "<!DOCTYPE html> <html lang=\"en\"><head><meta charset=\"utf-8\" /><meta name=\"format-detection\" content=\"telephone=no\"/>";
        private static string closingTags = "</body></html>";
        /// <summary>
        /// Every generated file goes into this one folder: the extracted css and js, the .htm
        /// report and the .log file.
        /// </summary>
        private readonly string toolPath = Path.Combine(Util.ToolPath, "HTMLReport");

        /// <summary>
        /// Null until a caller assigns Log, since the constructor never sets it. Whatever it holds
        /// is passed to each archive.AddFile call.
        /// </summary>
        protected StringWriter objLog1;

        public HTMLReport(IArchive archive, string batchId, string collectionType,
            string userNotes, DateTime batchStartTime, ILogger IdLogger, string problemDescription, string problemDateTimes)
        {
            this.batchStartTime = batchStartTime;
            this.archive = archive;
            this.logger = IdLogger;
            this.batchId = batchId;
            this.collectionType = collectionType;
            this.userNotes = userNotes;
            this.problemDescription = problemDescription;
            this.problemDateTimes = problemDateTimes;
        }

        public StringWriter Log
        {
            get { return objLog1; }

            set { objLog1 = value; }
        }

        /// <summary>
        /// A null or empty list writes nothing, but the finally block still archives a report file
        /// already on disk under the same serial number and batch id.
        /// </summary>
        public void BuildReport(List<IToolResult> toolResults)
        {
            // This pattern is never used below. Links are made later by the simpler https pattern.
            var urlPattern = new Regex(@"\b((http|https|ftp)://)?(www.)+[\w-]+(/[\w- ./?%&=]*)?");
            FileStream fs = null;
            StreamWriter sw = null;
            // The name joins the system serial number and the batch id. For example, serial "ABC"
            // and batch "42" give IDR_ABC_42.htm.
            var fileOutputPath = Path.Combine(toolPath, string.Format("IDR_{0}_{1}.htm", Util.GetSystemSerialNumber(), batchId));
            try
            {
                // The stylesheet and script are extracted from embedded resources before each
                // build, so WriteStyle and WriteScript read fresh copies.
                LoadSupportedFile();
                var toolDataTemplatePath = Path.Combine(toolPath, "ReportStyles.css");
                var toolDatascriptsTemplatePath = Path.Combine(toolPath, "HTMLReportScripts.js");
                if (toolResults?.Count > 0)
                {
                    // Sections and the table of contents are both ordered by Header, so each
                    // anchor matches its section.
                    var sortedToolResults = toolResults.OrderBy(a => a.Header).ToList();
                    var sw1 = new StringWriter();
                    sw1.WriteLine(openingTags);

                    //Stylesheet
                    WriteStyle(sw1);
                    sw1.WriteLine("</head><body>");
                    // The user-entered notes, description and times are HTML-encoded before the
                    // header helper sees them. collectionType is passed as it stands.
                    sw1.WriteLine(Util.ReportHeaderText(collectionType, WebUtility.HtmlEncode(userNotes), WebUtility.HtmlEncode(problemDescription), WebUtility.HtmlEncode(problemDateTimes)));

                    WritTableOfContents(sw1, sortedToolResults);
                    foreach (var tool in sortedToolResults)
                    {
                        // A failure in one tool's section is logged and the loop goes on to the
                        // next tool. Any markup already written for the failed tool stays in the
                        // page.
                        try
                        {
                            // The header goes into the id and href without encoding, so its value
                            // must be usable as an HTML anchor.
                            sw1.WriteLine("<div id='" + tool.Header + "'>");
                            sw1.WriteLine("<a href='#toc_container'>Back to top</a>");
                            // Only the displayed title is upper-cased. The id above keeps the
                            // original case, so it still matches the table of contents links.
                            sw1.WriteLine("<p><b>" + tool.Icon + "[" + tool.Header.ToUpper() + "]</b></p>");
                            // The result is encoded before any markup is added. The subheader and
                            // link replacements below therefore match against encoded text.
                            var toolLog = WebUtility.HtmlEncode(Convert.ToString(tool.Result));
                            // write sections
                            if (tool.SubHeaders?.Count > 0)
                            {
                                sw1.WriteLine("<button type=\"button\" class=\"collapsible\" onclick=\"toggleSubsectionLinksButton(this)\">show sub-section links</button>");
                                sw1.WriteLine("<div class=\"collapsibleContent\">");
                                // Each entry holds the start index in toolLog, the length of the
                                // matched subheader and the markup that replaces it. All
                                // replacements are collected first so that every index refers to
                                // the unmodified text.
                                var anchors = new List<Tuple<int, int, string>>();
                                tool.SubHeaders.ForEach(sh =>
                                {
                                    var encodedSh = WebUtility.HtmlEncode(sh);
                                    // The link targets the id written into the anchor block below.
                                    // A subheader that is not found in the log still gets a link,
                                    // but the link has no target.
                                    sw1.WriteLine(string.Format("<a href=\"#{0}\">{0}</a>", encodedSh));

                                    StringBuilder linkedSection = new StringBuilder();
                                    // Uses the raw header so the link matches the section div id.
                                    linkedSection.AppendLine(string.Format("<a href=\"#{0}\">Back to {0}</a>", tool.Header));
                                    linkedSection.AppendLine(string.Format("<div id=\"{0}\">{0}</div>", encodedSh));
                                    // Only the first occurrence of the subheader in the log that is not
                                    // already claimed by another subheader gets the anchor block.
                                    var idx = toolLog.IndexOf(encodedSh, StringComparison.Ordinal);
                                    // Two spans overlap when each starts before the other ends.
                                    // For example, if "Disk" claimed index 10 with length 4, a
                                    // match of "Disk Info" at 10 is rejected, and the search moves
                                    // on to the next occurrence.
                                    while (idx >= 0 && anchors.Any(a => idx < a.Item1 + a.Item2 && a.Item1 < idx + encodedSh.Length))
                                        idx = toolLog.IndexOf(encodedSh, idx + 1, StringComparison.Ordinal);
                                    if (idx >= 0)
                                        anchors.Add(Tuple.Create(idx, encodedSh.Length, linkedSection.ToString()));
                                });
                                // Replacing from the highest index down means the longer inserted
                                // markup never shifts the positions still waiting to be replaced.
                                // For example, with anchors at 5 and 40, replacing at 40 first
                                // leaves index 5 valid.
                                foreach (var a in anchors.OrderByDescending(a => a.Item1))
                                    toolLog = toolLog.Remove(a.Item1, a.Item2).Insert(a.Item1, a.Item3);

                                sw1.WriteLine("</div>");
                            }
                            sw1.WriteLine(("<div>" + tool.CompletionTime + "</div>"));
                            //Write file link
                            if (tool.LogFilePaths?.Count > 0)
                            {
                                sw1.WriteLine("<p>");
                                sw1.WriteLine("*NOTE: To use file links, IDR archive must be unzipped and directory structure maintained.");
                                tool.LogFilePaths.ForEach(f =>
                                {
                                    // The encoded path serves as both href and link text. A
                                    // relative path resolves against the .htm file's own location,
                                    // which is why the note asks for the folder structure to be
                                    // kept.
                                    sw1.WriteLine(string.Format("<a href=\"{0}\" target=\"_blank\">{0}</a>", WebUtility.HtmlEncode(f)));
                                });
                                sw1.WriteLine("</p>");
                            }
                            sw1.WriteLine("<pre style='word-wrap: break-word;'>");
                            if (toolLog != null)
                            {
                                var linkParser = new Regex(@"(https?://[^\s]+)");
                                // This runs on already encoded text, so a URL containing "&"
                                // appears as "&amp;" inside the href.
                                toolLog = linkParser.Replace(toolLog, "<a href=\"$1\">$1</a>");
                                sw1.Write(toolLog);
                            }
                            sw1.WriteLine("</pre></div>");

                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Get error to write result in HTML formate");
                        }
                    }
                    WriteScript(sw1);
                    sw1.WriteLine(closingTags);

                    //Write HTML File
                    if (File.Exists(fileOutputPath))
                        File.Delete(fileOutputPath);

                    fs = new FileStream(fileOutputPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                    sw = new StreamWriter(fs);

                    // The full page is written in one call after it is assembled. An exception
                    // before this point leaves no new file behind.
                    sw.WriteLine(sw1.ToString());
                    logger.LogInformation("HTML report generated successfully at {HTMLReportFileName}", fileOutputPath);
                }
                else
                {
                    logger.LogWarning("No tool results found to generate HTML report.");
                }
            }
            catch (Exception ex)
            {
                // The finally block closes the same objects again. Closing or disposing them a
                // second time has no further effect.
                if (sw != null) { sw.Close(); }
                fs?.Dispose();
                logger.LogError(ex, "Get error to generate HTML Report");
            }
            finally
            {
                // The writer must be closed before the existence check and AddFile, so the content
                // is flushed and this process no longer holds the file open for writing.
                if (sw != null) { sw.Close(); }
                fs?.Dispose();
                // Whatever file exists is archived, even after a failure. That can include a stale
                // or partial report.
                if (File.Exists(fileOutputPath))
                {
                    logger.LogInformation("Adding HTML report file to archive: {HTMLReportFileName}", fileOutputPath);
                    // The report is added with an empty third argument, whereas the benchmark log
                    // is added with "DevLogs".
                    archive.AddFile(batchId, fileOutputPath, "", Log);
                }
            }
        }

        /// <summary>
        /// Writes nothing for a null or empty list, but the finally block still archives an
        /// existing .log file of the same name. This method writes into toolPath without creating
        /// it, so it depends on an earlier BuildReport or LoadSupportedFile call having made the
        /// folder.
        /// </summary>
        public void GenerateLogFile(List<IToolResult> toolResults)
        {
            FileStream fs = null;
            StreamWriter sw = null;
            var logFileOutputPath = Path.Combine(toolPath, string.Format("IDR_{0}_{1}.log", Util.GetSystemSerialNumber(), batchId));
            // Collects the benchmark lines, kept apart from the report text in sw1.
            StringWriter objStr = new StringWriter();
            try
            {
                if (toolResults?.Count > 0)
                {
                    var sortedToolResults = toolResults.OrderBy(a => a.Header).ToList();
                    var sw1 = new StringWriter();

                    // The plain-text log writes user text without HTML encoding, unlike
                    // BuildReport.
                    sw1.WriteLine(Util.ReportHeaderText(collectionType, userNotes, problemDescription, problemDateTimes));

                    foreach (var tool in sortedToolResults)
                    {
                        // For example, icon "*" and header "Disk" give the line "*[DISK]".
                        sw1.WriteLine(string.Format("{0}[{1}]", tool.Icon, tool.Header.ToUpper()));
                        sw1.WriteLine();
                        sw1.WriteLine(tool.CompletionTime.ToString());
                        var toolLog = Convert.ToString(tool.Result);
                        sw1.WriteLine(toolLog);
                        // The benchmark log collects the completion time of each tool, followed by
                        // the total time since the batch started.
                        objStr.WriteLine(tool.CompletionTime);
                    }
                    //Write Log File
                    if (File.Exists(logFileOutputPath))
                        File.Delete(logFileOutputPath);

                    fs = new FileStream(logFileOutputPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                    sw = new StreamWriter(fs);

                    sw.WriteLine(sw1.ToString());
                    // A benchmark failure is only logged here, so the main .log file is still
                    // archived by the finally block.
                    try
                    {
                        // The total is taken at this moment from the batch start time. It
                        // therefore covers the whole elapsed time so far, not the sum of the
                        // listed completion times.
                        objStr.Write(string.Format("Tools time required: {0}", GetTotalTimeTaken()));
                        // This file goes directly into Util.ToolPath, not into the HTMLReport
                        // folder, and is overwritten on each call.
                        File.WriteAllText(Path.Combine(Util.ToolPath, "ToolBenchmarks.log"), objStr.ToString());
                        objStr.Close();
                        archive.AddFile(batchId, Path.Combine(Util.ToolPath, "ToolBenchmarks.log"), "DevLogs", Log);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "GenerateLogFile");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get error to generate Log file Report");
                if (sw != null) { sw.Close(); }
                fs?.Dispose();
            }
            finally
            {
                // Closed before the existence check so the archived file holds the flushed
                // content.
                if (sw != null) { sw.Close(); }
                fs?.Dispose();
                if (File.Exists(logFileOutputPath))
                {
                    archive.AddFile(batchId, logFileOutputPath, "", Log);
                }
            }
        }

        private string GetTotalTimeTaken()
        {
            TimeSpan duration = DateTime.Now.Subtract(batchStartTime);
            // The hh format wraps at 24 hours and leaves out days. For example, 25h 3m comes out
            // as "01:03:00:000".
            return duration.ToString(@"hh\:mm\:ss\:fff");
        }

        /// <summary>
        /// Reads the stylesheet that LoadSupportedFile extracted, so it must run after that call.
        /// Lines are copied one at a time into the style block.
        /// </summary>
        private void WriteStyle(StringWriter sw)
        {
            StreamReader sr = null;
            try
            {
                var toolDataTemplatePath = Path.Combine(toolPath, "ReportStyles.css");
                sw.WriteLine("<style>");
                sr = new StreamReader(toolDataTemplatePath);
                string toolDataTemplateLine;
                while ((toolDataTemplateLine = sr.ReadLine()) != null)
                {
                    sw.WriteLine(toolDataTemplateLine);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get error to generate WriteStyle");
            }
            finally
            {
                // The closing tag is always written, so a missing stylesheet still gives valid,
                // empty style markup.
                sw.WriteLine("</style>");
                if (sr != null) { sr.Close(); }
            }
        }

        /// <summary>
        /// The script file's text is inserted as it stands, with no enclosing tag written here. On
        /// failure nothing is written, unlike WriteStyle, which still closes its style block.
        /// </summary>
        private void WriteScript(StringWriter sw)
        {
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(Path.Combine(toolPath, "HTMLReportScripts.js"));
                string x;
                while ((x = sr.ReadLine()) != null)
                {
                    sw.WriteLine(x);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get error to generate WriteScript");
            }
            finally
            {
                if (sr != null) { sr.Close(); }
            }
        }

        /// <summary>
        /// Writes one list item per tool, in the order given. Each href is the raw header, matching
        /// the section id, and each visible text is the icon followed by the header, not
        /// upper-cased.
        /// </summary>
        private void WritTableOfContents(StringWriter sw, List<IToolResult> toolResults)
        {
            try
            {
                sw.WriteLine("<br>");
                sw.WriteLine("<div id=\"toc_container\">");
                sw.WriteLine("<p class=\"toc_title\">Report Contents</p>");
                sw.WriteLine("<ul class=\"toc_list\">");
                foreach (var tool in toolResults)
                {
                    sw.WriteLine(string.Format("<li><a href=\"#{0}\">{1}</a></li>", tool.Header, tool.Icon + tool.Header));
                }
                sw.WriteLine("</ul>");
                sw.WriteLine("</div>");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get error to generate WritTableOfContents ");
                // Rethrown, so a table of contents failure aborts the whole HTML report.
                throw;
            }
        }


        /// <summary>
        /// Public, so it can be called on its own; BuildReport calls it before every build. An
        /// exception thrown here is not caught in this method and ends up in BuildReport's outer
        /// catch.
        /// </summary>
        public void LoadSupportedFile()
        {
            // The folder has to exist before the resources can be extracted into it and before any
            // report file is written there.
            if (!Directory.Exists(toolPath))
            {
                Directory.CreateDirectory(toolPath);
            }

            // The resource names carry the namespace prefix of this folder. Each extracted file
            // keeps only the plain file name that WriteStyle and WriteScript later open.
            Util.ExtractEmbeddedResource("MimeRa.Systems.HTMLReportHelper.ReportStyles.css", Path.Combine(toolPath, "ReportStyles.css"));
            Util.ExtractEmbeddedResource("MimeRa.Systems.HTMLReportHelper.HTMLReportScripts.js", Path.Combine(toolPath, "HTMLReportScripts.js"));
        }
        
        /// <summary>
		/// Replace text
		/// </summary>
		/// <param name="m"></param>
		/// <returns></returns>
		private string ReplaceURl(Match m)
        {
            try
            {
                var x = m.ToString();
                return string.Format("<a href=\"{0}\" target=\"_blank\">{0}</a>", x);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get error to replace URL in HTML Report");
                return "";
            }
        }
    }
}
