namespace MimeRa.Systems.Abstraction
{
    public interface IStorageDeviceTool : ITool
    {
    }
}
