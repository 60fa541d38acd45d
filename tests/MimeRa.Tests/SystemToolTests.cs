/*
 * Runs each system and software tool route against a host description. It asserts on the route's
 * text and, through ArchivedFiles, on the files the route archives. DescribeRegistry,
 * DescribeOsBuild and DescribeProduct assemble registry.json and wmi.json from JSON member
 * fragments, so callers pass fragments without outer braces. programs.json pairs each command line
 * a tool runs with the output or files it produces, and RunOnOtherVendor clears the vendor answer
 * for one run and then puts it back. Paired tests cover both sides of a branch: vendor or not,
 * build up to or above 19042, and two console code pages.
 */
using System.Text.Json;
using MimeRa.Systems.Utils;

namespace MimeRa.Tests
{
    /// <summary>
    /// The system and software jobs: each runs on the started program against a host
    /// description the test writes, and its result holds values of that description.
    /// </summary>
    public class SystemToolTests : ApiTest
    {
        /// <summary>
        /// The PowerShell engine key that the tools read powershell.exe's folder from, pointing at
        /// the stand-in programs.
        /// </summary>
        private const string PowerShellKey = """
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1": { "Install": 1 },
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine":
                { "ApplicationBase": { "type": "REG_EXPAND_SZ", "value": "%WINDOWS_STUBS_BIN%" } }
            """;

        /// <summary>
        /// The archive that a job adds files to is named by this serial number.
        /// </summary>
        private const string Product = """
            "Win32_ComputerSystemProduct": [ { "IdentifyingNumber": "CZC1234567", "Vendor": "Contoso" } ]
            """;

        private void DescribeProduct()
        {
            // Product is a bare member, so it is wrapped in the cimv2 namespace and an outer
            // object. Each backslash is doubled once for C# and once more for JSON.
            Describe("wmi.json", "{ \"root\\\\cimv2\": { " + Product + " } }");
        }

        private void DescribeRegistry(string keys = "")
        {
            // keys is appended after a comma only when it is not empty. A call without keys
            // therefore still gives valid JSON holding just the PowerShell keys.
            Describe("registry.json", "{" + PowerShellKey + (keys == "" ? "" : "," + keys) + "}");
        }

        private void DescribeOsBuild(string version, string more = "")
        {
            // more is pasted right after Product inside the cimv2 object. It must therefore start
            // with a comma, as QuickFixes and every fragment passed here do.
            Describe("wmi.json", "{ \"root\\\\cimv2\": { \"Win32_OperatingSystem\": [ { \"Version\": \"" + version + "\", \"OSArchitecture\": \"64-bit\" } ], " + Product + more + " } }");
        }

        /// <summary>
        /// The vendor check keeps a positive answer for the whole process, so a test of another
        /// vendor sets that answer aside while it runs.
        /// </summary>
        private async Task<string> RunOnOtherVendor(string route)
        {
            // The value is kept as text and written back only when it is not empty. A run that
            // found nothing stored leaves the setting false afterwards.
            string kept = Util.GetStringConfigSetting("IsHPComputer");
            Util.SetBoolConfigSetting("IsHPComputer", false);
            try
            {
                return await Run(route);
            }
            finally
            {
                if (kept != string.Empty)
                {
                    Util.SetStringConfigSetting("IsHPComputer", kept);
                }
            }
        }

        private static List<string> ArchivedFiles(JsonElement json)
        {
            JsonElement files = json.GetProperty("logFilePaths");
            // A logFilePaths that is not an array gives an empty list. Backslashes become slashes
            // so assertions can use forward-slash paths.
            return files.ValueKind == JsonValueKind.Array ? files.EnumerateArray().Select(f => f.GetString().Replace('\\', '/')).ToList() : new List<string>();
        }

        /// <summary>
        /// Capacities are typed uint64 because they exceed the 32-bit range. Two modules of 2^33
        /// bytes make the 16 GB installed, and TotalPhysicalMemory 16642998272 / 2^30 = 15.5 gives
        /// the usable figure.
        /// </summary>
        private const string SummaryWmi = """
            "Win32_PhysicalMemory": [ { "Capacity": { "type": "uint64", "value": 8589934592 } }, { "Capacity": { "type": "uint64", "value": 8589934592 } } ],
            "Win32_ComputerSystem": [ { "TotalPhysicalMemory": { "type": "uint64", "value": 16642998272 } } ],
            "Win32_OperatingSystem": [ { "Version": "10.0.22631", "LastBootUpTime": "20261218071502.500000+000" } ]
            """;

