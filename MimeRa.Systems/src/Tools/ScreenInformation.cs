/*
 * Plain data holder for a display's manufacturer, model, raw EDID bytes and EDID report text.
 */
namespace MimeRa.Systems.Tools
{
    public class ScreenInformation
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public byte[] EDIDData { get; set; }
        public string EDIDReport { get; set; }
    }
}
