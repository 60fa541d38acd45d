/*
 * Builds a plain-text audio diagnostics report for a Windows machine. It draws on WMI/CIM queries,
 * PowerShell, cmd.exe directory listings, registry reads, a bundled vendor dump utility and NAudio
 * endpoint enumeration. Run is the entry point: it makes sure the tool folder exists, reads the
 * SILENT setting, then calls the private collectors in a fixed order. Device and driver-file
 * sections are written to sw, while registry and endpoint sections go to Log under subheadings.
 * Each collector fills its own StringWriter and returns or logs that text, and most exceptions are
 * caught locally so one failed probe leaves the later ones running.
 */
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Text;
using System.Xml.Serialization;

namespace MimeRa.Systems.Tools
{

    /// <summary>
    /// Registers with the base class under the tool name AUDIO and returns its text through the
    /// shared toolResult; Dispose clears the files that the constructor extracted.
    /// </summary>
    public class AudioDeviceTool : BaseTool, Abstraction.IAudioDeviceTool
    {
        /// <summary>
        /// Used only to attach the vendor utility's log copy to the batch identified by BatchId.
        /// </summary>
        private readonly Abstraction.IArchive archive;
        private readonly ILogger<AudioDeviceTool> _logger;
        /// <summary>
        /// Run overwrites this from the SILENT config setting at the start of every call, so a
        /// value assigned before Run does not survive.
        /// </summary>
        public bool bIsSilent = false;
        public string BatchId { get; set; }
        /// <summary>
        /// File name of the bundled utility, looked for inside toolPath; the report and log names
        /// are derived from it by swapping the ".exe" text.
        /// </summary>
        public static string REALTEK_AUDIO_UTILITY_EXE = "RADDump.exe";
        /// <summary>
        /// When true, the .log copy of the vendor report is handed to the archive after the utility
        /// has run.
        /// </summary>
        public bool bInclude_REALTEK_AUDIO_Log = true;

        /// <summary>
        /// ExtractFiles runs before archive and _logger are assigned, so both fields are still null
        /// while it runs.
        /// </summary>
        public AudioDeviceTool(Abstraction.IArchive archive, Abstraction.IToolResult toolResult, ILogger<AudioDeviceTool> logger) : base("AUDIO", toolResult)
        {
            ee = new List<string>();
            ExtractFiles();
            this.archive = archive;
            _logger = logger;
        }

        /// <summary>
        /// Undoes the ExtractFiles call made in the constructor; the extracted files stay in place
        /// until this is called.
        /// </summary>
        public void Dispose()
        {
            ClearExtractFiles();
        }

        /// <summary>
        /// Runs two independent try blocks, so an exception in the device/registry block still lets
        /// the endpoint section run; then it copies sw and ee into toolResult.
        /// </summary>
        public override Abstraction.IToolResult Run()
        {
            // The vendor utility is started from this folder later in the run, so the folder has
            // to exist first.
            if (!Directory.Exists(toolPath))
            {
                Directory.CreateDirectory(toolPath);
            }

            // Read on every run; when true, the vendor utility is not started.
            bIsSilent = Util.GetBoolConfigSetting("SILENT");

            try
            {
                // Only element 2 of the returned array is checked. A value of 19042 or below takes
                // the WMIC path; anything higher takes the PowerShell Get-CimInstance path.
                int[] osVersion = Util.GetOSVersion_1(sw);

                if (osVersion[2] <= 19042)
                {
                    sw.WriteLine("\n***NOTE: The following table is wide - please scroll right to see all fields.***\n");
                    // Asks WMIC for every field of Win32_SoundDevice; the helper writes its output
                    // straight into sw.
                    var wmic = new WMIC(sw) { Path = "Win32_SoundDevice", Fields = "/ALL" };
                    wmic.Run();
                }
                else
                {

                    // Fixed property list piped to Format-List, so each sound device prints as a
                    // block of "Name : value" lines rather than one wide row.
                    string cmd = "Get-CimInstance Win32_SoundDevice | Select-Object Availability, Caption, ConfigManagerErrorCode, ConfigManagerUserConfig, CreationClassName, Description, DeviceID, DMABufferSize, ErrorCleared, ErrorDescription, InstallDate, LastErrorCode, Manufacturer, MPU401Address, Name, PNPDeviceID, PowerManagementCapabilities, PowerManagementSupported, ProductName,  Status, StatusInfo, SystemCreationClassName, SystemName  | Format-List ";

                    // Output goes to a separate writer first, so sw only receives it, after the
                    // wide-table note, when the PowerShell call reports success.
                    StringWriter CmdResult = new StringWriter();
                    if (Util.RunPowershellCmd(cmd, CmdResult))
                    {
                        sw.WriteLine("\n***NOTE: The following table is wide - please scroll right to see all fields.***\n");
                        sw.WriteLine(CmdResult.ToString());
                    }
                    else
                    {
                        sw.WriteLine("Error in calling PowerShell for Win32_SoundDevice");
                    }

                }


                // Collects the explanatory notes and the .dat listing in one buffer, which is
                // written to sw as a single block.
                StringWriter sw1 = new StringWriter();
                sw1.WriteLine("Note: This section reports on the DAT files found in C:\\Windows\\Sytem32\\Drivers folder.");
                sw1.WriteLine("Note: Normally, you should see 4 different named files that have what looks like a HW ID or System ID in the file name before");
                sw1.WriteLine("Note: the file extension. If multiple files with different System IDs are seen this is an indication that the audio tuning maybe");
                sw1.WriteLine("Note: incorrect and the internal microphone may not work properly, or in some cases it may not record at all.");
                sw1.WriteLine("Note: We only care about the last four characters in the filename before the file extension for this check.");
                sw1.WriteLine("Note: Example:  SAMSfppch_103C854A.dat");
                sw1.WriteLine("Note:       and SAMSfppch_103C854D.dat should not both be present on the same computer where 854A and 854D are for different models.");
                sw1.WriteLine("Reporting on DAT files found in C:\\Windows\\Sytem32\\Drivers folder.");
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                String strCmd = "dir c:\\windows\\system32\\drivers\\*.dat / b";
                startInfo.FileName = "cmd.exe";
                // /c makes cmd.exe run the quoted dir command and exit, so the output stream ends
                // and the read loop below can finish.
                startInfo.Arguments = string.Format("/c \"{0}\"", strCmd);
                // Redirecting standard output requires UseShellExecute to be false; without
                // redirection StandardOutput could not be read.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = true;
                process.StartInfo = startInfo;
                process.Start();
                // The do/while reads one line before testing EndOfStream. When dir prints nothing,
                // ReadLine returns null and WriteLine(null) adds just an empty line.
                do
                {
                    sw1.WriteLine(process.StandardOutput.ReadLine());
                }
                while (!process.StandardOutput.EndOfStream);
                sw.WriteLine(sw1.ToString());
                // Appends the driver-file version section, which builds its own text and never
                // throws out of this call.
                sw.WriteLine(GetBlockedAudioDriverFileVersions());

                // Starting the bundled utility launches an external process, so it is skipped when
                // SILENT is set.
                if (!bIsSilent)
                {
                    sw.WriteLine(GetRealtekAudioDriverUtility());
                }

                // The method ignores its argument and always reads the same fixed class key.
                sw.WriteLine(GetRegValuesForAudioDrivers(""));

                // These two sections are sent to Log rather than sw, each preceded by
                // AddSubheading and a matching header line.
                AddSubheading("[Dynamic Audio Toast PopUps]");
                Log.WriteLine("[Dynamic Audio Toast PopUps]");
                Log.WriteLine(GetRegValuesForDynamicAudioToastPopUps());

                AddSubheading("[Audio / Sound Event Details]");
                Log.WriteLine("[Audio / Sound Event Details]");
                Log.WriteLine(GetRegValuesForAudioSoundEvents());
            }
            catch (Exception ex)
            {
                // An exception here skips every remaining section of this block; the exception
                // text lands in sw, and the endpoint section below still runs.
                sw.WriteLine(ex);
            }

            try
            {
                AddSubheading("[Audio Device & Diagnostics Info]");
                Log.WriteLine("[Audio Device & Diagnostics Info]");
                // Writes its three sub-reports to Log itself and returns nothing.
                GetAudioPnpSigedDrivers();
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);

            }

