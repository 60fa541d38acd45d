namespace MimeRa.Systems.Abstraction
{
    public interface IAudioDeviceTool : ITool
    {
    }
}
