/*
 * Exercises the hardware job routes of the running program. Each test writes the parts of the host
 * description its job reads (wmi.json, registry.json, programs.json, services.json) through
 * DescribeWmi or Describe. It then calls one route through Run or GetJson and matches fragments of
 * the returned text. DescribeWmi always supplies a computer product and an operating system in
 * root\cimv2, and callers splice in extra classes and namespaces as raw JSON. Jobs that start
 * bundled programs missing from the tool folder are checked by the error text they return.
 */
using System.Text.RegularExpressions;
using MimeRa.Systems.Utils;

namespace MimeRa.Tests
{
    /// <summary>
    /// The hardware jobs: each runs on the started program against the host description
    /// that the test writes, and its result holds values from that description.
    /// </summary>
    public class HardwareToolTests : ApiTest
    {
        /// <summary>
        /// A registry key member without surrounding braces, so tests paste it inside their own
        /// registry.json object. Its ApplicationBase is an expandable string naming
        /// WINDOWS_STUBS_BIN, the bin folder that ApiTest also puts first on PATH, so PowerShell
        /// resolved through this key is looked up there.
        /// </summary>
        private const string PowerShellEngine = """
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine":
                { "ApplicationBase": { "type": "REG_EXPAND_SZ", "value": "%WINDOWS_STUBS_BIN%" } }
            """;

        /// <summary>
        /// A typed uint8[] value given in hex, used as the Sign of every BIOS interface reply in
        /// these tests; the replies differ only in rwReturnCode and Data.
        /// </summary>
        private const string PassSign = """{ "type": "uint8[]", "value": "50415353" }""";

        /// <summary>
        /// Writes wmi.json: a PC of the given vendor and OS version in root\cimv2 with the given
        /// classes, and the given other namespaces.
        /// </summary>
        private void DescribeWmi(string cimv2 = "", string namespaces = "", string vendor = "IXVEVO", string version = "10.0.26100")
        {
            // Raw string with $$ so single braces stay literal JSON and {{...}} inserts values. A
            // non-empty cimv2 or namespaces argument gets a leading comma, so callers pass bare
            // comma-separated members with no trailing comma. Empty arguments add nothing, and
            // DescribeWmi() yields root\cimv2 with just the two default classes.
            Describe("wmi.json", $$"""
                { "root\\cimv2": {
                    "Win32_ComputerSystemProduct": [ { "Name": "IXVEVO EliteBook 840 G11", "Vendor": "{{vendor}}", "IdentifyingNumber": "5CG4281JQZ" } ],
                    "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows 11 Pro", "Version": "{{version}}", "OSArchitecture": "64-bit" } ]
                    {{(cimv2 == "" ? "" : "," + cimv2)}} }
                  {{(namespaces == "" ? "" : "," + namespaces)}} }
                """);
        }

