/*
 * Builds a plain-text report of the installed Chrome and Edge browsers: each one's executable
 * version, found through its App Paths registry entry, followed by a Name/Version table of its
 * extensions, read from each extension's manifest.json. Run calls four steps in a fixed order.
 * Each extensions step depends on the version step before it, because only a version lookup that
 * finds a registry path sets the installed flag that the extensions step checks. Lookup failures
 * inside a step go to the console, while an extension that cannot be read adds its error message
 * as a row of the report.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MimeRa.Systems.Tools
{
    public class BrowserTool : IBrowserTool
    {
        private readonly IToolResult toolResult;

        public string BatchId { get; set; }
        /// <summary>
        /// Recreated at the start of every Run, so text from an earlier run never carries over into
        /// a new report.
        /// </summary>
        private StringWriter sw;

        /// <summary>
        /// Set only by GetChromeVersion, and only to true, when a chrome.exe path is found;
        /// GetChromeExtensions returns its not-found line while this is false.
        /// </summary>
        private bool bChromeInstalled = false;
        /// <summary>
        /// Set only by GetEdgeVersion when an msedge.exe path is found; GetEdgeExtensions checks it
        /// before scanning any folders.
        /// </summary>
        private bool bEdgeInstalled = false;

        public BrowserTool(IToolResult toolResult)
        {
            this.toolResult = toolResult;
        }

        public IToolResult Run()
        {
            sw = new StringWriter();
            try
            {
                // Each version step runs before its extensions step because it sets the flag that
                // step reads; with the order swapped, a fresh instance would list both browsers'
                // extensions as not found.
                sw.WriteLine(GetChromeVersion());
                sw.WriteLine(GetChromeExtensions());
                sw.WriteLine(GetEdgeVersion());
                sw.WriteLine(GetEdgeExtensions());
            }
            catch (Exception ex)
            {
                // Only exceptions that escape a step land here; lines from steps that already
                // finished stay in the writer, and the exception text follows them.
                sw.WriteLine(ex);
            }
            // Overwrites Result on the injected result object and returns that same instance.
            toolResult.Result = sw.ToString();
            return toolResult;
        }

        /// <summary>
        /// Returns a line that starts with a newline, such as the label followed by the file
        /// version, or the label followed by the not-found text when neither registry hive has the
        /// entry.
        /// </summary>
        private string GetEdgeVersion()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\nEdge Version: ");
            string s = "Edge installation not found";
            try
            {
                var regPath = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe";
                // An empty value name reads the key's default value, which is the executable path;
                // null comes back both when the key is missing and when it has no default value.
                var chromePath = Registry.GetValue(regPath, "", null);
                if (chromePath != null)
                {
                    bEdgeInstalled = true;
                    // If the file has no version resource, FileVersion is null, and Append then
                    // adds nothing after the label.
                    s = System.Diagnostics.FileVersionInfo.GetVersionInfo(chromePath.ToString()).FileVersion;
                }
                else
                {
                    // The machine-wide key takes precedence; the per-user hive is read only when
                    // the machine key yields nothing.
                    regPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe";
                    chromePath = Registry.GetValue(regPath, "", null);
                    if (chromePath != null)
                    {
                        bEdgeInstalled = true;
                        s = System.Diagnostics.FileVersionInfo.GetVersionInfo(chromePath.ToString()).FileVersion;
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }

            sb.Append(s);
            return sb.ToString();
        }
        /// <summary>
        /// Same lookup as GetEdgeVersion, but for chrome.exe, and it sets bChromeInstalled instead.
        /// </summary>
        private string GetChromeVersion()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\nChrome Version: ");
            string s = "Chrome installation not found";
            try
            {
                var regPath = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
                var chromePath = Registry.GetValue(regPath, "", null);
                if (chromePath != null)
                {
                    bChromeInstalled = true;
                    s = System.Diagnostics.FileVersionInfo.GetVersionInfo(chromePath.ToString()).FileVersion;
                }
                else
                {
                    regPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
                    chromePath = Registry.GetValue(regPath, "", null);
                    if (chromePath != null)
                    {
                        bChromeInstalled = true;
                        s = System.Diagnostics.FileVersionInfo.GetVersionInfo(chromePath.ToString()).FileVersion;
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }
            sb.Append(s);
            return sb.ToString();
        }
        private string GetChromeExtensions()
        {
            if (!bChromeInstalled) return "Chrome Extensions: Chrome installation not found";
            /* List of Google Designed Plugins*/
            IDictionary<string, string> GoogleExtensions = new Dictionary<string, string>
            {
            { "pjkljhegncpnkpknbcohdijeoejaedia", "Gmail" },
            { "nmmhkkegccagdldgiimedpiccmgmieda", "Google Wallet"},
            { "ghbmnnjooekpmoecnnnilnnbdlolhkhi", "Google Docs Offline"},
            { "felcaaldnbdncclmgdcncolpebgiejap", "Google Sheets"},
            { "blpcfgokakmgnkcojhhkbfbldkacnbeo", "YouTube" },
            { "apdfllckaahabafndbhieahigkjlhalf", "Google Drive" },
            { "aohghmighlieiainnegkcijnfilokake", "Google Docs" },
            { "aapocclcgogkmnckokdopfmhonfmgoek", "Google Slides"},
            };

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("\nChrome Extensions:\n");
            // Columns are left-aligned and padded to 30 and 25 characters; the dashed underline
            // uses the same widths so it sits under the header words.
            sb.AppendLine($"{"Name",-30}{"Version",-25}");
            sb.AppendLine($"{new string('-', 4),-30}{new string('-', 7),-25}");

            // Google Chrome
            string chromeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"google\chrome\user data\default\extensions");
            // Only the Default profile folder is scanned. If it is missing, GetDirectories throws,
            // the error goes to the console, and the section keeps only its header.
            try
            {
                // Each subfolder is one extension and is named by its ID, which is matched against
                // the GoogleExtensions table below.
                foreach (var extensionDir in Directory.GetDirectories(chromeDir))
                {
                    try
                    {
                        string acn = "not found";
                        string av = "not found";

                        // An extension folder can hold several version subfolders, and the most
                        // recently created one is taken as current; with no subfolders, First
                        // throws and that extension's row becomes the error message.
                        var latestVersionFolder = new DirectoryInfo(extensionDir).EnumerateDirectories().OrderByDescending(d => d.CreationTime).First().FullName;
                        string s = File.ReadAllText(Path.Combine(latestVersionFolder, "manifest.json"));
                        var j = JObject.Parse(s);
                        // For IDs in the table, the table's display name replaces the manifest's
                        // name field; every other extension uses its manifest name as written.
                        if (GoogleExtensions.ContainsKey(Path.GetFileName(extensionDir)))
                        {
                            acn = GoogleExtensions[Path.GetFileName(extensionDir)];
                        }
                        else
                        {
                            acn = (string)(j["name"]);
                        }

                        // A missing field casts to null and appears as blank padding in its
                        // column.
                        av = (string)(j["version"]);
                        // Example: name "Docs" with version "1.2" gives "Docs" padded to 30
                        // characters, a space, then "1.2" padded to 25.
                        sb.AppendLine($"{acn,-30} {av,-25}");
                    }
                    catch (Exception ex)
                    {
                        // Only the message goes into the report, not the stack trace, and the loop
                        // then moves on to the next extension.
                        sb.AppendLine(ex.Message);
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }
            return sb.ToString();

        }//end GetChromeExtensions
        /// <summary>
        /// Unlike the Chrome listing, no ID table is used, and profiles other than Default are
        /// reached through a fallback search.
        /// </summary>
        private string GetEdgeExtensions()
        {
            StringBuilder sb = new StringBuilder();
            if (!bEdgeInstalled) return "Edge Extensions: Edge installation not found";

            sb.AppendLine("\nEdge Extensions:\n");
            sb.AppendLine($"{"Name",-30}{"Version",-25}");
            sb.AppendLine($"{new string('-', 4),-30}{new string('-', 7),-25}");

            string chromeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\User Data\Default\Extensions");
            // Starts with only the Default profile folder; this is replaced when that folder does
            // not exist.
            string[] extensionFolders = { chromeDir };
            try
            {
                if (!Directory.Exists(chromeDir))
                {
                    DirectoryInfo dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\"));
                    // Recursive search for every directory whose name ends in "Extensions" under
                    // the Edge data folder, which can match several profiles. If the Edge folder
                    // itself is missing, this throws and the outer catch leaves only the header.
                    extensionFolders = dir
                        .GetDirectories("*Extensions", SearchOption.AllDirectories)
                        .Select(d => d.FullName)
                        .ToArray();
                }
                foreach (var extFolder in extensionFolders)
                {
                    // A per-folder catch keeps one unreadable folder from stopping the scan of the
                    // others.
                    try
                    {
                        foreach (var extensionDir in Directory.GetDirectories(extFolder))
                        {
                            try
                            {
                                string acn = "not found";
                                string av = "not found";

                                // Picks the current version folder the same way as the Chrome
                                // listing; an empty extension folder makes First throw, and that
                                // row becomes the error message.
                                var latestVersionFolder = new DirectoryInfo(extensionDir).EnumerateDirectories().OrderByDescending(d => d.CreationTime).First().FullName;
                                string s = File.ReadAllText(Path.Combine(latestVersionFolder, "manifest.json"));
                                var j = JObject.Parse(s);

                                acn = (string)(j["name"]);
                                av = (string)(j["version"]);
                                sb.AppendLine($"{acn,-30} {av,-25}");
                            }
                            catch (Exception ex)
                            {
                                sb.AppendLine(ex.Message);
                            }
                        }
                    }
                    catch (Exception e) { Console.WriteLine(e.ToString()); }
                }//eoforeach
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }
            return sb.ToString();

        }//end GetEdgeExtensions
    }
}
