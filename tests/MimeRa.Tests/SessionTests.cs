/*
 * Checks the session routes of the program: its version, stored advance settings, drive and dump
 * sizes, log collection, batch saving into a zip, closing the UI, and start-up from the command
 * line. Most tests call ApiTest's client against described host data. Two tests start the built
 * MimeRa.dll as a separate process on a free loopback port and talk to it through their own
 * HttpClient. Configuration values and environment variables that a test changes last for the
 * whole test process, so the tests put them back in finally blocks.
 */
using System.Configuration;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using MimeRa.Systems.Utils;
using MimeRa.Utils;

namespace MimeRa.Tests
{
    public class SessionTests : ApiTest
    {
        /// <summary>
        /// This host description is shared by several tests. It holds build 19041, the serial
        /// SN4711 that names the saved zips, one processor, and one thermal zone with the reading
        /// 3132.
        /// </summary>
        private const string SamplePc = """
        {
          "root\\cimv2": {
            "Win32_OperatingSystem": [ { "Version": "10.0.19041", "Caption": "Microsoft Windows 10 Pro", "BuildNumber": "19041" } ],
            "Win32_ComputerSystemProduct": [ { "IdentifyingNumber": "SN4711", "Vendor": "IXVEVO", "Name": "Tower 400" } ],
            "Win32_Processor": [ { "Name": "Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz", "NumberOfCores": 6, "NumberOfLogicalProcessors": 12, "Manufacturer": "GenuineIntel" } ]
          },
          "root\\WMI": {
            "MSAcpi_ThermalZoneTemperature": [ { "InstanceName": "ACPI\\ThermalZone\\TZ00_0", "CurrentTemperature": 3132 } ]
          }
        }
        """;

        private void DescribeDumps(string dumps)
        {
            // Sets CrashControl's MinidumpDir to the given folder, which the dump routes are
            // expected to measure and count.
            Describe("registry.json", JsonSerializer.Serialize(new Dictionary<string, object>
            {
                [@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl"] = new Dictionary<string, object> { ["MinidumpDir"] = dumps }
            }));
        }

        private string MakeDumps()
        {
            string dumps = Directory.CreateDirectory(Path.Combine(HostFolder, "Minidump")).FullName;
            // The file holds 12 × 1024 × 1024 = 12,582,912 random bytes, about 0.0117 of 2^30.
            // Random content keeps the zipped size close to that.
            File.WriteAllBytes(Path.Combine(dumps, "121826-01.dmp"), RandomNumberGenerator.GetBytes(12 * 1024 * 1024));
            return dumps;
        }

        [Fact]
        public async Task ApiVersionAnswersTheAssemblyVersion()
        {
            string version = (await GetJson("/APIVersion")).GetProperty("result").GetString();
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), version);
        }

        [Fact]
        public async Task AdvanceSettingStoresSwitchesAndCollectionType()
        {
            // advanceSetting carries comma-separated switches; lower-case skiphpcheck is read back
            // as the true boolean SKIPHPCHECK. collectionType and userNotes land in
            // COLLECTION_TYPE and UserNotes.
            var setting = new { advanceSetting = "skiphpcheck,DC", collectionType = "Recommended", userNotes = "fan noise", licenseChecked = true };
            HttpResponseMessage response = await Client().PostAsJsonAsync("/AdvanceSetting", setting);
            try
            {
                Assert.True(response.IsSuccessStatusCode);
                Assert.True(Util.GetBoolConfigSetting("SKIPHPCHECK"));
                Assert.True(Util.GetBoolConfigSetting("DC"));
                Assert.Equal("Recommended", Util.GetStringConfigSetting("COLLECTION_TYPE"));
                Assert.Equal("fan noise", Util.GetStringConfigSetting("UserNotes"));
            }
            finally
            {
                // Both switches would stay set for the rest of the test process. SKIPHPCHECK in
                // particular makes vendor-specific tools skip themselves in other tests.
                Util.SetBoolConfigSetting("SKIPHPCHECK", false);
                Util.SetBoolConfigSetting("DC", false);
            }
        }

