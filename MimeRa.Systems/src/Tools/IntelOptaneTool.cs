/*
 * Runs rstcli64.exe from the tool folder with Optane memory status and info options and copies its
 * captured output into the tool log. Exceptions are logged instead of thrown, so Run always
 * returns a result built from the log.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using System;
using System.IO;

namespace MimeRa.Systems.Tools
{
    public class IntelOptaneTool : BaseTool, IIntelOptaneTool
    {
        public string BatchId { get; set; }

        public IntelOptaneTool(IToolResult toolResult) : base("IntelOptane", toolResult)
        {
            ExtractFiles();
        }

        public void Dispose()
        {
            ClearExtractFiles();
        }
        public override IToolResult Run()
        {
            try
            {
                TextWriter tw = new StringWriter();
                Util.ExecuteProcess(Path.Combine(toolPath, "rstcli64.exe"), "-OptaneMemory -status -info", tw);
                Log.WriteLine(tw.ToString());
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }
            toolResult.Result = Log.ToString();
            return toolResult;
        }
    }
}
