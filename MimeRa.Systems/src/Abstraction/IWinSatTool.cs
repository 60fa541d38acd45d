namespace MimeRa.Systems.Abstraction
{
    public interface IWinSatTool : ITool
    {
    }
}
