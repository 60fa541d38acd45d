/*
 * Tool contract adding a method that returns system information as a string.
 */
namespace MimeRa.Systems.Abstraction
{
    public interface ISystemSummaryTool : ITool
    {
        string GetSystemInfoData();
    }
}
