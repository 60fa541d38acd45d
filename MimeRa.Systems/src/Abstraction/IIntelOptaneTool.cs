namespace MimeRa.Systems.Abstraction
{
    public interface IIntelOptaneTool : ITool
    {
    }
}
