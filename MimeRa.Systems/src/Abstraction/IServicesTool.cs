namespace MimeRa.Systems.Abstraction
{
    public interface IServicesTool : ITool
    {
    }
}
