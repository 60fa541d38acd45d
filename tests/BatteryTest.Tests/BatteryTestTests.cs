/*
 * Tests the BatteryTest program against battery sets that are written as JSON into a fresh
 * temporary folder, which WINDOWS_HOST names. The constructor creates the folder and sets the
 * variable, and Dispose undoes each thing a test may have set up. Most tests call DescribeBattery
 * or DescribePair first. They then call Run, which prepares and runs the program in this process
 * with its console captured in Printed, and read the results back from Battery.xml through Report.
 * Start instead launches BatteryTest.exe under mono as a child process, for the help text and for
 * the stop at the signature check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace BatteryTest.Tests
{
    /// <summary>
    /// BatteryTest.exe on a battery set described in a temporary WINDOWS_HOST. The started program
    /// stops at its support DLL signature check, so the tests of the battery tests call them in
    /// the program, behind that check.
    /// </summary>
    public class BatteryTestTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder.
        /// </summary>
        readonly string Folder = Path.Combine(Path.GetTempPath(), "bt" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The recall check's WebServiceUrl value is set under this HKLM key; Dispose removes only
        /// that value and leaves the key.
        /// </summary>
        const string RecallSettings = @"SOFTWARE\Wow6432Node\MellaDor\HPBRCU";
        /// <summary>
        /// Set only by the recall test; it stays null otherwise, hence the null-conditional Kill in
        /// Dispose.
        /// </summary>
        Process RecallServer;
        /// <summary>
        /// Printed is never cleared, so when a test calls Run twice it holds the output of both
        /// runs.
        /// </summary>
        readonly StringWriter Printed = new StringWriter();

        public BatteryTestTests()
        {
            Directory.CreateDirectory(Folder);
            // The variable is set process-wide, and a child started by Start inherits it along
            // with the rest of this environment.
            Environment.SetEnvironmentVariable("WINDOWS_HOST", Folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINDOWS_HOST", null);
            RecallServer?.Kill();
            // OpenSubKey gives null when the key was never created, and DeleteValue with false
            // does not throw when the value is missing, so tests that never touched the registry
            // clean up without error.
            Registry.LocalMachine.OpenSubKey(RecallSettings, true)?.DeleteValue("WebServiceUrl", false);
            // The folder is deleted recursively, so batteries.json, wmi.json, recalls.json and
            // Battery.xml all go with it.
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// A battery set of one battery, healthy unless the test changes its values, or of two when
        /// Second gives the changes of the second; the machine has a battery slot for each, and is
        /// one the recall check asks about when RecallSystem is set.
        /// </summary>
        void DescribeBattery(string Changes = "", int AdapterStatus = 1, string ChargeControl = null, string Second = null, int CalibrationType = 0, bool RecallSystem = false)
        {
            // Changes and Second start with a comma and repeat keys of this base list; the tests
            // expect the later value to win (the pair's second battery reports p2 as 1600, not
            // 3800).
            string Battery = "\"Manufacturer\": \"SANYO\", \"SerialNumber\": \"41167 2021/05/17\", \"CTLabel\": \"5CH1234567890AB\", \"RemainingCapacity\": 3000, " +
                "\"CellVoltage1\": 3900, \"CellVoltage2\": 3910, \"CellVoltage3\": 3905, \"CellVoltage4\": 0, \"Current\": -500, \"CycleCount\": 120, " +
                "\"DesignCapacity\": 4000, \"DesignVoltage\": 11400, \"LastFullChargeCapacity\": 3800, \"MaxError\": 2, \"StatusWord\": 192, \"Temperature\": 30, \"Voltage\": 11715";
            // The ChargeControl key is left out entirely when it is null, and a second battery
            // object is added only when Second is given.
            File.WriteAllText(Path.Combine(Folder, "batteries.json"),
                "{ \"Casl\": { \"Version\": \"6.1\", \"FileVersion\": \"6.1.9\" }, \"SmartAdapter\": { \"Status\": " + AdapterStatus + " }, " +
                (ChargeControl == null ? "" : "\"ChargeControl\": \"" + ChargeControl + "\", ") +
                "\"Manufacturers\": { \"SANYO\": { \"CalibrationType\": " + CalibrationType + " } }, " +
                "\"Batteries\": [ { " + Battery + Changes + " }" + (Second == null ? "" : ", { " + Battery + Second + " }") + " ] }");
            // One PNP0C0A device ID is written per battery. The baseboard Product and the
            // HP_BIOSSetting serial number depend on RecallSystem, and the BIOS namespace is
            // written only when it is set.
            File.WriteAllText(Path.Combine(Folder, "wmi.json"),
                "{ \"root\\\\cimv2\": { \"Win32_BaseBoard\": [ { \"Product\": \"" + (RecallSystem ? "81C7" : "8A3E") + "\" } ], " +
                "\"Win32_PnPEntity\": [ { \"DeviceID\": \"ACPI\\\\PNP0C0A\\\\1\" }" + (Second == null ? "" : ", { \"DeviceID\": \"ACPI\\\\PNP0C0A\\\\2\" }") + " ] }" +
                (RecallSystem ? ", \"root\\\\HP\\\\InstrumentedBIOS\": { \"HP_BIOSSetting\": [ { \"Name\": \"Serial Number\", \"Value\": \"5CG8401234\" } ] }" : "") + " }");
        }

        /// <summary>
        /// Battery 0 charges; battery 1 is worn, nearly full and discharges.
        /// </summary>
        void DescribePair(int AdapterStatus = 1)
        {
            // Battery 0 holds 1900 of 3800 (50%) with +850 current; battery 1 holds 1500 of 1600
            // (about 94%) with -300 current. Charge control is "Legacy".
            DescribeBattery(", \"RemainingCapacity\": 1900, \"Current\": 850", AdapterStatus, "Legacy", ", \"RemainingCapacity\": 1500, \"LastFullChargeCapacity\": 1600, \"Current\": -300");
        }

        /// <summary>
        /// Runs the selected tests behind the signature check; what the program prints goes to
        /// Printed.
        /// </summary>
        int Run(params string[] Options)
        {
            TextWriter Out = Console.Out;
            Console.SetOut(Printed);
            try
            {
                Program BT = new Program();
                // The folder is also passed as -x, and the test fails here if Prepare rejects the
                // options, before any test runs.
                Assert.True(BT.Prepare(Options.Concat(new[] { "-x=" + Folder }).ToArray()));
                // The returned code is what the tests assert as the exit result.
                return BT.RunSelectedTest();
            }
            finally
            {
                // Restored in finally, so a failing assertion does not leave the console
                // redirected for later tests.
                Console.SetOut(Out);
            }
        }

        /// <summary>
        /// The result codes and measurements of a battery in the report, keyed as the caller reads
        /// them ("r6", "p2").
        /// </summary>
        string Report(string Key, int Index = 0)
        {
            // Battery.xml is loaded again on each call, so the value comes from the latest Run.
            // Single throws when no Battery element, or more than one, has the index.
            XElement Battery = XDocument.Load(Path.Combine(Folder, "Battery.xml")).Root.Elements("Battery").Single(e => (string)e.Attribute("i") == Index.ToString());
            // The first character names the element and the rest is its i attribute: "r6" picks
            // element r with i="6", and "p22" picks p with i="22".
            return Battery.Elements(Key.Substring(0, 1)).Single(e => (string)e.Attribute("i") == Key.Substring(1)).Value;
        }

        (int, string) Start(params string[] Arguments)
        {
            // The exe path is quoted, but the arguments are joined with plain spaces, so no
            // argument may contain a space.
            ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BatteryTest.exe") + "\" " + string.Join(" ", Arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder,
            };
            using (Process Started = Process.Start(Info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string Output = Started.StandardOutput.ReadToEnd();
                Started.WaitForExit();
                return (Started.ExitCode, Output);
            }
        }

        [Fact]
        public void HelpOptionListsTheOptionsAndExits()
        {
            (int ExitCode, string Output) = Start("-?");

            Assert.Equal(0, ExitCode);
            Assert.Contains("-subtest=<test>", Output);
            Assert.Contains("-batteryindex=<#>", Output);
        }

        [Fact]
        public void StartStopsAtTheSupportDllSignatureCheck()
        {
            DescribeBattery();

            (int ExitCode, string Output) = Start("-debug", "-subtest=acadapter");

            // Exit code 6 and the missing Battery.xml show that the run stopped before any battery
            // test produced a report.
            Assert.Equal(6, ExitCode);
            Assert.Contains("AC Adapter Test Started", Output);
            Assert.Contains("CASL Version: 6.1", Output);
            Assert.Contains("HpBwcDecode.dll and HpBLogic.dll are not validly signed by HP", Output);
            Assert.False(File.Exists(Path.Combine(Folder, "Battery.xml")));
        }

        [Fact]
        public void StateTestPassesAHealthyBattery()
        {
            DescribeBattery();

            Assert.Equal(0, Run());
            // r6 "0" is a pass. p2, p8 and p17 echo the described LastFullChargeCapacity 3800,
            // Current -500 and CTLabel.
            Assert.Equal("0", Report("r6"));
            Assert.Equal("3800", Report("p2"));
            Assert.Equal("-500", Report("p8"));
            Assert.Equal("5CH1234567890AB", Report("p17"));
        }

        [Fact]
        public void StateTestFailsAWornBattery()
        {
            DescribeBattery(", \"LastFullChargeCapacity\": 1600");

            Assert.Equal(1, Run("-subtest=statetest"));
            // The report writes codes in decimal, so 0x30 is compared as "48". The worn battery
            // has 1600 of a design capacity of 4000, or 40%.
            Assert.Equal(0x30.ToString(), Report("r6"));
        }

        [Fact]
        public void StateTestFailsACounterfeitBattery()
        {
            DescribeBattery(", \"CTLabel\": \"0123456789ABCDE\"");

            Assert.Equal(1, Run());
            // 0x93 is compared as "147".
            Assert.Equal(0x93.ToString(), Report("r6"));
            Assert.Equal("True", Report("p21"));
        }

        [Fact]
        public void ACAdapterTestFailsOnTheAdapterStatus()
        {
            DescribeBattery(AdapterStatus: 3);

            Assert.Equal(3, Run("-subtest=acadapter"));
            // The adapter result is read from an s element whose n attribute is ACAdapterOK, not
            // through Report.
            Assert.Equal("False", (string)XDocument.Load(Path.Combine(Folder, "Battery.xml")).Root.Elements("s").Single(e => (string)e.Attribute("n") == "ACAdapterOK"));
        }
    
        [Fact]
        public void ChargeTestRunsTheCyclesAskedForAndBypassesTheOtherBattery()
        {
            DescribePair();

            Assert.Equal(0, Run("-debug", "-subtest=chargetest", "-cycles=2", "-logfrequency=1"));
            // With -cycles=2, exactly two output lines start with battery 0's forced discharge to
            // 0%. Split('\n') counts them line by line.
            Assert.Equal(2, Printed.ToString().Split('\n').Count(l => l.StartsWith("Battery0 ForcedDischarge: 0%")));
            Assert.Equal("0", Report("r6"));
            // 0xFF, or "255", is battery 1's code in this run, while its p2 of 1600 is still
            // reported.
            Assert.Equal(0xFF.ToString(), Report("r6", 1));
            Assert.Equal("1600", Report("p2", 1));
        }

        [Fact]
        public void ChargeTestParksABatteryAboveTheUpperParkLevelByDischargingIt()
        {
            DescribePair();

            // With no cycles, battery 0 is at 1900/3800 = 50%, above the park level of 40, so it
            // is discharged.
            Assert.Equal(0, Run("-debug", "-subtest=chargetest", "-cycles=0", "-upperparklevel=40", "-logfrequency=1"));
            Assert.Contains("Battery0 ForcedDischarge: 0%", Printed.ToString());
        }

        [Fact]
        public void ChargeTestFailsABatteryThatDoesNotChargeWithinTheTimeout()
        {
            DescribePair();

            // Battery 1 discharges at -300, so it cannot reach 100% within the two-unit timeout;
            // it gets 0x45, or "69", and the run returns 2.
            Assert.Equal(2, Run("-debug", "-subtest=chargetest", "-batteryindex=1", "-chargetimeout=2", "-logfrequency=1"));
            Assert.Contains("Battery1 ForcedCharge timed out before 100%", Printed.ToString());
            Assert.Equal(0x45.ToString(), Report("r6", 1));
        }

        /// <summary>
        /// Without charge control the battery cannot be charged under test, and the charge logic
        /// judges it so.
        /// </summary>
        [Fact]
        public void ChargeAndCalibrationTestsFailAChargingBatteryWithoutChargeControl()
        {
            DescribeBattery(", \"Current\": 850");

            Assert.Equal(2, Run("-subtest=chargetest"));
            Assert.Equal(0x45.ToString(), Report("r6"));
            // The second run writes Battery.xml again, so the next Report reads the calibration
            // result and not the charge test's.
            Assert.Equal(4, Run("-subtest=calibration"));
            Assert.Equal(0x45.ToString(), Report("r6"));
        }

        /// <summary>
        /// The maker calls for calibration: the battery is charged full, discharged and charged
        /// full again, which it can do because it charges.
        /// </summary>
        [Fact]
        public void CalibrationTestCalibratesAChargingBattery()
        {
            // It starts at 1900/3800 and charges at +850, with Override charge control and a
            // CalibrationType of 1 for SANYO.
            DescribeBattery(", \"RemainingCapacity\": 1900, \"Current\": 850", ChargeControl: "Override", CalibrationType: 1);

            Assert.Equal(0, Run("-subtest=calibration", "-chargetimeout=10", "-logfrequency=1"));
            Assert.Equal("0", Report("r6"));
            // p3 reads 3800, the described LastFullChargeCapacity.
            Assert.Equal("3800", Report("p3"));
        }

        [Fact]
        public void CalibrationTestPassesAFullBatteryOfAMakerWithoutCalibration()
        {
            DescribeBattery(", \"RemainingCapacity\": 3800, \"Current\": 0", ChargeControl: "Override");

            // The battery is already full (3800/3800) with no current, so even a zero charge
            // timeout passes.
            Assert.Equal(0, Run("-subtest=calibration", "-chargetimeout=0"));
            Assert.Equal("0", Report("r6"));
        }

        /// <summary>
        /// The adapter test fails, the charge test cycles battery 0 and the state test, the last,
        /// fails the worn battery 1; its report is the state test's.
        /// </summary>
        [Fact]
        public void PowerSourceTestRunsTheAdapterChargeAndStateTests()
        {
            DescribePair(AdapterStatus: 3);

            // Exit code 1 is the state test's result, which the summary says the report follows.
            Assert.Equal(1, Run("-debug", "-powersource", "-logfrequency=1"));
            Assert.Contains("AC Adapter Test Failed.  Smart Adapter Status 3", Printed.ToString());
            Assert.Contains("Battery0 ForcedDischarge: 0%", Printed.ToString());
            Assert.Equal("0", Report("r6"));
            Assert.Equal(0x30.ToString(), Report("r6", 1));
            // Battery 1 gets 0x30 ("48") in r6 and 0x93 ("147") in r9.
            Assert.Equal(0x93.ToString(), Report("r9", 1));
        }

        [Fact]
        public void StateTestFailsBothBatteriesWhenTheRecallServiceNamesOne()
        {
            DescribeBattery(Second: ", \"CTLabel\": \"5CH9876543210CD\"", RecallSystem: true);
            // Only the second battery's CTLabel is listed, with "Recall".
            File.WriteAllText(Path.Combine(Folder, "recalls.json"), "{ \"5CH9876543210CD\": \"Recall\" }");
            // The server's stdout is redirected so that its first line can be read below.
            RecallServer = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recall_server.py") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // ReadLine blocks until the server prints a line, and that line becomes the
            // WebServiceUrl value.
            Registry.LocalMachine.CreateSubKey(RecallSettings).SetValue("WebServiceUrl", RecallServer.StandardOutput.ReadLine());

            Assert.Equal(1, Run());
            Assert.Equal(0x93.ToString(), Report("r6"));
            Assert.Equal("NoRecall", Report("p22"));
            // Both batteries get 0x93, though p22 shows the recall only for battery 1.
            Assert.Equal(0x93.ToString(), Report("r6", 1));
            Assert.Equal("Recall", Report("p22", 1));
        }
    }
}
