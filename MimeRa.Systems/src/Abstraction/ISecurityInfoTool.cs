namespace MimeRa.Systems.Abstraction
{
    public interface ISecurityInfoTool : ITool
    {
    }
}
