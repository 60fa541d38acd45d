namespace MimeRa.Models
{
    /// <summary>
    /// A tool's reply as the API serializes it: the IToolResult that the controllers return.
    /// </summary>
    public class ToolResponseDto : Systems.Common.ToolResult
    {
    }
}
