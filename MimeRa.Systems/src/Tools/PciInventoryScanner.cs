/*
 * Lists the machine's PCI devices through a WMI query on Win32_PnPEntity and fills in each one
 * from its registry Enum key. GetDevices drives the process. For each device it calls
 * GetRegistryInfo and ParseHardwareId, and it falls back to ParseLocationInfo when the registry
 * lacks bus, device or function. It then builds a segment:bus:device.function address and returns
 * the list sorted by that address. WriteCsv, WriteJson and WriteJson1 each take that list and
 * overwrite a file with it. No state is kept between calls.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MimeRa.Systems.Tools
{
    public static class PciInventoryScanner
    {
        /// <summary>
        /// The progress callback receives the 1-based position, the total row count and the
        /// instance ID, and it fires before that device is read. For example, the first of 40
        /// devices reports (1, 40, id).
        /// </summary>
        public static List<PciDeviceRecord> GetDevices(
            Action<int, int, string>? onProgress = null)
        {
            // The C# literal becomes PCI\\% in WQL, where the doubled backslash is an escaped
            // backslash. This matches every DeviceID that begins with "PCI\".
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'PCI\\\\%'"
            );

            // The results are materialised first so the total count is known for progress
            // reporting and for sizing the list.
            var rows = searcher.Get().Cast<ManagementObject>().ToList();
            var result = new List<PciDeviceRecord>(rows.Count);

            for (int i = 0; i < rows.Count; i++)
            {
                var mo = rows[i];
                var instanceId = mo["DeviceID"]?.ToString() ?? string.Empty;

                onProgress?.Invoke(i + 1, rows.Count, instanceId);

                // A missing key or a read error yields an empty RegistryInfo with no hardware IDs.
                // ParseHardwareId then returns all nulls for this device.
                var reg = GetRegistryInfo(instanceId);
                var hw = ParseHardwareId(reg.HardwareIds);

                int? bus = null;
                int? dev = null;
                int? fun = null;
                int? seg = null;

                string bdfSource = "None";

                // 1. Prefer registry BDF values
                if (reg.BusNumber.HasValue && reg.Device.HasValue && reg.Function.HasValue)
                {
                    bus = reg.BusNumber;
                    dev = reg.Device;
                    fun = reg.Function;
                    seg = 0; // Registry does not expose segment
                    bdfSource = "Registry";
                }
                else
                {
                    // 2. Fallback to LocationInformation parsing
                    var loc = ParseLocationInfo(reg.LocationInfo);
                    // ParseLocationInfo returns either all values or none, so checking only bus is
                    // enough to know dev and fun are set.
                    if (loc.bus.HasValue)
                    {
                        bus = loc.bus;
                        dev = loc.dev;
                        fun = loc.fun;
                        seg = loc.seg;
                        bdfSource = "LocationInfo";
                    }
                }

                // Format as segment:bus:device.function
                string? bdf = bus.HasValue ? $"{seg}:{bus:D2}:{dev:D2}.{fun}" : null;

                result.Add(new PciDeviceRecord
                {
                    BDF = bdf,
                    BdfSource = bdfSource,
                    Segment = seg,
                    Bus = bus,
                    Device = dev,
                    Function = fun,

                    VendorId = hw.vendor,
                    DeviceId = hw.device,
                    SubsystemId = hw.subsystem,
                    Revision = hw.revision,
                    HardwareId = hw.hardwareId,

                    FriendlyName = mo["Name"]?.ToString(),
                    Description = mo["Description"]?.ToString(),
                    Manufacturer = mo["Manufacturer"]?.ToString(),
                    Service = mo["Service"]?.ToString(),
                    Class = mo["PNPClass"]?.ToString(),
                    Status = mo["Status"]?.ToString(),

                    InstanceId = instanceId,
                    LocationInfoRaw = reg.LocationInfo
                });
            }

            // Devices with no BDF have null Segment and Bus, and the default comparer places nulls
            // first, so those devices sort ahead of addressed ones.
            return result
                .OrderBy(d => d.Segment)
                .ThenBy(d => d.Bus)
                .ThenBy(d => d.Device)
                .ThenBy(d => d.Function)
                .ToList();
        }

        /// <summary>
        /// Defaults to all nulls and an empty HardwareIds array, so callers never need to
        /// null-check the array.
        /// </summary>
        private sealed class RegistryInfo
        {
            public string? LocationInfo { get; set; }
            public int? BusNumber { get; set; }
            public int? Device { get; set; }
            public int? Function { get; set; }
            public string[] HardwareIds { get; set; } = Array.Empty<string>();
        }

        /// <summary>
        /// Never throws. Any failure during the registry read returns an empty result, and the
        /// device is then recorded with a BDF source of "None".
        /// </summary>
        private static RegistryInfo GetRegistryInfo(string instanceId)
        {
            // The WMI DeviceID is used directly as the relative path under the Enum key.
            var key = $@"SYSTEM\CurrentControlSet\Enum\{instanceId}";

            try
            {
                using var rk = Registry.LocalMachine.OpenSubKey(key);
                if (rk == null)
                    return new RegistryInfo();

                var location = rk.GetValue("LocationInformation")?.ToString();
                var hardwareIds = rk.GetValue("HardwareID") as string[] ?? Array.Empty<string>();

                int? busNumber = null;
                var busObj = rk.GetValue("BusNumber");
                // Only a value that comes back as an int is used; a value of any other type leaves
                // the bus number null.
                if (busObj is int b) busNumber = b;

                int? address = null;
                var addrObj = rk.GetValue("Address");
                if (addrObj is int a) address = a;

                int? device = null;
                int? function = null;

                if (address.HasValue)
                {
                    // Address packs the device number into the high 16 bits and the function into
                    // the low 16. For example, 0x00030001 gives device 3 and function 1.
                    device = (address.Value >> 16) & 0xFFFF;
                    function = address.Value & 0xFFFF;
                }

                return new RegistryInfo
                {
                    LocationInfo = location,
                    HardwareIds = hardwareIds,
                    BusNumber = busNumber,
                    Device = device,
                    Function = function
                };
            }
            catch
            {
                return new RegistryInfo();
            }
        }

        /// <summary>
        /// Parses the LocationInformation text as a fallback source of the address. It returns all
        /// four values or all nulls.
        /// </summary>
        private static (int? seg, int? bus, int? dev, int? fun) ParseLocationInfo(string? locationInfo)
        {
            if (string.IsNullOrWhiteSpace(locationInfo))
                return (null, null, null, null);

            // Only decimal digits are accepted. For example, "PCI bus 2, device 0, function 1"
            // gives segment 0, bus 2, device 0, function 1. Case is ignored and trailing text is
            // allowed.
            var m = Regex.Match(
                locationInfo,
                @"PCI\s+(?:segment\s+(?<seg>\d+)\s+)?bus\s+(?<bus>\d+),\s*device\s+(?<dev>\d+),\s*function\s+(?<fun>\d+)",
                RegexOptions.IgnoreCase
            );

            if (!m.Success)
                return (null, null, null, null);

            return (
                m.Groups["seg"].Success ? int.Parse(m.Groups["seg"].Value) : 0,
                int.Parse(m.Groups["bus"].Value),
                int.Parse(m.Groups["dev"].Value),
                int.Parse(m.Groups["fun"].Value)
            );
        }

        private static (string? hardwareId, string? vendor, string? device, string? subsystem, string? revision)
            ParseHardwareId(string[] ids)
        {
            // Takes the first ID in list order that starts with PCI\VEN_, ignoring case.
            string? i = ids.FirstOrDefault(id => id.StartsWith("PCI\\VEN_", StringComparison.OrdinalIgnoreCase));
            if (i is null) return (null, null, null, null, null);

            // SUBSYS and REV are optional but must follow DEV in that order. For example,
            // "PCI\VEN_abcd&DEV_12ef&REV_0a" gives ABCD, 12EF, a null subsystem and 0A.
            var m = Regex.Match(
                i,
                @"PCI\\VEN_(?<ven>[0-9A-Fa-f]{4})&DEV_(?<dev>[0-9A-Fa-f]{4})(?:&SUBSYS_(?<sub>[0-9A-Fa-f]{8}))?(?:&REV_(?<rev>[0-9A-Fa-f]{2}))?",
                RegexOptions.IgnoreCase
            );

            // When the prefix matched but the pattern did not, the raw ID is kept and all parsed
            // fields stay null.
            if (!m.Success)
                return (i, null, null, null, null);

            return (
                i,
                m.Groups["ven"].Value.ToUpper(),
                m.Groups["dev"].Value.ToUpper(),
                m.Groups["sub"].Success ? m.Groups["sub"].Value.ToUpper() : null,
                m.Groups["rev"].Success ? m.Groups["rev"].Value.ToUpper() : null
            );
        }

        /// <summary>
        /// The header column order must stay in step with the Csv calls in the loop below.
        /// </summary>
        public static void WriteCsv(List<PciDeviceRecord> devices, string path)
        {
            var sb = new StringBuilder();

            sb.AppendLine(
                "BDF,BdfSource,Segment,Bus,Device,Function," +
                "VendorId,DeviceId,SubsystemId,Revision,HardwareId," +
                "FriendlyName,Description,Manufacturer,Service,Class,Status," +
                "InstanceId,LocationInfoRaw"
            );

            foreach (var d in devices)
            {
                sb.AppendLine(string.Join(",",
                    Csv(d.BDF),
                    Csv(d.BdfSource),
                    Csv(d.Segment),
                    Csv(d.Bus),
                    Csv(d.Device),
                    Csv(d.Function),

                    Csv(d.VendorId),
                    Csv(d.DeviceId),
                    Csv(d.SubsystemId),
                    Csv(d.Revision),
                    Csv(d.HardwareId),

                    Csv(d.FriendlyName),
                    Csv(d.Description),
                    Csv(d.Manufacturer),
                    Csv(d.Service),
                    Csv(d.Class),
                    Csv(d.Status),

                    Csv(d.InstanceId),
                    Csv(d.LocationInfoRaw)
                ));
            }

            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Tries System.Text.Json first. On any exception it prints the message and rewrites the
        /// file with Newtonsoft.Json, and a failure in that second attempt propagates to the
        /// caller.
        /// </summary>
        public static void WriteJson(List<PciDeviceRecord> devices, string path)
        {
            try
            {
                // Write a JSON array to path (System.Text.Json)
                var opts = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(devices, opts), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing JSON file: " + ex.Message);
                // JSON.NET fallback
                File.WriteAllText(path, JsonConvert.SerializeObject(devices, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Uses only Newtonsoft.Json. On failure it prints the message and rethrows the original
        /// exception.
        /// </summary>
        public static void WriteJson1(List<PciDeviceRecord> devices, string path)
        {
            try
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(devices, Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing JSON1 file: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Null becomes an empty field. A value containing a comma, double quote or newline is
        /// wrapped in quotes with inner quotes doubled, so a"b,c becomes "a""b,c".
        /// </summary>
        private static string Csv(object? value)
        {
            if (value is null) return string.Empty;
            var s = value.ToString()!;
            if (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
                return $"\"{s.Replace("\"", "\"\"")}\"";
            return s;
        }
    }
}
