using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Runs the System File Checker in verify-only mode and reports what it printed and whether it
    /// found integrity violations.
    /// </summary>
    public class SFCTool : BaseTool, ISFCTool
    {
        public string BatchId { get; set; }
        public SFCTool(IToolResult toolResult) : base("SFC", toolResult) { }

        public override IToolResult Run()
        {
            try
            {
                AddSubheading("[System File Checker]");
                Log.WriteLine("[System File Checker]");
                StringWriter sw = new StringWriter();
                bool ran = Util.ExecuteProcess("sfc.exe", "/verifyonly", sw, true);
                // sfc writes UTF-16 text, so the NUL bytes read as single-byte text are dropped.
                string output = sw.ToString().Replace("\0", string.Empty);
                Log.WriteLine(output);
                if (output.Contains("found integrity violations") && !output.Contains("did not find any integrity violations"))
                {
                    Log.WriteLine("Result: integrity violations found.");
                }
                else if (!ran)
                {
                    Log.WriteLine("Result: System File Checker did not complete.");
                }
                else
                {
                    Log.WriteLine("Result: no integrity violations found.");
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error in SFC. Error Details:" + ex.ToString());
            }
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = subheaders;
            return toolResult;
        }
    }
}