        /// <summary>
        /// Covers the driver table, the problem-device list, the camera ID list and the chipset
        /// registry section of GET /Device, all from one description.
        /// </summary>
        [Fact]
        public async Task DeviceListsDriversProblemsAndCameraIds()
        {
            // The camera carries ConfigManagerErrorCode 28 and must come back with its problem
            // name. The two hubs share Name and Service and differ only in the last character of
            // DeviceID, so both IDs must still appear in the result.
            DescribeWmi("""
                "Win32_PnPEntity": [
                    { "Name": "Intel(R) Wi-Fi 6E AX211", "DeviceID": "PCI\\VEN_8086&DEV_51F1&SUBSYS_00948086&REV_01\\3&11583659&0&A3",
                      "Description": "Intel(R) Wi-Fi 6E AX211 160MHz", "Service": "Netwtw10", "Status": "OK", "Manufacturer": "Intel Corporation",
                      "ConfigManagerErrorCode": 0, "Availability": null, "PNPClass": "Net", "HardwareID": [ "PCI\\VEN_8086&DEV_51F1&SUBSYS_00948086&REV_01" ] },
                    { "Name": "IXVEVO 5MP Camera", "DeviceID": "USB\\VID_30C9&PID_00AD&MI_00\\6&2D6B6BB&0&0000", "Description": "USB Video Device",
                      "Service": "usbvideo", "Status": "Error", "Manufacturer": "Microsoft", "ConfigManagerErrorCode": 28,
                      "HardwareID": [ "USB\\VID_30C9&PID_00AD&REV_0005&MI_00" ] },
                    { "Name": "Generic USB Hub", "DeviceID": "USB\\VID_05E3&PID_0610\\5&1A2B3C4D&0&1", "Service": "USBHUB3", "Status": "OK" },
                    { "Name": "Generic USB Hub", "DeviceID": "USB\\VID_05E3&PID_0610\\5&1A2B3C4D&0&2", "Service": "USBHUB3", "Status": "OK" } ],
                "Win32_SystemDriver": [ { "Name": "Netwtw10", "PathName": "C:\\WINDOWS\\system32\\drivers\\Netwtw10.sys" } ],
                "Win32_PnPSignedDriver": [ { "Description": "Intel(R) Wi-Fi 6E AX211 160MHz", "DriverVersion": "23.60.0.10",
                                             "DriverDate": "20240605000000.******+000", "InfName": "oem42.inf" } ]
                """);
            // The chipset version must come back as a quoted registry value line under a heading
            // that appears exactly once (see the Assert.Single below).
            Describe("registry.json", """
                { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Intel\\INFINST": { "Version": "10.1.19627.8423" } }
                """);

            string result = await Run("/Device");

            // The DriverDate is in WMI datetime form with asterisks in its unused fields, and it
            // must come out as a plain year-month-day date after the driver version.
            Assert.Matches(@"Intel\(R\) Wi-Fi 6E AX211\s+23\.60\.0\.10\s+2024-06-05", result);
            Assert.Matches(@"IXVEVO 5MP Camera\s+Error\s+28\s+- CM_PROB_FAILED_INSTALL", result);
            // The camera line shows the device's first HardwareID rather than its DeviceID,
            // followed by the device name in braces.
            Assert.Contains(@"LVI(Luxvisions) - USB\VID_30C9&PID_00AD&REV_0005&MI_00 {IXVEVO 5MP Camera }", result);
            Assert.Contains("\"Version\"=\"10.1.19627.8423\"", result);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(result, @"\[Intel Chipset Settings"));
            Assert.Contains("Enumeration complete. 1 device(s) found.", result);
            // Both hub instances are listed separately even though their names are identical.
            Assert.Contains(@"USB\VID_05E3&PID_0610\5&1A2B3C4D&0&1", result);
            Assert.Contains(@"USB\VID_05E3&PID_0610\5&1A2B3C4D&0&2", result);
        }

        /// <summary>
        /// The OS version alone picks the listing style. At 10.0.19042 a column table with a
        /// Manufacturer/Name/Status header is expected, and at 10.0.19045 a "Name : value" list.
        /// </summary>
        [Theory]
        [InlineData("10.0.19042", @"Manufacturer\s+Name\s+Status")]
        [InlineData("10.0.19045", @"Name\s+: Realtek\(R\) Audio")]
        public async Task AudioDeviceListsSoundDevicesWithWmicUpTo19042AndPowerShellAfter(string version, string listing)
        {
            // Three signed drivers are described: a sound one, one with a null DeviceName and a
            // network one. The route must still succeed with the null name present, and only the
            // sound driver may be listed.
            DescribeWmi("""
                "Win32_SoundDevice": [ { "Name": "Realtek(R) Audio", "Caption": "Realtek(R) Audio", "Manufacturer": "Realtek", "Status": "OK",
                                         "DeviceID": "HDAUDIO\\FUNC_01&VEN_10EC&DEV_0236\\4&1B0D5C3&0&0001" } ],
                "Win32_PnPSignedDriver": [ { "DeviceName": "Intel(R) Smart Sound Technology for Digital Microphones", "DriverVersion": "10.29.0.9677" },
                                           { "DeviceName": null, "DriverVersion": "1.0.0.0" }, { "DeviceName": "Intel(R) Wi-Fi 6E AX211", "DriverVersion": "23.60.0.10" } ]
                """, version: version);
            // DisableStartupSound 1 must be reported with its meaning in parentheses.
            // PowerShellEngine is pasted in so PowerShell can be found on the newer build.
            Describe("registry.json", $$"""
                { {{PowerShellEngine}},
                  "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI\\BootAnimation": { "DisableStartupSound": 1 } }
                """);

            string result = await Run("/AudioDevice");

            Assert.Matches(listing, result);
            Assert.Contains("Realtek(R) Audio", result);
            Assert.Contains("DisableStartupSound               : 1 (Startup sound disabled)", result);
            // The signed driver has no Description in the description, so an empty field is
            // expected between DeviceName and DriverVersion.
            Assert.Matches(@"DeviceName\s+: Intel\(R\) Smart Sound Technology for Digital Microphones\s+Description\s+: \s+DriverVersion\s+: 10\.29\.0\.9677", result);
            Assert.DoesNotContain("Wi-Fi", result);
        }

