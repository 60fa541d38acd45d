namespace MimeRa.Systems.Abstraction
{
    public interface IApplicationInformationTool : ITool
    {
    }
}
