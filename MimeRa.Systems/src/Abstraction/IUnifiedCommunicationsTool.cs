namespace MimeRa.Systems.Abstraction
{
    public interface IUnifiedCommunicationsTool : ITool
    {
    }
}
