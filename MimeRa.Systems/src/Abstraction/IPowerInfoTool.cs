namespace MimeRa.Systems.Abstraction
{
    public interface IPowerInfoTool : ITool
    {
    }
}
