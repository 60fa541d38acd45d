/*
 * Runs five registered tool routes of the program against host descriptions and checks fragments
 * of the text each route returns. DescribeWmi nests a namespace, a class and its instances into
 * the wmi.json shape. DescribeSmbios builds on it to place a raw byte table under the SMBIOS class
 * as a typed hex value. Each test writes its descriptions before it calls Run or the HTTP client
 * from ApiTest, and a test that describes nothing checks how a tool reports absent data.
 */
using System.Text;
using System.Text.Json;

namespace MimeRa.Tests
{
    /// <summary>
    /// The five tools that the program registers for SMBiosTable, SecurityInfo, DisplayPanelInfo,
    /// Service and SystemFileChecker.
    /// </summary>
    public class RegisteredToolsTests : ApiTest
    {
        /// <summary>
        /// The result is {nameSpace: {className: [instances]}}, so one call describes one class of
        /// one namespace. Instances may be dictionaries or anonymous objects, whose member names
        /// JsonSerializer writes as property names.
        /// </summary>
        private void DescribeWmi(string nameSpace, string className, params object[] instances)
        {
            Describe("wmi.json", JsonSerializer.Serialize(new Dictionary<string, object>
            {
                [nameSpace] = new Dictionary<string, object> { [className] = instances }
            }));
        }

        private void DescribeSmbios(byte[] table)
        {
            // Size comes from the same array as the data, so the two always agree.
            // Convert.ToHexString writes the bytes as uppercase hex pairs with no separators.
            DescribeWmi(@"root\WMI", "MSSmBios_RawSMBiosTables", new Dictionary<string, object>
            {
                ["Size"] = table.Length,
                ["SMBiosData"] = new { type = "uint8[]", value = Convert.ToHexString(table) }
            });
        }

        [Fact]
        public async Task SMBiosTableDumpsTheDescribedTableAsHexAndText()
        {
            // 20 bytes is 0x14, hence the expected header 0014h. The table fills one full 16-byte
            // row at offset 0000 and four more bytes at 0010.
            byte[] table = new byte[20];
            // The 12 ASCII bytes land at offsets 4 to 15. The first row therefore starts with four
            // zero bytes, has a dash after its eighth byte, and shows those zeros as dots in its
            // text column.
            Encoding.ASCII.GetBytes("IXVEVO Tower").CopyTo(table, 4);
            DescribeSmbios(table);

            string result = await Run("/SMBiosTable");

            Assert.Contains("SMBIOS Table Size = 0014h", result);
            Assert.Contains(" 0000 00 00 00 00 49 58 56 45-56 4F 20 54 6F 77 65 72  ....IXVEVO Tower", result);
            Assert.Contains(" 0010 00 00 00 00", result);
        }

        [Fact]
        public async Task SMBiosTableAbove32767BytesIsStillDumped()
        {
            // 40000 is above 32767, the largest signed 16-bit value, and is 9C40 in hex. The last
            // 16-byte row starts at 2499 × 16 = 39984, which is 9C30.
            DescribeSmbios(new byte[40000]);

            string result = await Run("/SMBiosTable");

            Assert.Contains("SMBIOS Table Size = 9C40h", result);
            Assert.Contains(" 9C30 00", result);
        }

        [Fact]
        public async Task SecurityInfoReportsTheTpmAndTheBitLockerPolicy()
        {
            Describe("wmi.json", """
            {
              "root\\CIMV2\\Security\\MicrosoftTpm": { "Win32_Tpm": [ { "IsActivated_InitialValue": true, "IsEnabled_InitialValue": true, "IsOwned_InitialValue": true, "ManufacturerId": 1229346816,
                "ManufacturerVersion": "7.2.1.0", "ManufacturerVersionInfo": "SLB9670", "PhysicalPresenceVersionInfo": "1.3", "SpecVersion": "2.0, 0, 1.59" } ] },
              "root\\RSOP\\Computer": { "RSOP_SecuritySettingBoolean": [ { "KeyName": "RequireAdditionalAuthenticationAtStartup", "Setting": true } ] }
            }
            """);
            // secinspect is answered, for an empty argument string, with a short sector dump. The
            // test expects a Provider line in the result next to the WMI values.
            Describe("programs.json", """
            [ { "program": "secinspect", "args": "", "stdout": [ "LBN 0 (MBR)", "", " 0000  EB 52 90 00 00 00 53 61-66 65 42 6F 6F 74 00 02  .R....SafeBoot.." ] } ]
            """);

            string result = await Run("/SecurityInfo");

            Assert.Contains(" ManufacturerVersion: 7.2.1.0", result);
            Assert.Contains(" Provider: McAfee", result);
            Assert.Contains(" SpecVersion: 2.0, 0, 1.59", result);
            Assert.Contains("RequireAdditionalAuthenticationAtStartup: True", result);
        }

