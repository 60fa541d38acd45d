namespace MimeRa.Systems.Abstraction
{
    public interface IDisplayPanelInfoTool : ITool
    {
    }
}
