/*
 * Each test describes how a Windows program answers through programs.json, plus any registry or
 * WMI data the job reads, and checks the job's report.
 */
namespace MimeRa.Tests
{
    /// <summary>
    /// Jobs that start Windows programs: the stand-ins in stubs/windows/bin answer from the
    /// host description (programs.json, wmi.json, registry.json).
    /// </summary>
    public class ProgramsTests : ApiTest
    {
        [Fact]
        public async Task TimeReportsThatW32tmFailed()
        {
            // The exit code -2147023834 is the signed 32-bit form of 0x80070426, the same code the
            // stdout message shows. The job must print that message and also its failed-run line.
            Describe("programs.json", """
                [ { "program": "w32tm", "args": "/query /status /verbose",
                    "stdout": "The following error occurred: The service has not been started. (0x80070426)\r\n",
                    "exitCode": -2147023834 } ]
                """);

            string result = await Run("/Time");

            Assert.Contains("The service has not been started. (0x80070426)", result);
            Assert.Contains("Error executing process w32tm.exe  - Failed run... command", result);
        }

        [Fact]
        public async Task WinSatOnANewBuildReadsTheScoresThroughPowerShell()
        {
            Describe("registry.json", """
                { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine":
                    { "ApplicationBase": { "type": "REG_EXPAND_SZ", "value": "%WINDOWS_STUBS_BIN%" } } }
                """);
            // Build 10.0.22631 together with the PowerShell engine key leads the job to read the
            // scores from Win32_WinSAT.
            Describe("wmi.json", """
                { "root\\cimv2": {
                    "Win32_OperatingSystem": [ { "Version": "10.0.22631" } ],
                    "Win32_Battery": [ { "BatteryStatus": 2 } ],
                    "Win32_WinSAT": [ { "CPUScore": 9.1, "D3DScore": 9.9, "DiskScore": 8.15, "GraphicsScore": 6.2, "MemoryScore": 9.1,
                                        "TimeTaken": "MostRecentAssessment", "WinSATAssessmentState": 1, "WinSPRLevel": 6.2 } ] } }
                """);
            Describe("programs.json", """
                [ { "program": "winsat", "args": "formal -v", "stdout": "> Total Run Time 00:01:02.48\r\n" } ]
                """);

            string result = await Run("/WindowsSystemAssessmentTool");

            // Scores are expected in the order CPU, D3D, Disk, Graphics, Memory, then TimeTaken,
            // assessment state and level.
            Assert.Matches(@"9\.1\s+9\.9\s+8\.15\s+6\.2\s+9\.1\s+MostRecentAssessment\s+1\s+6\.2", result);
        }
    }
}
