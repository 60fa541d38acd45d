namespace MimeRa.Systems.Abstraction
{
    public interface IThermalLogTool : ITool
    {
    }
}
