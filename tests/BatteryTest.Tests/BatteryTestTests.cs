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
        readonly string Folder = Path.Combine(Path.GetTempPath(), "bt" + Guid.NewGuid().ToString("N"));
        const string RecallSettings = @"SOFTWARE\Wow6432Node\MellaDor\HPBRCU";
        Process RecallServer;

        public BatteryTestTests()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "wmi.json"),
                "{ \"root\\\\cimv2\": { \"Win32_BaseBoard\": [ { \"Product\": \"8A3E\" } ], \"Win32_PnPEntity\": [ { \"DeviceID\": \"ACPI\\\\PNP0C0A\\\\1\" } ] } }");
            Environment.SetEnvironmentVariable("WINDOWS_HOST", Folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINDOWS_HOST", null);
            RecallServer?.Kill();
            Registry.LocalMachine.OpenSubKey(RecallSettings, true)?.DeleteValue("WebServiceUrl", false);
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// A battery set of one battery, healthy unless the test changes its values.
        /// </summary>
        void DescribeBattery(string Changes = "", int AdapterStatus = 1, string ChargeControl = null)
        {
            string Battery = "\"Manufacturer\": \"SANYO\", \"SerialNumber\": \"41167 2021/05/17\", \"CTLabel\": \"5CH1234567890AB\", \"RemainingCapacity\": 3000, " +
                "\"CellVoltage1\": 3900, \"CellVoltage2\": 3910, \"CellVoltage3\": 3905, \"CellVoltage4\": 0, \"Current\": -500, \"CycleCount\": 120, " +
                "\"DesignCapacity\": 4000, \"DesignVoltage\": 11400, \"LastFullChargeCapacity\": 3800, \"MaxError\": 2, \"StatusWord\": 192, \"Temperature\": 30, \"Voltage\": 11715";
            File.WriteAllText(Path.Combine(Folder, "batteries.json"),
                "{ \"Casl\": { \"Version\": \"6.1\", \"FileVersion\": \"6.1.9\" }, \"SmartAdapter\": { \"Status\": " + AdapterStatus + " }, " +
                (ChargeControl == null ? "" : "\"ChargeControl\": \"" + ChargeControl + "\", ") +
                "\"Batteries\": [ { " + Battery + Changes + " } ] }");
        }

        int Run(params string[] Options)
        {
            Program BT = new Program();
            Assert.True(BT.Prepare(Options.Concat(new[] { "-x=" + Folder }).ToArray()));
            return BT.RunSelectedTest();
        }

        /// <summary>
        /// The result codes and measurements of the report, keyed as the caller reads them ("r6", "p2").
        /// </summary>
        string Report(string Key)
        {
            XElement Battery = XDocument.Load(Path.Combine(Folder, "Battery.xml")).Root.Element("Battery");
            return Battery.Elements(Key.Substring(0, 1)).Single(e => (string)e.Attribute("i") == Key.Substring(1)).Value;
        }

        (int, string) Start(params string[] Arguments)
        {
            ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BatteryTest.exe") + "\" " + string.Join(" ", Arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder,
            };
            using (Process Started = Process.Start(Info))
            {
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
            Assert.Equal(0x30.ToString(), Report("r6"));
        }

        [Fact]
        public void StateTestFailsACounterfeitBattery()
        {
            DescribeBattery(", \"CTLabel\": \"0123456789ABCDE\"");

            Assert.Equal(1, Run());
            Assert.Equal(0x93.ToString(), Report("r6"));
            Assert.Equal("True", Report("p21"));
        }

        [Fact]
        public void ACAdapterTestFailsOnTheAdapterStatus()
        {
            DescribeBattery(AdapterStatus: 3);

            Assert.Equal(3, Run("-subtest=acadapter"));
            Assert.Equal("False", (string)XDocument.Load(Path.Combine(Folder, "Battery.xml")).Root.Elements("s").Single(e => (string)e.Attribute("n") == "ACAdapterOK"));
        }
    
        [Fact]
        public void ChargeTestFailsABatteryThatDoesNotCharge()
        {
            DescribeBattery(", \"RemainingCapacity\": 1900", ChargeControl: "Legacy");

            Assert.Equal(2, Run("-subtest=chargetest", "-chargetimeout=0"));
            Assert.Equal(0x45.ToString(), Report("r6"));
            Assert.Equal("1900", Report("p3"));
        }

        [Fact]
        public void CalibrationTestPassesAFullBatteryOfAMakerWithoutCalibration()
        {
            DescribeBattery(", \"RemainingCapacity\": 3800, \"Current\": 0", ChargeControl: "Override");

            Assert.Equal(0, Run("-subtest=calibration", "-chargetimeout=0"));
            Assert.Equal("0", Report("r6"));
        }

        [Fact]
        public void PowerSourceTestPassesAFullHealthyBatteryOnAGoodAdapter()
        {
            DescribeBattery(", \"RemainingCapacity\": 3800, \"Current\": 0", ChargeControl: "Legacy");

            Assert.Equal(0, Run("-powersource", "-lowerchargelevel=100", "-lowerparklevel=0", "-chargetimeout=0"));
            Assert.Equal("0", Report("r6"));
        }

        [Fact]
        public void StateTestFailsABatteryTheRecallServiceNames()
        {
            DescribeBattery();
            File.WriteAllText(Path.Combine(Folder, "wmi.json"),
                "{ \"root\\\\cimv2\": { \"Win32_BaseBoard\": [ { \"Product\": \"81C7\" } ], \"Win32_PnPEntity\": [ { \"DeviceID\": \"ACPI\\\\PNP0C0A\\\\1\" } ] }, " +
                "\"root\\\\HP\\\\InstrumentedBIOS\": { \"HP_BIOSSetting\": [ { \"Name\": \"Serial Number\", \"Value\": \"5CG8401234\" } ] } }");
            File.WriteAllText(Path.Combine(Folder, "recalls.json"), "{ \"5CH1234567890AB\": \"Recall\" }");
            RecallServer = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recall_server.py") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            Registry.LocalMachine.CreateSubKey(RecallSettings).SetValue("WebServiceUrl", RecallServer.StandardOutput.ReadLine());

            Assert.Equal(1, Run());
            Assert.Equal(0x93.ToString(), Report("r6"));
            Assert.Equal("Recall", Report("p22"));
        }
    }
}
