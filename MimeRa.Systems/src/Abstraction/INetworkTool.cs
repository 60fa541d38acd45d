namespace MimeRa.Systems.Abstraction
{
    public interface INetworkTool : ITool
    {
    }
}
