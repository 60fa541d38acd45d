namespace MimeRa.Systems.Abstraction
{
    public interface IBrowserTool : ITool
    {
    }
}
