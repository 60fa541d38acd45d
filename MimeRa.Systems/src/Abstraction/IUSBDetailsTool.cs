namespace MimeRa.Systems.Abstraction
{
    public interface IUSBDetailsTool : ITool
    {
    }
}
