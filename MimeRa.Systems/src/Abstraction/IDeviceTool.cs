namespace MimeRa.Systems.Abstraction
{
    public interface IDeviceTool : ITool
    {
    }
}
