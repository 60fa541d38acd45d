namespace MimeRa.Systems.Abstraction
{
    public interface ICrashdumpTool : ITool
    {
    }
}