        [Fact]
        public async Task SecurityInfoWithoutTpmListsNoInstance()
        {
            // With nothing described, the TPM header must still appear and no instance may be
            // listed. The absent policy is expected as False.
            string result = await Run("/SecurityInfo");

            Assert.Contains("[TPM Info]", result);
            Assert.DoesNotContain("Win32_Tpm instance", result);
            Assert.Contains("RequireAdditionalAuthenticationAtStartup: False", result);
        }

        [Fact]
        public async Task SecurityInfoAnswersAFailureWithItsMessage()
        {
            // Setting is the number 1, not a JSON boolean, so reading it as a Boolean fails. The
            // route is expected to answer 400 with the conversion message.
            DescribeWmi(@"root\RSOP\Computer", "RSOP_SecuritySettingBoolean", new { KeyName = "RequireAdditionalAuthenticationAtStartup", Setting = 1 });

            HttpResponseMessage response = await Client().GetAsync("/SecurityInfo");

            Assert.Equal(System.Net.HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("to type 'System.Boolean'", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task DisplayPanelInfoDecodesTheMonitorAndItsEdid()
        {
            // WMI gives these identifiers as arrays of character codes, so each string is sent as
            // its code points. The instance name ends in _0, which the registry key below lacks.
            DescribeWmi(@"root\WMI", "WmiMonitorID", new Dictionary<string, object>
            {
                ["InstanceName"] = @"DISPLAY\DEL4321\5&2f0a3b&0&UID4352_0",
                ["ManufacturerName"] = "DEL".Select(c => (int)c).ToArray(),
                ["ProductCodeID"] = "4321".Select(c => (int)c).ToArray(),
                ["SerialNumberID"] = "CN0X1234".Select(c => (int)c).ToArray(),
                ["YearOfManufacture"] = 2024,
                ["WeekOfManufacture"] = 12
            });
            byte[] edid = new byte[128];
            new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x10, 0xAC, 0x21, 0x43 }.CopyTo(edid, 0);
            // The first eight bytes are the fixed EDID header, and the next four hold its
            // manufacturer and product fields. Byte 17 holds the year as an offset from 1990, so
            // 34 means 2024, matching YearOfManufacture.
            edid[17] = 34;
            // The key is the instance name without _0 under Enum, followed by Device Parameters.
            // The EDID is a REG_BINARY value given as hex.
            Describe("registry.json", JsonSerializer.Serialize(new Dictionary<string, object>
            {
                [@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\DISPLAY\DEL4321\5&2f0a3b&0&UID4352\Device Parameters"] =
                    new Dictionary<string, object> { ["EDID"] = new { type = "REG_BINARY", value = Convert.ToHexString(edid) } }
            }));

            string result = await Run("/DisplayPanelInfo");

            Assert.Contains(" Manufacturer = DEL", result);
            Assert.Contains(" Product Code = 4321", result);
            Assert.Contains(" Serial Number = CN0X1234", result);
            Assert.Contains("  Manufacturer ID: DEL", result);
            Assert.Contains("  Product ID: 4321", result);
            Assert.Contains("  Year of Manufacture: 2024", result);
        }

        [Fact]
        public async Task ServiceListsTheDescribedServicesWithTheirStatus()
        {
            Describe("services.json", """
            [ { "ServiceName": "WRT", "DisplayName": "Wireless Remote Tool", "Status": "Running", "StartType": "Automatic" },
              { "ServiceName": "Spooler", "DisplayName": "Print Spooler", "Status": "Stopped", "StartType": "Manual" } ]
            """);

            string result = await Run("/Service");

            // Each row is matched as name, status and display name with any whitespace between
            // them, so column widths can change without breaking the test.
            Assert.Matches(@"Spooler\s+Stopped\s+Print Spooler", result);
            Assert.Matches(@"WRT\s+Running\s+Wireless Remote Tool", result);
        }

        [Fact]
        public async Task SystemFileCheckerReportsIntegrityViolations()
        {
            // sfc exits with 0 here, so the verdict of violations asserted below has to come from
            // its output text.
            Describe("programs.json", """
            [ { "program": "sfc", "args": "/verifyonly", "stdout": ["Beginning system scan.", "Windows Resource Protection found integrity violations."], "exitCode": 0 } ]
            """);

            string result = await Run("/SystemFileChecker");

            Assert.Contains("Windows Resource Protection found integrity violations.", result);
            Assert.Contains("Result: integrity violations found.", result);
        }
    }
}
