/*
 * Holds one PCI device's data as returned by PciInventoryScanner.GetDevices, which the inventory
 * code then writes out as CSV and JSON.
 */
using System.Management;
using System.Text.Json;

namespace MimeRa.Systems.Tools
{
    public class PciDeviceRecord
    {
        public string BDF { get; set; }
        /// <summary>
        /// BdfSource starts as "None", and the location numbers are nullable, so a record can carry
        /// no bus location at all.
        /// </summary>
        public string BdfSource { get; set; } = "None";
        public int? Segment { get; set; }
        public int? Bus { get; set; }
        public int? Device { get; set; }
        public int? Function { get; set; }
        public string VendorId { get; set; }
        public string DeviceId { get; set; }
        public string SubsystemId { get; set; }
        public string Revision { get; set; }
        public string HardwareId { get; set; }
        public string FriendlyName { get; set; }
        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public string Service { get; set; }
        public string Class { get; set; }
        public string Status { get; set; }
        public string InstanceId { get; set; }
        public string LocationInfoRaw { get; set; }
    }
}
