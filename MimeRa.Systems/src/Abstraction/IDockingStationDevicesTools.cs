namespace MimeRa.Systems.Abstraction
{
    public interface IDockingStationDevicesTools : ITool
    {
    }
}
