/*
 * Collects system information by running msinfo32 through cmd.exe twice, once for a text report
 * and once for an .nfo file, and adds each output file to the archive under BatchId. The
 * StringWriter field sw gathers process output, the report's text and any exceptions. It becomes
 * the tool result in place of the base log.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace MimeRa.Systems.Tools
{
    public class MSInfoTool : BaseTool, IMSInfoTool
    {
        private readonly IArchive archive;
        private readonly ILogger<MSInfoTool> _logger;

        public string BatchId { get; set; }

        public MSInfoTool(IArchive archive, IToolResult toolResult) : base("MSINFO", toolResult)
        {
            ExtractFiles();
            this.archive = archive;
        }

        public void Dispose()
        {
            ClearExtractFiles();
        }

        StringWriter sw;

        public override IToolResult Run()
        {
            sw = new StringWriter();
            try
            {
                string fullpath = Path.Combine(toolPath, "msinfo.txt");
                // The path is passed quoted, so a toolPath containing spaces stays one
                // argument.
                Util.ExecuteProcess("cmd.exe", "/c msinfo32.exe /report \"" + fullpath + "\"", sw);
                // The report is handed to the archive before its text is copied into sw. Each step
                // has its own catch, so a failure here still lets the .nfo step run.
                archive.AddFile(BatchId, fullpath, commandName, sw, toolResult);
                if (File.Exists(fullpath))
                {
                    sw.WriteLine(File.ReadAllText(fullpath));
                }
            }
            catch (Exception ex)
            {
                sw.WriteLine(ex);
            }
            try
            {
                string fullpath = Path.Combine(toolPath, "msinfo.nfo");
                // Console output of the .nfo run goes to a throwaway writer, so only exceptions
                // from this step reach sw.
                Util.ExecuteProcess("cmd.exe", "/c msinfo32.exe /nfo \"" + fullpath + "\"", new StringWriter());
                archive.AddFile(BatchId, fullpath, commandName, sw, toolResult);
            }
            catch (Exception ex)
            {
                sw.WriteLine(ex);
            }
            toolResult.Result = sw.ToString();
            return toolResult;
        }
    }
}
