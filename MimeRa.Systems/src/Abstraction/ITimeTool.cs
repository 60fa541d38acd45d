namespace MimeRa.Systems.Abstraction
{
    public interface ITimeTool : ITool
    {
    }
}
