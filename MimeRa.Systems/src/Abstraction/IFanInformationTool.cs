namespace MimeRa.Systems.Abstraction
{
    public interface IFanInformationTool : ITool
    {
    }
}
