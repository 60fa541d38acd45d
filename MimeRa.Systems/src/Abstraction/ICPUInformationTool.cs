namespace MimeRa.Systems.Abstraction
{
    public interface ICPUInformationTool : ITool
    {
    }
}
