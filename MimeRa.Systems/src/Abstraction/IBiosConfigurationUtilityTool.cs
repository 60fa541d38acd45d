namespace MimeRa.Systems.Abstraction
{
    public interface IBiosConfigurationUtilityTool : ITool
    {
    }
}
