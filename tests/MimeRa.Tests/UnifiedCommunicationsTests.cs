/*
 * Tests for the /UnifiedCommunications tool run, which prints one "label : value" line per
 * component, taking firmware revisions from the REV field of hardware ids and other values from
 * driver versions. The constructor's WMI data applies to every test. Each test then supplies its
 * own device list before the run, and asserts on the text the run returns.
 */
namespace MimeRa.Tests
{
    /// <summary>
    /// The UnifiedCommunications job reads device properties through WindowsDeviceManager, whose
    /// CfgMgr32.dll calls the stand-in answers from devices.json.
    /// </summary>
    public class UnifiedCommunicationsTests : ApiTest
    {
        /// <summary>
        /// An IXVEVO board of the Unified Communications list; the OS version is read by the
        /// thermal log that the first tool run starts.
        /// </summary>
        public UnifiedCommunicationsTests()
        {
            // The constructor runs before each test, so both tests see the same OS, vendor and
            // board answers; only the device list differs between them.
            Describe("wmi.json", """
                { "root\\cimv2": {
                    "Win32_OperatingSystem": [ { "Version": "10.0.22631", "BuildNumber": "22631" } ],
                    "Win32_ComputerSystemProduct": [ { "Vendor": "IXVEVO" } ],
                    "Win32_BaseBoard": [ { "Product": "8396" } ] } }
                """);
        }

        [Fact]
        public async Task ListsFirmwareFromHardwareIdsAndDriverVersions()
        {
            // Only the first USB id carries a REV field, so 0210 comes from it; the second id,
            // lacking REV, has nothing to give. The USB device has no DriverVersion, while the HID
            // and PCI devices supply the versions checked below.
            Describe("devices.json", """
                {
                    "USB\\VID_03F0&PID_0168&MI_00\\7&1A2B3C4D&0&0000": {
                        "HardwareIds": [ "USB\\VID_03F0&PID_0168&REV_0210&MI_00", "USB\\VID_03F0&PID_0168&MI_00" ] },
                    "HID\\VID_03F0&PID_0D66&COL01\\8&2B3C4D5E&0&0000": {
                        "HardwareIds": [ "HID\\VID_03F0&PID_0D66&REV_0105&COL01" ], "DriverVersion": "1.0.3.7" },
                    "PCI\\VEN_8086&DEV_24F3&SUBSYS_00108086&REV_3A\\4&3C4D5E6F&0&00E4": {
                        "HardwareIds": [ "PCI\\VEN_8086&DEV_24F3&SUBSYS_00108086&REV_3A" ], "DriverVersion": "20.70.32.1" }
                }
                """);

            string result = await Run("/UnifiedCommunications");

            Assert.Contains("Audio DSP FW : 0210", result);
            Assert.Contains("Cap Touch FW : 0105", result);
            // No listed device matches this component, so the run prints "not found" rather than
            // leaving the value empty.
            Assert.Contains("CORC Touch FW : not found", result);
            Assert.Contains("HPCK_SRS : 1.0.3.7", result);
            Assert.Contains("WLAN : 20.70.32.1", result);
        }

        [Fact]
        public async Task DeviceWithoutDriverVersionGetsAnEmptyVersion()
        {
            // This device has a hardware id but no DriverVersion property.
            Describe("devices.json", """
                { "USB\\VID_17E9&PID_4301\\5&4D5E6F70&0&2": { "HardwareIds": [ "USB\\VID_17E9&PID_4301&REV_0100" ] } }
                """);

            string result = await Run("/UnifiedCommunications");

            // The label must be followed directly by a line break, with either CRLF or LF
            // accepted, so any non-empty version text makes the match fail.
            Assert.Matches(@"Displaylink Wireless : \r?\n", result);
        }
    }
}
