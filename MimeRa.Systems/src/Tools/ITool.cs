/*
 * A second ITool, distinct from the Abstraction one, with file extract and clear steps.
 */
using MimeRa.Systems.Abstraction;

namespace MimeRa.Systems.Tools
{
    public interface ITool
    {
        IToolResult Run();
        void ExtractFiles();
        void ClearExtractFiles();
    }
}
