using System.Text.RegularExpressions;

namespace MimeRa.Tests
{
    /// <summary>
    /// The driver store section of GET /Device: DISM's driver packages (drivers.json) whose folder
    /// is in the driver store, named after the device that uses them (devices.json, CfgMgr32.dll).
    /// </summary>
    public class DriverStoreTests : ApiTest
    {
        /// <summary>
        /// The driver store's folder on this host, as DriverStore.Run finds it.
        /// </summary>
        private static readonly string Store = Path.Combine(Environment.SystemDirectory, @"DriverStore\FileRepository");
        private readonly string package = "netwtw06.inf_amd64_" + Guid.NewGuid().ToString("N");

        public override void Dispose()
        {
            Directory.Delete(Path.Combine(Store, package));
            if (!Directory.EnumerateFileSystemEntries(Store).Any())
            {
                Directory.Delete(Store);
            }
            base.Dispose();
        }

        [Fact]
        public async Task DeviceListsTheStoredDriverPackages()
        {
            DateTime modified = new DateTime(2026, 11, 2, 10, 0, 0, DateTimeKind.Utc);
            Directory.SetLastWriteTimeUtc(Directory.CreateDirectory(Path.Combine(Store, package)).FullName, modified);
            Describe("wmi.json", """
                { "root\\cimv2": { "Win32_PnPEntity": [], "Win32_SystemDriver": [], "Win32_PnPSignedDriver": [] } }
                """);
            Describe("devices.json", """
                { "PCI\\VEN_8086&DEV_24F3\\4&3C4D5E6F&0&00E4": { "DeviceDesc": "Intel(R) Dual Band Wireless-AC 8260", "DriverInfPath": "oem7.inf" } }
                """);
            Describe("drivers.json", $$"""
                [ { "PublishedName": "oem7.inf", "OriginalFileName": "C:\\Windows\\System32\\DriverStore\\FileRepository\\{{package}}\\netwtw06.inf",
                    "ClassDescription": "Network adapters", "Version": "20.70.32.1" },
                  { "PublishedName": "oem9.inf", "OriginalFileName": "C:\\Windows\\System32\\DriverStore\\FileRepository\\removed.inf_amd64_0\\removed.inf",
                    "ClassDescription": "Cameras", "Version": "1.0.0.1" } ]
                """);

            string result = await Run("/Device");

            string section = Regex.Match(result, @"\[DriverStore Info\].*?\[Unconnected", RegexOptions.Singleline).Value;
            Assert.Matches(@"oem7\.inf +netwtw06\.inf +" + Regex.Escape(modified.ToString()) + @" +20\.70\.32\.1 +Intel\(R\) Dual Band Wireless-AC 8260 +Network adapters", section);
            // A package whose folder is not in the store is not listed.
            Assert.DoesNotContain("oem9.inf", section);
        }
    }
}
