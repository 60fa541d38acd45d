namespace MimeRa.Systems.Abstraction
{
    public interface IEventLogParserTool : ITool
    {
    }
}
