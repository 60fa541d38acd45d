/*
 * Collects diagnostics for a fixed set of boards. Run stops early unless the Util.IsHPComputer
 * check passes and the WMI baseboard Product value is in UniCommProductIDs. For "885C" it runs an
 * embedded firmware reader and copies the text file it leaves on the desktop. For the other boards
 * it finds devices from WindowsDeviceManager by instance-ID fragments and prints firmware values
 * parsed from hardware IDs and driver versions. It then runs a PowerShell script for MTR logs and
 * archives the new SRSv2 zip it produces. All text is gathered in Log, which becomes
 * toolResult.Result.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using WindowsDeviceManager;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Sub-class of BaseTool, ITool;
    /// </summary>
    public class UnifiedCommunicationsTool : BaseTool, IUnifiedCommunicationsTool
    {
        private readonly IArchive archive;
        private readonly ILogger<UnifiedCommunicationsTool> _logger;
        public string? BatchId { get; set; }
        /// <summary>
        /// Used both as the suffix of the embedded resource name and as the file name of the
        /// extracted copy.
        /// </summary>
        private const string SpaceX_FILENAME = "SpaceX_FW_Reader.exe";

        public UnifiedCommunicationsTool(IArchive archive, IToolResult toolResult, ILogger<UnifiedCommunicationsTool> logger)
            : base("UNICOMMS", toolResult)
        {
            ExtractFiles();
            this.archive = archive;
            _logger = logger;
            IsHPSpecific = true;
        }

        public void Dispose()
        {
            ClearExtractFiles();
        }

        public override IToolResult Run()
        {
            try
            {
                //Check if IXVEVO computer
                var hpCheckResult = Util.IsHPComputer(Log);
                // Item1 is the pass or fail flag and Item2 the text that explains a failure.
                var isHp = hpCheckResult.Item1;
                var hpCheckErrorString = hpCheckResult.Item2;

                // On a non-IXVEVO machine the tool stops here and reports only the reason text
                // from the IXVEVO check, returning the result with its sub-headers set.
                if (!isHp)
                {
                    Log.WriteLine(hpCheckErrorString);
                    toolResult.Result = Log.ToString();
                    toolResult.SubHeaders = SubHeadersList;
                    return toolResult;
                }

                // Get device based on baord product id
                string deviceVal = string.Empty;
                // The Product string is compared exactly, case-sensitive, with the IDs in
                // UniCommProductIDs.
                string qRes = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Product FROM Win32_BaseBoard");
                deviceVal = qRes;

                if (!UniCommProductIDs.Contains(deviceVal))
                {
                    Log.WriteLine("\nUnified Communications device not detected.");
                    toolResult.Result = Log.ToString();
                    return toolResult;
                }

                // "885C" gets its own path that reads firmware through the extracted reader exe
                // instead of the device tables.
                if (deviceVal == "885C") //since for spaceX only single entry is there
                {
                    Log.WriteLine(GetDeviceDetailsSpaceX());
                }
                else
                {
                    Log.WriteLine(GetDeviceVersionsForSlice());
                }

                // Tracks whether the first attempt produced and archived a new zip.
                bool mtrLogSuccess = false;
                Log.WriteLine("[MTR Logs]");
                if (GetMTRLogs())
                {
                    Log.WriteLine("Ran CollectSrsV2Logs.ps1 to get MTR logs. See " + CommandName + " folder in IDR zip.");
                    mtrLogSuccess = true;
                }
                else
                {
                    Log.WriteLine("Problem running CollectSrsV2Logs.ps1 to get logs.");
                }
                // One more attempt is made only when the first one failed and the provisioning
                // folder exists; its return value is not used, so a later success writes no extra
                // line.
                if (Directory.Exists("c:\\rigel\\x64\\scripts\\provisioning\\") && !mtrLogSuccess)

                {
                    try
                    {
                        GetMTRLogs();
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Error :" + ex.Message);
                    }

                }

            }
            catch (Exception)
            {
                // Exceptions are rethrown, so on that path Run exits without setting
                // toolResult.Result.
                throw;
            }
            toolResult.Result = Log.ToString();
            return toolResult;
        }

        /// <summary>
        /// Returns true only when a new SRSv2 zip was found and added to the archive; any exception
        /// gives false.
        /// </summary>
        private bool GetMTRLogs()
        {
            try
            {
                // The script is expected to drop an SRSv2*.zip file into c:\rigel; only a file
                // created after the script was started is taken.
                DateTime runStartTime = DateTime.Now;
                Util.ExecuteProcess("powershell.exe", "-ExecutionPolicy unrestricted c:\\rigel\\x64\\scripts\\provisioning\\ScriptLaunch.ps1 CollectSrsV2Logs.ps1");
                var dir = new DirectoryInfo("c:\\rigel");

                //File sorted based on creation time
                string latestFilePath = dir.GetFiles("SRSv2*.zip").Where(file => file.CreationTime >= runStartTime)
                                 .OrderByDescending(file => file.CreationTime)
                                 .FirstOrDefault()?.FullName;
                // File.Exists returns false for null, so finding no new zip ends in false without
                // an exception.
                if (File.Exists(latestFilePath))
                {
                    archive.AddFile(BatchId, latestFilePath, CommandName, Log, toolResult);
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Declares its own Log, hiding the tool's Log, so everything written here is returned as a
        /// string and Run writes it.
        /// </summary>
        public string GetDeviceDetailsSpaceX()
        {
            StringWriter Log = new StringWriter();
            Log.WriteLine();
            Log.WriteLine("IXVEVO Presence Details");
            Log.WriteLine("-------------------");
            Util.ExtractEmbeddedResource("MimeRa.Tools.Slice." + SpaceX_FILENAME, Path.Combine(toolPath, SpaceX_FILENAME));
            Util.ExecuteProcess(Path.Combine(toolPath, SpaceX_FILENAME), string.Empty);
            // The extracted reader is expected to write its result to this file on the current
            // user's desktop.
            string firmwareVersionFileLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "SpaceX Current FW Version.txt");

            // Checks up to six times, for retryCount 0 through 5, and sleeps 3 seconds after each
            // busy check, so it waits at most about 18 seconds.
            int retryCount = 0;
            var fileInUse = true;
            while (retryCount <= 5)
            {
                fileInUse = Util.IsFileInUse(firmwareVersionFileLocation);
                if (fileInUse == false)
                {
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(3000);
                }
                retryCount++;
            }
            // If the file is still in use after all checks, nothing is read and only the footer
            // line follows the header.
            if (fileInUse == false)
            {
                try
                {
                    StreamReader streamReader = new StreamReader(firmwareVersionFileLocation);
                    Log.Write(streamReader.ReadToEnd());
                    // The reader is closed before deleting, since an open handle would make
                    // File.Delete fail.
                    streamReader.Close();
                    int delRetryCount = 0;
                    // Tries the delete up to six times with a 1 second sleep between tries; once
                    // delRetryCount reaches 5, the next failure ends the loop and the file is left
                    // in place.
                    while (true)
                    {
                        try
                        {
                            File.Delete(firmwareVersionFileLocation);
                            break;
                        }
                        catch
                        {
                            if (delRetryCount < 5)
                            {
                                System.Threading.Thread.Sleep(1000);
                                delRetryCount++;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read failure becomes part of the returned text rather than stopping the
                    // tool.
                    Log.WriteLine("Error reading firmware version file: " + ex.Message);
                }
            }
            Log.WriteLine("-------------------");
            return Log.ToString();
        }

        /// <summary>
        /// Lists devices once and uses that list for both the firmware and the driver sections.
        /// </summary>
        public string GetDeviceVersionsForSlice()
        {
            StringWriter Log = new StringWriter();
            IEnumerable<DeviceInfo> deviceInfoList = DeviceManager.GetDevices().GetDevices();
            Log.WriteLine("\nFirmware Versions");
            Log.WriteLine("-----------------");
            Log.WriteLine(GetDeviceVersByDevPropKey(DevicePropertyKeys.Device.HardwareIds, deviceInfoList));
            Log.WriteLine("Driver Versions");
            Log.WriteLine("-----------------");
            Log.WriteLine(GetDeviceVersByDevPropKey(DevicePropertyKeys.Device.DriverVersion, deviceInfoList));
            return Log.ToString();
        }

        /// <summary>
        /// Picks the static table that matches the key; any other key gives an empty dictionary, so
        /// only the label-free result is returned.
        /// </summary>
        private string GetDeviceVersByDevPropKey(DevicePropertyKey devicePropertyKey, IEnumerable<DeviceInfo> deviceInfoList)
        {
            StringWriter Log = new StringWriter();
            IDictionary<string, string> deviceList;
            if (devicePropertyKey == DevicePropertyKeys.Device.HardwareIds)
            {
                deviceList = deviceListFW;
            }
            else if (devicePropertyKey == DevicePropertyKeys.Device.DriverVersion)
            {
                deviceList = deviceListDrivers;
            }
            else
            {
                deviceList = new Dictionary<string, string>();
            }

            foreach (KeyValuePair<string, string> deviceEntry in deviceList)
            {
                try
                {
                    string version = "not found";
                    Log.Write(deviceEntry.Value + " : ");
                    // Finds the first device whose instance ID contains the key as a
                    // case-sensitive substring; the "VID_03F0&PID_0D66" fragment, for example,
                    // also matches instance IDs that end in "&COL01".
                    DeviceInfo device = deviceInfoList.Where(dev => dev.InstanceId.Contains(deviceEntry.Key)).FirstOrDefault();
                    if (device != null)
                    {
                        // GetComponentVersionByDevKey returns an empty string rather than null
                        // when it fails, so such a line ends blank instead of "not found".
                        version = GetComponentVersionByDevKey(deviceEntry.Value, device, devicePropertyKey) ?? "not found";
                    }
                    Log.WriteLine(version);
                }
                catch (Exception ex)
                {
                    Log.WriteLine(ex);
                }
            }
            return Log.ToString();
        }

        /// <summary>
        /// Returns a driver version, or a value parsed from the first hardware ID, depending on the
        /// key and on the component label.
        /// </summary>
        private string GetComponentVersionByDevKey(string component, DeviceInfo deviceInfo, DevicePropertyKey devKey)
        {
            string version = "";
            try
            {
                if (devKey == DevicePropertyKeys.Device.DriverVersion)
                {
                    version = ((PropertyValue<DevicePropertyKey, DevicePropertyType>)deviceInfo.GetProperty(devKey)).Value.ToString();
                    if (component.Contains("HPCK_SRS"))
                    {
                        // For the label containing "HPCK_SRS", only versions starting with "1.0."
                        // are kept. A version shorter than four characters makes Substring throw;
                        // that is caught below and the unfiltered value from the line above is
                        // returned.
                        version = version.Substring(0, 4).Equals("1.0.") ? version : "";
                    }
                }
                else if (devKey == DevicePropertyKeys.Device.HardwareIds)
                {
                    if (component.Contains("CORC_ProductId"))
                    {
                        string hardwareId = ((string[])(object)((PropertyValue<DevicePropertyKey, DevicePropertyType>)deviceInfo.GetProperty(devKey)).Value)[0].ToString();
                        // Takes the text after the first backslash, so "DISPLAY\RTK1234" gives
                        // "RTK1234"; with no backslash, IndexOf gives -1 and the whole ID is
                        // returned.
                        version = hardwareId.Substring(hardwareId.IndexOf('\\') + 1);
                    }
                    else
                    {
                        // Skips the first 22 characters and then takes the four characters after
                        // the next underscore; for "USB\VID_03F0&PID_0168&REV_0102" this skips to
                        // "REV_0102" and returns "0102". A shorter ID throws and leaves version
                        // empty.
                        string hardwareId = ((string[])(object)((PropertyValue<DevicePropertyKey, DevicePropertyType>)deviceInfo.GetProperty(DevicePropertyKeys.Device.HardwareIds)).Value)[0].ToString().Substring(22);
                        version = hardwareId.Substring(hardwareId.IndexOf('_') + 1, 4);
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failure, version keeps whatever was assigned before the exception, often
                // the initial empty string.
                Console.WriteLine(ex.ToString());
                _logger.LogError(ex, "");
            }
            return version;
        }

        /// <summary>
        /// A public static, mutable list; membership is an exact string match against the baseboard
        /// Product value.
        /// </summary>
        public static IList<string> UniCommProductIDs = new List<string>()
        {
            "81C3",//Slice
            "8396",//Marti 14"
            "885C",//SpaceX
            "894F",//Venus 24"
            "8AC3",//Marti 27"
            "8C6C",//Marti 32"
            "8D15"  //Venus 32"
    };

        /// <summary>
        /// Keys are fragments of device instance IDs and values are the printed labels; the
        /// "CORC_ProductId" label also selects the backslash parsing for its hardware ID.
        /// </summary>
        private static IDictionary<string, string> deviceListFW = new Dictionary<string, string>()
    {
        { @"VID_03F0&PID_0168", "Audio DSP FW" },
        { @"VID_03F0&PID_0D66", "Cap Touch FW" },
        { @"VID_03F0&PID_0D67", "CORC CCG3 FW" },
        { @"VID_04F3&PID_25AD", "CORC Touch FW" },
        { @"VID_0BDA&PID_5412", "CORC Realtek HUB" },
        { @"VID_03F0&PID_0E67", "IXVEVO Video Ingest" },
        { @"DISPLAY\RTK", "CORC_ProductId"},
    };

        /// <summary>
        /// The "HPCK_SRS" label turns on the "1.0." version filter, and its "&amp;COL01" key
        /// narrows the match to instance IDs that contain that suffix.
        /// </summary>
        private static IDictionary<string, string> deviceListDrivers = new Dictionary<string, string>()
    {
        { @"VEN_14F1&DEV_50F4", "Conextant HD Audio" },
        { @"VID_03F0&PID_0D66&COL01", "HPCK_SRS" },
        { @"VID_17E9&PID_4301", "Displaylink Wireless" },
        { @"VEN_8086&DEV_24F3", "WLAN" },
    };
    }
}
