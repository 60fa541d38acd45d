/*
 * Tool contract that redeclares BatchId with new, hiding the base property.
 */
namespace MimeRa.Systems.Abstraction
{
    public interface IOperatingSystemTool : ITool
    {
        new string BatchId { get; set; }
    }
}