        [Fact]
        public async Task ComputerSummarisesAnHPSystemWithItsWarranty()
        {
            // The shared memory and OS members are appended after the product class, and string
            // concatenation closes both braces.
            Describe("wmi.json", """
                { "root\\cimv2": {
                    "Win32_ComputerSystemProduct": [ { "Name": "IXVEVO ProBook 450 G10", "IdentifyingNumber": "5CD3141XYZ", "Vendor": "IXVEVO" } ],
                """ + SummaryWmi + "} }");
            // FwPostTIME 4321 is expected as 4.321 seconds, so it is read as milliseconds.
            DescribeRegistry("""
                "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power": { "FwPostTIME": 4321 }
                """);
            // powershell is answered three times: for the module listing, the warranty query and
            // the Secure Boot db check. The True of the last check gives the enabled line.
            Describe("programs.json", """
                [ { "program": "systeminfo", "args": "", "stdout": [ "Host Name:                 PROBOOK-7", "OS Name:                   Microsoft Windows 11 Pro" ] },
                  { "program": "powershell", "args": "Get-Module HP.ClientManagement", "stdout": [
                    "ModuleType Version    Name                 ExportedCommands",
                    "---------- -------    ----                 ----------------",
                    "Script     1.8.6      HP.ClientManagement  {Get-HPWarrantyInfo}" ] },
                  { "program": "powershell", "args": "Get-HPWarrantyInfo", "stdout": "Warranty end date : 2027-05-31\r\n" },
                  { "program": "powershell", "args": "*(Get-SecureBootUEFI db).bytes) -match 'Microsoft Corporation UEFI CA 2011'", "stdout": "True\r\n" } ]
                """);

            string result = await Run("/Computer");

            Assert.Contains("Product Name        = IXVEVO ProBook 450 G10", result);
            Assert.Contains("Total Memory        = 16 GB (15.5 GB usable)", result);
            Assert.Contains("Last BIOS Boot Time = 4.321 seconds", result);
            // The serial number is expected in SerialNumber= form in the vendor's tracking line.
            Assert.Contains("SerialNumber=5CD3141XYZ", result);
            Assert.Contains("Warranty end date : 2027-05-31", result);
            Assert.Contains("Host Name:                 PROBOOK-7", result);
            Assert.Contains("Microsoft 3rd Party UEFI CA is enabled", result);
        }

        [Fact]
        public async Task ComputerLeavesOutTheHPPartsOnAnotherVendor()
        {
            Describe("wmi.json", """
                { "root\\cimv2": {
                    "Win32_ComputerSystemProduct": [ { "Name": "Contoso Book", "IdentifyingNumber": "CT-1", "Vendor": "Contoso" } ],
                """ + SummaryWmi + "} }");
            DescribeRegistry();
            // Only the Secure Boot check is described, and its False is expected as the disabled
            // line.
            Describe("programs.json", """
                [ { "program": "powershell", "args": "*(Get-SecureBootUEFI db).bytes) -match 'Microsoft Corporation UEFI CA 2011'", "stdout": "False\r\n" } ]
                """);

            string result = await RunOnOtherVendor("/Computer");

            Assert.Contains("Product Name        = Contoso Book", result);
            // In place of the vendor-only sections, the report carries explanatory lines and no
            // warranty section.
            Assert.Contains("SN Tracking         = Link not available for non-HP devices", result);
            Assert.Contains("Bios Credential Set = None (non-HP device)", result);
            Assert.DoesNotContain("[HP Warranty Info]", result);
            Assert.Contains("Microsoft 3rd Party UEFI CA is disabled", result);
        }

