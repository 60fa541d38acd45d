/*
 * Tool priority levels, ordered Required (0) through NotSpecified (3).
 */
namespace MimeRa.Systems.Tools
{
    public enum ToolPriority
    {
        Required,
        MinimumRecommended,
        Recommended,
        NotSpecified
    }
}