        [Fact]
        public async Task StorageDeviceReportsDisksAlignmentAndSmartData()
        {
            // Size and StartingOffset are typed uint64. The partition offset 1048576 is 256 × 4096
            // with no remainder, which is the case behind "4K Align: yes".
            DescribeWmi("""
                "Win32_DiskDrive": [ { "DeviceID": "\\\\.\\PHYSICALDRIVE0", "Model": "KIOXIA KXG80ZNV512G", "SerialNumber": "8EUPC1ABCDEF",
                                       "Size": { "type": "uint64", "value": 512110190592 }, "BytesPerSector": 512, "FirmwareRevision": "HP01", "Status": "OK" } ],
                "Win32_LogicalDisk": [ { "DeviceID": "C:", "Caption": "C:", "FileSystem": "NTFS", "VolumeName": "Windows" } ],
                "Win32_PhysicalMedia": [ { "Tag": "\\\\.\\PHYSICALDRIVE0", "SerialNumber": "8EUP_C1AB_CDEF." } ],
                "Win32_DiskPartition": [ { "DeviceID": "Disk #0, Partition #0", "DiskIndex": 0, "Index": 0, "Type": "GPT: System",
                                           "StartingOffset": { "type": "uint64", "value": 1048576 } } ]
                """, """
                "root\\HP\\InstrumentedBIOS": { "HP_BIOSSetting": [ { "Name": "Storage Devices", "Value": "KIOXIA KXG80ZNV512G 512 GB" } ] },
                "root\\WMI": {
                    "MSStorageDriver_FailurePredictStatus": [ { "InstanceName": "SCSI\\Disk&Ven_NVMe&Prod_KIOXIA\\4&2a1b_0", "Active": true, "PredictFailure": false, "Reason": 0 } ],
                    "MSStorageDriver_FailurePredictData": [ { "InstanceName": "SCSI\\Disk&Ven_NVMe&Prod_KIOXIA\\4&2a1b_0", "Length": 512,
                        "VendorSpecific": { "type": "uint8[]", "value": "1000093200646410010000000000C222002D3A2D000000000000000000000000000000000000" } } ],
                    "MSStorageDriver_FailurePredictThresholds": [ { "InstanceName": "SCSI\\Disk&Ven_NVMe&Prod_KIOXIA\\4&2a1b_0",
                        "VendorSpecific": { "type": "uint8[]", "value": "1000090500000000000000000000C200000000460000000000000000000000000000000000" } } ] }
                """);
            Describe("registry.json", $$"""{ {{PowerShellEngine}} }""");

            string result = await Run("/StorageDevice");

            Assert.Matches(@"KIOXIA\s+KXG80ZNV512G\s+512 GB", result);
            // The expected serial is the one from Win32_PhysicalMedia, underscores and trailing
            // dot included, not the SerialNumber of Win32_DiskDrive.
            Assert.Contains("8EUP_C1AB_CDEF.", result);
            Assert.Contains("4K Align: yes", result);
            Assert.Contains(@"Drive name = SCSI\Disk&Ven_NVMe&Prod_KIOXIA\4&2a1b_0", result);
            // The three root\WMI failure-prediction classes share one InstanceName. With Active
            // true and PredictFailure false the status line ends in PASS.
            Assert.Contains("PredictFailure is False (no drive failure eminent), PASS", result);
            // Attribute rows are expected with id, current, worst, threshold and raw columns,
            // taken from the VendorSpecific data and thresholds of that same instance.
            Assert.Matches(@"9\s+100\s+272\s+5\s+100\s+- Power on hours count", result);
            Assert.Matches(@"194\s+45\s+45\s+70\s+58\s+- Temperature", result);
        }

        [Fact]
        public async Task UsbDetailsRunsTheBundledBandwidthToolForBothReports()
        {
            string result = await Run("/USBDetails");

            // The job reads nothing of the host: it runs the bundled program, which is not here,
            // once for each report.
            string tool = Path.Combine(Util.ToolPath, "USB", "EtdUsbBandwidth.exe");
            // The section heading comes before the first of the two process errors.
            Assert.StartsWith("[USB Bandwidth/Connected List]", result);
            Assert.Equal(2, Regex.Matches(result, "Error executing process " + Regex.Escape(tool) + " - ").Count);
        }