        [Fact]
        public async Task OperatingSystemReportsCaptionBuildAndLocale()
        {
            // Locale is given as a hex string and the service pack versions as typed uint16, as
            // WMI returns them.
            Describe("wmi.json", """
                { "root\\cimv2": {
                    "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows 11 Enterprise", "Version": "10.0.22631", "OSArchitecture": "64-bit",
                        "OSLanguage": 1031, "Locale": "0407",
                        "ServicePackMajorVersion": { "type": "uint16", "value": 0 }, "ServicePackMinorVersion": { "type": "uint16", "value": 0 } } ],
                    "Win32_WMISetting": [ { "BuildVersion": "22621.1" } ],
                    "Win32_ComputerSystem": [ { "DNSHostName": "ws-0815", "Domain": "contoso.test" } ] } }
                """);
            // Display version, build, UBR and edition come from CurrentVersion; build date and ID
            // come from its OEM subkey.
            Describe("registry.json", """
                { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion":
                    { "DisplayVersion": "23H2", "CurrentBuildNumber": "22631", "UBR": 4602, "EditionID": "Enterprise" },
                  "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\OEM": { "BuildDate": "2026-11-02", "BuildID": "25WW4ABC" } }
                """);

            string result = await Run("/OperatingSystem");

            // The heading drops "Microsoft " from the caption and is underlined with one dash per
            // character: 21 dashes for "Windows 11 Enterprise".
            Assert.Contains("Windows 11 Enterprise\n---------------------", result);
            // The build joins CurrentBuildNumber and UBR, so 22631 and 4602 give 22631.4602, after
            // DisplayVersion 23H2.
            Assert.Contains("Version 23H2(OS Build 22631.4602)", result);
            // Locale 0407, read as a hex LCID, gives the culture name de-DE.
            Assert.Contains("Locale                    : de-DE", result);
            Assert.Contains("Domain                    : contoso.test", result);
            Assert.Contains("EditionID                 : Enterprise", result);
            Assert.Contains("Build ID            = 25WW4ABC", result);
        }

        [Fact]
        public async Task CPUInformationLinksTheVendorOfTheProcessorName()
        {
            // Only the processor class is described; the vendor inside its name chooses which
            // specification link is printed.
            Describe("wmi.json", """
                { "root\\cimv2": { "Win32_Processor": [ { "Name": "AMD Ryzen 7 PRO 7840U w/ Radeon 780M Graphics", "NumberOfCores": 8, "MaxClockSpeed": 3301 } ] } }
                """);

            string result = await Run("/CPUInformation");

            Assert.Contains("Number of Cores                             = 8", result);
            Assert.Contains("Maximum Clock Speed                         = 3301", result);
            Assert.Contains("AMD CPU Specifications can be found at", result);
            // The other vendor's link must be absent, so exactly one link is chosen.
            Assert.DoesNotContain("Intel CPU", result);
        }

        [Fact]
        public async Task MemoryInformationListsArraysAndModules()
        {
            // MaxCapacity 67108864 counts kilobytes: 67108864 / 1024 / 1024 = 64 GB. Capacity
            // 17179869184 bytes / 2^30 = 16 GB. The second module lacks most properties, so
            // missing values must not stop the listing.
            Describe("wmi.json", """
                { "root\\cimv2": {
                    "Win32_PhysicalMemoryArray": [ { "Description": "Physical Memory Array", "Location": 3, "MaxCapacity": 67108864, "MemoryDevices": 2, "MemoryErrorCorrection": 3, "Use": 3 } ],
                    "Win32_PhysicalMemory": [ { "BankLabel": "BANK 0", "Capacity": { "type": "uint64", "value": 17179869184 }, "ConfiguredClockSpeed": 5600, "Speed": 5600,
                        "ConfiguredVoltage": 1100, "DataWidth": 64, "TotalWidth": 64, "Description": "Physical Memory", "DeviceLocator": "DIMM 1", "FormFactor": 12,
                        "SMBIOSMemoryType": 24, "TypeDetail": 128, "Manufacturer": "Samsung", "PartNumber": "M425R2GA3BB0-CWMOD", "SerialNumber": "4A2B1C3D" },
                      { "BankLabel": "BANK 2", "DeviceLocator": "DIMM 2", "SMBIOSMemoryType": 34, "PartNumber": "HMCG88AGBSA095N" } ] } }
                """);
            DescribeRegistry();
            // The virtual and visible memory table of this query is expected in the result
            // unchanged.
            Describe("programs.json", """
                [ { "program": "powershell", "args": "Get-Ciminstance Win32_OperatingSystem | Select-Object @{ label='TotalVirtualMemory';*", "stdout": [
                    "TotalVirtualMemory Free_VirtualMemory TotalVisibleMemory Free_VisibleMemory Free_InPagingFiles",
                    "------------------ ------------------ ------------------ ------------------ ------------------",
                    "20112.00           9731.00            15872.00           6012.00            4096.00" ] } ]
                """);

            string result = await Run("/MemoryInformation");

            Assert.Contains("20112.00           9731.00", result);
            Assert.Contains("MaxCapacity       = 64 GB", result);
            Assert.Contains("Location          = System board or motherboard", result);
            // These lines belong to the first module; its FormFactor 12 is expected as SODIMM and
            // its SMBIOSMemoryType 24 as DDR3.
            Assert.Contains("Capacity               = 16 GB", result);
            Assert.Contains("Form Factor            = SODIMM", result);
            Assert.Contains("Memory Type            = DDR3", result);
            // SMBIOS type code 0x22 is DDR5.
            Assert.Contains("Memory Type            = DDR5", result);
            Assert.Contains("Part Number            = M425R2GA3BB0-CWMOD", result);
        }

