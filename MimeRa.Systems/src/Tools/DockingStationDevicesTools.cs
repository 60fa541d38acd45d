/*
 * Gathers diagnostic text about an attached docking station or network dongle on Windows and
 * returns it in the tool result. The constructor unpacks embedded helper executables and scripts
 * into toolPath and fills two lookup tables keyed by hardware-ID prefixes. Run then runs two
 * PowerShell scripts and a module query, reads device-install policy from the registry, and
 * matches Plug and Play device IDs against the tables. The matched dock's CodeName or SupportsETag
 * flag picks which firmware queries, WMI reads or PnP listings follow. Text accumulates in the
 * shared Log writer, which Run copies into toolResult.Result, while produced files go to
 * archive.AddFile under BatchId.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MimeRa.Systems.Abstraction;
using System.Linq;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Run depends on state the constructor sets up: the files extracted under toolPath and the two
    /// device tables declared below.
    /// </summary>
    public class DockingStationDevicesTools : BaseTool, IDockingStationDevicesTools
    {
        /// <summary>
        /// Receives each collected file through AddFile: the hardware-ID log, copies of the updater
        /// and installer logs, and the execution-policy logs that the PowerShell runs write.
        /// </summary>
        private readonly IArchive archive;
        /// <summary>
        /// Used only for extraction progress and script-launch errors; text that ends up in the
        /// tool result goes to Log instead.
        /// </summary>
        private readonly ILogger<DockingStationDevicesTools> _logger;

        /// <summary>
        /// Passed unchanged to every archive.AddFile call, so whatever value it holds while Run
        /// executes is attached to each collected file.
        /// </summary>
        public string BatchId { get; set; }
		
		/// <summary>
		/// Describes one known dock. Entries in dockingStations are matched by key, and Run
		/// branches on CodeName and SupportsETag; DetectDock also builds instances from parsed PnP
		/// rows, where CodeName receives the device class and HWID and HWIDNIC both receive the
		/// instance ID.
		/// </summary>
		private class DockingStation
		{
			public DockingStation()
			{
			}

			/// <summary>
			/// All properties are get-only, so values given here cannot change afterwards; the
			/// parameterless constructor leaves the strings null and SupportsETag false.
			/// </summary>
			public DockingStation(string productName, string codeName, string hwid, string hwidNIC, bool supportsETag)
			{
				this.ProductName = productName;
				this.CodeName = codeName;
				this.HWID = hwid;
				this.HWIDNIC = hwidNIC;
				this.SupportsETag = supportsETag;
			}

			public string ProductName { get; }

			public string CodeName { get; }

			public string HWID { get; }

			public string HWIDNIC { get; }

			public bool SupportsETag { get; }

			private string macAddress = string.Empty;

			public string MACAddress
			{
				get
				{
					macAddress.Equals(string.Empty);
					return macAddress;
				}
			}
		}
		
		/// <summary>
		/// Pairs a hardware ID with a NIC hardware ID plus two flags; the properties are get-only,
		/// so the constructor chosen decides every value. It is the element type of
		/// DongleStation.ParentHWID and ChildHWID.
		/// </summary>
		public class MainHWID
		{
			public string HWID { get; }
			public string HWIDNIC { get; }
			public bool IsMAinID { get; }
			public bool IsSupporintgD { get; }


			public MainHWID()
			{ }

			/// <summary>
			/// Leaves IsSupporintgD false; the four-argument overload is the one that sets it.
			/// </summary>
			public MainHWID (string hwid, string hwidNIC, bool isMAinID)
			{
				this.HWID = hwid;
				this.HWIDNIC = hwidNIC;
				this.IsMAinID = isMAinID;
			}

			public MainHWID(string hwid, string hwidNIC, bool isMAinID, bool isSupporintgD)
			{
				this.HWID = hwid;
				this.HWIDNIC = hwidNIC;
				this.IsMAinID = isMAinID;
				this.IsSupporintgD = isSupporintgD;
			}

		}

		/// <summary>
		/// Describes one known network dongle. Unlike dock keys, its dictionary keys extend the
		/// hardware ID with the start of the next ID segment, so adapter revisions sharing one HWID
		/// can be told apart.
		/// </summary>
		private class DongleStation
		{
			public DongleStation()
			{
			}

			public DongleStation(string productName, string codeName, string hwid, string hwidNIC, bool supportsETag)
			{
				this.ProductName = productName;
				this.CodeName = codeName;
				this.HWID = hwid;
				this.HWIDNIC = hwidNIC;
				this.SupportsETag = supportsETag;
			}

			public string ProductName { get; }

			public string CodeName { get; }

			public string HWID { get; }

			public string HWIDNIC { get; }

			public bool SupportsETag { get; }
			/// <summary>
			/// Settable lists that stay null unless a caller assigns them.
			/// </summary>
			public List<MainHWID> ParentHWID { get; set; }

			public List<MainHWID> ChildHWID { get; set; }

			private string macAddress = string.Empty;

			public string MACAddress
			{
				get
				{
					macAddress.Equals(string.Empty);
					return macAddress;
				}
			}
		}

		/// <summary>
		/// Holds one row of the fixed-width table printed by Get-PnpDevice, with the column order
		/// fixed by the Select-Object in GetPNPDetailsCall; DetectDock builds these and matches
		/// InstanceId with Contains.
		/// </summary>
		class PNPList
		{
			string sFriendlyName;
			public string FriendlyName { get { return sFriendlyName; } }

			string sDescription;
			public string Description { get { return sDescription; } }

			string sClass;
			public string Class { get { return sClass; } }

			string sStatus;
			/// <summary>
			/// Status must be non-null when passed to the five-argument constructor because it is
			/// trimmed there; the getter trims again.
			/// </summary>
			public string Status { get { return sStatus.Trim(); } }

			string sInstanceId;
			public string InstanceId { get { return sInstanceId; } }

			public PNPList() { }
			public PNPList(string FriendlyName, string Description, string Class, string Status, string InstanceId)
			{
				sFriendlyName = FriendlyName;
				sDescription = Description;
				sClass = Class;
				sStatus = Status.Trim();
				sInstanceId = InstanceId;
			}

			/// <summary>
			/// Joins the five stored fields with no separator, e.g. a friendly name "Hub" followed
			/// by a description "USB" gives "HubUSB" at the start.
			/// </summary>
			public string WriteDetails() { return sFriendlyName + sDescription + sClass + sStatus + sInstanceId; }

		}


		/// <summary>
		/// Maps a hardware-ID prefix to its dock. DetectDock compares each USB PnP ID with
		/// StartsWith against every key, so a key also matches longer IDs carrying interface or
		/// instance suffixes. Dictionary.Add throws ArgumentException on a repeated key, so each
		/// prefix can appear once.
		/// </summary>
		private Dictionary<string, DockingStation> dockingStations = new Dictionary<string, DockingStation>();

        /// <summary>
        /// Maps a prefix that includes the start of the instance segment to a dongle; DetectDongle
        /// stops at the first key that a PnP ID starts with.
        /// </summary>
        private Dictionary<string, DongleStation> dobgleList = new Dictionary<string, DongleStation>();

        /// <summary>
        /// GetDockChecker and GetAnalyzerChecker look for both scripts under toolPath\Dock_Checker,
        /// so the zip named below has to unpack into that folder.
        /// </summary>
        private string strDock_Checker_Filename = "DockChecker.ps1";

        private string strAnalyzer_Filename = "Analyzer1.04.10.ps1";

        /// <summary>
        /// Written out of the embedded resources as a file under toolPath and then unpacked in
        /// place by ExtractFiles.
        /// </summary>
        private string strDock_Checker_ZipFile = "Dock_Checker.zip";

        /// <summary>
        /// Runs ExtractFiles before filling the tables so the helper executables and scripts are on
        /// disk before Run can be called; extraction errors are logged and do not stop
        /// construction.
        /// </summary>
        public DockingStationDevicesTools(IArchive archive, IToolResult toolResult, ILogger<DockingStationDevicesTools> logger) : base("DOCK", toolResult)
        {
            _logger = logger;
            this.archive = archive;

            ExtractFiles();

            // Each key is the prefix DetectDock matches; HWID and HWIDNIC are stored with the
            // entry, but only the key takes part in matching.
            dockingStations.Add("USB\\VID_0424&PID_5434", new DockingStation("HP UltraSlim Docking Station", "Quest1", "USB\\VID_0424&PID_5434", string.Empty, false));
            dockingStations.Add("USB\\VID_0424&PID_2134", new DockingStation("HP 2013 UltraSlim Docking Station", "Quest2", "USB\\VID_0424&PID_2134", string.Empty, false));
            dockingStations.Add("PCI\\VEN_1B21&DEV_1142", new DockingStation("HP Elite Thunderbolt 3 Dock G1", "Trump", "PCI\\VEN_1B21&DEV_1142", "PCI\\VEN_14E4&DEV_1682", false));
            dockingStations.Add("USB\\VID_17E9&PID_4354", new DockingStation("HP Elite USB-C Docking Station G1 & G2", "Ace", "USB\\VID_17E9&PID_4354", "USB\\VID_0BDA&PID_8153", false));
            dockingStations.Add("USB\\VID_03F0&PID_0867", new DockingStation("HP USB-C Universal Dock", "Crawford", "USB\\VID_03F0&PID_0867", "USB\\VID_0BDA&PID_8153", false));
            dockingStations.Add("USB\\VID_2109&PID_8888", new DockingStation("HP Thunderbolt 3 Dock G2", "Hook", "USB\\VID_2109&PID_8888", "USB\\VID_0BDA&PID_8153", false));
            // The first of three entries with SupportsETag set, the other two following below;
            // only docks flagged this way reach GetETagInfo in Run.
            dockingStations.Add("USB\\VID_03F0&PID_0488", new DockingStation("HP Thunderbolt Dock G4", "Hook2", "USB\\VID_03F0&PID_0488", "USB\\VID_03F0&PID_2488", true));
            dockingStations.Add("USB\\VID_03F0&PID_046A", new DockingStation("HP Elite USB-C Dock G1 & G3", "Mockingjay1 & Mockingjay2", "USB\\VID_03F0&PID_046A", "USB\\VID_0BDA&PID_8153", false));
            dockingStations.Add("USB\\VID_03F0&PID_484A", new DockingStation("HP Elite USB-C Dock G4", "Mockingjay3", "USB\\VID_03F0&PID_484A", "USB\\VID_0BDA&PID_8153", false));
            dockingStations.Add("USB\\VID_03F0&PID_0A6B", new DockingStation("HP USB-C/A Universal Dock G2", "Adicora-D", "USB\\VID_03F0&PID_0A6B", "USB\\VID_0BDA&PID_8153", true));
            dockingStations.Add("USB\\VID_03F0&PID_046B", new DockingStation("HP USB-C Dock G5", "Adicora-A", "USB\\VID_03F0&PID_046B", "USB\\VID_0BDA&PID_8153", true));
            dockingStations.Add("USB\\VID_03F0&PID_344A", new DockingStation("HP USB-C G5 Essential Dock", "Adicora-R", "USB\\VID_03F0&PID_344A", string.Empty, false));
            // Keyed on the second ID of the entry above, so a PnP ID starting with this prefix
            // resolves to the same product and code name; the two keys differ, as Add requires.
            dockingStations.Add("USB\\VID_03F0&PID_879D", new DockingStation("HP USB-C G5 Essential Dock", "Adicora-R", "USB\\VID_03F0&PID_344A", "USB\\VID_03F0&PID_879D", false));
            dockingStations.Add("USB\\VID_03F0&PID_0966", new DockingStation("HP USB-C Travel Hub Model TPA-0601H PN#917357-001 or SPS#919418-001", "HP USB-C Travel Hub Model TPA-0601H PN#917357-001 or SPS#919418-001", "USB\\VID_03F0&PID_0966", "USB\\VID_04B4&PID_6570", false));
            dockingStations.Add("USB\\VID_03F0&PID_0C67", new DockingStation("HP USB-C Mini-Dock Model HSA-Q001PR PN#928099-001 or SPS#935327-001", "HP USB-C Mini-Dock Model HSA-Q001PR PN#928099-001 or SPS#935327-001", "USB\\VID_03F0&PID_0C67", "USB\\VID_04B4&PID_6506", false));
            dockingStations.Add("USB\\VID_03F0&PID_4D4A", new DockingStation("HP Elite USB-C Hub Model HSA-Q001U PN#L37718-001 or SPS#L39572-001", "HP Elite USB-C Hub Model HSA-Q001U PN#L37718-001 or SPS#L39572-001", "USB\\VID_03F0&PID_4D4A", "USB\\VID_0BDA&PID_0423", false));
            dockingStations.Add("USB\\VID_03F0&PID_504A", new DockingStation("HP USB-C Travel Hub G2 PN#L71715-001 or SPS#L72056-001", "HP USB-C Travel Hub G2 PN#L71715-001 or SPS#L72056-001", "USB\\VID_03F0&PID_504A", "USB\\VID_0BDA&PID_5419", false));
            dockingStations.Add("USB\\VID_03F0&PID_644A", new DockingStation("HP Universal USB-C Multiport Hub Model TPA-UD01H PN#M93491001 or SPS#M96882-001", "HP Universal USB-C Multiport Hub Model TPA-UD01H PN#M93491001 or SPS#M96882-001", "USB\\VID_03F0&PID_644A", string.Empty, false));
            dockingStations.Add("USB\\VID_17E9&PID_6028", new DockingStation("Targus USB-C DV4K Docking Station 100W Power", "Targus USB-C DV4K Docking Station 100W Power", "USB\\VID_17E9&PID_6028", string.Empty, false));
            dockingStations.Add("USB\\VID_2109&PID_8884", new DockingStation("Targus USB-C Alt-Mode Travel Dock with PD pass Thru Model DOCK412-A", "Targus USB-C Alt-Mode Travel Dock with PD pass Thru Model DOCK412-A", "USB\\VID_2109&PID_8884", "USB\\VID_2109&PID_0817", false));
            dockingStations.Add("USB\\VID_17EF&PID_306A", new DockingStation("Lenovo ThinkPad Thunderbolt 3 Dock Type: 40AC", "Lenovo ThinkPad Thunderbolt 3 Dock Type: 40AC", "USB\\VID_17EF&PID_306A", "USB\\VID_17EF&PID_3069", false));
            dockingStations.Add("USB\\VID_03F0&PID_03B7", new DockingStation("HP Thunderbolt 4 Ultra 280W G6 Dock", "HP Thunderbolt 4 Ultra 280W G6 Dock", "USB\\VID_03F0&PID_0567", "USB4\\VID_8086&PID_15EF", false));
            // Fills the dongle table last, so DetectDongle has its entries before Run is called.
            Dongle();
        }

        /// <summary>
        /// Adds four fixed entries; calling it again on the same instance throws ArgumentException
        /// because each key is already present.
        /// </summary>
        public void Dongle ()
        {
            // All four entries share one HWID and differ only in the text after the second
            // backslash; with StartsWith, an instance segment such as "C12" matches the "\C" key,
            // and one beginning "002" matches this first key.
            dobgleList.Add("USB\\VID_0BDA&PID_8153\\002", new DongleStation("USB-C to RJ45 Adapter G2 Model TPA-LS001D PN# M90993-001 or SPS# M95985-001", "Hotdog G2 Rev A", "USB\\VID_0BDA&PID_8153", string.Empty, false));
            dobgleList.Add("USB\\VID_0BDA&PID_8153\\7", new DongleStation("USB-C to RJ45 Adapter Rev. A or Rev. B Model RTL8153-03 PN# 855474-001 or SPS# 855560-001", "Hotdog Rev. A/B", "USB\\VID_0BDA&PID_8153", string.Empty, false));
            dobgleList.Add("USB\\VID_0BDA&PID_8153\\C", new DongleStation("USB-C to RJ45 Adapter Rev. C Model RTL8153-03 PN# 855474-003 or SPS# 918779-001", "Hotdog Rev. C", "USB\\VID_0BDA&PID_8153", string.Empty, false));
            dobgleList.Add("USB\\VID_0BDA&PID_8153\\F", new DongleStation("USB-C to RJ45 Adapter FD Rev. D Model RTL8153-03 PN# 855474-003 or SPS# 918779-001", "Hotdog Rev. D", "USB\\VID_0BDA&PID_8153", string.Empty, false));
        }

        /// <summary>
        /// Runs the collection steps in a fixed order: the two scripts and the module query first,
        /// then the install-restriction dump, then dock and dongle detection, and finally the
        /// per-dock firmware queries. Each early return copies Log into the result the same way as
        /// the end of the method, and any exception thrown along the way is written to Log instead
        /// of escaping.
        /// </summary>
        public override IToolResult Run()
        {
            try
            {
                GetDockChecker();
                GetAnalyzerChecker();
                HPDockCMSL();

				Log.WriteLine(GetDeviceInstallRestrictions());

				DockingStation dockDetected;
                DongleStation dongleDetected;
                // Both detections run regardless of each other; DetectDock also writes and
                // archives the hardware-ID log, so that file is produced on every run that gets
                // this far.
                bool dockFound = DetectDock(out dockDetected);
                bool dongleFound = DetectDongle(out dongleDetected);
                // Equivalent to neither a dock nor a dongle being found.
                if (dockFound == dongleFound && !dongleFound)
                {
                    Log.WriteLine("No docking/dongle station device detected.\n");
                    GetPNPDetails();
                    toolResult.Result = Log.ToString();
                    toolResult.SubHeaders = ee;
                    return toolResult;
                }

                // Given the check above, reaching here means a dongle was found but no dock, so
                // the dongle's product name is logged.
                if (!dockFound)
                {
                    Log.WriteLine("No docking station device detected.");
                    if (!dongleFound) {
                        Log.WriteLine("No dongle station device detected.");
                    } else {
                        Log.WriteLine($"\"{dongleDetected.ProductName}\" dongle connected.");
                    }
                    GetPNPDetails();
                    toolResult.Result = Log.ToString();
                    toolResult.SubHeaders = ee;
                    return toolResult;
                }

                // Docks built in DetectDock from PnP rows carry the device class as CodeName and
                // SupportsETag false, so unless a class name equals one of the code names below,
                // Run only logs their name and skips every firmware query.
                Log.WriteLine("\"{0}\" dock connected.", dockDetected.ProductName);
                // Ordinal, case-sensitive comparison, unlike the Quest2 check that follows, so the
                // code name must match exactly.
                if (dockDetected.CodeName.Equals("Quest1"))
                {
                    Log.WriteLine("This generation of the dock is not FW upgradeable, so no FW info will be collected.");
                    GetPNPDetails();
                    toolResult.Result = Log.ToString();
                    toolResult.SubHeaders = ee;
                    return toolResult;
                }
                if (dockDetected.CodeName.Equals("Quest2", StringComparison.InvariantCultureIgnoreCase))
                {
                    // This code name gets only the display-hub firmware query and the PnP listing.
                    GetSynapticsDPFWVersion();
                    GetPNPDetails();
                    toolResult.Result = Log.ToString();
                    toolResult.SubHeaders = ee;
                    return toolResult;
                }

                // Runs the display-hub query first and then the chipset queries, which
                // GetTrumpDockInfo cuts short if its first chipset tool fails.
                if (dockDetected.CodeName.Equals("Trump"))
                {
                    GetSynapticsDPFWVersion();
                    GetTrumpDockInfo();
                    GetPNPDetails();
                    toolResult.Result = Log.ToString();
                    toolResult.SubHeaders = ee;
                    return toolResult;
                }

                // Docks not flagged for ETag fall through with only a blank line and no PnP
                // listing on this path.
                if (dockDetected.SupportsETag)
                {
                    GetETagInfo();
                    GetPNPDetails();
                }
                Log.WriteLine();

            }
            catch (Exception ex)
            {
                // The exception text is appended to Log and execution continues to the result
                // assignment below, so the caller still receives whatever was collected before the
                // failure.
                Log.WriteLine(ex);
            }

            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = ee;
            return toolResult;
        }

        /// <summary>
        /// Unpacks the updater executable, four tool folders and the script zip under toolPath. All
        /// steps share one try, so the first exception is logged through _logger and the remaining
        /// extractions are skipped, leaving those tools absent when Run looks for them.
        /// </summary>
        public override void ExtractFiles()
        {
            try
            {
                if (!Directory.Exists(toolPath))
                    Directory.CreateDirectory(toolPath);

                string toolFile = Path.Combine(toolPath, "VmmUpdater_v.8.1.3.0.exe");
                Util.ExtractEmbeddedResource("MimeRa.Systems.Tools.Dock.VmmUpdater_v.8.1.3.0.exe", toolFile);

                // Each subfolder is created before its resources are extracted into it; the
                // GetTrump methods later run their executables from these same paths.
                string subtoolPath = Path.Combine(toolPath, "Trump\\ASM1042A");
                if (!Directory.Exists(subtoolPath))
                    Directory.CreateDirectory(subtoolPath);
                Util.ExtractEmbeddedResourcesWithPrefix("MimeRa.Systems.Tools.Dock.Trump.ASM1042A", subtoolPath, Log);

                subtoolPath = Path.Combine(toolPath, "Trump\\ASM1074");
                if (!Directory.Exists(subtoolPath))
                    Directory.CreateDirectory(subtoolPath);
                Util.ExtractEmbeddedResourcesWithPrefix("MimeRa.Systems.Tools.Dock.Trump.ASM1074", subtoolPath, Log);

                subtoolPath = Path.Combine(toolPath, "Trump\\ConexantAudio");
                if (!Directory.Exists(subtoolPath))
                    Directory.CreateDirectory(subtoolPath);
                Util.ExtractEmbeddedResourcesWithPrefix("MimeRa.Systems.Tools.Dock.Trump.ConexantAudio", subtoolPath, Log);

                subtoolPath = Path.Combine(toolPath, "Trump\\IntelT3");
                if (!Directory.Exists(subtoolPath))
                    Directory.CreateDirectory(subtoolPath);
                Util.ExtractEmbeddedResourcesWithPrefix("MimeRa.Systems.Tools.Dock.Trump.IntelT3", subtoolPath, Log);

                var SubToolSubpath = Path.Combine(toolPath, strDock_Checker_ZipFile);
                _logger.LogInformation("Extracting Dock_Checker tool to {SubToolSubpath}", SubToolSubpath);
                // The zip is first written to toolPath as a file and unpacked in the next step.
                Util.ExtractEmbeddedResource("MimeRa.Systems.Tools.Dock." + strDock_Checker_ZipFile, SubToolSubpath);

                _logger.LogInformation("Extracting Dock_Checker tool zip file to {ToolPath}", toolPath);
                // overwriteFiles set to true lets a rerun unpack over files an earlier extraction
                // left in toolPath instead of throwing IOException.
                ZipFile.ExtractToDirectory(SubToolSubpath, toolPath, true);
                _logger.LogInformation("Extracted Dock_Checker tool zip file to {ToolPath}", toolPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error extracting embedded resources for Dock tool.");
            }
        }

		/// <summary>
		/// Returns a text block for Log: a heading, then either a not-found line when the policy
		/// key is absent or the key's contents as written by Util.TraverseRegTree with the argument
		/// 4. An exception appends only its message, so the heading is still returned.
		/// </summary>
		private string GetDeviceInstallRestrictions()
		{
			StringWriter sw = new StringWriter();
			sw.WriteLine("Windows Device Install Restrictions");
			sw.WriteLine("-----------------------------------");

			try
			{
				// OpenSubKey returns null rather than throwing when the key does not exist, hence
				// the null check below.
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions");
				if (regKey == null)
				{
					sw.WriteLine("DeviceInstall key not found");
				}
				else
				{
					Util.TraverseRegTree(sw, regKey, 4);
				}
				return sw.ToString();
			}
			catch (Exception e)
			{
				sw.WriteLine(e.Message);
			}

			return sw.ToString();
		}

        /// <summary>
        /// Appends the full PnP device table to Log under its own heading. Output of 10 characters
        /// or fewer is treated as empty, e.g. a lone newline, and any exception is discarded, so a
        /// failed listing adds nothing.
        /// </summary>
        private void GetPNPDetails()
        {
           StringWriter sw = new StringWriter();

            try
            {
                GetPNPDetailsCall(sw);

                if (sw.ToString().Length >10) 
                {
                    Log.WriteLine("");
                    Log.Write("PNP Details from PowerShell");
                    Log.Write("---------------------------");
                    Log.Write(sw.ToString()); 
                }
            } catch
            {}
        }

        private void GetPNPDetailsCall(StringWriter sw)
        {
            try
            {
                // Out-String -Width 1500 keeps long instance IDs on one line; DetectDock relies on
                // this fixed-width, one-row-per-line table to cut columns by position. Errors are
                // swallowed, leaving sw empty.
                Util.RunPowershellCmd1("Get-PnpDevice -FriendlyName \"*\" | Select-Object FriendlyName, Description, Class, Status, InstanceId |Sort-Object FriendlyName | Format-Table -AutoSize | Out-String -Width 1500", sw);

            }
            catch
            { }
        }

        /// <summary>
        /// Finds a dock in two phases and returns whether one was found, with the entry in
        /// dockFound. First every WMI PnPDeviceID is written to a log named after the system serial
        /// number and matched against dockingStations; if nothing matched, the PowerShell PnP table
        /// is parsed and searched with a series of fallback ID patterns. The log is closed and
        /// archived on every path that reaches the end.
        /// </summary>
        private bool DetectDock(out DockingStation dockFound)
        {
            dockFound = null;
            string strSystemSN = Util.GetSystemSerialNumber();
            string strFile = string.Format("{0}_HardWareIDs.log", strSystemSN);
            string outPutFile = Path.Combine(toolPath, strFile);
            bool bFound = false;
            // Created before the try, so a failure to create the log file leaves DetectDock as an
            // exception, which Run catches and logs.
            StreamWriter wf = new StreamWriter(outPutFile);
            try
            {
                // Neither loop breaks on a match, so when several IDs or keys match, the pair seen
                // last wins.
                foreach (string hwid in Util.QueryWMIList(Log, "root\\CIMV2", "SELECT PnPDeviceID FROM Win32_PnPEntity", "PNPDeviceID"))
                {
                    wf.WriteLine(hwid);
                    // Only IDs starting with "USB" are compared with the table in this phase; the
                    // others are still written to the log.
                    if (hwid.StartsWith("USB"))
                    {
                        foreach (KeyValuePair<string, DockingStation> k in dockingStations)
                        {
                            if (hwid.StartsWith(k.Key))
                            {
                                dockFound = k.Value;
                                bFound = true;
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }

            try {
                // New Dell Dock does not have USB\ at beginning... eg. 
                // HID\VID_413C&PID_B06F&MI_00  and HID\VID_413C&PID_B06F&MI_01 
                //  HID\VID_413C&PID_B06E&MI_00  and HID\VID_413C&PID_B06E&MI_01 
                string output = string.Empty;
                StringWriter sw = new StringWriter();
                // Lists devices whose friendly name contains "Dock" into Log when the output is
                // longer than 10 characters; this listing is informational and does not affect
                // bFound.
                Util.RunPowershellCmd1("Get-PnpDevice -FriendlyName \"*Dock*\" | Select-Object FriendlyName, Description, Class, Status, InstanceId |Sort-Object FriendlyName | Format-Table -AutoSize | Out-String -Width 1500", sw);
                if (sw.ToString().Length > 10) {
                    Log.Write("Dock Details from PnpDevice");
                    Log.Write("---------------------------");
                    Log.Write(sw.ToString());
                }

                try {
                    StringWriter sw1 = new StringWriter();
                    GetPNPDetailsCall(sw1);

                    string[] strPNPlines = new string[] { };
                    // Blank lines are dropped, so index 0 is expected to be the header row and
                    // index 1 its dashed underline; with no lines at all, reading index 0 throws
                    // and the empty catch below skips every fallback.
                    strPNPlines = sw1.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                    List<PNPList> PnPtableList = new List<PNPList>();

                    string[] strSplittedHWIDs = new string[] { };
                    strSplittedHWIDs = strPNPlines[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    // Derives each column's width from the header: the width of column i-1 is the
                    // start of header word i minus the start of the previous word. Example: with
                    // "FriendlyName" at 0 and "Description" at 20, FriendlyName gets width 20; the
                    // last column, InstanceId, gets no entry and is taken as the rest of each row.
                    List<Tuple<string, int>> lstLen = new List<Tuple<string, int>>();
                    int i1 = 0;
                    for (int i = 1; i < strSplittedHWIDs.Length; i++)
                    {
                        string t2 = strSplittedHWIDs[i].Trim();
                        int iLen = strPNPlines[0].IndexOf(t2);
                        int currentLenth = iLen - i1;
                        lstLen.Add(new Tuple<string, int>(strSplittedHWIDs[i - 1].Trim(), currentLenth));

                        i1 = iLen;
                    }

                    // Rows start at index 2 to skip the header and underline. Each row is cut at
                    // the accumulated offsets; a row shorter than an offset makes Substring throw,
                    // which ends parsing and all fallbacks through the empty catch.
                    for (int i = 2; i < strPNPlines.Length; i++)
                    {
                        List<string> lstTemp = new List<string>();
                        int i2 = 0;

                        string t = string.Empty;
                        foreach (Tuple<string, int> j in lstLen)
                        {
                            t = strPNPlines[i].Substring(i2, j.Item2);
                            lstTemp.Add(t.Trim());
                            i2 = i2 + j.Item2;
                        }
                        // The remainder becomes InstanceId and is not trimmed, so trailing spaces
                        // can remain; the matching below uses Contains, which tolerates them.
                        t = strPNPlines[i].Substring(i2);
                        lstTemp.Add(t);

                        // Relies on exactly five columns, the four widths plus the remainder, in
                        // the Select-Object order.
                        PNPList l = new PNPList(lstTemp[0], lstTemp[1], lstTemp[2], lstTemp[3], lstTemp[4]);
                        PnPtableList.Add(l);
                    }

                    // Fallbacks run in order and each runs only while nothing has matched: two HID
                    // prefixes together with a companion USB device, the same prefixes alone, a
                    // USB adapter prefix, and a final prefix pair. Matching uses Contains on
                    // InstanceId, so a prefix may appear anywhere in the ID.
                    if (!bFound) {
                        string[] sandHWIDs = { @"HID\VID_413C&PID_B06F", @"HID\VID_413C&PID_B06E" };
                        string[] sandHWIDsDescription = { @"DELL Dock WD19TB", @"DELL Dock WD19TB" };

                        List<Tuple<string, string>> l2 = new List<Tuple<string, string>>();

                        // The !bFound condition ends the loop at the first prefix that yields a
                        // dock, and the inner break keeps only the first matching row.
                        for (int index = 0; index < sandHWIDs.Length && !bFound; index++) {
                            var srtrID = sandHWIDs[index];

                            var filteredPnPItems = PnPtableList.Where(item => item.InstanceId.Contains(srtrID));
                            if (filteredPnPItems.Count() > 0) {
                                // The dock is accepted in this pass only if some row's InstanceId
                                // also contains this companion ID; otherwise the next pass tries
                                // the same prefixes without that requirement.
                                var subHWIDs = new string[] { @"USB\VID_0BDA&PID_5413" };
                                bool bsubHWIDAvailable = false;
                                foreach (var strSubID in subHWIDs) {
                                    if (PnPtableList.Where(item => item.InstanceId.Contains(strSubID)).Count() > 0) {
                                        bsubHWIDAvailable = true;
                                    }
                                }

                                if (bsubHWIDAvailable)
                                {
                                    foreach (var item in filteredPnPItems)
                                    {
                                        // The label is the fixed description plus the row's
                                        // friendly name, e.g. description "A" and friendly name
                                        // "B" give ProductName "A B"; CodeName takes the device
                                        // class and both ID fields take the instance ID.
                                        DockingStation deDell = new DockingStation(sandHWIDsDescription[index] + " " + item.FriendlyName, item.Class, item.InstanceId, item.InstanceId, false);

                                        dockFound = deDell;
                                        bFound = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // Found some issues... MSFT or Dell Dock missing sub device can cause issues with DisplayLink Dell Dock. Seen in WD15 devices
                        // Checking for MSFT or Dell hw id without sub hw id code 
                        if (!bFound) {
                            sandHWIDs = new string[] { @"HID\VID_413C&PID_B06F", @"HID\VID_413C&PID_B06E" };
                            sandHWIDsDescription = new string[] { @"DELL Dock WD19", @"DELL Dock WD19" };

                            for (int index = 0; index < sandHWIDs.Length && !bFound; index++) {
                                var srtrID = sandHWIDs[index];

                                var filteredPnPItems = PnPtableList.Where(item => item.InstanceId.Contains(srtrID));
                                if (filteredPnPItems.Count() > 0) {
                                    foreach (var item in filteredPnPItems) {
                                        DockingStation deDellwd19 = new DockingStation(sandHWIDsDescription[index] + " " + item.FriendlyName, item.Class, item.InstanceId, item.InstanceId, false);

                                        dockFound = deDellwd19;
                                        bFound = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // Found some issues... MSFT or Dell Dock missing sub device can cause issues with DisplayLink Dell Dock. Seen in WD15 devices
                        // Checking for DisplayLink hw id without sub hw id code 
                        if (!bFound) {
                            // The second pattern lacks the "USB\" prefix, so with Contains it
                            // matches every ID the first one does and also IDs without that
                            // prefix; the first pattern is tried first.
                            sandHWIDs = new string[] { @"USB\VID_0BDA&PID_8153", @"VID_0BDA&PID_8153" };
                            sandHWIDsDescription = new string[] { @"DELL Dock WD15", @"DELL Dock WD15" };

                            for (int index = 0; index < sandHWIDs.Length && !bFound; index++) {
                                var srtrID = sandHWIDs[index];
                                var filteredPnPItems = PnPtableList.Where(item => item.InstanceId.Contains(srtrID));
                                if (filteredPnPItems.Count() > 0) {
                                    foreach (var item in filteredPnPItems) {
                                        DockingStation deDellwd15 = new DockingStation(sandHWIDsDescription[index] + " " + item.FriendlyName, item.Class, item.InstanceId, item.InstanceId, false);

                                        dockFound = deDellwd15;
                                        bFound = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // sometimes 40AC and 40A9 dock VIA Chip don't have that USB\ at beginning
                        // 17EF 306A MSFT portion; no USB\ at beginning
                        // 17ef 3052&0867 BillBoard
                        if (!bFound)
                        {

                            // Same structure as the passes above with a different prefix pair; the
                            // second entry again drops the leading bus name.
                            string[] viaDocks = { @"HID\VID_17EF&PID_3060", @"VID_17EF&PID_3060" }; 
                            string[] viaDocksDescription = { @"DELL Dock 40A9", @"DELL Dock 40A9" };

                            for (int index = 0; index < viaDocks.Length && !bFound; index++) {
                                string srtrID = viaDocks[index];

                                var filteredPnPItems = PnPtableList.Where(item => item.InstanceId.Contains(srtrID));
                                if (filteredPnPItems.Count() > 0) {
                                    foreach (var item in filteredPnPItems) {
                                        DockingStation viaDockInst = new DockingStation(viaDocksDescription[index] + " " + item.FriendlyName, item.Class, item.InstanceId, item.InstanceId, false);
                                        dockFound = viaDockInst;
                                        bFound = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }
                catch { }

            }
            catch { }

            // The hardware-ID log is flushed and closed before it is archived, so the archive sees
            // the complete file.
            wf.Flush();
            wf.Close();

            archive.AddFile(BatchId, outPutFile, CommandName, Log, toolResult);
            if (bFound) { return true; }
            return false;
        }

        /// <summary>
        /// Returns the first dongle whose key starts a PnP ID, checking IDs in WMI order and keys
        /// in dictionary order. Unlike DetectDock it compares every ID, not only those starting
        /// with "USB", runs its own WMI query and has no try, so any exception from the query
        /// reaches Run's catch.
        /// </summary>
        private bool DetectDongle(out DongleStation dongleFound)
        {
            dongleFound = null;
            foreach (string hwid in Util.QueryWMIList(Log, "root\\CIMV2", "SELECT PnPDeviceID FROM Win32_PnPEntity", "PNPDeviceID"))
            {
                foreach (KeyValuePair<string, DongleStation> k in dobgleList)
                {
                    if (hwid.StartsWith(k.Key))
                    {
                        dongleFound = k.Value;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the bundled updater with "-s -v", which is expected to write update.log, then reads
        /// the firmware version from that file. No WorkingDirectory is set, so the child inherits
        /// this process's current directory, the same one the relative "update.log" below resolves
        /// against. Returns true unless starting the process or reading the file throws.
        /// </summary>
        private bool GetSynapticsDPFWVersion()
        {
            try
            {
                Process testProcess = new Process();
                testProcess.StartInfo.UseShellExecute = false;
                testProcess.StartInfo.FileName = Path.Combine(toolPath, "VmmUpdater_v.8.1.3.0.exe");
                testProcess.StartInfo.Arguments = "-s -v";
                testProcess.StartInfo.CreateNoWindow = true;
                testProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                testProcess.StartInfo.RedirectStandardOutput = false; // capture output in file update.log
                testProcess.Start();
                testProcess.WaitForExit();

                if (File.Exists("update.log"))
                {
                    string[] contents = File.ReadAllLines("update.log");
                    if (contents.Length > 0)
                    {
                        string txt = contents[0];
                        // Expects a first line such as "ver1.23.456": the three-character prefix
                        // is matched case-insensitively and cut off, giving "1.23.456"; a line of
                        // exactly "ver" yields nothing.
                        if (txt.StartsWith("ver", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (txt.Length > 3)
                            {
                                var fw = txt.Substring(3, txt.Length - 3);
                                StringWriter sw = new StringWriter();
                                // This version string gets the explanatory note instead of a
                                // version line, and the detail query is skipped.
                                if (fw.Equals("0.00.000"))
                                {
                                    sw.WriteLine("Note: Firmware version 0.00.000 indicates no DisplayPort monitor is attached when MimeRa was run.  A DisplayPort monitor is");
                                    sw.WriteLine("required to be attached in order to determine the firmware version on the DisplayPort hub on this dock.");
                                    sw.WriteLine("");
                                    Log.WriteLine(sw.ToString());
                                }
                                else
                                {
                                    Log.WriteLine("Synaptics DP FW version = {0}", fw);

                                    GetSynapticsDPInfo();
                                }
                            }
                        }
                    }
                    // The log is copied into toolPath so it is archived and later removed with the
                    // tool folder, then deleted from the current directory. File.Copy without
                    // overwrite throws if toolPath already holds an update.log; the catch below
                    // logs that and the method still returns true.
                    try
                    {
                        if (File.Exists("update.log"))
                        {
                            var path = Path.Combine(toolPath, "update.log");
                            File.Copy("update.log", path);
                            archive.AddFile(BatchId, path, CommandName, Log, toolResult);
                            File.Delete("update.log");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine(ex);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs the updater again with -d and a quoted log path inside toolPath, waits for exit and
        /// then five more seconds before checking for the log. Returns false, after writing a line
        /// to Log, when the log is missing or an exception occurs; otherwise archives the log and
        /// returns true.
        /// </summary>
        private bool GetSynapticsDPInfo()
        {
            try
            {
                string strVmmUpdaterLogFile = Path.Combine(toolPath, "VmmUpdater.log");
                Process testProcess = new Process();
                testProcess.StartInfo.UseShellExecute = false;
                testProcess.StartInfo.FileName = Path.Combine(toolPath, "VmmUpdater_v.8.1.3.0.exe");
                testProcess.StartInfo.Arguments = $"-d\"{strVmmUpdaterLogFile}\" -s";
                testProcess.StartInfo.CreateNoWindow = true;
                testProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                testProcess.StartInfo.RedirectStandardOutput = false;
                testProcess.Start();
                testProcess.WaitForExit();
                System.Threading.Thread.Sleep(5000);

                if (!File.Exists(strVmmUpdaterLogFile))
                {
                    Log.WriteLine("{0} not found.", strVmmUpdaterLogFile);
                    return false;
                }
                archive.AddFile(BatchId, Path.Combine(toolPath, "VmmUpdater.log"), CommandName, Log, toolResult);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// The ASM1042A query acts as a gate: when it fails, a not-fully-connected note is logged
        /// and the other three chipset queries are skipped.
        /// </summary>
        private void GetTrumpDockInfo()
        {
            if (!GetTrumpASM1042AInfo())
            {
                Log.WriteLine("(HP Elite Thunderbolt 3 Dock G1 not fully connected)");
                return;
            }
            GetTrumpASM1074Info();
            GetTrumpConexantAudioInfo();
            GetTrumpIntelT3Info();
        }

        /// <summary>
        /// Gets the current version of the Trump hub (ASM104) chipset firmware.
        /// </summary>
        /// <returns>true on success, false on failure.</returns>
        public bool GetTrumpASM1042AInfo()
        {
            // Extracts the firmware version from the tool's output: the first line starting with
            // "Version-->" is split on '>', e.g. "Version-->12_34_ab" gives "12.34.AB" after
            // underscores become dots and the text is upper-cased. A line with a second '>' ends
            // the search with no version, and an empty version returns false.
            string fwVersion = string.Empty;
            int iExitCode = 0;
            TextWriter sw = new StringWriter();
            if (!Util.ExecuteProcess(Path.Combine(new string[] { Path.Combine(toolPath, "Trump\\ASM1042A", "ASM104_MPTool.exe") }), "/d", sw))
            {
                Log.WriteLine("ASM104_MPTool.exe failed to execute.");
                return false;
            }
            var lines = sw.ToString().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                if (line.StartsWith("Version-->", StringComparison.InvariantCultureIgnoreCase))
                {
                    var data = line.Split('>');
                    if (data.Length != 2)
                        break;
                    fwVersion = data[1].Replace('_', '.').ToUpper();
                    break;
                }
            }
            if (iExitCode != 0)
            {
                Log.WriteLine("ASM104_MPTool.exe error. Exit code = {0}", iExitCode);
                return false;
            }
            if (fwVersion.Equals(string.Empty))
                return false;
            Log.WriteLine("ASM1042A version = {0}", fwVersion);
            return true;
        }

        /// <summary>
        /// Runs the bundled firmware writer with fixed arguments and reads the version it leaves in
        /// ASM107xVersion.txt in the same folder; the whole file, trimmed, is logged as the
        /// version, and a missing file logs its path and returns.
        /// </summary>
        private void GetTrumpASM1074Info()
        {
            int iExitCode = 0;
            string strFW_Writer = Path.Combine(Path.Combine(toolPath, "Trump\\ASM1074"), "HP_107xFWWriter2415_Config140415030000V10.exe");
            string logFile = Path.Combine(Path.Combine(toolPath, "Trump\\ASM1074"), "ASM107xVersion.txt");

            if (!Util.ExecuteProcess(strFW_Writer, "/VID 103C /O /SILENT"))
            {
                Log.WriteLine("{0} failed to execute. Exit code {1}", "HP_107xFWWriter2415_Config140415030000V10.exe", iExitCode);
                eh = iExitCode;
                return;
            }
            if (iExitCode != 0)
            {
                Log.WriteLine("{0} failed to execute. Exit code {1}", "HP_107xFWWriter2415_Config140415030000V10.exe", iExitCode);
                eh = iExitCode;
                return;
            }
            if (!File.Exists(logFile))
            {
                Log.WriteLine("The log file \"{0}\" was not found.", logFile);
                return;
            }
            string line = File.ReadAllText(logFile).Trim();
            Log.WriteLine("ASM1074 version = {0}", line);
        }

        /// <summary>
        /// Deletes any earlier FWUpdate006.log first so only output from this run is read, then
        /// logs the text after '=' on each CURRENT_VERSION line. For the sample line below that is
        /// " 0.06.05 ( HEADSET ) , AUDIO_PROCESS_FC", untrimmed; a matching line with more than one
        /// '=' stops the scan, and exceptions are written to Log.
        /// </summary>
        private void GetTrumpConexantAudioInfo()
        {
            try
            {
                // Example output from the log file:
                // HP FWUpdate v0.06
                // Firmware Version = 0.06.05
                // CURRENT_VERSION = 0.06.05 ( HEADSET ) , AUDIO_PROCESS_FC
                string strFWUpdate = Path.Combine(Path.Combine(toolPath, "Trump\\ConexantAudio"), "FWUpdate006.exe");
                string logFile = Path.Combine(Path.Combine(toolPath, "Trump\\ConexantAudio"), "FWUpdate006.log");

                if (File.Exists(logFile))
                {
                    File.Delete(logFile);
                }

                if (!Util.ExecuteProcess(strFWUpdate, "-check_version"))
                {
                    Log.WriteLine("FWUpdate006.exe failed to execute.");
                    return;
                }
                if (!File.Exists(logFile))
                {
                    Log.WriteLine("FWUpdate006.log was not found.");
                    return;
                }
                var lines = File.ReadAllLines(logFile);
                foreach (string line in lines)
                {
                    if (line.StartsWith("CURRENT_VERSION", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var data = line.Split('=');
                        if (data.Length != 2)
                            return;
                        Log.WriteLine("Conexant Audio version = {0}", data[1]);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }
        }

        /// <summary>
        /// Deletes a stale version.txt, runs the updater tool with "-d" while the current directory
        /// is toolPath, restores the previous directory, then reads toolPath\version.txt. Logs the
        /// text after the first ':' of the first line containing "Firmware Version" in any case,
        /// e.g. "Firmware Version: 41.00" gives " 41.00", or the whole line when it has no ':'.
        /// </summary>
        private void GetTrumpIntelT3Info()
        {
            string ThunderboltUpdaterDevice = Path.Combine(Path.Combine(toolPath, "Trump\\IntelT3"), "ThunderboltUpdaterDevice.CMD.exe");
            string outfile = Path.Combine(toolPath, "version.txt");
            if (File.Exists(outfile))
            {
                File.Delete(outfile);
            }
            string WD = Directory.GetCurrentDirectory();
            // The current directory is process-wide, so any other code resolving relative paths
            // during this call sees toolPath.
            Directory.SetCurrentDirectory(toolPath);
            bool bRetval = Util.ExecuteProcess(ThunderboltUpdaterDevice, "-d");
            Directory.SetCurrentDirectory(WD);
            if (!bRetval) { return; }
            string[] lines = { };
            if (File.Exists(outfile))
            {
                lines = File.ReadAllLines(outfile);
            }
            else
            {
                return;
            }
            try
            {
                foreach (string line in lines)
                {
                    int n = line.IndexOf("Firmware Version", StringComparison.InvariantCultureIgnoreCase);
                    if (n > -1)
                    {
                        string[] fwString = line.Split(':');

                        if (fwString.Length > 1)
                        {
                            Log.WriteLine("Intel Thunderbolt3 version = {0}", fwString[1]);
                        }
                        else
                        {
                            Log.WriteLine("Intel Thunderbolt3 version = {0}", line);
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }
        }

        /// <summary>
        /// Checks that the provider's WMI namespace and the dock accessory class exist; if either
        /// is missing it installs the provider and returns with a reboot request, so ETag data is
        /// only read on a later run. Otherwise it logs every name and value from the class, each
        /// name left-aligned in 25 characters.
        /// </summary>
        private void GetETagInfo()
        {
            string strNameSpace = "root/HP/InstrumentedServices/v1";
            // Splits the namespace path so the first segment is passed on its own and the
            // remaining segments follow in order in the queue.
            Queue<string> queuePath = new Queue<string>(strNameSpace.Split('/'));
            if (!Util.WMINamespaceExists(queuePath.Dequeue(), queuePath))
            {
                if (!InstallETagWMIProvider())
                {
                    Log.WriteLine("Failed to install ETag WMI provider. Try installing manually.");
                    return;
                }
                else
                {
                    Log.WriteLine("The ETag WMI provider was installed. Please reboot to complete installation.");
                    return;
                }
            }
            if (!Util.WMIClassExists(strNameSpace, "HP_DockAccessory"))
            {
                if (!InstallETagWMIProvider())
                {
                    Log.WriteLine("Failed to install ETag WMI provider. Try installing manually.");
                    return;
                }
                else
                {
                    Log.WriteLine("The ETag WMI provider was installed. Please reboot to complete installation.");
                    return;
                }
            }
            IDictionary<string, string> dictionary = Util.QueryWMITable(Log, "root/HP/InstrumentedServices/v1", "SELECT * FROM HP_DockAccessory");
            // An empty result logs a hint; the loop below then writes nothing.
            if (dictionary.Count == 0)
            {
                Log.WriteLine("No ETag information was found. Try installing the latest dock firmware.");
            }
            foreach (KeyValuePair<string, string> keyValuePair in dictionary)
            {
                Log.WriteLine("{0,-25}= {1,-40}", keyValuePair.Key, keyValuePair.Value);
            }
        }

        /// <summary>
        /// Extracts the installer into toolPath and runs msiexec quietly (/qn) with a verbose log
        /// (/lv*) written under Util.ApplicationPath. On failure and success alike the log is
        /// copied to Util.ApplicationTempPath, archived from there and deleted from
        /// ApplicationPath; only the exit code decides the return value. File.Copy does not
        /// overwrite, so an existing copy in the temp path throws out of this method.
        /// </summary>
        private bool InstallETagWMIProvider()
        {
            string text = Path.Combine(toolPath, "HP_DockAccessoryWMIProvider.msi");
            Util.ExtractEmbeddedResource("MimeRa.Systems.Tools.Dock.HP_DockAccessoryWMIProvider.msi", text);
            if (!File.Exists(text))
            {
                Log.WriteLine("Failed to extract ETag provider installation HPDockWMIProvider.exe. Try installing manually.");
                return false;
            }
            string text1 = Path.Combine(Util.ApplicationPath, "HP_DockAccessoryWMIProvider.log");
            if (Util.ExecuteProcessExitCode("msiexec.exe", string.Format("/i \"{0}\" /qn /lv* \"{1}\"", text, text1)) != 0)
            {
                string text2 = Path.Combine(Util.ApplicationTempPath, "HP_DockAccessoryWMIProvider.log");
                File.Copy(text1, text2);
                Log.WriteLine("Failed to execute ETag provider installation HPDockWMIProvider.exe. See \"{0}\" for details.", text1);
                archive.AddFile(BatchId, text2, CommandName, Log, toolResult);
                File.Delete(text1);
                return false;
            }
            string text3 = Path.Combine(Util.ApplicationTempPath, "HP_DockAccessoryWMIProvider.log");
            File.Copy(text1, text3);
            archive.AddFile(BatchId, text3, CommandName, Log, toolResult);
            File.Delete(text1);
            return true;
        }

        /// <summary>
        /// Queries dock details through PowerShell after importing the client-management module,
        /// first with the auto-install switch and then again with -Verbose. sw is replaced before
        /// the second call, so only the second run's output reaches Log.
        /// RunPowershellWithArgumentsNew1 reports its own failures in sw and returns false instead
        /// of throwing, so the catch here covers other exceptions.
        /// </summary>
        public void HPDockCMSL()
        {
            AddSubheading("[HP Dock Details CMSL]");
            Log.WriteLine("");
            Log.WriteLine("[HP Dock Details CMSL]");
            Log.WriteLine("----------------------");
            StringWriter sw = new StringWriter();
            try
            {
                string strCmd1 = " Get-HPDock -AutoInstallWmiProvider";

                StringWriter sw1 = new StringWriter();
                string strExecutionPolicyFile = "HP_CMSL_PSExecutionPOLICY_LIST.log";

                // The path from Util.PowershellPath_1 decides how the command is sent: if it
                // contains "powershell.exe", only the command text is typed, otherwise it is run
                // as a script file. Its directory also becomes the working directory, where the
                // execution-policy log is written.
                RunPowershellWithArgumentsNew1(Util.PowershellPath_1(sw1), strCmd1, sw, true, strExecutionPolicyFile, true);

                strCmd1 = " Get-HPDock -Verbose";
                sw = new StringWriter();
                RunPowershellWithArgumentsNew1(Util.PowershellPath_1(sw1), strCmd1, sw, true, strExecutionPolicyFile, true );
            }
            catch (Exception ex)
            {
                sw.WriteLine("Some error in getting HP Dock Details. Find the details below");
                sw.WriteLine("Error Details:" + ex.Message);
            }
            Log.WriteLine(sw.ToString());
        }

        /// <summary>
        /// Runs the bundled dock checker script with no arguments and appends its filtered output
        /// to Log under a subheading. The execution-policy log is written by the PowerShell session
        /// into the script's folder, which is its working directory, and is archived from there
        /// afterwards even when the run failed.
        /// </summary>
        public void GetDockChecker()
        {
            AddSubheading("[Dock Checker]");
            Log.WriteLine("");
            Log.WriteLine("[Dock Checker]");
            Log.WriteLine("--------------");

            string strTempFile = Path.Combine(Path.Combine(toolPath, "Dock_Checker"), strDock_Checker_Filename);
            string ExecutionPolicyFile = "HP_Dock_Checker_PSExecutionPOLICY_LIST.log";

            StringWriter sw = new StringWriter();
            try
            {
                if (!RunPowershellWithArgumentsNew1(strTempFile, "", sw, true, ExecutionPolicyFile, false) )
                { 
                    Console.WriteLine(" Error running Powershell.");
                    _logger.LogError(" Error running Powershell.");
                }
            }
            catch (Exception ex)
            {
                sw.WriteLine("Some error occurred while running the script. Find the details below");
                sw.WriteLine("Error Details:" + ex.Message);
                _logger.LogError(ex, "Error running Dock Checker script: {ScriptPath}", strTempFile);
            }

            Log.WriteLine(sw.ToString());

            // Collecting HP_Dock_Checker_PSExecutionPOLICY_LIST.log file
            archive.AddFile(BatchId, Path.Combine(Path.GetDirectoryName(strTempFile), ExecutionPolicyFile), commandName, Log, toolResult);
        }

        /// <summary>
        /// Same pattern as GetDockChecker for the analyzer script, passing the update, CVE and
        /// hardware-ID switches shown; failures go to _logger only, the error text having already
        /// been written to sw by the runner.
        /// </summary>
        public void GetAnalyzerChecker()
        {
            AddSubheading("[Analyzer Checker]");
            Log.WriteLine("[Analyzer Checker]");
            Log.WriteLine("-----------------");
            string strTempFile1 = Path.Combine(Path.Combine(toolPath, "Dock_Checker"), strAnalyzer_Filename);
            StringWriter sw = new StringWriter();
            string ExecutionPolicyFile = "HP_Analyzer_Checker_PSExecutionPOLICY_LIST.log";
            try
            {
                if (!RunPowershellWithArgumentsNew1(strTempFile1, " -UpdatesOnly -ShowCVEs -ShowHWID ", sw, true, ExecutionPolicyFile, false))
                {
                    _logger.LogError( " Error running Powershell.");
                }

            }
            catch (Exception ex)
            {
                sw.WriteLine("Some error occurred while running the script. Find the details below");
                sw.WriteLine("Error Details:" + ex.Message);
                _logger.LogError(ex, "Error running Analyzer Checker script: {ScriptPath}", strTempFile1);
            }
            Log.WriteLine(sw.ToString());

            // Collecting HP_Analyzer_Checker_PSExecutionPOLICY_LIST.log file
            archive.AddFile(BatchId, Path.Combine(Path.GetDirectoryName(strTempFile1), ExecutionPolicyFile), commandName, Log, toolResult);

        }

        /// <summary>
        /// Drives an interactive PowerShell through cmd.exe: starts cmd in the script's folder,
        /// types "powershell", optionally records and relaxes the execution policy and imports the
        /// client-management module, then runs the script and exits. Output lines pass through
        /// CheckExcludeLines; lines arriving before the script command go to a discarded buffer,
        /// later ones to sw. Returns false with an error line in sw on a nonzero exit code, a
        /// five-minute timeout or any other exception.
        /// </summary>
        public bool RunPowershellWithArgumentsNew1(string scriptPath, string scriptArgs, StringWriter sw, bool bRunPrePowerShellScript = true, string PSExeFileName = "in_PSExecutionPOLICY_LIST.log", bool bRunHPClientManagement = false)
        {
            string args = string.Format(" {0}", scriptArgs);
            string strScriptFileName = Path.GetFileName(scriptPath);
            string strScriptDirectory = Path.GetDirectoryName(scriptPath);

            Process process = new Process();
            string line = string.Empty;

            StringWriter swErrorReceived = new StringWriter();
            StringWriter sw2 = new StringWriter();
            bool bFirstStream = false;

            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "cmd.exe";

                process.StartInfo.WorkingDirectory = strScriptDirectory;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
 
                process.OutputDataReceived += new DataReceivedEventHandler((s, e) =>
                {
                    // Raised on a separate thread for each output line; null arrives when the
                    // stream ends and is ignored along with blank lines.
                    line = e.Data;

                    if ( !(line == null) && !(line.Trim().Equals(string.Empty)) && (CheckExcludeLines (line) ))
                    {
                        // Until bFirstStream flips, banner and setup output lands in sw2, which is
                        // never read, so it stays out of the result.
                        if (!bFirstStream ) { 
                            sw2.WriteLine(line);
                        }
                        else 
                        {
                            sw.WriteLine(line);
                        }

                    }
                });
          

                process.Start();

                // Typing "powershell" turns the cmd session into a PowerShell session; everything
                // written to standard input afterwards is read by PowerShell.
                process.StandardInput.WriteLine("powershell");
                process.BeginOutputReadLine();
                if (bRunPrePowerShellScript) {
                    // Appends the current and per-scope policies to PSExeFileName, a path relative
                    // to the working directory, then sets RemoteSigned for the Process scope only,
                    // which lets the local script run without changing machine or user policy.
                    process.StandardInput.WriteLine(string.Format("  Get-ExecutionPolicy  >> {0}", PSExeFileName));

                    process.StandardInput.WriteLine(string.Format("  Get-ExecutionPolicy -l >> {0}", PSExeFileName));

                    process.StandardInput.WriteLine(string.Format("  Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force   >> {0}", PSExeFileName));

                }

                if (bRunHPClientManagement) {
                    // Loads the client-management module and prints its module info; the blank
                    // lines act as extra Enter presses.
                    process.StandardInput.WriteLine(" import-module HPCMSL ");
                    process.StandardInput.WriteLine("");
                    process.StandardInput.WriteLine("  Get-Module HP.ClientManagement ");
                    process.StandardInput.WriteLine("");
                }

                // The two fixed three-second pauses give the setup output time to arrive while it
                // is still routed to sw2; setup output arriving later than that would be counted
                // as script output.
                System.Threading.Thread.Sleep(3000);
 
                process.StandardInput.WriteLine("");
              
                System.Threading.Thread.Sleep(3000);

                bFirstStream = true;

                // For a script file the command is ".\" plus its file name and the arguments;
                // since args already starts with a space, e.g. " .\DockChecker.ps1  -X" carries
                // two spaces, which PowerShell ignores.
                if (!scriptPath.ToLower().Contains("powershell.exe"))
                {
                    process.StandardInput.WriteLine(" .\\" + Path.GetFileName(scriptPath) + " " + args);
                }
                else
                {
                    process.StandardInput.WriteLine(" " + args);
                }

                process.StandardInput.WriteLine("");
                // exit ends PowerShell, and closing standard input then ends cmd, which lets
                // WaitForExit return.
                process.StandardInput.WriteLine("exit");
                process.StandardInput.Flush();
                process.StandardInput.Close();

                TimeSpan timeOut = new TimeSpan(0, 5, 0);
                // The timed wait returns false after five minutes; after a successful timed wait,
                // the parameterless WaitForExit also waits for the asynchronous output handlers to
                // finish, so sw is complete before returning.
                if (process.WaitForExit((int)timeOut.TotalMilliseconds))
                {
                    process.WaitForExit();
                    // ExitCode is that of cmd, the process started here, not of the script
                    // directly.
                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Failed run... PowerShell command");
                    }

                }
                else
                {
                    throw new Exception($"process timed out after waiting {timeOut}"); 
                }
                sw.WriteLine();
            }
            catch (Exception ex)
            {
                sw.WriteLine("Error executing process {0} - {1}", strScriptFileName, ex.Message);
                return false;
            }

            return true;
        }

        public bool CheckExcludeLines (string line)
        {
            string[] strLines = { "PS", "Windows", "Copyright", "Try", "Microsoft", "(c)" };
            string[] strEndingLines = { "https://aka.ms/PSWindows" };
            bool retVal = true;
            foreach (string s in strLines)
            {
                if (line.StartsWith(s))
                {
                    retVal = false;
                    break;
                }
            }
            foreach (string strEnding in strEndingLines)
            {
                if (line.Trim().EndsWith(strEnding))
                {
                    retVal = false;
                    break;
                }
            }
            if (retVal == true && line.Contains(":\\"))
            {
                retVal = false;
            }
            return retVal;
        }


        /// <summary>
        /// Deletes the whole toolPath tree with Util.DelTree and the VmmUpdater.log under
        /// Util.ApplicationPath; the updater log GetSynapticsDPInfo writes lives inside toolPath
        /// and goes with the tree. Afterwards Run finds no extracted tools unless ExtractFiles runs
        /// again.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(toolPath))
                Util.DelTree(toolPath, Log);

            string strVmmUpdaterLogFile = Path.Combine(Util.ApplicationPath, "VmmUpdater.log");
            if (File.Exists(strVmmUpdaterLogFile))
                File.Delete(strVmmUpdaterLogFile);
        }
    }

}