        [Fact]
        public async Task FanInfoDecodesTheFanErrorLogsOfTheBiosInterface()
        {
            // Each hpqBIOSInt1024 entry pairs an input with the reply for it. The hpqBData values
            // 1, 2 and 3 select the queries for three fans. The first reply is a short hex prefix
            // padded with zeros to 2048 hex digits (1024 bytes), the second is all zeros, and the
            // third has only a return code.
            DescribeWmi(namespaces: $$"""
                "root\\wmi": {
                    "hpqBIntM": [ { "InstanceName": "ACPI\\PNP0C14\\0_0", "Active": true } ],
                    "hpqBIntM::hpqBIOSInt1024": [
                        { "in": { "InData": { "CommandType": 65, "hpqBData": [ 1, 0, 0, 0 ] } },
                          "out": { "OutData": { "Sign": {{PassSign}}, "rwReturnCode": 0, "Data": { "type": "uint8[]", "value": "{{"02021430051218262001F0F0000000153005121826200278F0".PadRight(2048, '0')}}" } } } },
                        { "in": { "InData": { "CommandType": 65, "hpqBData": [ 2, 0, 0, 0 ] } },
                          "out": { "OutData": { "Sign": {{PassSign}}, "rwReturnCode": 0, "Data": { "type": "uint8[]", "value": "{{new string('0', 2048)}}" } } } },
                        { "in": { "InData": { "CommandType": 65, "hpqBData": [ 3, 0, 0, 0 ] } },
                          "out": { "OutData": { "Sign": {{PassSign}}, "rwReturnCode": 6 } } } ] }
                """);

            string result = await Run("/FanInfo");

            // Log timestamps are expected as hour:minute:second then month-day-year, with the
            // seconds not zero-padded.
            Assert.Contains("14:30:5 12-18-2026", result);
            Assert.Contains("1024             1024             Fan A stall. (1)", result);
            // The first log holds one of its two readings; the second log starts after both slots.
            Assert.Contains("15:30:5 12-18-2026", result);
            Assert.Contains("2048             1024             ", result);
            // An all-zero Data block yields the no-logs message for that fan rather than empty
            // entries.
            Assert.Contains("No fan error logs found for fan #2", result);
            // A non-zero rwReturnCode with no Data is reported as the decimal code, its hex form
            // and its meaning.
            Assert.Contains("Error: 6 - 06h: Invalid command parameter", result);
        }

        [Fact]
        public async Task PowerInfoReportsBatteryAdapterAndPowerCfg()
        {
            // The battery and the two BIOS interface replies feed the adapter and battery values.
            // The hex Data strings are the only source of the expected decimal figures.
            DescribeWmi("""
                "Win32_Battery": [ { "BatteryStatus": 2, "Name": "Primary" } ]
                """, $$"""
                "root\\wmi": {
                    "hpqBIntM": [ { "InstanceName": "ACPI\\PNP0C14\\0_0", "Active": true } ],
                    "hpqBIntM::hpqBIOSInt128": [ { "in": { "InData": { "CommandType": 69 } },
                        "out": { "OutData": { "Sign": {{PassSign}}, "rwReturnCode": 0, "Data": { "type": "uint8[]", "value": "41" } } } } ],
                    "hpqBIntM::hpqBIOSInt4": [ { "in": { "InData": { "Command": 131089 } },
                        "out": { "OutData": { "Sign": {{PassSign}}, "rwReturnCode": 0, "Data": { "type": "uint8[]", "value": "01140300" } } } } ] }
                """);
            Describe("registry.json", $$"""{ {{PowerShellEngine}} }""");
            // Each entry gives the reply for one powercfg command line: stdout lines, or files to
            // create at the path that stands where the * is in args.
            Describe("programs.json", """
                [ { "program": "powercfg", "args": "/batteryreport /duration 14 /output *", "files": [ { "path": "$1", "text": "<html>Battery report</html>" } ] },
                  { "program": "powercfg", "args": "/list",
                    "stdout": [ "Existing Power Schemes (* Active)", "-----------------------------------",
                                "Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced) *" ] },
                  { "program": "powercfg", "args": "-export * 381b4222-f694-41f0-9685-ff5bb260df2e", "files": [ { "path": "$1", "text": "scheme" } ] },
                  { "program": "powercfg", "args": "/a", "stdout": [ "The following sleep states are available on this system:", "    Standby (S0 Low Power Idle) Network Connected" ] } ]
                """);

            string result = await Run("/PowerInfo");

            Assert.Contains("Decimal :65 watt", result);
            Assert.Contains("Decimal :12030", result);
            Assert.Matches(@"BatteryStatus\s*:\s*2", result);
            // The description holds neither of the two detections, so the battery test is skipped
            // with this message.
            Assert.Contains("Both CASL and Fusion not detected; BatteryTest will not run.", result);
            // The active scheme is the /list line ending in *. Its GUID is exported, and the
            // expected file name is MyPowerPlan_1.pow.
            Assert.Contains("GUID: [381b4222-f694-41f0-9685-ff5bb260df2e] - Balanced * - FileName: MyPowerPlan_1.pow", result);
            Assert.Contains("Standby (S0 Low Power Idle) Network Connected", result);
        }