            // Only text written to sw becomes Result; Log output is not part of it.
            toolResult.Result = sw.ToString();
            toolResult.SubHeaders = ee;
            return toolResult;
        }

        /// <summary>
        /// Writes fixed guidance notes, then the file versions of driver files found by three
        /// cmd.exe searches, then uci*.dll files in the system directory, then a second search in
        /// FileRepository. Each line shows the parent folder plus file name, padded to 55
        /// characters, followed by FileVersion.
        /// </summary>
        private string GetBlockedAudioDriverFileVersions()
        {
            StringWriter sw = new StringWriter();
            sw.WriteLine("\nConexant Audio Driver File Details");
            sw.WriteLine("------------------------------------");
            sw.WriteLine("\nNote: There is a Conexant audio driver block that MS put that blocks migration to Windows 10 20H1 (2004). See the link below for details");
            sw.WriteLine("\n CHDRT64ISST.SYS needs to be version 9.0.278.110 or newer for Windows 10 2004.");
            sw.WriteLine("\n UCI64a231.DLL must be version 7.231.3.0 or newer for Windows 10 2004.");
            sw.WriteLine("\n Note: the version number part will change in the filename so the number after UCI64a usually matches the 3 digit number in the version.");
            sw.WriteLine("https://docs.microsoft.com/en-us/windows/release-information/status-windows-10-2004#417msgdesc");
            sw.WriteLine();
            try
            {

                StringWriter sw1 = new StringWriter();
                // The three dir commands are joined with &, so each runs even if an earlier one
                // finds nothing; /s /b makes dir print bare full paths, one per line.
                Util.ExecuteProcess("cmd.exe", @"/c dir /s C:\Windows\system32\drivers\chdrt*.sys /b & dir /s C:\Windows\system32\DriverStore\chdrt*.sys /b & dir /s C:\Windows\system32\CX64APO.dll /b & ", sw1);
                // Splits the captured text on CRLF and drops empty entries, so trailing blank
                // lines do not reach File.Exists.
                var strs = sw1.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in strs)
                {
                    // Drops any captured line that is not an existing file path before
                    // FileVersionInfo is asked for it.
                    if (File.Exists(item))
                    {
                        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(item);
                        // Only the last folder and the file name are kept, e.g.
                        // C:\Windows\System32\DriverStore\FileRepository\pkg\a.sys prints as
                        // "pkg\a.sys" left-aligned in 55 columns, then its version.
                        sw.WriteLine($"{Path.Combine(Path.GetFileName(Path.GetDirectoryName(item)), Path.GetFileName(item)),-55} {fvi.FileVersion}");
                    }
                }

                sw.WriteLine();

                // Non-recursive search of the system directory; each match prints as its file name
                // in 20 columns plus FileVersion.
                var files = Directory.GetFiles(Environment.SystemDirectory, "uci*.dll");
                foreach (var file in files)
                {
                    // A per-file try, so one unreadable DLL is logged and marked in the report
                    // while the loop continues with the others.
                    try
                    {
                        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(file);
                        sw.WriteLine($"{Path.GetFileName(file),-20} {fvi.FileVersion}");
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Error getting file version for {FilePath}", file);
                        sw.WriteLine(Path.GetFileName(file) + " - problem getting info; please check Windows drivers directory.");
                    }
                }

                sw.WriteLine("\n\nSound Research Effects Driver Details");
                sw.WriteLine("---------------------------------------");

                // Flush does not empty a StringWriter; clearing its StringBuilder is what lets sw1
                // be reused for the second search without repeating the first listing.
                sw1.Flush();
                sw1.GetStringBuilder().Clear();
                Util.ExecuteProcess("cmd.exe", @"/c dir /s C:\Windows\System32\DriverStore\FileRepository\SECOMN64.dll /b", sw1);
                strs = sw1.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in strs)
                {
                    if (File.Exists(item))
                    {
                        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(item);
                        sw.WriteLine($"{Path.Combine(Path.GetFileName(Path.GetDirectoryName(item)), Path.GetFileName(item)),-55} {fvi.FileVersion}");
                    }
                }

            }
            catch (Exception ex1)
            {
                Console.WriteLine(ex1.ToString());
                _logger.LogError(ex1, "");

            }

            return sw.ToString();
        }

        /// <summary>
        /// Runs the bundled utility from toolPath and waits for it to exit. It then copies the text
        /// report it writes next to itself to a .log file and returns the report's non-blank lines
        /// with angle brackets changed to braces. When enabled, it also adds the .log copy to the
        /// archive.
        /// </summary>
        private string GetRealtekAudioDriverUtility()
        {
            StringWriter sw = new StringWriter();
            AddSubheading("[Realtek Audio Driver Details]");
            Log.WriteLine("[Realtek Audio Driver Details]");
            string app = Path.Combine(toolPath, REALTEK_AUDIO_UTILITY_EXE);
            var process = new Process();
            try
            {
                process.StartInfo.FileName = app;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = true;
                process.Start();
                // Waiting ensures the utility has finished writing its report before the file is
                // copied and read.
                process.WaitForExit(); // wait for the other app to finish
                // Replaces ".exe" inside the full path, e.g. toolPath\RADDump.exe becomes
                // toolPath\RADDump.txt and, on the next line, toolPath\RADDump.log.
                string txt_report = app.Replace(".exe", ".txt");
                string rad_log = app.Replace(".exe", ".log");
                // The copy runs before the existence check. If the report was not written,
                // File.Copy throws, the outer catch records the error, and archiving is skipped.
                File.Copy(txt_report, rad_log, true);
                if (File.Exists(txt_report))
                {
                    try
                    {
                        foreach (var item in File.ReadAllLines(txt_report, Encoding.UTF8))
                        {
                            // Removes stray CR, LF and NUL characters so each written line holds
                            // only visible text.
                            var tmp = item.Replace("\r", "").Replace("\n", "").Replace("\0", "");
                            // Lines that are empty or whitespace only after cleaning are left out.
                            if (tmp.Trim().Length > 0)
                            {
                                // Angle brackets are swapped for braces, e.g. "<Device>" is
                                // written as "{Device}"; lines without them are written unchanged.
                                if (tmp.Contains("<") || tmp.Contains(">"))
                                {
                                    sw.WriteLine(tmp.Replace("<", "{").Replace(">", "}"));
                                }
                                else
                                {
                                    sw.WriteLine(tmp);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        sw.WriteLine("Error:" + ex.ToString());
                    }
                }
                if (bInclude_REALTEK_AUDIO_Log)
                {
                    // The .log copy, not the .txt report, goes to the archive, along with
                    // commandName, sw and toolResult.
                    archive.AddFile(BatchId, rad_log, commandName, sw, toolResult);
                }
            }
            catch (Exception ex)
            {
                sw.WriteLine("Error:" + ex.ToString());
            }

            return sw.ToString();
        }

        /// <summary>
        /// Reports a notification toggle read from HKLM, then dumps two per-user JSON settings
        /// files if present. Every read failure is swallowed, so the method always returns text.
        /// </summary>
        private string GetRegValuesForDynamicAudioToastPopUps()
        {

            string strState = string.Empty;

            // string.Format with no arguments returns the literal unchanged; the trailing
            // backslash is part of the subkey path.
            string strRegPAth = string.Format(@"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\RealtekSemiconductorCorp.HPAudioControl_dt26b99r8h8gj!App\");

            Util.GetRegValue(Registry.CurrentUser, strRegPAth, "Enabled", "");

            int nValue = 0;
            // A missing value keeps the default 0. 0 is reported as Enabled and any other number
            // as Disabled, so an absent key or value also reports Enabled.
            nValue = Util.GetRegValue(Registry.LocalMachine, strRegPAth, "Enabled", nValue);

            if (nValue == 0)
            {
                strState = "Enabled";
            }
            else
            {
                strState = "Disabled";
            }

            StringWriter sw = new StringWriter();

            sw.WriteLine(string.Format("Dynamic Audio Toast pop-ups   : {0}", strState));
            sw.WriteLine();

            try
            {
                // Both files live in the same settings folder under the current user's profile;
                // each is written out as raw text.
                string userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string strConfigFilename_1 = Path.Combine(userProfileDir, @"AppData\Local\SoundResearch\ContentClassifier\Settings", "fkhppjmkbifibialnglmjegmgckmkdco.json");
                string strConfigFilename_2 = Path.Combine(userProfileDir, @"AppData\Local\SoundResearch\ContentClassifier\Settings", "iahgjpkfebmcdcaifedofgakoancmoli.json");

                if (File.Exists(strConfigFilename_1))
                {
                    // If reading fails after the header has been written, only the header appears
                    // for that file.
                    try
                    {
                        sw.WriteLine("Egde Config File Details:");
                        sw.WriteLine("-------------------------");
                        sw.WriteLine(File.ReadAllText(strConfigFilename_1));
                    }
                    catch
                    {

                    }
                }
                else
                {

                    sw.WriteLine("Edge config not present.");
                }

                if (File.Exists(strConfigFilename_2))
                {
                    try
                    {
                        sw.WriteLine("Chrome Config File Details:");
                        sw.WriteLine("-------------------------");
                        sw.WriteLine(File.ReadAllText(strConfigFilename_2));
                    }
                    catch
                    {

                    }
                }
                else
                {

                    sw.WriteLine("Chrome config not present.");
                }


            }
            catch
            {

            }

            return sw.ToString();
        }

        /// <summary>
        /// Lists, for each subkey of the device class key, the values under its PowerSettings
        /// subkey. Each value shows its name, its Util.DisplayRegistryItem text and its raw bytes
        /// in hex. A missing class key yields only the path line.
        /// </summary>
        private string GetRegValuesForAudioDrivers(string strRegPAth)
        {
            StringWriter sw = new StringWriter();

            string MMDeviceManagerMediaDeviceClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e96c-e325-11ce-bfc1-08002be10318}";

            sw.WriteLine(MMDeviceManagerMediaDeviceClass);

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MMDeviceManagerMediaDeviceClass))
            {
                if (key != null)
                {
                    try
                    {

                        // Subkeys without a PowerSettings child are skipped silently, and
                        // exceptions at each level are swallowed, so the output can hold just the
                        // header.
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            RegistryKey tmpKey = key.OpenSubKey(subKeyName);

                            if (tmpKey != null)
                            {
                                try
                                {

                                    RegistryKey powerSettingsKey = tmpKey.OpenSubKey("PowerSettings");

                                    if (powerSettingsKey != null)
                                    {
                                        String[] valueNames = powerSettingsKey.GetValueNames();

                                        sw.WriteLine(subKeyName + " PowerSettings Values:");
                                        foreach (string valueName in valueNames)
                                        {

                                            try
                                            {
                                                object value = powerSettingsKey.GetValue(valueName);

                                                string datatype = value.GetType().FullName;

                                                // Util.DisplayRegistryItem writes into a throwaway
                                                // StringWriter; only its returned string is used,
                                                // trimmed and joined onto one line.
                                                string strfriendlyValue = Util.DisplayRegistryItem(new StringWriter(), powerSettingsKey, value, datatype, valueName, 1);

                                                strfriendlyValue = strfriendlyValue.Trim().Replace(Environment.NewLine, "");
                                                // The byte[] cast means only binary values print;
                                                // any other type throws and is skipped by the empty
                                                // catch. Bytes 1E 00 00 00 print as 0x1E000000 after
                                                // the dashes are removed.
                                                sw.WriteLine(string.Format("\t{0,-30}:0x{2,-10}({1,-10})", valueName, strfriendlyValue, BitConverter.ToString((byte[])value).Replace("-", string.Empty)));
                                            }
                                            catch
                                            {

                                            }

                                        }
                                    }
                                }
                                catch
                                {


                                }


                            }

                        }
                    }
                    catch
                    {

                    }


                }
            }

            return sw.ToString();
        }

        /// <summary>
        /// Writes three blocks to Log. The first holds ducking, notification, startup-sound,
        /// per-app, scheme, mapper and spatial settings read mostly from HKCU. The second is a
        /// PowerShell list of signed drivers whose names mention audio or sound. The third lists
        /// NAudio endpoints split into active and other devices.
        /// </summary>
        private void GetAudioPnpSigedDrivers()
        {

            StringWriter sw = new StringWriter();

            try
            {
                string duckStatus = string.Empty;

                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Multimedia\Audio"))
                {
                    var value = key?.GetValue("UserDuckingPreference");

                    // The preference is a DWORD, read back as int, e.g. 3 gives "Mute all other
                    // sounds". A missing key or value leaves value null and gives "Unknown".
                    if (value is int duck)
                    {
                        duckStatus = duck switch
                        {
                            0 => "Do nothing",
                            1 => "Reduce volume of other sounds by 50%",
                            2 => "Reduce volume of other sounds by 80%",
                            3 => "Mute all other sounds",
                            _ => $"Unknown ({duck})"
                        };
                    }
                    else
                    {
                        duckStatus = "Unknown";
                    }

                    sw.WriteLine(string.Format("Communications Setting:{0}{1}", duckStatus, Environment.NewLine));
                }

                Dictionary<string, string> notificationSettings = new Dictionary<string, string>();

                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications"))
                {
                    var value = key?.GetValue("ToastEnabled"); // 1 = Enabled
                    // Only exactly 1 counts as Yes; a missing key, a missing value or any other
                    // number gives No.
                    notificationSettings["NotificationsEnabled"] = (value is int v && v == 1) ? "Yes" : "No";
                }

                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings"))
                {
                    var value = key?.GetValue("NOC_GLOBAL_SETTING_ALLOW_NOTIFICATION_SOUND"); // 1 = Enabled
                    notificationSettings["NotificationSoundsEnabled"] = (value is int v && v == 1) ? "Yes" : "No";
                }

                if (!notificationSettings.ContainsKey("NotificationsEnabled"))
                    notificationSettings["NotificationsEnabled"] = "Unknown";
                if (!notificationSettings.ContainsKey("NotificationSoundsEnabled"))
                    notificationSettings["NotificationSoundsEnabled"] = "Unknown";

                sw.WriteLine("Notification Settings:");
                sw.WriteLine($"  NotificationsEnabled              :{notificationSettings["NotificationsEnabled"]}");
                sw.WriteLine($"  NotificationSoundsEnabled         :{notificationSettings["NotificationSoundsEnabled"]}");
                sw.WriteLine("");

                sw.WriteLine("Windows Startup Sound Settings:");
                // GetStartupSoundStatus returns ready-made text lines; each is indented two spaces
                // here.
                foreach (var entry in GetStartupSoundStatus())
                {
                    sw.WriteLine("  " + entry);
                }
                sw.WriteLine("");

                //*** Audio per application
                var perApp = new Dictionary<string, Dictionary<string, string>>();

                string[] direction = { "Render", "Capture" };
                foreach (var flow in direction)
                {
                    // Builds the per-flow key, e.g. the Render pass reads ...\Audio\Device\Render;
                    // a flow whose key is missing is skipped.
                    string audioInterPath = $@"Software\Microsoft\Windows\CurrentVersion\Audio\Device\{flow}";
                    using (var audioKey = Registry.CurrentUser.OpenSubKey(audioInterPath))
                    {
                        if (audioKey == null) continue;

                        foreach (var deviceKey in audioKey.GetSubKeyNames())
                        {
                            using (var appSettingsKey = audioKey.OpenSubKey(deviceKey + @"\AppSettings"))
                            {
                                if (appSettingsKey == null) continue;

                                foreach (var appSettingsGuid in appSettingsKey.GetSubKeyNames())
                                {
                                    using (var appSettingKey = appSettingsKey.OpenSubKey(appSettingsGuid))
                                    {
                                        if (appSettingKey == null) continue;

                                        var props = new Dictionary<string, string>();
                                        foreach (var name in appSettingKey.GetValueNames())
                                        {
                                            // Every value under an app-settings subkey is kept as
                                            // text; a null value becomes an empty string.
                                            props[name] = appSettingKey.GetValue(name)?.ToString() ?? "";
                                        }

                                        // The key joins flow, device subkey and app GUID, so
                                        // Render and Capture entries for the same device and app
                                        // stay separate.
                                        perApp[$"{flow}:{deviceKey}:{appSettingsGuid}"] = props;
                                        sw.WriteLine($"{flow}:{deviceKey}:{appSettingsGuid}", props);
                                    }
                                }
                            }
                        }
                    }
                }

                string  soundSchemePath= @"AppEvents\Schemes";
                using (var key = Registry.CurrentUser.OpenSubKey(soundSchemePath))
                {
                    // GetValue("") reads the key's default value; a missing key or value prints
                    // "Unknown".
                    sw.WriteLine(string.Format("SoundScheme                         :{0}", key?.GetValue("")?.ToString() ?? "Unknown"));
                }

                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Multimedia\Sound Mapper"))
                {
                    if (key != null)
                    {
                        sw.WriteLine(string.Format("DefaultSoundMapper Playback          :{0}", key.GetValue("Playback")?.ToString() ?? ""));
                        sw.WriteLine(string.Format("DefaultSoundMapper Record            :{0}", key.GetValue("Record")?.ToString() ?? ""));
                    }
                }

                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Audio\Spatial"))
                {
                    if (key != null)
                    {
                        // Printed only when the key exists; if it exists but lacks the value,
                        // "Off" is shown.
                        sw.WriteLine(string.Format("SpatialAudioFormat                   :{0}", key.GetValue("SpatialAudioFormat")?.ToString() ?? "Off"));
                    }
                }



            }
            catch (Exception ex)
            {
                // Only the exception message is kept, and the partial text written so far is still
                // logged below.
                sw.WriteLine("Error:" + ex.Message);
            }

            Log.WriteLine(sw.ToString());



            // A fresh writer keeps the PowerShell driver list apart from the settings block just
            // logged.
            sw = new StringWriter();
            try
            {
                // Case-insensitive match via ToLower and -like wildcards; drivers with an empty
                // DeviceName are excluded before the audio/sound test.
                string cmd = @"Get-CimInstance Win32_PnPSignedDriver  | Where-Object { (-not [string]::IsNullOrEmpty($_.DeviceName)) -and    ($_.DeviceName.ToLower() -like '*audio*' -or $_.DeviceName.ToLower() -like '*sound*'    )  } |  Select-Object DeviceID, DeviceName, Description, DriverVersion, DriverProviderName, DriverDate, Manufacturer | Format-List ";

                if (Util.RunPowershellCmd(cmd, sw))
                {
                    Log.WriteLine(sw.ToString());
                }
                else
                {
                    Log.WriteLine("Error in calling PowerShell for Win32_PnPSignedDriver");
                }

            }
            catch (Exception ex1)
            {
                Log.WriteLine("Error in calling PowerShell for Win32_PnPSignedDriver");
                Log.WriteLine("Error : " + ex1.ToString());
            }

            sw = new StringWriter();
            try
            {
                List<AudioDeviceInfo> activeAudioList = new List<AudioDeviceInfo>();
                List<AudioDeviceInfo> otherAudioList = new List<AudioDeviceInfo>();
                // One NAudio enumerator serves both passes below.
                var enumerator = new MMDeviceEnumerator();

                // Render endpoints are collected first, then Capture, each in its own try, so a
                // failure in one flow still lets the other run.
                foreach (DataFlow dataFlow in new[] { DataFlow.Render, DataFlow.Capture })
                {
                    try
                    {
                        // The lookups sit in their own empty catches, so a flow with no default
                        // device leaves these null and DefaultRole becomes "".
                        MMDevice? defaultConsoleEndpoint = null;
                        MMDevice? defaultCommEndpoint = null;

                        try
                        {
                            defaultConsoleEndpoint = enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Multimedia);

                        }
                        catch
                        {
                        }

                        try
                        {
                            defaultCommEndpoint = enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Communications);

                        }
                        catch
                        {
                        }

                        //Generate Audio Device with states - Active
                        try
                        {
                            // The Active pass collects full details: volume, mute, mix format,
                            // enhancement and property values, and the driver version.
                            foreach (var device in enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active))
                            {
                                try
                                {
                                    string devName = "(Unavailable)";
                                    string driverVersion = "Unknown";
                                    string hardwareId = "Unknown";
                                    string pnpDeviceId = "Unknown";

                                    // Defensive FriendlyName
                                    try { devName = device.FriendlyName; } catch { devName = "(Unavailable)"; }

                                    // Defensive Reg queries
                                    try
                                    {
                                        // Driver version fallback chain: WMI by PnP id first, then
                                        // the registry by hardware id when it is non-empty, then a
                                        // PowerShell name search. Each step runs only when the
                                        // previous result is exactly "Unknown".
                                        hardwareId = GetHardwareIdFromRegistry(device.ID, dataFlow.ToString());
                                        pnpDeviceId = GetPnPDeviceId(device.ID, dataFlow.ToString());

                                        driverVersion = "Unknown";

                                        try
                                        {
                                            driverVersion = GetDriverVersionViaPnPDeviceId(pnpDeviceId);

                                            if (driverVersion == "Unknown" && !string.IsNullOrEmpty(hardwareId))
                                            {
                                                driverVersion = GetAudioDriverVersionFromRegistry(hardwareId);
                                            }
                                            
                                            if (driverVersion == "Unknown")
                                            {
                                                driverVersion = GetDriverVersionByBestEffort(devName);
                                            }


                                        }
                                        catch
                                        {
                                        }



                                    }
                                    catch { }

                                    // The Multimedia default is checked first, so a device that is
                                    // default for both roles shows "Default". Any exception here,
                                    // e.g. from AudioClient, drops the device through the catch
                                    // below.
                                    var info = new AudioDeviceInfo
                                    {
                                        Name = devName,
                                        Id = device.ID,
                                        State = device.State.ToString(),
                                        DefaultRole =
                                            defaultConsoleEndpoint?.ID == device.ID ? "Default" :
                                            defaultCommEndpoint?.ID == device.ID ? "Default Communications" : "",
                                        MasterVolume = device.AudioEndpointVolume?.MasterVolumeLevelScalar,
                                        IsMuted = device.AudioEndpointVolume?.Mute,
                                        DeviceType = dataFlow == DataFlow.Render ? "Output" : "Input",
                                        DefaultFormat = GetDeviceDefaultFormat(device),
                                        Enhancements = GetDeviceEnhancements(device.ID),
                                        Properties = GetDeviceProperties(device.ID),
                                        SampleRate = device.AudioClient.MixFormat.SampleRate,
                                        Channels = device.AudioClient.MixFormat.Channels,
                                        BitDepth = device.AudioClient.MixFormat.BitsPerSample,
                                        DriverVersion = driverVersion
                                    };
                                    activeAudioList.Add(info);
                                }

                                catch
                                {
                                    // Ignore device if inaccessible
                                }
                            }
                        }
                        catch
                        {
                        }

                        //Generate Audio Device with states -- All EXCEPT - Active
                        try
                        {
                            // Enumerates every state and skips Active, so devices already listed
                            // in the Active pass are not repeated.
                            foreach (var device in enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.All))
                            {
                                if (device.State != DeviceState.Active)
                                {
                                    try
                                    {
                                        string devName = "(Unavailable)";
                                        string driverVersion = "Unknown";
                                        string hardwareId = "Unknown";
                                        string pnpDeviceId = "Unknown";

                                        // Defensive FriendlyName
                                        try { devName = device.FriendlyName; } catch { devName = "(Unavailable)"; }

                                        // Defensive Reg queries 
                                        try
                                        {
                                            hardwareId = GetHardwareIdFromRegistry(device.ID, dataFlow.ToString());
                                            pnpDeviceId = GetPnPDeviceId(device.ID, dataFlow.ToString());
                                            driverVersion = "Unknown";

                                            try
                                            {
                                                driverVersion = GetDriverVersionViaPnPDeviceId(pnpDeviceId);

                                                if (driverVersion == "Unknown" && !string.IsNullOrEmpty(hardwareId))
                                                {
                                                    driverVersion = GetAudioDriverVersionFromRegistry(hardwareId);
                                                }
                                                
                                                if (driverVersion == "Unknown")
                                                {
                                                    driverVersion = GetDriverVersionByBestEffort(devName);
                                                }


                                            }
                                            catch
                                            {
                                            }
                                        }
                                        catch
                                        { }

                                        // Non-active endpoints record only name, id, state, role,
                                        // direction and driver version; volume and format fields
                                        // are not read for them.
                                        var other = new AudioDeviceInfo
                                        {
                                            Name = devName,
                                            Id = device.ID,
                                            State = device.State.ToString(),
                                            DefaultRole =
                                                defaultConsoleEndpoint?.ID == device.ID ? "Default" :
                                                defaultCommEndpoint?.ID == device.ID ? "Default Communications" : "",
                                            DeviceType = dataFlow == DataFlow.Render ? "Output" : "Input",
                                            DriverVersion = driverVersion
                                        };
                                        otherAudioList.Add(other);
                                    }
                                    catch
                                    {
                                        // Ignore device if inaccessible
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                    }
                    catch (Exception ex)
                    {
                        // Reached only when something outside the inner catches fails; the other
                        // flow is still processed.
                        Log.WriteLine("Error in getting Audio device");
                        Log.WriteLine("Error : " + ex.ToString());
                    }
                }

                // Write output

                sw.WriteLine("Active Audio Device");
                sw.WriteLine("-------------------");

                foreach (var dev in activeAudioList)
                {
                    sw.WriteLine($"[{dev.DeviceType}] {dev.Name}");
                    sw.WriteLine($"  ID            : {dev.Id}");
                    sw.WriteLine($"  State         : {dev.State}");
                    sw.WriteLine($"  Default Role  : {dev.DefaultRole}");
                    // The 0..1 scalar is scaled and rounded to a whole percent, e.g. 0.75 prints
                    // as "75%"; null prints "N/A".
                    sw.WriteLine($"  Master Volume : {(dev.MasterVolume.HasValue ? (dev.MasterVolume.Value * 100).ToString("0") + "%" : "N/A")}");
                    // A null mute state prints an empty field rather than False.
                    sw.WriteLine($"  Muted         : {(dev.IsMuted.HasValue ? dev.IsMuted.ToString() : "")}");
                    sw.WriteLine($"  Default Format: {dev.DefaultFormat}");
                    sw.WriteLine($"  Driver Version: {dev.DriverVersion}");

                    //Enumerate application/session on the adio device
                    if (dev.Sessions != null && dev.Sessions.Count > 0)
                    {
                        sw.WriteLine("  Per-Application Sessions:");
                        foreach (var session in dev.Sessions)
                        {
                            sw.WriteLine($"    - {session.DisplayName}");
                            sw.WriteLine($"      Process ID: {session.ProcessId}");
                            sw.WriteLine($"      Volume: {(session.Volume.HasValue ? (session.Volume.Value * 100).ToString("0") + "%" : "N/A")}");
                            sw.WriteLine($"      Muted: {(session.IsMuted.HasValue ? session.IsMuted.ToString() : "")}");
                        }
                    }
                    sw.WriteLine("");
                }

                // An empty list gets an explicit placeholder line, so the section is never left
                // blank.
                if (activeAudioList.Count <= 0)
                {
                    sw.WriteLine("   No Active Audio Device");
                }


                sw.WriteLine("");
                sw.WriteLine("Other Audio Device");
                sw.WriteLine("------------------");
                foreach (var other in otherAudioList)
                {
                    sw.WriteLine($"[{other.DeviceType}] {other.Name}");
                    // ID and State share one line, as do Default Role and Default Format, because
                    // each pair is written with Write then WriteLine.
                    sw.Write($"  ID   : {other.Id,80} \t");
                    sw.WriteLine($"  State         : {other.State,20}");
                    sw.Write($"  Default Role  : {other.DefaultRole,70} \t");

                    sw.WriteLine($"  Default Format: {other.DefaultFormat}");
                    sw.WriteLine($"  Driver Version: {other.DriverVersion}");
                    sw.WriteLine("");
                }

                if (otherAudioList.Count <= 0)
                {
                    sw.WriteLine("   No Other Audio Device");
                }

            }
            catch (Exception ex)
            {
                Log.WriteLine("Error in Audio device");
                Log.WriteLine("Error : " + ex.ToString());
            }

            // Logged even after an exception, so devices gathered before the failure still appear.
            Log.WriteLine(sw.ToString());
        }

        /// <summary>
        /// Reads two HKLM values and maps each to one text line. 0 means enabled, 1 means disabled,
        /// and any other or non-integer value reads as not set. A missing key gives a
        /// path-not-found line, so a normal return always holds exactly two entries.
        /// </summary>
        public static List<string> GetStartupSoundStatus()
        {
            List<string> results = new List<string>();

            using (RegistryKey key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\BootAnimation"))
            {
                if (key1 == null)
                {
                    results.Add("Registry path not found                : SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI\\BootAnimation");
                }
                else
                {
                    object value = key1.GetValue("DisableStartupSound");

                    if (value is int intValue)
                    {
                        if (intValue == 0)
                        {
                            results.Add("DisableStartupSound               : 0 (Startup sound enabled)");
                        }
                        else if (intValue == 1)
                        {
                            results.Add("DisableStartupSound               : 1 (Startup sound disabled)");
                        }
                        else
                        {
                            results.Add("DisableStartupSound               : Value not found or not set");
                        }
                    }
                    else
                    {
                        results.Add("DisableStartupSound                   : Value not found or not set");
                    }
                }
            }

            using (RegistryKey key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\EditionOverrides"))
            {
                if (key2 != null)
                {
                    object value = key2.GetValue("UserSetting_DisableStartupSound");

                    if (value is int intValue)
                    {
                        if (intValue == 0)
                        {
                            results.Add("UserSetting_DisableStartupSound   : 0 (Startup sound enabled)");
                        }
                        else if (intValue == 1)
                        {
                            results.Add("UserSetting_DisableStartupSound   : 1 (Startup sound disabled)");
                        }
                        else
                        {
                            results.Add("UserSetting_DisableStartupSound   : Value not found or not set");
                        }
                    }
                    else
                    {
                        results.Add("UserSetting_DisableStartupSound   : Value not found or not set");
                    }
                }
                else
                {
                    results.Add("Registry path not found: SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\EditionOverrides");
                }
            }

            return results;
        }

        /// <summary>
        /// Looks up the endpoint's key under MMDevices\Audio\&lt;flow&gt;\&lt;id&gt;. It returns
        /// DeviceInstance if it is a non-empty string, else the first entry of a HardwareId
        /// multi-string, else an empty string.
        /// </summary>
        private static string GetHardwareIdFromRegistry(string deviceId, string dataFlow)
        {
            try
            {
                //HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture < DataFlow > \GUID of the Device <--This will have a property called DeviceInstance with the PnP ID of the device.  

                // "dataFlow" should be "Render" or "Capture", matching your device type
                string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\"
                              + dataFlow + @"\"
                              + deviceId;
                // The key is read with the same path as in GetPnPDeviceId, so whenever
                // DeviceInstance is set both methods return the same text.
                using (var key = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (key?.GetValue("DeviceInstance") is string val && !string.IsNullOrEmpty(val))
                        return val;

                    if (key?.GetValue("HardwareId") is string[] arr && arr.Length > 0)
                        return arr[0];
                }
            }
            catch
            {
                // Ignore malformed keys
            }

            return string.Empty;
        }
        /// <summary>
        /// Returns the endpoint's DeviceInstance value. It yields null when the value is absent or
        /// not a string, and an empty string when the lookup throws.
        /// </summary>
        private static string GetPnPDeviceId(string deviceId, string dataFlow)
        {
            string pnpDeviceId = string.Empty;

            try
            {
                string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\" + dataFlow + @"\" + deviceId;

                using (var key = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (key != null)
                    {
                        // The as cast gives null for a missing value;
                        // GetDriverVersionViaPnPDeviceId treats null like empty and returns
                        // "Unknown".
                        pnpDeviceId = key.GetValue("DeviceInstance") as string;
                    }
                }
            }
            catch
            {
                pnpDeviceId = string.Empty;
            }

            return pnpDeviceId;
        }

        /// <summary>
        /// Queries Win32_PnPSignedDriver for one device id and returns "version (provider, date)"
        /// from the first row whose DriverVersion is non-empty; otherwise it returns "Unknown".
        /// </summary>
        public static string GetDriverVersionViaPnPDeviceId(string pnpDeviceId)
        {
            if (string.IsNullOrEmpty(pnpDeviceId))
                return "Unknown";

            try
            {
                // Escape backslashes and quotes for WQL query
                var escapedId = pnpDeviceId.Replace(@"\", @"\\").Replace("'", @"\'");
                string q = "SELECT DriverVersion, DriverProviderName, DriverDate FROM Win32_PnPSignedDriver WHERE DeviceID = '" + escapedId + "'";

                using (var searcher = new ManagementObjectSearcher(q))
                {
                    foreach (ManagementObject result in searcher.Get())
                    {
                        string version = result["DriverVersion"]?.ToString();
                        string provider = result["DriverProviderName"]?.ToString();
                        string date = result["DriverDate"]?.ToString();
                        if (!string.IsNullOrEmpty(version))
                        {
                            // DriverDate is returned as WMI gives it, in CIM datetime text form,
                            // without reformatting.
                            return $"{version} ({provider}, {date})";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions go to the console only, and the method falls through to return
                // "Unknown".
                Console.WriteLine($"[DEBUG] Exception: {ex.ToString()}");
            }
            return "Unknown";
        }

        /// <summary>
        /// Treats its argument as a device instance path under Enum. It reads that key's Driver
        /// value, whose text names a subkey under Control\Class, and then reads DriverVersion,
        /// DriverDesc and DriverDate from that subkey.
        /// </summary>
        public static string GetAudioDriverVersionFromRegistry(string deviceId)
        {
            string driverVersion = string.Empty;
            string driverPackageVersion = string.Empty;
            string driverDescription = string.Empty;
            string driverDate = string.Empty;

            try
            {
                string enumPath = @"SYSTEM\CurrentControlSet\Enum\" + deviceId;

                using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(enumPath))
                {
                    if (deviceKey == null) driverVersion = "Unknown";

                    string classGuid = deviceKey.GetValue("Driver") as string;
                    if (string.IsNullOrEmpty(classGuid)) driverVersion = "Unknown";

                    string classPath = @"SYSTEM\CurrentControlSet\Control\Class\" + classGuid;

                    using (RegistryKey driverKey = Registry.LocalMachine.OpenSubKey(classPath))
                    {
                        if (driverKey == null) driverVersion = "Unknown";

                        string version = driverKey.GetValue("DriverVersion") as string;
                        if (!string.IsNullOrEmpty(version))
                            driverPackageVersion = version;

                        try
                        {
                            string desc = driverKey.GetValue("DriverDesc") as string;
                            if (!string.IsNullOrEmpty(desc))
                                driverDescription = desc;
                        }
                        catch
                        {

                        }

                        try
                        {
                            string date = driverKey.GetValue("DriverDate") as string;
                            if (!string.IsNullOrEmpty(date))
                                driverDate = date;

                        }
                        catch
                        {

                        }

                    }
                }
            }
            catch
            {
                // Ignore registry lookup exceptions
            }

            // Four columns: the first right-aligned in 30, Version right-aligned in 15, Desc
            // right-aligned in 15, then the date as is; fields not found stay empty strings.
            return string.Format("{0,30} | Version:{1,15} | Desc:{2, 15} | Date {3}", driverVersion, driverPackageVersion, driverDescription, driverDate);
        }


        /// <summary>
        /// Builds a table of application, event, status and sound file for every event under the
        /// current user's app event schemes, reading each event's .Current subkey.
        /// </summary>
        private string GetRegValuesForAudioSoundEvents()
        {
            StringWriter sw = new StringWriter();
            string eventMapPath = @"AppEvents\Schemes\Apps";

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(eventMapPath))
            {
                if (key != null)
                {


                    try
                    {
                        // Header and dash row use the same 30/30/20 widths as the data rows, so
                        // the columns line up.
                        sw.WriteLine($"{"Application",-30} {"Event",-30} {"Status",-20} {"SoundFile"}");
                        sw.WriteLine($"{"-----------",-30} {"------",-30} {"-----",-20} {"---------"}");

                        foreach (var sub in key.GetSubKeyNames())
                        {
                            RegistryKey tmpKey = key.OpenSubKey(sub);

                            if (tmpKey != null)
                            {
                                try
                                {

                                    foreach (var evt in tmpKey.GetSubKeyNames())
                                    {
                                        string currentPath = $@"AppEvents\Schemes\Apps\{sub}\{evt}\.Current";

                                        // The .Current key is reopened from the HKCU root by full
                                        // path rather than from tmpKey.
                                        using (RegistryKey currentKey = Registry.CurrentUser.OpenSubKey(currentPath))
                                        {
                                            string strStatus;
                                            string strFile = null;

                                            if (currentKey == null)
                                            {
                                                strStatus = "Key Not Present";
                                            }
                                            else
                                            {
                                                strFile = currentKey.GetValue("") as string;
                                                // A missing .Current key gives "Key Not Present"; a
                                                // present key with an empty or whitespace default
                                                // value gives "Unassigned", otherwise "Assigned"
                                                // plus the file.
                                                strStatus = string.IsNullOrWhiteSpace(strFile) ? "Unassigned" : "Assigned";
                                            }

                                            sw.WriteLine($"{sub,-30} {evt,-30} {strStatus,-20} {strFile}");
                                        }
                                    }
                                }
                                catch
                                {

                                }


                            }

                        }
                    }
                    catch
                    {

                    }


                }
            }

            return sw.ToString();
        }


        /// <summary>
        /// Last step of the driver version chain: searches signed drivers whose DeviceName or
        /// Description contains the friendly name. On success it returns the raw table output,
        /// which can hold several rows when several drivers match; on failure it returns "Unknown".
        /// </summary>
        public static string GetDriverVersionByBestEffort(string friendlyName)
        {
            // Lower-casing matches the ToLower used in the query, and doubling single quotes keeps
            // the name inside the single-quoted PowerShell pattern, e.g. Mic's Array becomes
            // mic''s array.
            friendlyName = friendlyName.ToLower().Replace("'", "''");
            string driverVersion = "Unknown";
            StringWriter sw = new StringWriter();

            try
            {
                // -HideTableHeaders leaves only data rows, so the returned text starts directly
                // with a device name.
                string cmd = @"Get-CimInstance Win32_PnPSignedDriver  | Where-Object { (-not [string]::IsNullOrEmpty($_.DeviceName)) -and ($_.DeviceName.ToLower() -like  '*" + friendlyName + @"*' -or $_.Description.ToLower() -like '*" + friendlyName + @"*') } |  Select-Object DeviceName, DriverVersion, DriverProviderName, DriverDate, Description | Format-Table -HideTableHeaders  ";

                if (Util.RunPowershellCmd(cmd, sw))
                {
                    driverVersion = sw.ToString();
                }
            }
            catch
            {
                driverVersion = "Unknown";

            }

            return driverVersion;
        }

        #region Helpers

        /// <summary>
        /// Formats the shared-mode mix format, e.g. 48000, 24 and 2 give "48000 Hz, 24-bit, 2
        /// channels"; if AudioClient throws, the result is "Unknown".
        /// </summary>
        private static string GetDeviceDefaultFormat(MMDevice device)
        {
            try
            {
                var mixFormat = device.AudioClient.MixFormat;
                return $"{mixFormat.SampleRate} Hz, {mixFormat.BitsPerSample}-bit, {mixFormat.Channels} channels";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] Exception: {ex.ToString()}");
                return "Unknown";
            }
        }

        /// <summary>
        /// Copies every value under the endpoint's FxProperties key as text, with null as an empty
        /// string; a missing key yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> GetDeviceEnhancements(string deviceId)
        {
            var enhancements = new Dictionary<string, string>();
            // The path is built under Render whatever the endpoint's direction.
            string fxPath = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render\{deviceId}\FxProperties";

            using (var key = Registry.LocalMachine.OpenSubKey(fxPath))
            {
                if (key != null)
                {
                    foreach (var valueName in key.GetValueNames())
                    {
                        enhancements[valueName] = key.GetValue(valueName)?.ToString() ?? "";
                    }
                }
            }
            return enhancements;
        }

        /// <summary>
        /// Same scheme as GetDeviceEnhancements, but for the endpoint's Properties subkey.
        /// </summary>
        private static Dictionary<string, string> GetDeviceProperties(string deviceId)
        {
            var props = new Dictionary<string, string>();
            string propPath = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render\{deviceId}\Properties";

            using (var key = Registry.LocalMachine.OpenSubKey(propPath))
            {
                if (key != null)
                {
                    foreach (var valueName in key.GetValueNames())
                    {
                        props[valueName] = key.GetValue(valueName)?.ToString() ?? "";
                    }
                }
            }
            return props;
        }
        #endregion
    }


}