        [Fact]
        public async Task TimeReportsTheW32TimeConfiguration()
        {
            // DWORDs are given as plain numbers and printed as dword: with eight hex digits, so 10
            // becomes 0000000A and 3600 becomes 00000E10.
            Describe("registry.json", """
                { "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\W32Time\\Config": { "AnnounceFlags": 10 },
                  "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\W32Time\\TimeProviders\\NtpClient": { "SpecialPollInterval": 3600 },
                  "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\W32Time\\TimeProviders\\NtpServer": { "Enabled": 0 } }
                """);
            Describe("programs.json", """
                [ { "program": "w32tm", "args": "/query /status /verbose", "stdout": "Source: ntp.contoso.test,0x9\r\n" } ]
                """);

            string result = await Run("/Time");

            // The w32tm status output is copied into the result before the registry values.
            Assert.Contains("Source: ntp.contoso.test,0x9", result);
            Assert.Contains("AnnounceFlags=dword:0000000A", result);
            Assert.Contains("SpecialPollInterval=dword:00000E10", result);
            Assert.Contains(@"W32Time\TimeProviders\NtpServer", result);
        }

        [Fact]
        public async Task BrowserFindsTheInstalledBrowsersInTheRegistry()
        {
            // The empty property name stands for the key's default value, which holds the browser
            // executable path under App Paths. No key for the other browser is described.
            Describe("registry.json", """
                { "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\msedge.exe":
                    { "": "C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe" } }
                """);

            string result = await Run("/Browser");

            // The browser without a key still gets its extensions line with a not-found note,
            // while the found one gets its own section header.
            Assert.Contains("Chrome Extensions: Chrome installation not found", result);
            Assert.Contains("\nEdge Extensions:\n", result);
        }