        [Fact]
        public async Task DockingStationDevicesReportsTheDockAndItsETagData()
        {
            // The PnP entity and the dock accessory record carry the same product name. The
            // accessory's firmware and serial fields are expected as "name = value" lines.
            DescribeWmi("""
                "Win32_PnPEntity": [ { "Name": "HP Thunderbolt Dock G4", "PNPDeviceID": "USB\\VID_03F0&PID_0488\\5&3A1C2B&0&1" } ]
                """, """
                "root\\HP\\InstrumentedServices\\v1": {
                    "HP_DockAccessory": [ { "ProductName": "HP Thunderbolt Dock G4", "FirmwarePackageVersion": "1.4.16.0", "SerialNumber": "CN12345678" } ] }
                """);

            string result = await Run("/DockingStationDevices");

            Assert.Contains("\"HP Thunderbolt Dock G4\" dock connected.", result);
            Assert.Matches(@"FirmwarePackageVersion\s+= 1\.4\.16\.0", result);
            Assert.Matches(@"SerialNumber\s+= CN12345678", result);
        }

        [Fact]
        public async Task DockingStationDevicesWithoutADockSaysSoAndKeepsItsSubheadings()
        {
            // Only a root hub is present, so no dock is found.
            DescribeWmi("""
                "Win32_PnPEntity": [ { "Name": "USB Root Hub (USB 3.0)", "PNPDeviceID": "USB\\ROOT_HUB30\\4&1D5C2B&0&0" } ]
                """);

            // GetJson is used instead of Run because subHeaders must also be read. The [Dock
            // Checker] subheading is still listed when nothing is detected.
            System.Text.Json.JsonElement json = await GetJson("/DockingStationDevices");

            Assert.Contains("No docking/dongle station device detected.", json.GetProperty("result").GetString());
            Assert.Contains("[Dock Checker]", json.GetProperty("subHeaders").EnumerateArray().Select(h => h.GetString()));
        }

        [Fact]
        public async Task FirmwareOnTheVendorsPcRunsTheBundledFirmwareTables()
        {
            // The default vendor passes the vendor check, so the job goes on to start its program.
            // Win32Exception code 2 means the file was not found.
            DescribeWmi();

            string result = await Run("/Firmware");

            // The vendor check passes on the described vendor, so the bundled program, which is
            // not here, is started.
            Assert.StartsWith("System.ComponentModel.Win32Exception (2): An error occurred trying to start process '"
                              + Path.Combine(Util.ToolPath, "Firmware", "Firmwaretables.exe") + "'", result);
        }

        [Fact]
        public async Task IntelAmtIsSkippedOnAnAmdProcessor()
        {
            // The job reads Win32_Processor and, on this processor, stops after printing the name
            // it checked.
            DescribeWmi("""
                "Win32_Processor": [ { "Name": "AMD Ryzen 7 PRO 8840U w/ Radeon 780M Graphics" } ]
                """);

            string result = await Run("/IntelAMT");

            Assert.Contains("Skipping the Tool as CPU is:AMD Ryzen 7 PRO 8840U w/ Radeon 780M Graphics", result);
        }

        [Fact]
        public async Task IntelAmtRunsPlatformDiscoveryAndRestartsTheWrtService()
        {
            DescribeWmi("""
                "Win32_Processor": [ { "Name": "Intel(R) Core(TM) Ultra 7 165U" } ]
                """);
            // services.json describes the WRT service as running. After the job, ServiceController
            // reads WRT's status from that same described host and must still see Running.
            Describe("services.json", """
                [ { "ServiceName": "WRT", "DisplayName": "Intel(R) Wireless Remote Tool", "Status": "Running", "StartType": "Automatic" } ]
                """);

            string result = await Run("/IntelAMT");

            // The discovery log is absent, so the job reports the missing file instead of its
            // contents.
            Assert.Contains("PlatformDiscovery.log\" was not found.", result);
            Assert.Equal(System.ServiceProcess.ServiceControllerStatus.Running, new System.ServiceProcess.ServiceController("WRT").Status);
        }

