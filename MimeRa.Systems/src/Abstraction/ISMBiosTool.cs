namespace MimeRa.Systems.Abstraction
{
    public interface ISMBiosTool : ITool
    {
    }
}
