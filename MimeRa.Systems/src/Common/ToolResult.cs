using MimeRa.Systems.Abstraction;

namespace MimeRa.Systems.Common
{
    /// <summary>
    /// Plain mutable IToolResult. SubHeaders and LogFilePaths start null, so they must be assigned
    /// before items are added.
    /// </summary>
    public class ToolResult : IToolResult
    {
        public int StatusCode { get; set; }
        public List<string> SubHeaders { get; set; }
        public List<string> LogFilePaths { get; set; }
        public string Result { get; set; }
        public string Header { get; set; }
        public string CompletionTime { get; set; }
        public string Icon { get; set; }

    }
}
