namespace MimeRa.Systems.Abstraction
{
    public interface ISureStartTools : ITool
    {
    }
}
