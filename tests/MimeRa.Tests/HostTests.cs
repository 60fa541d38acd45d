using System.Text.RegularExpressions;

namespace MimeRa.Tests
{
    /// <summary>
    /// Jobs that read WMI, the registry and the event log, which the stand-in Windows host
    /// (stubs/windows/managed) answers from the description each test writes.
    /// </summary>
    public class HostTests : ApiTest
    {
        [Theory]
        [InlineData("AMD Ryzen 7 PRO 7840U w/ Radeon 780M Graphics", 8, "https://www.amd.com/en/products/specifications/processors.html")]
        [InlineData("Intel(R) Core(TM) i7-1365U", 10, "https://ark.intel.com/#@Processors")]
        [InlineData("Snapdragon(R) X Plus - X1P64100 - Qualcomm(R) Oryon(TM) CPU", 10, "https://www.qualcomm.com/products/mobile/snapdragon/laptops-and-tablets/snapdragon-x-plus")]
        public async Task CpuInformationReportsTheDescribedProcessorAndItsVendorLink(string name, int cores, string link)
        {
            Describe("wmi.json", $$"""
                { "root\\cimv2": { "Win32_Processor": [ { "Name": "{{name}}", "NumberOfCores": {{cores}}, "ThreadCount": {{2 * cores}} } ] } }
                """);

            string[] lines = (await Run("/CPUInformation")).Split('\n');

            Assert.Contains("Name                                        = " + name, lines);
            Assert.Contains("Number of Cores                             = " + cores, lines);
            Assert.Contains("Thread Count                                = " + 2 * cores, lines);
            Assert.Contains(lines, line => line.EndsWith(" found at " + link));
        }

        [Theory]
        [InlineData("Feature Byte", "Feature Byte        = 3X476J6S6b7B7H7M7T7W")]
        [InlineData("Serial Number", "Feature Byte        = ")]
        public async Task SystemSummaryFeatureByteComesOnlyFromTheBiosStringTheWhereSelects(string biosString, string expected)
        {
            Describe("wmi.json", $$"""
                { "root\\cimv2": {
                    "Win32_ComputerSystemProduct": [ { "Name": "IXVEVO ZBook", "Vendor": "IXVEVO", "IdentifyingNumber": "5CG0000001" } ],
                    "Win32_PhysicalMemory": [ { "Capacity": { "type": "uint64", "value": 17179869184 } } ],
                    "Win32_ComputerSystem": [ { "TotalPhysicalMemory": { "type": "uint64", "value": 16911433728 } } ] },
                  "root\\HP\\InstrumentedBIOS": {
                    "HPBIOS_BIOSString": [ { "Name": "{{biosString}}", "Value": "3X476J6S6b7B7H7M7T7W" } ] } }
                """);

            string[] lines = (await Run("/Computer")).Split('\n');

            Assert.Contains(expected, lines);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task OperatingSystemShowsTheImageSectionOnlyWhenTheOemKeyExists(bool oemKey)
        {
            Describe("wmi.json", """
                { "root\\cimv2": {
                    "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows 11 Enterprise", "Version": "10.0.22631", "OSArchitecture": "64-bit",
                                                 "OSLanguage": 1031, "Locale": "0407", "ServicePackMajorVersion": 0, "ServicePackMinorVersion": 0 } ],
                    "Win32_WMISetting": [ { "BuildVersion": "22621.1" } ],
                    "Win32_ComputerSystem": [ { "DNSHostName": "TEST-PC", "Domain": "mimera.test" } ] } }
                """);
            string oem = oemKey ? """
                , "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\OEM": { "BuildDate": "2026-11-02", "BuildID": "25WW4ABC" }
                """ : "";
            Describe("registry.json", $$"""
                { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion": { "DisplayVersion": "23H2", "CurrentBuildNumber": "22631", "UBR": 4602 } {{oem}} }
                """);

            string[] lines = (await Run("/OperatingSystem")).Split('\n');

            Assert.Contains("Version 23H2(OS Build 22631.4602)", lines);
            Assert.Contains("Locale                    : de-DE", lines);
            Assert.Equal(oemKey, lines.Contains("Build ID            = 25WW4ABC"));
        }

        [Fact]
        public async Task EventLogParserListsOnlyTheEventsOfTheQueriedIds()
        {
            Describe("eventlogs.json", """
                { "System": [
                    { "RecordId": 1, "Id": 6005, "TimeCreated": "2026-12-10T07:00:00Z", "ProviderName": "EventLog", "Level": 4 },
                    { "RecordId": 2, "Id": 6006, "TimeCreated": "2026-12-10T19:00:00Z", "ProviderName": "EventLog", "Level": 4 },
                    { "RecordId": 3, "Id": 6006, "TimeCreated": "2026-12-11T19:00:00Z", "ProviderName": "EventLog", "Level": 4 } ],
                  "Application": [
                    { "RecordId": 1, "Id": 1000, "TimeCreated": "2026-12-11T08:00:00Z", "ProviderName": "Application Error", "Level": 2, "Properties": [ "mimera.exe", "1.2.3" ] },
                    { "RecordId": 2, "Id": 1002, "TimeCreated": "2026-12-11T09:00:00Z", "ProviderName": "Application Hang", "Level": 2, "Properties": [ "other.exe", "9.9" ] } ] }
                """);

            string result = await Run("/EventLogParser");

            Assert.Equal(2, Regex.Matches(result, @"EventLog\s+6006").Count);
            Assert.Empty(Regex.Matches(result, @"EventLog\s+6005"));
            Assert.Matches(@"Application Error\s+1000\s+mimera\.exe\s+1\.2\.3", result);
            Assert.DoesNotContain("other.exe", result);
        }
    }
}