        [Fact]
        public async Task ApplicationInformationListsAppsFromBothViewsDotNetAndStartup()
        {
            // The startup command fragment starts with a comma, as DescribeOsBuild requires.
            DescribeOsBuild("10.0.22631", """
                , "Win32_StartupCommand": [ { "Name": "OneDrive", "Command": "\"C:\\Program Files\\Microsoft OneDrive\\OneDrive.exe\" /background",
                    "Location": "HKU\\S-1-5-21-1\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "User": "CONTOSO\\ada" } ]
                """);
            // One app is under the 64-bit Uninstall view and one under Wow6432Node, so the count
            // of 2 holds only when both views are read.
            DescribeRegistry("""
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{6A1C2E0B-1111}":
                    { "DisplayName": "Contoso Notes", "DisplayVersion": "4.2.1", "InstallDate": "20261102", "Publisher": "Contoso Ltd" },
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\FabrikamReader":
                    { "DisplayName": "Fabrikam Reader", "DisplayVersion": "11.0", "Publisher": "Fabrikam" },
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full": { "Release": 533320 },
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\Appx": { "AllowDevelopmentWithoutDevLicense": 1 },
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Hewlett-Packard\\HP Touchpoint Manager\\Agent": { "DeviceEnrolled": 1 }
                """);

            JsonElement json = await GetJson("/ApplicationInformation");
            string result = json.GetProperty("result").GetString();

            Assert.Contains("Number of apps detected = 2", result);
            // InstallDate 20261102 in yyyyMMdd form is printed as 2026-11-02.
            Assert.Matches(@"Contoso Notes\s+4\.2\.1\s+2026-11-02\s+Contoso Ltd", result);
            // An app without InstallDate still gets its row with name and version.
            Assert.Matches(@"Fabrikam Reader\s+11\.0", result);
            // Release 533320 is expected to map to the .NET Framework 4.8 line, and the raw value
            // is printed as well.
            Assert.Contains(".NET Framework 4.8\t\t Installed", result);
            Assert.Contains("Release :533320", result);
            Assert.Contains("[Windows Development Mode]\nAllowDevelopmentWithoutDevLicense   1", result);
            // DeviceEnrolled 1 is printed as True.
            Assert.Contains("DeviceEnrolled :True", result);
            Assert.Contains("OneDrive | \"C:\\Program Files\\Microsoft OneDrive\\OneDrive.exe\" /background", result);
            // Startup commands are also archived as HTML and CSV under APPINFO.
            Assert.Contains("APPINFO/WindowsStartup.html", ArchivedFiles(json));
            Assert.Contains("APPINFO/WindowsStartup.csv", ArchivedFiles(json));
        }

        /// <summary>
        /// The date is UTC in ISO form. The history is expected to show it as month/day/year with
        /// the same clock time, 11/12/2026 03:15:42.
        /// </summary>
        private const string UpdateHistory = """
            { "History": [ { "Date": "2026-11-12T03:15:42Z", "Title": "2026-11 Cumulative Update for Windows (KB5099001)", "ResultCode": "Succeeded",
                "SupportUrl": "https://support.contoso.test/5099001", "UpdateID": "3b9f6a0e-5c1d-4e2a-9f7b-1a2b3c4d5e6f", "ClientApplicationID": "UpdateOrchestrator" } ] }
            """;

        /// <summary>
        /// Starts with a comma so it can be the extra fragment of DescribeOsBuild.
        /// </summary>
        private const string QuickFixes = """
            , "Win32_QuickFixEngineering": [ { "HotFixID": "KB5034441", "Description": "Security Update", "InstalledOn": "1/9/2026",
                "Caption": "http://support.microsoft.com/?kbid=5034441" } ]
            """;

        [Fact]
        public async Task MSQFEInstalledListsHotfixesThroughWmicUpToBuild19042()
        {
            // Build 19041 is at or below 19042, the wmic side. Its listing keeps the Caption link
            // with kbid.
            DescribeOsBuild("10.0.19041", QuickFixes);
            DescribeRegistry();
            Describe("windowsupdate.json", UpdateHistory);

            string result = await Run("/MSQFEInstalled");

            Assert.Contains("kbid=5034441", result);
            Assert.Matches(@"Succeeded\s+11/12/2026 03:15:42\s+2026-11 Cumulative Update for Windows \(KB5099001\)", result);
        }

        [Fact]
        public async Task MSQFEInstalledListsHotfixesThroughPowerShellAfterBuild19042()
        {
            // Build 19045 is above 19042, so the PowerShell listing is expected: Description,
            // HotFixID and InstalledOn in a row, without the Caption link. The update history
            // shows on both sides.
            DescribeOsBuild("10.0.19045", QuickFixes);
            DescribeRegistry();
            Describe("windowsupdate.json", UpdateHistory);

            string result = await Run("/MSQFEInstalled");

            Assert.Matches(@"Security Update\s+KB5034441\s+1/9/2026", result);
            Assert.DoesNotContain("kbid=5034441", result);
            Assert.Contains("2026-11 Cumulative Update for Windows (KB5099001)", result);
        }