        [Fact]
        public async Task DriveFreeSpaceCountsTheDescribedMinidumps()
        {
            DescribeDumps(MakeDumps());

            JsonElement json = await GetJson("/AdvanceSetting/GetDriveFreeSpace");

            // 12 MB of dump that does not compress is 0.01 GB in the zip.
            Assert.Equal(0.01, json.GetProperty("zipFilesTotalSize").GetDouble());
            // freeSpace is the free space of the drive holding the program's base folder, in units
            // of 2^30 bytes. The 0.1 tolerance absorbs changes between the program's read and this
            // one.
            Assert.Equal(new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory)).AvailableFreeSpace / 1073741824.0, json.GetProperty("freeSpace").GetDouble(), 0.1);
        }

        [Fact]
        public async Task CrashdumpCountsTheDumpsOfTheDescribedFolder()
        {
            DescribeDumps(MakeDumps());

            string result = await Run("/Crashdump");

            // MakeDumps writes exactly one .dmp file, hence the count of 1.
            Assert.Contains("Dump Files Count:1", result);
        }

        [Fact]
        public async Task CollectLogFilesDumpsAndArchivesTheDescribedRegistryKeysOncePerRun()
        {
            Describe("wmi.json", SamplePc);
            Describe("registry.json", """
            { "HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\CrashControl": { "CrashDumpEnabled": 7, "DumpFile": { "type": "REG_EXPAND_SZ", "value": "%SystemRoot%\\MEMORY.DMP" } } }
            """);
            // A fresh temp folder, without the program's MimeRa folder in it.
            string temp = Environment.GetEnvironmentVariable("TMPDIR");
            // On Unix, Path.GetTempPath reads TMPDIR, so from here on the program puts its
            // temporary files under HostFolder.
            Environment.SetEnvironmentVariable("TMPDIR", HostFolder);
            try
            {
                // Two collections run back to back. The second result must still hold one Registry
                // Key Dumps section and one CrashControl log, so nothing from the first run is
                // carried into the second.
                await Run("/CollectLogFiles?collectionType=Recommended");
                JsonElement json = await GetJson("/CollectLogFiles?collectionType=Recommended");

                string result = json.GetProperty("result").GetString();
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(result, @"\[Registry Key Dumps\]"));
                Assert.Contains("[Crash Dump Settings]", result);
                Assert.Contains("CrashDumpEnabled", result);
                // CrashDumpEnabled 7 is expected to be spelled out as automatic memory dump.
                Assert.Contains("automatic memory dump", result);
                // The log file name is the key path with HKEY_LOCAL_MACHINE shortened to HKLM and
                // each backslash turned into an underscore.
                Assert.Single(json.GetProperty("logFilePaths").EnumerateArray(), f => f.GetString().EndsWith("HKLM_System_CurrentControlSet_Control_CrashControl.log"));
            }
            finally
            {
                // Restores the old value; if TMPDIR was unset, the null removes it again.
                Environment.SetEnvironmentVariable("TMPDIR", temp);
            }
        }

        /// <summary>
        /// Drives a whole batch: settings, thermal sampling, three tools and a save. It then checks
        /// that sampling stopped and makes a second save after one more tool.
        /// </summary>
        [Fact]
        public async Task BatchIsSavedAsZipWithReportToolFilesAndThermalLog()
        {
            // Above build 19042 the thermal zones are read through PowerShell; a zone without a
            // reading leaves empty cells in its rows.
            Describe("wmi.json", SamplePc.Replace("19041", "22631").Replace("\"CurrentTemperature\": 3132 }",
                "\"CurrentTemperature\": 3132 }, { \"InstanceName\": \"ACPI\\\\ThermalZone\\\\TZ01_0\" }"));
            // ApplicationBase is REG_EXPAND_SZ, so the PowerShell folder is taken from the
            // WINDOWS_STUBS_BIN environment variable when it is read.
            Describe("registry.json", """
            { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellEngine": { "ApplicationBase": { "type": "REG_EXPAND_SZ", "value": "%WINDOWS_STUBS_BIN%" } } }
            """);
            // Saving another batch ends a sampler that an earlier test's tool started.
            HttpClient other = Client();
            // The header is removed before Add, because Add would give it a second value. The
            // request then carries only the fresh id of a different batch.
            other.DefaultRequestHeaders.Remove("batchId");
            other.DefaultRequestHeaders.Add("batchId", Guid.NewGuid().ToString("N"));
            await other.PostAsync("/SaveResult", null);
            var setting = new { advanceSetting = "", collectionType = "Recommended", userNotes = "noisy fan since update" };
            Assert.True((await Client().PostAsJsonAsync("/AdvanceSetting", setting)).IsSuccessStatusCode);
            Assert.True((await Client().PostAsync("/ThermalLog/start", null)).IsSuccessStatusCode);
            Assert.Contains("i7-8700", await Run("/CPUInformation"));
            await Run("/SecurityInfo");
            await Run("/Service");
            // Four seconds between start and stop give the sampler time to write rows.
            await Task.Delay(4000);
            Assert.True((await Client().PostAsync("/ThermalLog/stop", null)).IsSuccessStatusCode);

            // The first entry of logFilePaths is the zip. The zip and its report are both named
            // IDR_<serial>_<batchId>, with the serial SN4711 from SamplePc.
            JsonElement saved = await (await Client().PostAsync("/SaveResult", null)).Content.ReadFromJsonAsync<JsonElement>();

            string zipPath = saved.GetProperty("logFilePaths")[0].GetString();
            Assert.EndsWith($"IDR_SN4711_{BatchId}.zip", zipPath);
            using ZipArchive zip = ZipFile.OpenRead(zipPath);
            ZipArchiveEntry report = zip.Entries.First(e => e.Name == $"IDR_SN4711_{BatchId}.htm");
            string html = new StreamReader(report.Open()).ReadToEnd();
            Assert.Contains("i7-8700", html);
            Assert.Contains("noisy fan since update", html);
            ZipArchiveEntry csv = zip.Entries.First(e => e.Name == "ThermalLog.csv");
            // 313,40,104 is 3132 read as tenths of a kelvin: 313.2 K, 40.05 °C and 104.09 °F, each
            // cut to a whole number.
            Assert.Contains("313,40,104", new StreamReader(csv.Open()).ReadToEnd());
            var samples = new FileInfo(Path.Combine(Util.ToolPath, "ThermalLog", "ThermalLog.log"));
            long sampled = samples.Length;
            await Task.Delay(3000);
            samples.Refresh();
            // The sampler log must not grow in the three seconds after the save, which shows that
            // stop really ended the sampling.
            Assert.Equal(sampled, samples.Length);

            // A tool run for the batch after its save goes into the same zip at the next save.
            zip.Dispose();
            // The zip was disposed just before this, so the program can write to it again.
            await Run("/Service");
            Assert.True((await Client().PostAsync("/SaveResult", null)).IsSuccessStatusCode);
            using ZipArchive resaved = ZipFile.OpenRead(zipPath);
            // The second save adds another report entry of the same name instead of replacing the
            // first, so two are counted.
            Assert.Equal(2, resaved.Entries.Count(e => e.Name == $"IDR_SN4711_{BatchId}.htm"));
        }

        [Fact]
        public async Task AToolOfABatchWithAHalfWrittenZipReportsEveryFileItCouldNotAdd()
        {
            Describe("wmi.json", SamplePc);
            Describe("programs.json", """
                [ { "program": "msinfo32", "args": "/report *", "files": [ { "path": "$1", "text": "System Name: WS-0815" } ] },
                  { "program": "msinfo32", "args": "/nfo *", "files": [ { "path": "$1", "text": "<MsInfo/>" } ] } ]
                """);
            // Only the four-byte zip local header signature is written, with no central directory
            // after it. Under this serial and batch name, it is the zip the MSInfo tool adds to.
            File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, $"IDR_SN4711_{BatchId}.zip"), "PK\u0003\u0004"u8.ToArray());

            // WaitAsync caps the run at 60 seconds, so a hang on the broken archive fails the test
            // instead of stalling it.
            string result = await Run("/MSInfo").WaitAsync(TimeSpan.FromSeconds(60));

            // Each file the tool tried to add gets its own error line; the first carries the
            // archive library's message.
            Assert.Contains("Error : Try to Add MSINFO/msinfo.txt: Central Directory corrupt.", result);
            Assert.Contains("Error : Try to Add MSINFO/msinfo.nfo: ", result);
        }

        [Fact]
        public async Task ExitUIEndsTheUserInterfaceProcess()
        {
            string ui = Path.Combine(HostFolder, "MimeRaUI");
            // /bin/sleep copied under the name MimeRaUI gives a live process of that name for
            // ExitUI to end. Only the owner may read and run the copy.
            File.Copy("/bin/sleep", ui);
            File.SetUnixFileMode(ui, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using Process process = Process.Start(ui, "60");

            HttpResponseMessage response = await Client().GetAsync("/ExitUI?browserName=Google%20Chrome");

            Assert.True(response.IsSuccessStatusCode);
            // The process must end within ten seconds, long before its 60-second sleep would.
            Assert.True(process.WaitForExit(10000));
        }

        [Fact]
        public async Task SwitchesOfTheCommandLineReachTheToolsAndTerminateSessionEndsTheProgram()
        {
            // The dump folder reaches the program only through the DumpPath switch. A nonzero
            // zipped size therefore shows that the switch arrived.
            string dumps = Directory.CreateDirectory(Path.Combine(HostFolder, "dumps")).FullName;
            File.WriteAllBytes(Path.Combine(dumps, "a.dmp"), RandomNumberGenerator.GetBytes(12 * 1024 * 1024));
            Describe("wmi.json", SamplePc);
            using Process program = StartProgram(out int port, "DumpPath:" + dumps, "skiphpcheck");
            try
            {
                await SwitchesReachTheTools(program, port);
            }
            finally
            {
                // If an assertion failed before TerminateSession, the program and its child
                // processes are killed so none outlive the test.
                if (!program.HasExited)
                {
                    program.Kill(true);
                }
            }
        }

        [Fact]
        public async Task UnattendedRunSavesTheSelectedToolsIntoNtPath()
        {
            Describe("wmi.json", SamplePc);
            Describe("services.json", """[ { "ServiceName": "Spooler", "DisplayName": "Print Spooler", "Status": "Stopped" } ]""");
            // NONE with CPUInfo and Services is expected to collect only those two tools. The
            // report then names Specific Options and has no COMPUTER section.
            string ntPath = Directory.CreateDirectory(Path.Combine(HostFolder, "nt")).FullName;
            // The batch id names the minute, so a run of the same minute would add to its zip.
            Array.ForEach(Directory.GetFiles(AppContext.BaseDirectory, "IDR_SN4711_*.zip"), File.Delete);
            using Process program = StartProgram(out _, "NOUI", "NTPATH:" + ntPath, "NONE", "CPUInfo", "Services");
            try
            {
                // WaitForExit blocks, so it runs on a pool thread. With NOUI, the program must
                // finish and exit on its own within two minutes.
                Assert.True(await Task.Run(() => program.WaitForExit(120000)));
            }
            finally
            {
                if (!program.HasExited)
                {
                    program.Kill(true);
                }
            }

            using ZipArchive zip = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(ntPath, "IDR_SN4711_*.zip")));
            // The zip must be in the NTPATH folder, exactly one for the serial, and its first .htm
            // entry is the report.
            string html = new StreamReader(zip.Entries.First(e => e.Name.EndsWith(".htm")).Open()).ReadToEnd();
            Assert.Contains("i7-8700", html);
            Assert.Matches(@"Spooler\s+Stopped\s+Print Spooler", html);
            Assert.Contains("Collection Type : Specific Options", html);
            Assert.DoesNotContain("[COMPUTER]", html);
        }

        [Fact]
        public void UnattendedRunSelectsToolsByCollectionTypeOrSwitches()
        {
            // ToolServices is built directly, without the HTTP host, so selection can be checked
            // for many switch sets.
            var services = new ToolServices(0);
            string[] Selected(params string[] args) => services.GetSelectedTools(args).Select(t => t.Name).ToArray();
            try
            {
                // With a collection type set, switches leave the selection alone: NOCPUINFO keeps
                // CPUInformation, and ROIScan is not added.
                ConfigurationManager.AppSettings["COLLECTION_TYPE"] = "Fast_And_Light";
                Assert.Contains("CPUInformation", Selected("NOCPUINFO"));
                Assert.DoesNotContain("ROIScan", Selected("ROIScan"));
                ConfigurationManager.AppSettings["COLLECTION_TYPE"] = "";
                // Without a collection type, the switches decide, and a NO switch wins over its
                // selection switch. The Equal asserts below also fix the order of the names.
                Assert.DoesNotContain("CPUInformation", Selected("CPUInfo", "NOCPUINFO"));
                Assert.Equal(new[] { "Computer", "CPUInformation", "OperatingSystem" }, Selected("CPUInfoOnly"));
                Assert.Equal(new[] { "CPUInformation" }, Selected("NOSYSTEM", "NOOS", "OnlyCPUInfo"));
            }
            finally
            {
                // AppSettings lasts for the whole process, so the collection type is emptied for
                // later tests.
                ConfigurationManager.AppSettings["COLLECTION_TYPE"] = "";
            }
        }

        /// <summary>
        /// Starts the built program as a user does, with these switches, on a free port of this machine.
        /// </summary>
        private static Process StartProgram(out int port, params string[] switches)
        {
            // Port 0 makes the system pick a free port. The listener is closed at once so the
            // program can bind that port.
            using (var listener = new TcpListener(IPAddress.Loopback, 0))
            {
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            // dotnet runs MimeRa.dll from the test output folder. Each switch is its own
            // ArgumentList entry, so values with spaces need no quoting.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MimeRa.dll"));
            foreach (string item in switches)
            {
                start.ArgumentList.Add(item);
            }
            // ASPNETCORE_URLS makes the program listen only on that loopback port.
            start.Environment["ASPNETCORE_URLS"] = $"http://127.0.0.1:{port}";
            Process program = Process.Start(start);
            // Output is drained asynchronously so the child never blocks on a full stdout pipe.
            program.BeginOutputReadLine();
            return program;
        }

        private async Task SwitchesReachTheTools(Process program, int port)
        {
            using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            client.DefaultRequestHeaders.Add("batchId", BatchId);
            JsonElement space = default;
            // Up to 60 tries, with half a second after each refused connection, give the program
            // about 30 seconds to start. If it never answers, space stays default, GetProperty
            // throws, and the test fails.
            for (int i = 0; i < 60 && space.ValueKind == JsonValueKind.Undefined; i++)
            {
                try
                {
                    space = await client.GetFromJsonAsync<JsonElement>("/AdvanceSetting/GetDriveFreeSpace");
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(500);
                }
            }

            Assert.True(space.GetProperty("zipFilesTotalSize").GetDouble() > 0);
            // The skiphpcheck switch given at start must appear as SKIPHPCHECK in the
            // HPSureStartLogs result.
            string sureStart = (await client.GetFromJsonAsync<JsonElement>("/HPSureStartLogs")).GetProperty("result").GetString();
            Assert.Contains("SKIPHPCHECK", sureStart);
            try
            {
                // The program may drop the connection while it exits, so a failed request is
                // ignored here. The exit and its code 0 are checked next.
                await client.GetAsync("/TerminateSession");
            }
            catch (HttpRequestException)
            {
            }
            Assert.True(program.WaitForExit(20000));
            Assert.Equal(0, program.ExitCode);
        }
    }
}
