namespace MimeRa.Systems.Abstraction
{
    public interface IHPComTool : ITool
    {
    }
}