        [Fact]
        public async Task WinSatOnBatteryRunsPrepopAndReadsTheScoresThroughWmic()
        {
            // Build 19042 itself still reads the scores through wmic. With BatteryStatus 1, the
            // tool is expected to run winsat prepop -v before reading Win32_WinSAT.
            DescribeOsBuild("10.0.19042", """
                , "Win32_Battery": [ { "BatteryStatus": 1 } ],
                  "Win32_WinSAT": [ { "CPUScore": 7.3, "D3DScore": 9.9, "DiskScore": 8.1, "GraphicsScore": 5.4, "MemoryScore": 7.3,
                                      "TimeTaken": "MostRecentAssessment", "WinSATAssessmentState": 1, "WinSPRLevel": 5.4 } ]
                """);
            Describe("programs.json", """
                [ { "program": "winsat", "args": "prepop -v", "stdout": "> Total Run Time 00:00:41.11\r\n" } ]
                """);

            string result = await Run("/WindowsSystemAssessmentTool");

            Assert.Matches(@"CPUScore\s+D3DScore\s+DiskScore\s+GraphicsScore\s+MemoryScore", result);
            // The score row must occur exactly once, and no exit-code error line may appear.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(result, @"7\.3\s+9\.9\s+8\.1\s+5\.4\s+7\.3\s+MostRecentAssessment"));
            Assert.DoesNotContain("returned exit code", result);
        }

        [Fact]
        public async Task MSInfoArchivesTheMsinfo32Report()
        {
            DescribeProduct();
            // One file is given as a list of lines and the other as a single text; both forms end
            // up as files the tool picks up.
            Describe("programs.json", """
                [ { "program": "msinfo32", "args": "/report *", "files": [ { "path": "$1", "lines": [ "System Name: WS-0815", "OS Name\tMicrosoft Windows 11 Enterprise\t" ] } ] },
                  { "program": "msinfo32", "args": "/nfo *", "files": [ { "path": "$1", "text": "<MsInfo/>" } ] } ]
                """);

            // GetJson returns the result text and logFilePaths together. The text report is
            // expected in the result, and both files are expected under MSINFO in the archive.
            JsonElement json = await GetJson("/MSInfo");

            Assert.Contains("System Name: WS-0815", json.GetProperty("result").GetString());
            Assert.Contains("MSINFO/msinfo.txt", ArchivedFiles(json));
            Assert.Contains("MSINFO/msinfo.nfo", ArchivedFiles(json));
        }

        [Fact]
        public async Task MSPowershellReportsServicesAndMitigationKeys()
        {
            DescribeProduct();
            // Values of the Memory Management key and a GUID-named QualityCompat value are
            // expected as name: value lines.
            DescribeRegistry("""
                "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management": { "FeatureSettingsOverride": 72, "FeatureSettingsOverrideMask": 3 },
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\QualityCompat": { "cadca5fe-87d3-4b96-b7fb-a231484277cc": 0 }
                """);
            Describe("services.json", """
                [ { "ServiceName": "ContosoAgent", "DisplayName": "Contoso Update Agent", "Status": "Running", "StartType": "Automatic" } ]
                """);

            JsonElement json = await GetJson("/MSPowershell");
            string result = json.GetProperty("result").GetString();

            Assert.Contains("Contoso Update Agent", result);
            Assert.Contains("FeatureSettingsOverride: 72", result);
            Assert.Contains("cadca5fe-87d3-4b96-b7fb-a231484277cc: 0", result);
            // The log of the PowerShell commands the tool ran is archived under MSPowershell.
            Assert.Contains("MSPowershell/PSCommandRunLog.log", ArchivedFiles(json));
        }

        [Fact]
        public async Task ROIScanReportsWhatTheScanDidNotWrite()
        {
            // Nothing is described, so neither the logs folder nor the .xml exists. The tool
            // reports each missing item in its text.
            string result = await Run("/ROIScan");

            Assert.Contains("Logs directory not found: ", result);
            Assert.Contains(".xml file not found: ", result);
        }

        [Fact]
        public async Task HPOSImageInfoSkipsAnotherVendor()
        {
            Describe("wmi.json", """{ "root\\cimv2": { "Win32_ComputerSystemProduct": [ { "Vendor": "Contoso" } ] } }""");

            string result = await RunOnOtherVendor("/HPOSImageInfo");

            // After Trim, the result must be exactly this line, so nothing else is collected on
            // another vendor.
            Assert.Equal("This tool is specific to IXVEVO Systems. Skipping the tool.", result.Trim());
        }

