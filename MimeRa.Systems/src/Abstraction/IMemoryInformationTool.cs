namespace MimeRa.Systems.Abstraction
{
    public interface IMemoryInformationTool : ITool
    {
    }
}
