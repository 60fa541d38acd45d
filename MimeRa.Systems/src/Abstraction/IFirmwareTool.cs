namespace MimeRa.Systems.Abstraction
{
    public interface IFirmwareTool : ITool
    {
    }
}