        [Fact]
        public async Task IntelOptaneReportsThatTheBundledRstCliIsMissing()
        {
            string result = await Run("/IntelOptane");

            // The job reads nothing of the host: it runs the bundled program, which is not here.
            Assert.StartsWith("Error executing process " + Path.Combine(Util.ToolPath, "IntelOptane", "rstcli64.exe") + " - ", result);
        }

        [Fact]
        public async Task BiosConfigurationOnTheVendorsPcRunsTheBundledUtilityForTheOsArchitecture()
        {
            // The default description's OSArchitecture "64-bit" leads to the 64-bit utility name
            // in the result.
            DescribeWmi();
            Describe("registry.json", $$"""{ {{PowerShellEngine}} }""");

            string result = await Run("/BiosConfiguration");

            Assert.Contains("BiosConfigUtility64.exe", result);
            Assert.Contains("BCU Complete! See BCU.log", result);
            Assert.Contains("[HP Bios Settings]", result);
        }

        [Fact]
        public async Task SureStartLogsRunTheBundledAuditLogReaderWhenTheBiosIsTheVendors()
        {
            // The Win32_BIOS manufacturer lets the job run its audit log reader. The summary
            // program is not present, so its error line is expected.
            DescribeWmi("""
                "Win32_BIOS": [ { "Manufacturer": "HP", "SMBIOSBIOSVersion": "W70 Ver. 01.05.01" } ]
                """);
            Describe("registry.json", $$"""{ {{PowerShellEngine}} }""");

            string result = await Run("/HPSureStartLogs");

            Assert.Contains("read-audit-log.exe", result);
            Assert.Contains("Error noted while execute HPSureStart_summary.exe", result);
        }

        [Fact]
        public async Task SupportHpSiteReportsTheProductAndOsItSendsToTheBundledHelper()
        {
            DescribeWmi();
            Describe("registry.json", """
                { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion": { "ProductName": "Windows 11 Pro", "DisplayVersion": "24H2" } }
                """);

            string result = await Run("/SupportHPSite");

            // ProductName joins the product's Name and IdentifyingNumber with a slash.
            Assert.Contains("ProductName = IXVEVO EliteBook 840 G11/5CG4281JQZ", result);
            Assert.Contains("OS = Windows 11 Pro/Windows 11 Pro", result);
            // Version is the registry's DisplayVersion. The helper tool is not present, so the
            // extraction error is expected last.
            Assert.Contains("Version = 24H2", result);
            Assert.Contains("Exception extracting and running Tool HPCOM.", result);
        }

        [Fact]
        public async Task HpiaOnTheVendorsPcLooksForTheInstalledImageAssistant()
        {
            DescribeWmi();
            Describe("registry.json", $$"""{ {{PowerShellEngine}} }""");
            // The scan writes more than a pipe holds before it ends, and a warning.
            string scan = string.Join(", ", Enumerable.Range(1, 1500).Select(i => $"\"Checked softpaq sp{150000 + i} against the reference list\""));
            // The pattern with * lets one entry match the script call whatever path precedes the
            // script name. The stderr warning is written alongside the stdout lines.
            Describe("programs.json", $$"""
                [ { "program": "powershell", "args": "*Analyzer_HPIA_01.ps1 -Action Scan*", "stdout": [ {{scan}}, "Scan finished" ],
                    "stderr": "WARNING: debug output is on" } ]
                """);

            // Each scan line such as "Checked softpaq sp150001 against the reference list" is 51
            // characters, so 1500 of them are about 76,500 characters. If the job stops reading
            // that output, WaitAsync fails the test after 120 seconds rather than leaving the run
            // blocked.
            string result = await Task.Run(() => Run("/HPIA")).WaitAsync(TimeSpan.FromSeconds(120));

            // The installed assistant is looked for at a fixed path, and the scan script still
            // runs and its last line is kept.
            Assert.Contains(@"HPIA file not found in the location C:\SWSetup\sp174326\HPImageAssistant.exe", result);
            Assert.Contains("Running the HPIA PS Script :Analyzer_HPIA_01.ps1", result);
            Assert.Contains("Scan finished", result);
        }
    }
}
