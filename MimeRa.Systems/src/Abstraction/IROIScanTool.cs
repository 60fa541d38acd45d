namespace MimeRa.Systems.Abstraction
{
    public interface IROIScanTool : ITool
    {
    }
}
