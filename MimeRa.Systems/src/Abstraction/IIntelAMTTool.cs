namespace MimeRa.Systems.Abstraction
{
    public interface IIntelAMTTool : ITool
    {
    }
}