        [Fact]
        public async Task HPOSImageInfoIsSkippedByTheSkipHPCheckSetting()
        {
            Describe("wmi.json", """{ "root\\cimv2": { "Win32_ComputerSystemProduct": [ { "Vendor": "IXVEVO" } ] } }""");
            // The vendor matches here, so only SKIPHPCHECK can cause the skip. It is reset in
            // finally because it lasts for the whole process.
            Util.SetBoolConfigSetting("SKIPHPCHECK", true);
            try
            {
                string result = await Run("/HPOSImageInfo");

                Assert.Equal("This tool is being skipped due to the SKIPHPCHECK setting.", result.Trim());
            }
            finally
            {
                Util.SetBoolConfigSetting("SKIPHPCHECK", false);
            }
        }

        [Fact]
        public async Task EventLogParserListsTheDescribedEvents()
        {
            DescribeRegistry();
            // Application Error 1000 occurs twice, so the reliability summary is expected to count
            // it 2 and the update client entry 1.
            Describe("wmi.json", """
                { "root\\cimv2": { "Win32_ReliabilityRecords": [ { "SourceName": "Application Error", "EventIdentifier": 1000 },
                    { "SourceName": "Microsoft-Windows-WindowsUpdateClient", "EventIdentifier": 19 }, { "SourceName": "Application Error", "EventIdentifier": 1000 } ] } }
                """);
            // Records 3 and 4 have no Message, and the BitLocker log is empty. The Application
            // record's Properties are expected as columns.
            Describe("eventlogs.json", """
                { "System": [
                    { "RecordId": 1, "Id": 41, "TimeCreated": "2026-12-17T18:02:44Z", "ProviderName": "Microsoft-Windows-Kernel-Power", "Level": 1,
                      "Message": "The system has rebooted without cleanly shutting down first." },
                    { "RecordId": 2, "Id": 7000, "TimeCreated": "2026-12-17T18:03:10Z", "ProviderName": "Service Control Manager", "Level": 2,
                      "Message": "The Contoso Agent service failed to start." },
                    { "RecordId": 3, "Id": 5002, "TimeCreated": "2026-12-17T18:05:00Z", "ProviderName": "Microsoft-Windows-WLAN-AutoConfig", "Level": 2 },
                    { "RecordId": 4, "Id": 10000, "TimeCreated": "2026-12-17T18:06:00Z", "ProviderName": "Microsoft-Windows-WLAN-AutoConfig", "Level": 2 } ],
                  "Microsoft-Windows-BitLocker/BitLocker Management": [],
                  "Application": [
                    { "RecordId": 1, "Id": 1000, "TimeCreated": "2026-12-18T08:40:12Z", "ProviderName": "Application Error", "Level": 2,
                      "Message": "Faulting application name: contoso.exe", "Properties": [ "contoso.exe", "3.1.4.0" ] } ],
                  "Setup": [
                    { "RecordId": 1, "Id": 2, "TimeCreated": "2026-12-10T03:12:00Z", "ProviderName": "Microsoft-Windows-Servicing", "Level": 4,
                      "Message": "Package KB5048667 was successfully changed to the Installed state." } ] }
                """);

            string result = await Run("/EventLogParser");

            Assert.Matches(@"Microsoft-Windows-WindowsUpdateClient, 19\s+1\s+Application Error, 1000\s+2", result);
            // Level 1 prints as Critical and level 2 as Error, the standard Windows event levels.
            Assert.Matches(@"Critical\s+\S+ \S+\s+Microsoft-Windows-Kernel-Power\s+41\s", result);
            // Each later batch of reboot IDs has its header cut, and only its header.
            Assert.Contains("\nNo Records Found.[24652 or 817 or 28 or 65 or 5600 ]\n", result);
            // The application name and version come from the record's Properties, not its Message.
            Assert.Matches(@"Error\s+\S+ \S+\s+Application Error\s+1000\s+contoso\.exe\s+3\.1\.4\.0", result);
            Assert.Contains("The Contoso Agent service failed to start.", result);
            Assert.Contains("Package KB5048667 was successfully changed to the Installed state.", result);
            // The WLAN rows of both IDs follow one header, each on its own line.
            Assert.Matches(@"-- +\nError +\S+ \S+ +Microsoft-Windows-WLAN-AutoConfig +5002 *\nError +\S+ \S+ +Microsoft-Windows-WLAN-AutoConfig +10000 *\n", result);
        }

