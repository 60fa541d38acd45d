namespace MimeRa.Systems.Abstraction
{
    public interface IMSQFETool : ITool
    {
    }
}
