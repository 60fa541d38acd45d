namespace MimeRa.Systems.Abstraction
{
    public interface IHPIATool : ITool
    {
    }
}