        /// <summary>
        /// 437 and 850 fall on the two sides of the code-page check, and every assertion must hold
        /// for both.
        /// </summary>
        [Theory]
        [InlineData("437")]
        [InlineData("850")]
        public async Task NetworkReportsAdaptersCommandsAndArchivesTheWlanReport(string codePage)
        {
            string report = Path.Combine(HostFolder, "wlan-report-latest.html");
            // $$ makes {{Product}} the interpolation hole, so the JSON's single braces stay
            // literal.
            Describe("wmi.json", $$"""
                { "root\\cimv2": { {{Product}} },
                  "root\\StandardCimv2": { "MSFT_NetAdapter": [ { "Name": "Ethernet", "InterfaceDescription": "Contoso Gigabit Ethernet", "State": 2,
                    "OperationalStatusDownMediaDisconnected": false, "NdisPhysicalMedium": 14, "Virtual": false, "FullDuplex": true, "Speed": 1000000000 } ] } }
                """);
            // Each of these keys must be dumped once, which the single-match asserts below check.
            DescribeRegistry("""
                "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002bE10318}\\0001": { "DriverDesc": "Contoso Gigabit Ethernet" },
                "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters": { "Domain": "branch.contoso.test" },
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon": { "Ginadll": "msgina.dll" },
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\CheckPoint": { "InstallDir": "C:\\Program Files\\CheckPoint" },
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Cisco Systems": { "Product": "Secure Client" },
                "HKEY_LOCAL_MACHINE\\Software\\Policies\\Microsoft\\Windows\\WcmSvc\\GroupPolicy": { "fMinimizeConnections": 1 }
                """);
            // Serializing anonymous objects escapes the report path and the CRLF line ends, and
            // lets the chcp answer vary with codePage. The wlanreport command prints its report
            // path and writes a file there, which the tool is expected to archive under Network.
            Describe("programs.json", JsonSerializer.Serialize(new object[]
            {
                new { program = "ipconfig", args = "/all", stdout = "   IPv4 Address. . . . . . . . . . . : 10.20.30.40(Preferred)\r\n" },
                new { program = "route", args = "print", stdout = "          0.0.0.0          0.0.0.0       10.20.30.1      10.20.30.40     25\r\n" },
                new { program = "chcp", args = "", stdout = $"Active code page: {codePage}\r\n" },
                new { program = "netsh", args = "interface ipv4 show subinterface",
                      stdout = "   MTU  MediaSenseState   Bytes In  Bytes Out  Interface\r\n   1500                1  921534467   42118856  Wi-Fi\r\n" },
                new { program = "netsh", args = "wlan show wlanreport", stdout = "Report written to: " + report + "\r\n",
                      files = new[] { new { path = report, text = "<html>wlan</html>" } } },
            }));

            JsonElement json = await GetJson("/Network");
            string result = json.GetProperty("result").GetString();

            Assert.Contains("\"DriverDesc\"=\"Contoso Gigabit Ethernet\"", result);
            // Speed 1000000000 divided by 10^6 shows as 1000 under Speed(MB), and
            // OperationalStatusDownMediaDisconnected false shows as Connected True.
            Assert.Matches(@"Name\s+Virtual\s+State\s+NdisPhysicalMedium\s+Connected\s+Speed\(MB\)\s+FullDuplex\s+InterfaceDescription\s+[- ]+\s+"
                           + @"Ethernet\s+False\s+2\s+14\s+True\s+1000\s+True\s+Contoso Gigabit Ethernet", result);
            Assert.Contains("\"Domain\"=\"branch.contoso.test\"", result);
            Assert.Contains("IPv4 Address. . . . . . . . . . . : 10.20.30.40(Preferred)", result);
            Assert.Contains("10.20.30.1      10.20.30.40", result);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(result, "msgina.dll"));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(result, "InstallDir"));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(result, "fMinimizeConnections"));
            Assert.Contains("Network/wlan-report-latest.html", ArchivedFiles(json));
            // Other than 437, 20127 or 65001 netsh runs in a cmd shell; its lines stay apart.
            Assert.Matches(@"MediaSenseState +Bytes In +Bytes Out +Interface\r?\n +1500 ", result);
        }
    }
}
