/*
 * Each test writes only the WMI classes its job reads into wmi.json and checks whole lines of the
 * returned report.
 */
namespace MimeRa.Tests
{
    /// <summary>
    /// Jobs that read WMI, which the stand-in Windows host (stubs/windows/managed) answers from
    /// the description each test writes.
    /// </summary>
    public class HostTests : ApiTest
    {
        [Theory]
        [InlineData("Intel(R) Core(TM) i7-1365U", 10, "https://ark.intel.com/#@Processors")]
        [InlineData("Snapdragon(R) X Plus - X1P64100 - Qualcomm(R) Oryon(TM) CPU", 10, "https://www.qualcomm.com/products/mobile/snapdragon/laptops-and-tablets/snapdragon-x-plus")]
        public async Task CpuInformationReportsTheDescribedProcessorAndItsVendorLink(string name, int cores, string link)
        {
            // ThreadCount is described as twice the cores, so both counts can be checked against
            // the inline data.
            Describe("wmi.json", $$"""
                { "root\\cimv2": { "Win32_Processor": [ { "Name": "{{name}}", "NumberOfCores": {{cores}}, "ThreadCount": {{2 * cores}} } ] } }
                """);

            // Splitting on '\n' lets Assert.Contains compare whole lines, so labels padded to
            // their fixed width must match exactly.
            string[] lines = (await Run("/CPUInformation")).Split('\n');

            Assert.Contains("Name                                        = " + name, lines);
            Assert.Contains("Number of Cores                             = " + cores, lines);
            Assert.Contains("Thread Count                                = " + 2 * cores, lines);
            // Some line must end with the link that matches the processor name: the two inline
            // cases differ in name and in expected link.
            Assert.Contains(lines, line => line.EndsWith(" found at " + link));
        }

        [Fact]
        public async Task SystemSummaryReportsTheFeatureByteOfTheBiosStrings()
        {
            // Capacity and TotalPhysicalMemory are written as typed uint64 values; 17179869184 is
            // larger than a 32-bit integer holds.
            Describe("wmi.json", """
                { "root\\cimv2": {
                    "Win32_ComputerSystemProduct": [ { "Name": "IXVEVO ZBook", "Vendor": "IXVEVO", "IdentifyingNumber": "5CG0000001" } ],
                    "Win32_PhysicalMemory": [ { "Capacity": { "type": "uint64", "value": 17179869184 } } ],
                    "Win32_ComputerSystem": [ { "TotalPhysicalMemory": { "type": "uint64", "value": 16911433728 } } ] },
                  "root\\HP\\InstrumentedBIOS": {
                    "HPBIOS_BIOSString": [ { "Name": "Feature Byte", "Value": "3X476J6S6b7B7H7M7T7W" } ] } }
                """);

            string[] lines = (await Run("/Computer")).Split('\n');

            // The Feature Byte comes from the named BIOS string in its own namespace, not from
            // root\cimv2.
            Assert.Contains("Feature Byte        = 3X476J6S6b7B7H7M7T7W", lines);
        }
    }
}
