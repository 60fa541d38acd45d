/*
 * A tool whose run takes a collection type string and returns a result.
 */
namespace MimeRa.Systems.Abstraction
{
    public interface ICollectLogFileTool : ITool
    {
        IToolResult Run(string collectionType);
    }
}
