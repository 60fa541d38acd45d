/*
 * Keeps process-wide, in-memory state for the diagnostic tools: a list of running tool names with
 * their start times, a catalogue of display headers and icons keyed by tool name, and a separate
 * flag for the thermal log. Callers mark a tool as started and later stopped with
 * SetToolRuningStatus, and query it through GetToolRuningStatus and GetToolStartTime. The static
 * constructor fills the catalogue once, and the code only reads it afterwards. All name lookups
 * use case-sensitive string equality.
 */
using System;
using System.Linq;

namespace MimeRa.Helpers
{
    public static class ToolsHelper
    {
        /// <summary>
        /// Each start call adds one entry, so starting the same tool twice leaves two entries, and
        /// a stop clears them all.
        /// </summary>
        private static readonly List<(string toolName, DateTime runStart)> runingTolls = new List<(string toolName, DateTime runStart)>();

        /// <summary>
        /// Each entry is (key, header, icon). Keys such as Computer, AudioDevice and
        /// CollectLogFiles match the controller route names.
        /// </summary>
        private static readonly List<(string toolName, string header, string icon)> tools = new List<(string toolName, string header, string icon)>();

        /// <summary>
        /// This flag is kept apart from runingTolls, so the thermal log never shows up in
        /// GetToolRuningStatus or GetToolStartTime.
        /// </summary>
        private static bool isThermalLogRuning = false;

        /// <summary>
        /// Runs once, before the first use of any member, so GetToolHeader always sees the full
        /// catalogue.
        /// </summary>
        static ToolsHelper()
        {
            LoadTools();
        }

        /// <summary>
        ///  To check this tool is running
        /// </summary>
        /// <param name="toolName"></param>
        /// <param name="isStart"></param>
        public static void SetToolRuningStatus(string toolName, bool isStart)
        {
            // A null name is ignored for both start and stop, so no null key ever enters the list.
            if (toolName == null) return;

            if (isStart)
            {
                runingTolls.Add((toolName, DateTime.Now));
            }
            else
            {
                // Removes every entry with this name, and does nothing when the tool was never
                // started.
                runingTolls.RemoveAll(a => a.toolName == toolName);
            }

        }


        /// <summary>
        /// Get tool start time
        /// </summary>
        /// <param name="toolName"></param>
        /// <returns></returns>
        public static DateTime GetToolStartTime(string toolName)
        {
            if (runingTolls != null && runingTolls.Count > 0)
            {
                // FirstOrDefault yields a default tuple when the name is absent, and its runStart
                // is DateTime.MinValue, so an unknown tool and an empty list give the same answer.
                // When a tool was started more than once, the earliest added time wins.
                return runingTolls.FirstOrDefault(a => a.toolName == toolName).runStart;
            }
            return DateTime.MinValue;
        }


        /// <summary>
        /// Get tool is runing
        /// </summary>
        /// <param name="toolName"></param>
        /// <returns></returns>
        public static bool GetToolRuningStatus(string toolName)
        {
            if (runingTolls == null) return false;

            // Returns true while at least one start entry for the name remains.
            return runingTolls.Any(a => a.toolName == toolName);
        }


        /// <summary>
        ///  Get tool header icon and comment
        /// </summary>
        /// <param name="toolName"></param>
        /// <returns></returns>
        public static (string Icon, string Header) GetToolHeader(string toolName)
        {
            // An unknown name gives a default tuple, so both Icon and Header come back null. The
            // result is ordered (Icon, Header), the reverse of the stored order.
            var tool = tools.FirstOrDefault(a => a.toolName == toolName);
            return (tool.icon, tool.header);
        }


        /// <summary>
        ///  Check is Thermal Log run tools
        /// </summary>
        /// <returns></returns>
        public static bool IsThermalLogRuning()
        {
            return isThermalLogRuning;
        }


        /// <summary>
        ///  Set tool is running
        /// </summary>
        /// <param name="start"></param>
        public static void SetThermalLogRuningStatus(bool start)
        {
            isThermalLogRuning = start;
        }


        /// <summary>
        ///  Dirve all tools
        /// </summary>
        private static void LoadTools()
        {
            // There are thirty-seven entries, each with a distinct key, so the first match in
            // GetToolHeader is the only match.
            tools.Add(("Computer", "Computer", "🖥️"));
            tools.Add(("OperatingSystem", "Operating System", "🪟"));
            tools.Add(("SupportHPSite", "Support from IXVEVO Site", "🌐"));
            tools.Add(("HPIA", "IXVEVO Image Assistant", "📦"));
            tools.Add(("Crashdump", "Analyze crash dump files", "💥"));
            tools.Add(("ApplicationInformation", "Application Info", "📦"));
            tools.Add(("AudioDevice", "Audio Devices", "🔊"));
            tools.Add(("BiosConfiguration", "BIOS Configuration Utility", "💻"));
            tools.Add(("CPUInformation", "CPU Information", "🧮"));
            tools.Add(("DisplayPanelInfo", "Display Panel Info", "🖼️"));
            tools.Add(("DockingStationDevices", "Docking Station Devices", "⚓"));
            tools.Add(("EventLogParser", "Event Logs Significant Entries", "📜"));
            tools.Add(("FanInfo", "Fan Information", "🌡️"));
            tools.Add(("USBDetails", "Universal Serial Bus", "🔌"));
            tools.Add(("Firmware", "Firmware Tables", "🛠️"));
            tools.Add(("HPOSImageInfo", "IXVEVO OS Image Information", "🖥️"));
            tools.Add(("HPSureStartLogs", "IXVEVO Sure Start Logs", "🛠️"));
            tools.Add(("IntelAMT", "Intel AMT", "📡"));
            tools.Add(("IntelOptane", "Intel Optane Status", "💾"));
            tools.Add(("MemoryInformation", "Memory Information", "🧠"));
            tools.Add(("MSInfo", "MSInfo Tool", "🧾"));
            tools.Add(("MSQFEInstalled", "MS QFEs Installed", "📦"));
            tools.Add(("Network", "Network Settings", "🌐"));
            tools.Add(("PowerInfo", "Power Info", "⏻"));
            tools.Add(("MSPowershell", "Powershell Reports", "💻"));
            tools.Add(("ROIScan", "Robust Office Inventory Scan", "🪟"));
            tools.Add(("SecurityInfo", "Security Info", "🔒"));
            tools.Add(("Service", "Services Info", "⚙️"));
            tools.Add(("SMBiosTable", "SMBIOS Table", "🧾"));
            tools.Add(("StorageDevice", "Storage Devices", "💾"));
            tools.Add(("SystemFileChecker", "System File Checker", "🧰"));
            tools.Add(("Time", "Time Service", "⏰"));
            tools.Add(("Browser", "Web Browser Information", "🌐"));
            tools.Add(("Device", "Windows devices and drivers", "🖥️"));
            tools.Add(("WindowsSystemAssessmentTool", "Windows System Assessment Tool", "🧰"));
            tools.Add(("UnifiedCommunications", "Unified Communications", "💬"));
            tools.Add(("CollectLogFiles", "Collect Log Files", "📜"));
        }
    }
}
