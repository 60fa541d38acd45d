namespace MimeRa.Systems.Abstraction
{
    public interface ISFCTool : ITool
    {
    }
}
