/*
 * Gathers a device and driver report for the local Windows machine and returns it as the text of
 * an IToolResult. Run walks Win32_PnPEntity to build one DeviceObj per device keyed by DeviceID.
 * It then joins Win32_SystemDriver rows by service name and Win32_PnPSignedDriver rows by
 * description to fill in driver file, version, date and install details. The joined collection is
 * written as basic, problem and detailed tables, followed by driver store, unconnected device,
 * camera hardware ID and PCI inventory sections. Every section appends to one shared StringWriter,
 * and files found on disk are handed to the archive under BatchId.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Tools.Device;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml.Linq;
namespace MimeRa.Systems.Tools
{
	public class DeviceTool : BaseTool, IDeviceTool
	{
        /// <summary>
        /// Batch key passed to every archive.AddFile call, for the camera files and the PCI
        /// inventory files alike; nothing in this class assigns it.
        /// </summary>
        public string BatchId { get; set; }
        /// <summary>
        /// Receives each file collected on disk by the camera section and the PCI inventory; each
        /// AddFile call also gets log and toolResult.
        /// </summary>
        private IArchive archive;
        /// <summary>
        /// Property names shared between WMI reads, the DeviceObj property get and set calls and
        /// the table field lists; ERROR_STRING, FILEPATH, DRIVER_FILE_VERSION and INSTALL_DATE are
        /// only set by this class and are never read from WMI under those names.
        /// </summary>
        private const string NAME = "Name";
        private const string DESCRIPTION = "Description";
        private const string DRIVER_VERSION = "DriverVersion";
        private const string DRIVER_DATE = "DriverDate";
        private const string INSTALL_DATE = "InstallDate";
        private const string DRIVER_FILE_VERSION = "DriverFileVersion";
        private const string DEVICE_ID = "DeviceID";
        private const string CONFIG_MGR_ERR_CODE = "ConfigManagerErrorCode";
        private const string STATUS = "Status";
        private const string SERVICE = "Service";
        private const string FILEPATH = "FilePath";
        private const string MANUFACTURER = "Manufacturer";
        private const string INF_NAME = "InfName";
        private const string ERROR_STRING = "ErrorString";
        private const string AVAILABILITY = "Availability";
        /// <summary>
        /// Maps a device's Service value to its DeviceID so Win32_SystemDriver rows, matched by
        /// their Name, can find their device; when several devices share a service, the last one
        /// enumerated owns the key and is the only one updated.
        /// </summary>
        private Dictionary<string, string> serviceAndNameMergeMap = new Dictionary<string, string>();
        /// <summary>
        /// Maps a device's Description to its DeviceID for the Win32_PnPSignedDriver join; with
        /// duplicate descriptions only the last device enumerated gets driver date, version and INF
        /// name.
        /// </summary>
        private Dictionary<string, string> descriptionMergeMap = new Dictionary<string, string>();
        /// <summary>
        /// Every PnP device that passes the filter, keyed by DeviceID; Run stores only DeviceObj
        /// instances here, which WriteDeviceProblems depends on when it casts the values. Nothing
        /// clears it between runs.
        /// </summary>
        public Dictionary<string,CollectionObjectBase> DeviceDriverCollection = new Dictionary<string, CollectionObjectBase>();
        /// <summary>
        /// Fields shown in the basic table; DRIVER_VERSION, DRIVER_DATE and INSTALL_DATE are only
        /// set on devices matched in the signed-driver pass.
        /// </summary>
        private string[] basicTableFields = new string[] {NAME,DRIVER_VERSION,DRIVER_DATE,INSTALL_DATE};
        /// <summary>
        /// Fields for the detailed table; FILEPATH and DRIVER_FILE_VERSION come from the
        /// system-driver pass, the rest from the PnP entity itself.
        /// </summary>
        private string[] detailedTableFields = new string[] { NAME,DRIVER_FILE_VERSION, DEVICE_ID, CONFIG_MGR_ERR_CODE, STATUS, SERVICE, FILEPATH, MANUFACTURER};
        /// <summary>
        /// Fields for the problem table; ERROR_STRING is filled by WriteDeviceProblems just before
        /// that table is written.
        /// </summary>
        private string[] errorTableFields = new string[] {NAME, STATUS, CONFIG_MGR_ERR_CODE, ERROR_STRING};
        /// <summary>
        /// Created once in the constructor and appended to by every section; its whole text becomes
        /// toolResult.Result, and since it is not reset, a later Run on the same instance also
        /// returns earlier output.
        /// </summary>
        StringWriter log;
        private readonly Microsoft.Extensions.Logging.ILogger<DeviceTool> _logger;
        public DeviceTool(IArchive archive,IToolResult toolResult, Microsoft.Extensions.Logging.ILogger<DeviceTool> logger) : base("Device", toolResult)
		{
            this.archive = archive;
            this._logger = logger;
            log=new StringWriter();
            // Runs once per instance, at construction; Dispose calls the matching
            // ClearExtractFiles.
            ExtractFiles();
		}
        public void Dispose()
        {
            ClearExtractFiles();
        }
        /// <summary>
        /// Sections are produced in a fixed order into log; an exception escaping any step is
        /// written into log and ends the remaining sections, but toolResult is still filled and
        /// returned.
        /// </summary>
        public override IToolResult Run()
        {
            try
            {
                //Get Intel Chipset
                GetIntelChipsetVersion();
                // Enumerate devices and their drivers
                //Win32_PnPEntity 
                using ManagementClass PnpClass = new ManagementClass("Win32_PnPEntity");
                using ManagementObjectCollection PnpObjectCollection = PnpClass.GetInstances();
                
                //Win32_SystemDriver
                using ManagementClass SystemDriverClass = new ManagementClass("Win32_SystemDriver");
                using ManagementObjectCollection SystemDriverObjectsCollection = SystemDriverClass.GetInstances();

                //Win32_PnPSignedDriver 
                //Win32_PnPSignedDriver provides the capability to query the attributes of drivers on a computer system.
                using ManagementClass PnpDriverClass = new ManagementClass("Win32_PnPSignedDriver");
                using ManagementObjectCollection PnpDriverObjectsCollection = PnpDriverClass.GetInstances();
                // This pass must finish before the two merge passes below, since they only update
                // devices already present in the maps and the collection.
                foreach (ManagementObject mgmtDeviceObj in PnpObjectCollection)
                {
                    // Devices whose DeviceID contains \ROOT or \STORAGE\VOLUMESNAPSHOT, as a
                    // case-sensitive substring, are left out entirely and appear in no table.
                    if (!(mgmtDeviceObj.GetPropertyValue(DEVICE_ID).ToString().Contains((@"\ROOT")) || mgmtDeviceObj.GetPropertyValue(DEVICE_ID).ToString().Contains((@"\STORAGE\VOLUMESNAPSHOT"))))
                    {
                        DeviceObj DevObj = new DeviceObj();
                        // Missing WMI values become a single space, the placeholder that the later
                        // passes and WriteDeviceProblems test against.
                        DevObj.Name = mgmtDeviceObj.GetPropertyValue(NAME)?.ToString() ?? " ";
                        DevObj.DeviceID = mgmtDeviceObj.GetPropertyValue(DEVICE_ID)?.ToString() ?? " ";
                        DevObj.Description = mgmtDeviceObj.GetPropertyValue(DESCRIPTION)?.ToString() ?? " ";
                        DevObj.Service = mgmtDeviceObj.GetPropertyValue(SERVICE)?.ToString() ?? " ";
                        DevObj.Status = mgmtDeviceObj.GetPropertyValue(STATUS)?.ToString() ?? " ";
                        DevObj.Manufacturer = mgmtDeviceObj.GetPropertyValue(MANUFACTURER)?.ToString() ?? " ";
                        DevObj.ConfigManagerErrorCode = mgmtDeviceObj.GetPropertyValue(CONFIG_MGR_ERR_CODE)?.ToString() ?? " ";
                        DevObj.Availability = mgmtDeviceObj.GetPropertyValue(AVAILABILITY)?.ToString() ?? " ";
                        //Write it to a hashmap that we can update later
                        //Keyed by the device ID, so devices that share a name are all kept
                        DeviceDriverCollection[DevObj.DeviceID] = DevObj;
                        //Add to these Maps to help with the merging later on.
                        if (DevObj.Service != null)
                        {
                            serviceAndNameMergeMap[DevObj.Service] = DevObj.DeviceID;
                        }
                        if (DevObj.Description != null)
                        {
                            descriptionMergeMap[DevObj.Description] = DevObj.DeviceID;
                        }
                    }
                }
                //Populate Driver File Version and Driver File Path.
                foreach (ManagementObject mgmtSystemDriverObj in SystemDriverObjectsCollection)
                {
                    String instanceName = mgmtSystemDriverObj.GetPropertyValue(NAME)?.ToString() ?? " ";
                    String deviceName = String.Empty;
                    if (serviceAndNameMergeMap.ContainsKey(instanceName))
                    {
                        deviceName = serviceAndNameMergeMap[instanceName];
                        String filePath = mgmtSystemDriverObj.GetPropertyValue("PathName")?.ToString() ?? " ";
                        // FilePath is stored whether or not the file exists; when File.Exists
                        // rejects the path, DRIVER_FILE_VERSION stays unset.
                        DeviceDriverCollection[deviceName].setPropertyValue(FILEPATH, filePath);
                        if (File.Exists(filePath))
                        {
                            DeviceDriverCollection[deviceName].setPropertyValue(DRIVER_FILE_VERSION, Util.GetFileVersionString(filePath,log));
                        }
                    }
                }
                //Populate the remainder of the details
                foreach (ManagementObject pnpDriversObj in PnpDriverObjectsCollection)
                {
                    String instanceName = pnpDriversObj.GetPropertyValue(DESCRIPTION)?.ToString() ?? " ";
                    String deviceName = String.Empty;
                    if (descriptionMergeMap.ContainsKey(instanceName))
                    {
                        deviceName = descriptionMergeMap[instanceName];
                        // Date, version and INF name are overwritten each time a signed-driver row
                        // matches, so when several rows share a description the last row's values
                        // remain.
                        DeviceDriverCollection[deviceName].setPropertyValue(DRIVER_DATE, pnpDriversObj.GetPropertyValue(DRIVER_DATE)?.ToString() ?? " ");
                        DeviceDriverCollection[deviceName].setPropertyValue(DRIVER_VERSION, pnpDriversObj.GetPropertyValue(DRIVER_VERSION)?.ToString() ?? " ");
                        DeviceDriverCollection[deviceName].setPropertyValue(INF_NAME, pnpDriversObj.GetPropertyValue(INF_NAME)?.ToString() ?? " ");
                        // An install date is only looked up when a driver version was reported;
                        // INF names containing "oem" in any case get the creation date of that
                        // file under %SystemRoot%\inf, and all other INF names store an empty
                        // string.
                        if (!DeviceDriverCollection[deviceName].getPropertyValue(DRIVER_VERSION).Equals(" "))
                        {
                            String infName=pnpDriversObj.GetPropertyValue(INF_NAME)?.ToString() ?? " ";
                            String installDate = String.Empty;
                            if (infName.ToLower().Contains("oem"))
                            {
                                installDate = GetInfDate(infName);
                            }
                            DeviceDriverCollection[deviceName].setPropertyValue(INSTALL_DATE, installDate);
                        }

                        if (!DeviceDriverCollection[deviceName].getPropertyValue(DRIVER_DATE).Equals(" "))
                        {
                            // DriverDate arrives as a 25-character CIM datetime in the form
                            // yyyyMMddHHmmss.ffffff+UUU; removing 17 characters from index 8
                            // leaves the yyyyMMdd part, which ParseExact turns into yyyy-MM-dd. A
                            // shorter or non-numeric value throws and ends Run at its catch.
                            DeviceDriverCollection[deviceName].setPropertyValue(DRIVER_DATE, DeviceDriverCollection[deviceName].getPropertyValue(DRIVER_DATE).Remove(8, 17));
                            string date = DateTime.ParseExact(DeviceDriverCollection[deviceName].getPropertyValue(DRIVER_DATE), "yyyyMMdd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                            DeviceDriverCollection[deviceName].setPropertyValue(DRIVER_DATE, date);
                        }
                    }
                }


                //Write Collection to Table Here. 
                Util.WriteCollectionToTable(DeviceDriverCollection, basicTableFields,log, "Device Drivers Basic Info", false, NAME);

                // Placed between the basic and detailed tables so the problem section sits there
                // in the report; it sets ErrorString on the same DeviceObj instances held in
                // DeviceDriverCollection.
                WriteDeviceProblems();
                Util.WriteCollectionToTable(DeviceDriverCollection, detailedTableFields, log, "Device Drivers Detailed Info", true, NAME);
                // Each titled section passes its title to AddSubheading and also writes the same
                // text into log.
                AddSubheading("[DriverStore Info]");
                log.WriteLine("[DriverStore Info]");
                // DriverStore writes through a static Log property, so that property is pointed at
                // this writer before DriverStore.Run is called.
                DriverStore.Log = log;
                DriverStore.Run();
                AddSubheading("[Unconnected (hidden) Devices]");
                log.WriteLine("[Unconnected (hidden) Devices]");
                log.WriteLine(GetUnconnectedDevices());
                AddSubheading("[Camera HW IDs]");
                log.WriteLine("[Camera HW IDs]");
                log.WriteLine(GetCameraHwIDs());
                // Has no subheading; its presence lines and file list go straight into log after
                // the camera IDs.
                GetCameraHPPresenceLog();
                AddSubheading("[PCI Inventory]");
                log.Write("[PCI Inventory]");
                // The argument is evaluated first, so the progress and archive lines that
                // GetPCIInventoryDetails writes into log follow the title, which Write leaves
                // without a newline, and come before the returned summary.
                log.Write(GetPCIInventoryDetails());
                log.Write("");

            }
            catch (Exception e)
            {
                // The exception text takes the place of whichever sections had not yet run.
                log.WriteLine(e);
            }
            toolResult.Result = log.ToString();
            toolResult.SubHeaders= subHeaders;
            return toolResult;

        }

        /// <summary>
        /// Lists devices that devcon's findall reports but find does not, treating those as not
        /// connected; any failure, including extraction or process errors, is returned as the
        /// exception message instead of a list.
        /// </summary>
        private string GetUnconnectedDevices()
        {
            try
            {
                string devcon64Path = Path.Combine(toolPath, "devcon64.exe");
                // devcon64.exe is written out from an embedded resource into toolPath on each
                // call, before it is run.
                Util.ExtractEmbeddedResource("MimeRa.Systems.Utils.Devcon.devcon64.exe", devcon64Path);
                StringWriter programOutput1 = new StringWriter();
                Util.ExecuteProcess(devcon64Path, "findall *", programOutput1);
                // Output is split on Environment.NewLine with empty lines dropped, so each entry
                // is one devcon output line.
                IList<string> findAllPnPDevicesOnSystem = new List<string>(programOutput1.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
                StringWriter programOutput2 = new StringWriter();
                Util.ExecuteProcess(devcon64Path, "find *", programOutput2);
                IList<string> findPnPDevicesConnectedToSystem = new List<string>(programOutput2.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
                // Except compares whole lines and also removes duplicates; the count line, which
                // differs between the two commands and so survives Except, is removed by its
                // "matching device(s) found" text.
                var pnpDevicesNotConnectedToSystem = findAllPnPDevicesOnSystem
                .Except(findPnPDevicesConnectedToSystem)
                .Where(device => !device.Contains("matching device(s) found"));
                return String.Join(Environment.NewLine, pnpDevicesNotConnectedToSystem.ToArray());
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
           
        }

        /// <summary>
        /// Builds the camera section from a fresh Win32_PnPEntity query: every device with a
        /// HardwareID whose uppercased name contains CAMERA is listed, while other devices are
        /// listed only if their hardware IDs contain one of the vendor codes.
        /// </summary>
        private string GetCameraHwIDs()
        {
            StringBuilder cameraHwIds = new StringBuilder();
            StringBuilder cameraManufacturers = new StringBuilder();
            ManagementObjectCollection PnpObjectCollection = new ManagementClass("Win32_PnPEntity").GetInstances();
            // CAMERA_VENDORS and CAMERA_MANUFACTURERS are parallel arrays of seven entries; a
            // match at index i labels the device with the manufacturer at the same index.
            var CAMERA_VENDORS = new string[] { "1BCF", "0BDA", "04F2", "05C8", "30C9", "04CA", "0408" };
            var CAMERA_MANUFACTURERS = new string[] { "Sunplus", "Realtek", "Chicony", "Foxlink", "LVI(Luxvisions)", "LiteOn", "TFC" };

            foreach (ManagementObject mgmtDeviceObj in PnpObjectCollection)
            {
                try
                {
                    var name = mgmtDeviceObj.GetPropertyValue(NAME)?.ToString().ToUpper() ?? "";
                    if (name.Contains("CAMERA"))
                    {
                        if (mgmtDeviceObj.GetPropertyValue("HardwareID") != null)
                        {
                            // HardwareID is a string array; joining it lets one substring test
                            // cover every ID. If more than one code matches, the last matching
                            // index supplies the label.
                            var hardwareID = string.Join(", ", ((string[])mgmtDeviceObj.GetPropertyValue("HardwareID")));
                            var hwIDFound = false;
                            string cameraManufacturer = string.Empty;
                            for (var i = 0; i < CAMERA_VENDORS.Length; i++)
                            {
                                if (hardwareID.Contains(CAMERA_VENDORS[i]))
                                {
                                    hwIDFound = true;
                                    cameraManufacturers.AppendLine(CAMERA_MANUFACTURERS[i]);
                                    cameraManufacturer = CAMERA_MANUFACTURERS[i];
                                }
                            }
                            if (hwIDFound)
                            {

                                // Matched cameras get "<manufacturer> - <ids> {<name> }";
                                // unmatched cameras fall to the else branch and get "<name> -
                                // <ids>" with no label.
                                cameraHwIds.AppendLine(cameraManufacturer + " - " + hardwareID + " {"+mgmtDeviceObj.GetPropertyValue(NAME).ToString() + " }");                               
                            }
                            else
                            {
                                cameraHwIds.AppendLine(mgmtDeviceObj.GetPropertyValue(NAME).ToString()+" - "+ hardwareID);
                            }
                        }
                    }
                    else
                    {
                        // Non-camera devices are tested against the same vendor codes, so hardware
                        // from those vendors shows up even when its name lacks CAMERA; devices
                        // with no match are skipped.
                        if (mgmtDeviceObj.GetPropertyValue("HardwareID") != null)
                        {
                            var hardwareID = string.Join(", ", ((string[])mgmtDeviceObj.GetPropertyValue("HardwareID")));
                            var hwIDFound = false;
                            string cameraManufacturer = string.Empty;
                            for (var i = 0; i < CAMERA_VENDORS.Length; i++)
                            {
                                if (hardwareID.Contains(CAMERA_VENDORS[i]))
                                {
                                    hwIDFound = true;
                                    cameraManufacturers.AppendLine(CAMERA_MANUFACTURERS[i]);
                                    cameraManufacturer = CAMERA_MANUFACTURERS[i];
                                }
                            }
                            if (hwIDFound)
                            {

                                cameraHwIds.AppendLine(cameraManufacturer + " - " + hardwareID + " {" + mgmtDeviceObj.GetPropertyValue(NAME).ToString() + " }");
                            }
                        }
                    }
                    
                   
                    

                }
                catch (Exception ex)
                {
                    // A failure on one device is logged through _logger and the loop moves on to
                    // the next, so one bad entry does not end the section.
                    _logger.LogError(ex, "Error while processing camera hardware IDs");
                }
            }
            // An empty builder means nothing was listed; the placeholder line keeps the section
            // from being blank.
            if (cameraHwIds.ToString().Length == 0)
            {
                cameraHwIds.AppendLine("No camera HW IDs found");
            }
            return cameraHwIds.ToString();
        }

        /// <summary>
        /// Records whether the smart-camera text file exists under Windows\Temp and archives it. It
        /// then archives the files of the ProgramData presence video folder and of its subfolders
        /// two levels deep, writing a line per file and counts per folder.
        /// </summary>
        private void GetCameraHPPresenceLog()
        {
            StringWriter writer = new StringWriter();
            // The root is taken from the System folder, for example "C:\", so these paths follow
            // the Windows drive rather than assuming C:; a system folder without a root gives "".
            string systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "";
            string smartLNDfilePath = Path.Combine(systemDrive, @"Windows\Temp\HPSmartCamera-Lnd.txt");
            if (File.Exists(smartLNDfilePath))
            {
                writer.WriteLine("File is Present :HPSmartCamera-Lnd");
                // This file is filed under commandName, while the folder files below go under the
                // presence video archive paths.
                archive.AddFile(BatchId, smartLNDfilePath,commandName,log,toolResult);
            }
            else
            {
                writer.WriteLine("File is Not Present :HPSmartCamera-Lnd");
            }
            string hppresencevidpath = @"ProgramData\IXVEVO\HPPresenceVideo";
            // Combine the base path with the relative path
            string hppresencevideofolder = Path.Combine(systemDrive, hppresencevidpath);
            if (Directory.Exists(hppresencevideofolder))
            {
                // Only first- and second-level subfolders are walked: files in each subfolder, and
                // in each of that subfolder's own subfolders, are archived under matching relative
                // names, and nothing deeper is read.
                foreach (string dir in Directory.GetDirectories(hppresencevideofolder))
                {
                    var subdirfiles = Directory.GetFiles(dir);
                    var subDirectories = Directory.GetDirectories(dir);
                    var directoryName = new DirectoryInfo(dir).Name;
                    writer.WriteLine($"{directoryName} Directory Files Count:{subdirfiles.Length}");
                    writer.WriteLine($"{directoryName} Directory Sub-Dirs Count:{subDirectories.Length}");
                    foreach (string filePath in subdirfiles)
                    {
                        writer.WriteLine(directoryName + " File Added :" + Path.GetFileName(filePath));
                        archive.AddFile(BatchId, filePath, @"HPPresenceVideo\" + directoryName,log,toolResult);
                    }
                    foreach (var subDir in subDirectories)
                    {
                        var subItemDirfiles = Directory.GetFiles(subDir);
                        var subItemDirectoryName = new DirectoryInfo(subDir).Name;
                        foreach (string filePath in subItemDirfiles)
                        {
                            // Files from a second-level folder are logged with the first-level
                            // folder's name but archived under both names.
                            writer.WriteLine(directoryName + " File Added :" + Path.GetFileName(filePath));
                            archive.AddFile(BatchId, filePath, @"HPPresenceVideo\" + directoryName+@"\"+ subItemDirectoryName,log,toolResult);
                        }
                    }
                }
                // Files sitting directly in the root folder are handled after the subfolders and
                // archived at the top of the presence video path.
                var files = Directory.GetFiles(hppresencevideofolder);
                writer.WriteLine($"Main Directory Files Count:{files.Length}");
                foreach (string filePath in files)
                {
                    writer.WriteLine("File Added :" + Path.GetFileName(filePath));
                    archive.AddFile(BatchId, filePath, @"HPPresenceVideo",log,toolResult);
                }
            }
            // Output collects in a local writer and is copied into log in one piece; an exception
            // from the directory or archive calls reaches Run before that copy, so none of this
            // section's lines appear.
            writer.Flush();
            log.WriteLine(writer.ToString());
        }

        /// <summary>
        /// Writes the INFINST registry tree under HKLM between separator lines, or a not-found line
        /// when the key is absent; Run calls it first, so this block heads the report.
        /// </summary>
        private void GetIntelChipsetVersion()
        {
            StringWriter cwriter = new StringWriter();
            cwriter.WriteLine("[Intel Chipset Settings from HKLM\\Software\\Intel\\INFINST]");
            cwriter.WriteLine("----------------------------------------------------------------------------------------------------------");
            cwriter.Flush();
            var InfInstregkey=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Intel\INFINST");
            if (InfInstregkey != null)
            {
                //Write all the reg values for this location.
                Util.TraverseRegTree(cwriter, InfInstregkey, 0);
                InfInstregkey.Close();
            }
            else
            {
                //Did not find registry hive
                cwriter.WriteLine("Intel Chipset Registry Key not found.");
            }
            cwriter.WriteLine("----------------------------------------------------------------------------------------------------------");
            cwriter.WriteLine("");
            cwriter.Flush();
            log.WriteLine(cwriter.ToString());
        }

        /// <summary>
        /// Selects devices that reported an Availability value or have Status "Error", sets their
        /// ErrorString from ConfigManagerErrorCode and writes them as the problem table. A device
        /// meeting both tests is stored once, because the key is its DeviceID.
        /// </summary>
        private void WriteDeviceProblems()
        {
           
            Dictionary<string, CollectionObjectBase> DeviceProblemCollection = new Dictionary<string, CollectionObjectBase>();
            foreach (DeviceObj DevObj in DeviceDriverCollection.Values)
            {
                // A single space is the placeholder for a missing WMI value, so this tests whether
                // Availability was reported at all, not what its value is.
                if (DevObj.Availability != " " )
                {
                    // The code is parsed from its stored string; for example "28" becomes 28 and
                    // yields " - CM_PROB_FAILED_INSTALL - install failed".
                    DevObj.ErrorString = this.GetDeviceProblemString(System.Convert.ToInt32(DevObj.ConfigManagerErrorCode));
                    DeviceProblemCollection[DevObj.DeviceID] = DevObj;
                }
                if (DevObj.Status == "Error")
                {
                    DevObj.ErrorString = this.GetDeviceProblemString(System.Convert.ToInt32(DevObj.ConfigManagerErrorCode));
                    DeviceProblemCollection[DevObj.DeviceID] = DevObj;
                }
            }
            log.WriteLine();
            AddSubheading("[Device Driver Problems]");
            log.WriteLine("[Device Driver Problems]");
            Util.WriteCollectionToTable(DeviceProblemCollection, errorTableFields, log, "Device Driver Problems",false, NAME);
            log.WriteLine();
            log.WriteLine();
            
        }

        /// <summary>
        /// Maps a ConfigManagerErrorCode from 1 to 52 to its CM_PROB name and short note, each
        /// starting with " - "; 0 and any value outside that range give a single space, the same
        /// blank placeholder used elsewhere.
        /// </summary>
        private string GetDeviceProblemString(int DeviceProblem)
        {
            string ErrorString = null;
            switch (DeviceProblem)
            {
                case 1:
                    ErrorString = " - CM_PROB_NOT_CONFIGURED - no config for device";
                    break;
                case 2:
                    ErrorString = " - CM_PROB_DEVLOADER_FAILED - service load failed";
                    break;
                case 3:
                    ErrorString = " - CM_PROB_OUT_OF_MEMORY - out of memory";
                    break;
                case 4:
                    ErrorString = " - CM_PROB_ENTRY_IS_WRONG_TYPE";
                    break;
                case 5:
                    ErrorString = " - CM_PROB_LACKED_ARBITRATOR";
                    break;
                case 6:
                    ErrorString = " - CM_PROB_BOOT_CONFIG_CONFLICT - boot config conflict";
                    break;
                case 7:
                    ErrorString = " - CM_PROB_FAILED_FILTER";
                    break;
                case 8:
                    ErrorString = " - CM_PROB_DEVLOADER_NOT_FOUND - Devloader not found";
                    break;
                case 9:
                    ErrorString = " - CM_PROB_INVALID_DATA - Invalid ID";
                    break;
                case 10:
                    ErrorString = " - CM_PROB_FAILED_START";
                    break;
                case 11:
                    ErrorString = " - CM_PROB_LIAR";
                    break;
                case 12:
                    ErrorString = " - CM_PROB_NORMAL_CONFLICT - config conflict";
                    break;
                case 13:
                    ErrorString = " - CM_PROB_NOT_VERIFIED";
                    break;
                case 14:
                    ErrorString = " - CM_PROB_NEED_RESTART - requires restart";
                    break;
                case 15:
                    ErrorString = " - CM_PROB_REENUMERATION";
                    break;
                case 16:
                    ErrorString = " - CM_PROB_PARTIAL_LOG_CONF";
                    break;
                case 17:
                    ErrorString = " - CM_PROB_UNKNOWN_RESOURCE - unknown res type";
                    break;
                case 18:
                    ErrorString = " - CM_PROB_REINSTALL";
                    break;
                case 19:
                    ErrorString = " - CM_PROB_REGISTRY";
                    break;
                case 20:
                    ErrorString = " - CM_PROB_VXDLDR - WINDOWS 95 ONLY";
                    break;
                case 21:
                    ErrorString = " - CM_PROB_WILL_BE_REMOVED - devinst will remove";
                    break;
                case 22:
                    ErrorString = " - CM_PROB_DISABLED - devinst is disabled";
                    break;
                case 23:
                    ErrorString = " - CM_PROB_DEVLOADER_NOT_READY - Devloader not ready";
                    break;
                case 24:
                    ErrorString = " - CM_PROB_DEVICE_NOT_THERE - device doesn't exist";
                    break;
                case 25:
                    ErrorString = " - CM_PROB_MOVED";
                    break;
                case 26:
                    ErrorString = " - CM_PROB_TOO_EARLY";
                    break;
                case 27:
                    ErrorString = " - CM_PROB_NO_VALID_LOG_CONF - no valid log config";
                    break;
                case 28:
                    ErrorString = " - CM_PROB_FAILED_INSTALL - install failed";
                    break;
                case 29:
                    ErrorString = " - CM_PROB_HARDWARE_DISABLED - device disabled";
                    break;
                case 30:
                    ErrorString = " - CM_PROB_CANT_SHARE_IRQ - can't share IRQ";
                    break;
                case 31:
                    ErrorString = " - CM_PROB_FAILED_ADD - driver failed add";
                    break;
                case 32:
                    ErrorString = " - CM_PROB_DISABLED_SERVICE - service's Start = 4";
                    break;
                case 33:
                    ErrorString = " - CM_PROB_TRANSLATION_FAILED - resource translation failed";
                    break;
                case 34:
                    ErrorString = " - CM_PROB_NO_SOFTCONFIG - no soft config";
                    break;
                case 35:
                    ErrorString = " - CM_PROB_BIOS_TABLE - device missing in BIOS table";
                    break;
                case 36:
                    ErrorString = " - CM_PROB_IRQ_TRANSLATION_FAILED - IRQ translator failed";
                    break;
                case 37:
                    ErrorString = " - CM_PROB_FAILED_DRIVER_ENTRY - DriverEntry() failed.";
                    break;
                case 38:
                    ErrorString = " - CM_PROB_DRIVER_FAILED_PRIOR_UNLOAD - Driver should have unloaded.";
                    break;
                case 39:
                    ErrorString = " - CM_PROB_DRIVER_FAILED_LOAD - Driver load unsuccessful.";
                    break;
                case 40:
                    ErrorString = " - CM_PROB_DRIVER_SERVICE_KEY_INVALID - Error accessing driver's service key";
                    break;
                case 41:
                    ErrorString = " - CM_PROB_LEGACY_SERVICE_NO_DEVICES - Loaded legacy service created no devices";
                    break;
                case 42:
                    ErrorString = " - CM_PROB_DUPLICATE_DEVICE - Two devices were discovered with the same name";
                    break;
                case 43:
                    ErrorString = " - CM_PROB_FAILED_POST_START - The drivers set the device state to failed";
                    break;
                case 44:
                    ErrorString = " - CM_PROB_HALTED - This device was failed post start via usermode";
                    break;
                case 45:
                    ErrorString = " - CM_PROB_PHANTOM - The devinst currently exists only in the registry";
                    break;
                case 46:
                    ErrorString = " - CM_PROB_SYSTEM_SHUTDOWN - The system is shutting down";
                    break;
                case 47:
                    ErrorString = " - CM_PROB_HELD_FOR_EJECT - The device is offline awaiting removal";
                    break;
                case 48:
                    ErrorString = " - CM_PROB_DRIVER_BLOCKED - One or more drivers is blocked from loading";
                    break;
                case 49:
                    ErrorString = " - CM_PROB_REGISTRY_TOO_LARGE - System hive has grown too large";
                    break;
                case 50:
                    ErrorString = " - CM_PROB_SETPROPERTIES_FAILED - Failed to apply one or more registry properties";
                    break;
                case 51:
                    ErrorString = " - CM_PROB_WAITING_ON_DEPENDENCY - device did not start because it has a dependency on another device that has not started";
                    break;
                case 52:
                    ErrorString = " - CM_PROB_UNSIGNED_DRIVER - driver is not digitally signed";
                    break;
                default:
                    ErrorString = " ";
                    break;
            }
            return ErrorString;
        }

        /// <summary>
        /// Returns the creation date of %SystemRoot%\inf\&lt;name&gt; as yyyy-MM-dd, which Run
        /// stores as the install date; a missing file or any exception gives a single space, while
        /// Run itself stores an empty string for non-oem INF names.
        /// </summary>
        private string GetInfDate(String sInfFile)
        {
            //WAY TO GET OEM INSTALL. 
            string dtInstallDate=" ";
            try
            {
                string sPnPInfFile = Environment.GetEnvironmentVariable("SystemRoot") + "\\inf\\" + sInfFile;
                if (File.Exists(sPnPInfFile))
                {
                    dtInstallDate = File.GetCreationTime(sPnPInfFile).ToString("yyyy-MM-dd");
                }
            }
            catch
            {
                dtInstallDate = " ";
            }
            return dtInstallDate;
        }

        /// <summary>
        /// Runs the PCI scan and logs one progress line per device. It saves the result as CSV and
        /// JSON under toolPath, with a timestamp to the second in each file name, and archives
        /// whichever listed files exist.
        /// </summary>
        private string GetPCIInventoryDetails()
        {
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            string pciLogPath = Path.Combine(toolPath, "PCI_Device_Inventory_" + timestamp + ".log");
            string csvPath = Path.Combine(toolPath, "PCI_Device_Inventory_" + timestamp + ".csv");
            string jsonPath = Path.Combine(toolPath, "PCI_Device_Inventory_" + timestamp + ".json");
            // The callback receives the running index, the total and the device's instance ID, and
            // writes them to log as "[current/total] Processing: id".
            List<PciDeviceRecord> devices = PciInventoryScanner.GetDevices((current, total, instanceId) =>
            {
                log.WriteLine($"[{current}/{total}] Processing: {instanceId}");
            });

            log.WriteLine("");
            log.WriteLine($"Enumeration complete. {devices.Count} device(s) found.");

            try
            {
                // CSV is written first; if it throws, the JSON step is skipped and the message
                // goes to log.
                PciInventoryScanner.WriteCsv(devices, csvPath);
                try
                {
                    // If WriteJson throws, its message goes to the console and WriteJson1 is tried
                    // on the same path; a failure there is caught by the outer handler and written
                    // to log.
                    PciInventoryScanner.WriteJson(devices, jsonPath);
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Error writing CSV: " + ex.Message);
                    PciInventoryScanner.WriteJson1(devices, jsonPath);
                }                
            }
            catch (Exception ex)
            {
                log.WriteLine("Error: " + ex.Message);
            }
            // Each path is archived only if the file exists, so a write that failed leaves that
            // file out without raising an error here.
            var filesToarchive = new[] { pciLogPath, csvPath, jsonPath };

            foreach (var filePath in filesToarchive)
            {
                if (File.Exists(filePath))
                {
                    log.WriteLine("File generated and Added :" + Path.GetFileName(filePath));
                    archive.AddFile(BatchId, filePath, CommandName, log, toolResult);
                }
            }

            return "PCI inventory collected.";
        }
    }
}
