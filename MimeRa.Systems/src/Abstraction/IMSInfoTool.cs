namespace MimeRa.Systems.Abstraction
{
    public interface IMSInfoTool : ITool
    {
    }
}
