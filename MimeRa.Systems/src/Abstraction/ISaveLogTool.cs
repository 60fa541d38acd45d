/*
 * Tool contract that redeclares Run with new, hiding the ITool member.
 */
namespace MimeRa.Systems.Abstraction
{
    public interface ISaveLogTool : ITool
    {
        new IToolResult Run();
    }
}
