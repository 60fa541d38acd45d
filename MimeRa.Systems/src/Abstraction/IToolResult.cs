/*
 * Outcome of one tool run: status code, header, icon, completion time text, sub-headers, log file
 * paths and result text.
 */
namespace MimeRa.Systems.Abstraction
{
    public interface IToolResult
    {
        int StatusCode { get; set; }
        string Header { get; set; }
        string Icon { get; set; }
        string CompletionTime { get; set; }
        List<string> SubHeaders { get; set; }
        List<string> LogFilePaths { get; set; }
        string Result { get; set; }

    }
}
