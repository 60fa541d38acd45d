namespace MimeRa.Systems.Abstraction
{
    public interface IHPOSImageInfoTool : ITool
    {
    }
}
