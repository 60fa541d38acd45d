/*
 * Tests the JaltaRia sensor-hub library against a PC whose hub is described in sensorhub.json,
 * which sits in a temporary folder created for each test instance. The constructor sets
 * WINDOWS_HOST both through .NET and through libc setenv. Each test writes a description with
 * Describe, or writes none, and then asserts what SensorHubObject, SensorClass and DebugClass
 * report. Mode and value checks often create a new object, so their results come from fresh reads
 * rather than from one object's earlier answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using JaltaRia;
using Xunit;

namespace JaltaRia.Tests
{
    /// <summary>
    /// Each test describes a PC in a temporary folder named by WINDOWS_HOST (sensorhub.json) and
    /// drives the hub through the library, starting as its users do with a SensorHubObject (its
    /// constructor sets the HID collection the hub answers on). The native stand-ins read the
    /// process environment, which Environment.SetEnvironmentVariable does not change on Linux, so
    /// it is set there too.
    /// </summary>
    public class SensorHubTests : IDisposable
    {
        /// <summary>
        /// The Sensors types mix SensorTypes field names with a raw GUID; SensorManager.TypeOf
        /// accepts both forms. No barometer is described.
        /// </summary>
        private const string Hub = @"{
            ""Connection"": ""I2C"", ""Mode"": ""Sensor"", ""Processor"": ""STM32F103"",
            ""FirmwareVersion"": ""0x0231"", ""BootloaderVersion"": 263, ""LightSensor"": ""APDS9960"",
            ""Angle"": 135, ""Hysteresis"": 5,
            ""Raw"": { ""Accelerometer"": [ 0, 12, 16390 ] },
            ""Sensors"": [
                { ""Type"": ""Accelerometer3D"", ""Manufacturer"": ""STMicro"", ""Model"": ""LIS2DH12"" },
                { ""Type"": ""09485F5A-759E-42C2-BD4B-A349B75C8643"", ""Manufacturer"": ""STMicro"", ""Model"": ""L3GD20"", ""DataReports"": [ {} ] },
                { ""Type"": ""Compass3D"", ""Manufacturer"": ""AKM"", ""Model"": ""AK09911"" },
                { ""Type"": ""HumanProximity"", ""Manufacturer"": ""Semtech"", ""Model"": ""SX9310"" } ] }";

        /// <summary>
        /// The GUID suffix keeps each test instance's folder apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "jaltaria-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// overwrite=1 replaces any value left by an earlier test; the return value is ignored.
        /// </summary>
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

        public SensorHubTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("WINDOWS_HOST", folder);
            SetNativeEnvironmentVariable("WINDOWS_HOST", folder, 1);
        }

        public void Dispose()
        {
            // WINDOWS_HOST is left set, and the next test's constructor overwrites it.
            Directory.Delete(folder, true);
        }

        private void Describe(string json)
        {
            File.WriteAllText(Path.Combine(folder, "sensorhub.json"), json);
        }

        [Fact]
        public void DetectsTheHubAndPrintsItsInfo()
        {
            Describe(Hub);
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                new SensorHubObject().PrintInfo();
            }
            finally
            {
                // Restored in finally, so a throwing PrintInfo does not leave the console
                // captured.
                Console.SetOut(console);
            }

            // FirmwareVersion "0x0231" prints as 231, and BootloaderVersion 263 (0x107) prints as
            // 107. Removing \r makes the line endings compare equal on any platform.
            Assert.Equal("Sensor Hub Type:\tI2C\nCurrent Mode:\t\tSensor\nProcessor Type: \tSTM32F103\nCurrent Version:\t231\nBootloader Version:\t107\n", output.ToString().Replace("\r", ""));
        }

        [Fact]
        public void ListsTheSensors()
        {
            Describe(Hub);

            Dictionary<string, string> sensors = new SensorHubObject().GetSensors();

            Assert.Equal("LIS2DH12", sensors["Accelerometer"]);
            Assert.Equal("L3GD20", sensors["Gyrometer"]);
            // Compass3D is described, yet Magnetometer is expected as "Not Detected", and
            // Barometer has no entry at all.
            Assert.Equal("Not Detected", sensors["Magnetometer"]);
            Assert.Equal("Not Detected", sensors["Barometer"]);
            Assert.Equal("APDS9960", sensors["Light Sensor"]);
            Assert.Equal("SX9310", sensors["Proximity Sensor"]);
        }

        [Fact]
        public void SwitchesToDebugModeAndBackAndVerifiesEach()
        {
            Describe(Hub);
            Assert.Equal(SensorHubObject.Mode.Sensor, new SensorHubObject().DeviceMode);

            // SensorClass switches the hub to Debug and DebugClass switches it back. A new
            // SensorHubObject reads the mode after each switch.
            Assert.True(new SensorClass().SwitchModes(SensorHubObject.Mode.Debug));
            Assert.Equal(SensorHubObject.Mode.Debug, new SensorHubObject().DeviceMode);
            Assert.True(new DebugClass().VerifyDebugMode());

            Assert.True(new DebugClass().SwitchModes(SensorHubObject.Mode.Sensor));
            Assert.Equal(SensorHubObject.Mode.Sensor, new SensorHubObject().DeviceMode);
            Assert.True(new SensorClass().VerifySensorMode());
        }

        [Fact]
        public void SetsAndReadsBackTheLidAngleAndHysteresis()
        {
            Describe(Hub);
            Assert.Equal(SensorHubObject.Mode.Sensor, new SensorHubObject().DeviceMode);
            SensorClass sensorClass = new SensorClass();
            int angle = 0;
            int hysteresis = 0;

            Assert.True(sensorClass.GetAngle(ref angle));
            Assert.Equal(135, angle);
            // 300 and 12 differ from the described 135 and 5, so the read-back shows the writes
            // took effect.
            Assert.True(sensorClass.SetAngle(300));
            Assert.True(sensorClass.SetHysteresis(12));
            Assert.True(sensorClass.GetAngle(ref angle));
            Assert.True(sensorClass.GetHysteresis(ref hysteresis));
            Assert.Equal(300, angle);
            Assert.Equal(12, hysteresis);
        }

        [Fact]
        public void WritesAndReadsBackCalibration()
        {
            // Only the Mode text is changed, so the hub starts in Debug for the calibration calls.
            Describe(Hub.Replace(@"""Mode"": ""Sensor""", @"""Mode"": ""Debug"""));
            Assert.Equal(SensorHubObject.Mode.Debug, new SensorHubObject().DeviceMode);
            DebugClass debugClass = new DebugClass();
            int[] offsets = new int[3];
            ushort[][] curve = new ushort[10][];
            ushort[][] readCurve = new ushort[10][];
            for (int i = 0; i < 10; i++)
            {
                // Each point pairs i*100 with 60000-i; point 9, for example, is {900, 59991}.
                curve[i] = new ushort[] { (ushort)(i * 100), (ushort)(60000 - i) };
                readCurve[i] = new ushort[2];
            }
            uint coefficient = 0;

            // -5 and 300 check that a negative offset and one above 255 both survive the round
            // trip.
            Assert.True(debugClass.SetMotionSensorOffsetValues(PhysicalSensorType_t.Gyrometer, new[] { -5, 7, 300 }));
            Assert.True(debugClass.GetMotionSensorOffsetValues(PhysicalSensorType_t.Gyrometer, offsets));
            // 0x89ABCDEF has its top bit set, so it is above int.MaxValue and has to come back as
            // the same uint.
            Assert.True(debugClass.SetLightSensorCalibrationValues(0x89ABCDEF, curve));
            Assert.True(debugClass.GetLightSensorCalibrationValues(ref coefficient, readCurve));

            Assert.Equal(new[] { -5, 7, 300 }, offsets);
            Assert.Equal(0x89ABCDEFu, coefficient);
            // xUnit compares the jagged arrays element by element, not by reference.
            Assert.Equal(curve, readCurve);
        }

        [Fact]
        public void FindsNoHubWhenNoneIsDescribed()
        {
            // Describe is not called, so the fresh folder has no sensorhub.json.
            SensorHubObject sensorHub = new SensorHubObject();
            int angle = 0;

            Assert.Equal(SensorHubObject.Mode.Unknown, sensorHub.DeviceMode);
            // DeviceConnection is static and read from the description, not from an instance.
            Assert.Equal(SensorHubObject.Connection.Unknown, SensorHubObject.DeviceConnection);
            Assert.Equal("Not Detected", sensorHub.GetSensors()["Accelerometer"]);
            Assert.False(new SensorClass().SetAngle(90));
            Assert.False(new SensorClass().GetAngle(ref angle));
            Assert.False(new DebugClass().VerifyDebugMode());
        }

        [Fact]
        public void DisabledHubIsConnectedButOpensNoMode()
        {
            Describe(@"{ ""Connection"": ""USB"", ""Status"": ""Disabled"", ""Mode"": ""Sensor"" }");

            Assert.Equal(SensorHubObject.Connection.USB, SensorHubObject.DeviceConnection);
            // The USB connection is still reported, but a Disabled hub gives an Unknown mode even
            // though Mode says Sensor.
            Assert.Equal(SensorHubObject.Mode.Unknown, new SensorHubObject().DeviceMode);
        }

        [Fact]
        public void TakesSensorModeFromTheCustomSensorWhenNoCollectionOpens()
        {
            // The type GUID is not one of the SensorTypes fields, so it matches only when parsed
            // as a GUID.
            Describe(@"{ ""Status"": ""Stopped"", ""Sensors"": [ { ""Type"": ""E83AF229-8640-4D18-A213-E22675EBB2C3"", ""Manufacturer"": ""ST"", ""Model"": ""V0213 Hub"" } ] }");

            SensorHubObject sensorHub = new SensorHubObject();

            Assert.Equal(SensorHubObject.Mode.Sensor, sensorHub.DeviceMode);
            // The expected 0x0213 matches the digits after V in the Model "V0213 Hub".
            Assert.Equal(0x0213, sensorHub.SensorVersion);
        }
    }
}
