/*
 * Gathers network diagnostics on Windows and writes them as text to the shared Log writer
 * inherited from BaseTool. The sources are registry dumps, WMI queries, PowerShell cmdlets, and
 * the output of ipconfig, route, netsh and a batch script. Run makes sure ToolPath exists, then
 * calls each gathering method in a fixed order. That order also fixes the order of the sections in
 * the output. Each section registers a heading through AddSubheading and appends its text to Log.
 * Files produced on disk (the zipped mobile-broadband package and the WLAN report) go to the
 * injected IArchive under BatchId, and the finished Log text becomes the tool result.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Win32;
using System.IO;
using System.Text;
using Microsoft.Win32.TaskScheduler;
using System.Management;
using System.ServiceProcess;

namespace MimeRa.Systems.Tools
{
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Process.Start()' is unsupported on: 'maccatalyst', 'tvos', 'ios'
    /// <summary>
    /// Tool to run Network analytics on this system.
    /// </summary>
    public class NetworkTool : BaseTool, INetworkTool
    {
        #region Private Data members

        // Logger
        private readonly ILogger<NetworkTool> _logger;
        /// <summary>
        /// Receives the files this tool produces on disk, tagged with BatchId and CommandName.
        /// These are the zip built in MBBGather and the report found in GetNetshReports.
        /// </summary>
        private readonly IArchive archive;

        #endregion

        /// <summary>
        /// Constructor for Network tool
        /// </summary>
        public NetworkTool(IArchive archive, IToolResult toolResult, ILogger<NetworkTool> logger) : base("Network", toolResult)
        {
            // Both dependencies are stored for later use. The base constructor receives the tool
            // name and the result object that Run fills in and returns.
            this.archive = archive;
            _logger = logger;
        }

        /// <summary>
        /// Passed unchanged to every archive.AddFile call. Nothing in this class assigns it, so the
        /// caller sets it before Run; otherwise the archive receives null.
        /// </summary>
        public string? BatchId { get; set; }
        #region Class interface methods

        /// <summary>
        /// Runs the tool.
        /// </summary>
        public override IToolResult Run()
        {
            // A throw from any step ends the rest of the sequence, because several steps have no
            // try of their own (for example GetNetworkSettings and DumpRoutePrint). The exception
            // message is written to Log, and the partial Log is still returned below.
            try
            {

                // Walk through each applicable item

                // Main Network settings
                //
                if (!Directory.Exists(ToolPath))
                {
                    // MBBGather extracts an executable into ToolPath and writes its zip there, so
                    // the folder must exist before the steps run.
                    Directory.CreateDirectory(ToolPath);
                }

                // The order of these calls is the order of the sections in the output.
                // GetNetworkSettings also runs the adapter, ipconfig, interface metric, route and
                // netsh sub-reports before its own DHCP section.
                GetNetworkSettings();
                GetWWANDllInfo();
                GetFWUpdateDriverVersion();
                MBBGather();
                GetGinaSettings();
                GetAdvancedNetworkProperties();
                GetNetshReports();

                GetNetworkPortReport();
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex.Message);
            }

            // The result holds everything accumulated in Log, including the error messages that
            // individual steps caught and wrote there.
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders =ee;
            return toolResult;
        }

        /// <summary>
        /// Enumerates every Plug and Play entity through WMI and compares each uppercased DeviceID
        /// against two PCI hardware-ID fragments. It returns "850" or "860" for the first entity
        /// that matches, or "" when none match. A WMI failure is written to sw, the caller's
        /// buffer, and also yields "". The sw parameter is only written to, never replaced.
        /// </summary>
        private string MBBHelper(ref StringWriter sw)
        {
            string rStr = "";
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity");
                foreach (ManagementObject entity in searcher.Get())
                {
                    // The loop stops at the first entity matching either fragment, so enumeration
                    // order decides the result when both kinds of device are present.
                    if (entity["DeviceID"].ToString().ToUpper().Contains("PCI\\VEN_8086&DEV_7360"))
                    {
                        rStr = "850";
                        break;
                    }
                    if (entity["DeviceID"].ToString().ToUpper().Contains("PCI\\VEN_8086&DEV_7560"))
                    {
                        rStr = "860";
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.WriteLine(ex.Message);
                sw.WriteLine();
            }
            return rStr;
        }
        /// <summary>
        /// Extracts an embedded executable into ToolPath, picks a batch file from MBBHelper's
        /// result, runs it through cmd.exe and waits for it to finish. It then zips the
        /// MBBLogGatherPackage folder, if present, and archives the zip. All messages collect in sw
        /// and are written to Log once in the finally block, so they appear even when a step
        /// throws.
        /// </summary>
        private void MBBGather()
        {
            string devconPath = Path.Combine(ToolPath, @"devcon64.exe");
            //Check and see if there is an installed WWAN device.
            Util.ExtractEmbeddedResource("MimeRa.Systems.Utils.Devcon.devcon64.exe", devconPath);
            StringWriter sw = new StringWriter();
            try
            {
                AddSubheading("[MBBGather Tool]");
                Log.WriteLine("[MBBGather Tool]");

                // The result picks the batch file. For example, "850" gives
                // _MBBLogGatherTool_L850.bat and "860" gives _MBBLogGatherTool_L860.bat. An empty
                // result fails the Contains test and falls to the else branch, which selects
                // _MBBLogGatherTool_FM350.bat.
                string L8xx = MBBHelper(ref sw);
                string[] L8xx_s = { "850", "860" };
                string fileName = $"_MBBLogGatherTool_L{L8xx}.bat";
                if (L8xx_s.Contains(L8xx))
                {
                    if (L8xx == "")
                    {
                        sw.WriteLine($"MBBGather - WWAN device not detected.\n");
                        L8xx = "850";
                    }
                    fileName = $"_MBBLogGatherTool_L{L8xx}.bat";
                }
                else
                {
                    fileName = $"_MBBLogGatherTool_FM350.bat";
                }
                Log.WriteLine("Running the tool with " + fileName);
                string batPath = Path.Combine(ToolPath, fileName);
                string mbbFolderpath = Path.Combine(ToolPath, "MBBLogGatherPackage");
                string zipPath = Path.Combine(ToolPath, "MBBLogGatherPackage.zip");
                // The batch path is quoted inside the cmd /c argument, so a ToolPath containing
                // spaces still works. The script's output is not redirected and its exit code is
                // not read. WaitForExit has no timeout, so this step blocks until the script ends.
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c \"{batPath}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    process.Start();
                    process.WaitForExit();
                }
                // The zip is made only if the package folder exists after the script has run.
                // ZipFile.CreateFromDirectory throws if the zip file already exists, and that
                // message then ends up in sw through the catch.
                if (Directory.Exists(mbbFolderpath))
                {
                    ZipFile.CreateFromDirectory(mbbFolderpath, zipPath);
                    // sw is handed to the archive call, so any messages it writes land in the same
                    // buffer that is later copied to Log.
                    archive.AddFile(BatchId, zipPath, CommandName, sw, this.toolResult);
                    sw.WriteLine($"Added {Path.GetFileName(zipPath)} to archive.");
                }
                else
                {
                    sw.WriteLine($"Directory {mbbFolderpath} not found. Results of MBBGather will not be collected.");
                }
                if (File.Exists(devconPath))
                {
                    File.Delete(devconPath);
                }
            }
            catch (Exception ex)
            {
                sw.WriteLine(ex.Message);
            }
            finally
            {
                Log.WriteLine(sw.ToString());
            }
        }
        /// <summary>
        /// Lists the DriverStore FileRepository folders whose full path begins with the
        /// fwupdatedriver.inf folder prefix. From those folders it collects every file named
        /// fwupdatedriver.inf, compared case-insensitively. It reads the copy with the newest
        /// CreationTime and logs the value of its first line starting with DriverVer. Output goes
        /// to sw and reaches Log in the finally block.
        /// </summary>
        private void GetFWUpdateDriverVersion()
        {
            StringWriter sw = new StringWriter();
            AddSubheading("[FWUpdateDriver.inf Version]");
            sw.WriteLine("[FWUpdateDriver.inf Version]");
            sw.WriteLine($"----------------------------");
            try
            {
                string targetDir = @"C:\Windows\System32\DriverStore\FileRepository\fwupdatedriver.inf";
                bool StartsWith(string dir) => dir.StartsWith(targetDir);
                string driverVer = "";
                // string.StartsWith(string) is case-sensitive, so only folders whose names use
                // this lowercase spelling of the prefix are picked up.
                var DirSearch = Directory.GetDirectories(@"C:\Windows\System32\DriverStore\FileRepository").Where(StartsWith);
                if (DirSearch.Count() < 1)
                {
                    sw.WriteLine(targetDir + " not found" + "\n");
                    // Returning from inside the try still runs the finally block, so the heading
                    // and the not-found message are still written to Log.
                    return;
                }

                List<FileInfo> FileSearch = new List<FileInfo>();
                foreach (var dir in DirSearch)
                {
                    var FilesinDir = Directory.GetFiles(dir);

                    // Builds the expected full path inside each folder and lowercases both sides,
                    // so a file stored as FWUpdateDriver.INF still matches.
                    bool TestCase(string file) => file.ToLowerInvariant().Equals(Path.Combine(dir, "fwupdatedriver.inf").ToLowerInvariant());
                    var matches = FilesinDir.Where(TestCase);
                    foreach (var file in matches)
                    {
                        var current = new FileInfo(file);
                        FileSearch.Add(current);
                    }
                }
                // OrderByDescending on CreationTime puts the newest copy first. If folders were
                // found but none held the file, ElementAt(0) throws, and the catch writes that
                // message instead.
                using (StreamReader sr = new StreamReader(FileSearch.OrderByDescending(file => file.CreationTime).ElementAt(0).FullName))
                {
                    string? line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.StartsWith("DriverVer"))
                        {
                            // Keeps the text between the first and second '=' and trims it. For
                            // example, "DriverVer = A,B" yields "A,B". A DriverVer line with no
                            // '=' makes the index throw, and the catch logs that message.
                            driverVer = line.Split('=')[1].Trim();
                            break;
                        }
                    }
                }
                if (driverVer == "")
                {
                    sw.WriteLine("fwupdateddriver.inf found but unable to parse version.\n");
                }
                else
                {
                    sw.WriteLine(driverVer);
                }
                sw.WriteLine();
            }
            catch (Exception ex)
            {
                sw.WriteLine(ex.Message);
            }
            finally
            {
                Log.WriteLine(sw.ToString());
            }
        }
        /// <summary>
        /// Builds a list of top-level *.dll files in C:\Windows that begin with either of two name
        /// prefixes, then adds six fixed driver and support file paths. For each file that exists,
        /// it writes one padded line with the path, creation time and file version; files that are
        /// absent get a "Could not find" line. Exceptions here go to the console and _logger rather
        /// than to Log.
        /// </summary>
        private void GetWWANDllInfo()
        {
            try
            {
                AddSubheading("[WWAN dll Information]");
                Log.WriteLine("[WWAN dll Information]");
                Log.WriteLine($"----------------------");
                //Check the HP_ and Intel_ DLLs
                string c_Windows_dir = @"C:\Windows";
                // Path.Combine turns each prefix into a full path, and both sides of the
                // comparison are uppercased. The match is therefore case-insensitive and only hits
                // files whose names start directly with the prefix.
                string hpFileStart = Path.Combine(c_Windows_dir, "HP_").ToUpper();
                string intelFileStart = Path.Combine(c_Windows_dir, "Intel_").ToUpper();
                //Get HP_ and Intel_ in C:\Windows
                //find the ones for WWAN dll's.
                //Add these to  FileVersionInfo
                List<string> W_FilesToCheck = new List<string>()
                 { @"C:\Program Files (x86)\Intel_XMM7360\Fibox64\Ude.sys", @"C:\Windows\System32\Drivers\UDE.sys", @"C:\Windows\System32\Drivers\UMDF\ModemControl.dll", @"C:\Windows\System32\Drivers\UMDF\IntelGNSSDriver.dll", @"C:\Windows\System32\Drivers\UMDF\GNSSDriverSUPLInfo-DTD.xml", @"C:\Windows\System32\Drivers\UMDF\FWUpdateDriver.dll" };

                // SearchOption.TopDirectoryOnly keeps the scan to C:\Windows itself, so DLLs in
                // subfolders such as System32 are not included by this filter.
                List<string> filesToCheck = Directory.GetFiles(c_Windows_dir, "*.dll", SearchOption.TopDirectoryOnly)
                    .Where(s => s.ToUpper().StartsWith(hpFileStart) || s.ToUpper().StartsWith(intelFileStart)).ToList();
                filesToCheck.AddRange(W_FilesToCheck);
                if (filesToCheck.Count() != 0)
                {
                    foreach (var file in filesToCheck)
                    {
                        if (File.Exists(file))
                        {
                            FileInfo fi = new FileInfo(file);
                            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(file);
                            // The path is padded to 61 characters and the creation time to 25 to
                            // form columns. PadRight never truncates, so a longer path pushes the
                            // following columns to the right.
                            string infoline = $"{file.PadRight(61)}{fi.CreationTime.ToString().PadRight(25)}";
                            if (fileVersionInfo.FileVersion != null)
                            {
                                infoline += fileVersionInfo.FileVersion.Replace(",", ".");
                            }
                            else
                            {
                                infoline += "Could not parse FileVersion";
                            }
                            Log.WriteLine(infoline);
                            Log.WriteLine("");
                        }
                        else
                        {
                            Log.WriteLine($"Could not find: {file}");
                        }


                    }
                }
                else
                {
                    Log.WriteLine("No WWAN DLLs found in C:\\Windows directory.");
                }
                Log.WriteLine("");
                Log.WriteLine("Note:  For Intel WWAN, it is expected behavior to see ModemControl.dll, GNSSDriverSUPLInfo-DTD.xml, and FWUpdateDriver.dll to ");
                Log.WriteLine("       say Could not parse FileVersion.   For these files we are really just checking for presence on the system, so this");
                Log.WriteLine("       message is good as it indicates the files are present on the system.");
                Log.WriteLine("");
            }
            catch (Exception ex)
            {
                // Errors in this method are not written to Log, so the report shows only whatever
                // was logged before the failure.
                Console.WriteLine(ex.Message.ToString());
                _logger.LogError(ex, "");
            }
        }
        /// <summary>
        /// Gets network settings from Registry
        /// </summary>
        private void GetNetworkSettings()
        {
            // Dumps the network adapter class key recursively, then runs the adapter, ipconfig,
            // interface metric, route print and netsh sub-reports. It finishes with the Tcpip
            // Parameters key. There is no try here, so an exception propagates to Run and skips
            // the steps that follow.
            Console.WriteLine(" Analyzing Network settings, please wait... ");


            // The replacement fallbacks are empty strings, so characters that cannot be encoded or
            // decoded are dropped rather than replaced with a '?'.
            var utf8 = Encoding.GetEncoding("utf-8",
                                            new EncoderReplacementFallback(string.Empty),
                                            new DecoderReplacementFallback(string.Empty));

            // This writer uses the fallback encoding above and is passed to TraverseRegTree; the
            // text it returns is what reaches Log.
            CustomEncodedStringWriter custom = new CustomEncodedStringWriter(new StringBuilder(), utf8);
            //Get Network settings
            //
            Log.WriteLine(@"[Network Settings from HKLM\SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002bE10318}]");
            Log.WriteLine(@"----------------------------------------------------------------------------------------------------------");
            // Opened read-only. A null key only adds a not-found line, and the method continues.
            RegistryKey? NetworkSubKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002bE10318}");
            if(NetworkSubKey == null)
            {
                Log.WriteLine("Network Settings Registry Key not found.");
            }
            else
            {
                Log.WriteLine(Util.TraverseRegTree(custom, NetworkSubKey, 0));
                // The writer and the key are closed only in the branch that used them.
                custom.Close();
                NetworkSubKey.Close();
            }
            Log.WriteLine("----------");
            Log.WriteLine("");
            // These calls write their own headings, so their sections appear between the adapter
            // class dump and the DHCP section below.
            GetNetworkAdapterconfig();
            RunIpconfig();
            GetNetIPInterfaceMetric();
            DumpRoutePrint();

            RunNetshMb();

            AddSubheading("[DHCP Parameters]");
            Log.WriteLine("[DHCP Parameters]");
            Log.WriteLine("-----------------");
            Log.WriteLine(@"[HKEY_Local_Machine\System\CurrentControlSet\Services\Tcpip\Parameters]");
            Log.WriteLine(@"-----------------------------------------------------------------------");
            // The same variable is reused for the second key, which was closed above before this
            // reassignment.
            NetworkSubKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters");
            if(NetworkSubKey == null)
            {
                Log.WriteLine("TCPIP Parameters Registry Key not found.");
            }
            else
            {
                StringWriter sw = new StringWriter();
                Log.WriteLine(Util.TraverseRegTree(sw, NetworkSubKey, 0));
                sw.Close();
                NetworkSubKey.Close();
            }
            Log.WriteLine("----------");
            Log.WriteLine("");
            return;
        }
        /// <summary>
        /// Util.ExecuteProcess writes the route print output into sw, and the whole buffer is then
        /// appended to Log in a single write. There is no try, so a throw from ExecuteProcess
        /// propagates to the caller.
        /// </summary>
        private void DumpRoutePrint()
        {
            StringWriter sw = new StringWriter();
            AddSubheading("[Route Print Results]");
            sw.WriteLine("[Route Print Results]");
            Util.ExecuteProcess("route", "print", sw);
            Log.WriteLine(sw.ToString());
        }
        /// <summary>
        /// Gets gina settings from Registry
        /// </summary>
        private void GetGinaSettings()
        {
            // Does nothing unless the Winlogon key has a Ginadll value. When it does, it logs that
            // value and then the trees of four further HKLM SOFTWARE keys, skipping any that are
            // absent without a message. The empty catch ends the method silently on any exception.
            // For example, if the Winlogon key cannot be opened, the GetValue call throws and
            // nothing is logged.
            try
            {
                //Get GINA settings
                //
                RegistryKey? o_Regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
                if (o_Regkey.GetValue("Ginadll") != null)
                {
                    Console.WriteLine(" Analyzing Gina settings, please wait... ");

                    AddSubheading("[GINA Settings]");
                    Log.WriteLine(@"[GINA Settings]");
                    Log.WriteLine(@"---------------");
                    StringWriter sw = new StringWriter();
                    // Each vendor key is written from a writer of its own, so no key repeats the
                    // text of an earlier one.
                    Log.WriteLine(Util.TraverseSingleRegItem(sw, o_Regkey,"Ginadll",1));
                    sw.Flush();
                    o_Regkey.Close();
                    Log.WriteLine();

                    o_Regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pointsec Mobile Tech");
                    if (o_Regkey != null)
                    {

                        Log.WriteLine(Util.TraverseRegTree(new StringWriter(), o_Regkey, 1));
                        sw.Flush();
                        Log.WriteLine();
                        if (o_Regkey != null)
                        {
                            o_Regkey.Close();
                        }
                    }
                    o_Regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CheckPoint");
                    if (o_Regkey != null)
                    {
                        Log.WriteLine(Util.TraverseRegTree(new StringWriter(), o_Regkey, 1));
                        sw.Flush();
                        Log.WriteLine();
                        if (o_Regkey != null)
                        {
                            o_Regkey.Close();
                        }
                    }

                    o_Regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Utimaco");
                    if (o_Regkey != null)
                    {

                        Log.WriteLine(Util.TraverseRegTree(new StringWriter(), o_Regkey, 1));
                        sw.Flush();
                        Log.WriteLine();
                        if (o_Regkey != null)
                        {
                            o_Regkey.Close();
                        }
                    }

                    o_Regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Cisco Systems");
                    if (o_Regkey != null)
                    {

                        Log.WriteLine(Util.TraverseRegTree(new StringWriter(), o_Regkey, 1));
                        sw.Flush();
                        sw.Close();
                        Log.WriteLine();

                        if (o_Regkey != null)
                        {
                            o_Regkey.Close();
                        }
                    }
                }
            }
            catch
            {
                //Do nothing we are done.
            }
        }

        /// <summary>
        /// All external commands share one Process object, so StartInfo settings carry over from
        /// run to run. First, chcp reports the current code page. If its output contains any of
        /// three listed code page numbers, sCh becomes "ch" and netsh.exe runs directly. Otherwise
        /// each command runs inside cmd /k: the code page is switched through stdin, then the
        /// command runs, and echoed lines are filtered with checkIgnoreString. The interface name
        /// read from mb show interfaces feeds the readyinfo and radio queries. Each query has its
        /// own try, so one failing query does not stop the rest.
        /// </summary>
        private void RunNetshMb()
        {
            AddSubheading("[Netsh MB]");
            //Get Network settings
            //
            Log.WriteLine("[Netsh MB]");
            Log.WriteLine("----------");
            string sCh = "";
            Process myProcess = new Process();
            try
            {
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.FileName = "cmd.exe";
                myProcess.StartInfo.Arguments = " /c chcp ";
                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                myProcess.StartInfo.RedirectStandardOutput = true;
                myProcess.Start();
                // Uses a do-while, so at least one ReadLine happens even on empty output. Every
                // line is logged, prefixed with a space.
                do
                {
                    string? sline = myProcess.StandardOutput.ReadLine();
                    if (sline != null)
                    {
                        // This is a substring test on each output line, so the number may appear
                        // anywhere in the line.
                        if (sline.Contains("437") || sline.Contains("20127") || sline.Contains("65001"))
                        {
                            sCh = "ch";
                        }
                    }
                    Log.WriteLine(" " + sline);
                }
                while (!myProcess.StandardOutput.EndOfStream);
                myProcess.WaitForExit();
                // A separate cmd runs chcp 20127. Its output is read to the end and discarded, and
                // failures are logged under their own message.
                try
                {
                    myProcess.StartInfo.UseShellExecute = false;
                    myProcess.StartInfo.FileName = "cmd.exe";
                    myProcess.StartInfo.Arguments = " /c chcp 20127";
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                    do
                    {
                        myProcess.StandardOutput.ReadLine();
                    }
                    while (!myProcess.StandardOutput.EndOfStream);
                    myProcess.WaitForExit();
                }
                catch (Exception e)
                {
                    Log.WriteLine(" Error in chcp code page change: - " + e.Message);
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(" Error in chcp change: - " + e.Message);
            }
            string strmbinter = "";
            try
            {
                myProcess.StartInfo.UseShellExecute = false;
                // An empty sCh means none of the listed code pages were seen, so cmd is used to
                // switch the code page before netsh runs.
                if (sCh.Equals(""))
                {
                    myProcess.StartInfo.FileName = "cmd.exe";
                    myProcess.StartInfo.Arguments = " /k ECHO OFF";
                    myProcess.StartInfo.RedirectStandardInput = true;
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                    // The commands are sent through stdin in this order: switch the code page, run
                    // netsh, then exit. Without the final exit, the /k shell stays open,
                    // EndOfStream never becomes true, and the read loop blocks.
                    myProcess.StandardInput.WriteLine("chcp 20127");
                    myProcess.StandardInput.WriteLine("netsh.exe mb show interfaces");
                    myProcess.StandardInput.WriteLine("exit");
                }
                else
                {
                    // In this branch, netsh.exe starts on its own with the arguments and no cmd
                    // wrapper.
                    myProcess.StartInfo.FileName = "netsh.exe";
                    myProcess.StartInfo.Arguments = "mb show interfaces";
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                }

                do
                {
                    string? sline = myProcess.StandardOutput.ReadLine();
                    // In the cmd path, the output includes echoed prompts and command lines.
                    // checkIgnoreString filters those out, and each line kept is written on a
                    // line of its own, as ReadLine drops its line break.
                    if (sCh.Equals(""))
                    {
                        if (checkIgnoreString(sline))
                        {
                            Log.WriteLine(" " + sline);
                        }
                    }
                    else
                    {
                        Log.WriteLine(" " + sline);
                    }
                    // The first line containing "Name" supplies the interface name. If the line
                    // splits into exactly two parts at ':', the trimmed second part is used;
                    // otherwise the whole line is kept. Quotes and '%' are then removed. For
                    // example, "    Name : Cellular" gives "Cellular". If no such line appears,
                    // strmbinter stays "" and the queries below get interface="".
                    if (sline.Contains("Name") && strmbinter == "")
                    {
                        strmbinter = sline;
                        string[] strmbs = sline.Split(':');
                        if (strmbs.Length == 2)
                        {
                            strmbinter = strmbs[1].Trim();
                        }
                        strmbinter = strmbinter.Replace("\"", string.Empty).Replace("%", string.Empty);
                    }
                }
                while (!myProcess.StandardOutput.EndOfStream);
                myProcess.WaitForExit();
            }
            catch (Exception e)
            {
                Log.WriteLine(" netsh mb show interfaces problem - " + e.Message);
            }
            Log.WriteLine();
            try
            {
                myProcess.StartInfo.UseShellExecute = false;
                if (sCh.Equals(""))
                {
                    myProcess.StartInfo.FileName = "cmd.exe";
                    myProcess.StartInfo.Arguments = " /k ECHO OFF";
                    myProcess.StartInfo.RedirectStandardInput = true;
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                    myProcess.StandardInput.WriteLine("chcp 20127");
                    // The interface name is wrapped in quotes so names containing spaces reach
                    // netsh as one argument.
                    myProcess.StandardInput.WriteLine("netsh.exe mbn show readyinfo interface=\"" + strmbinter + "\"");
                    myProcess.StandardInput.WriteLine("exit");
                }
                else
                {
                    myProcess.StartInfo.FileName = "netsh.exe";
                    myProcess.StartInfo.Arguments = $"mbn show readyinfo interface=\"{strmbinter}\"";
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                }
                do
                {
                    string? sline = myProcess.StandardOutput.ReadLine();
                    if (sCh.Equals(""))
                    {
                        if (checkIgnoreString(sline))
                        {
                            Log.WriteLine(" " + sline);
                        }
                    }
                    else
                    {
                        Log.WriteLine(" " + sline );
                    }
                }
                while (!myProcess.StandardOutput.EndOfStream);
                // Every run waits for its process to exit before the shared Process object is
                // reconfigured for the next command.
                myProcess.WaitForExit();
            }
            catch (Exception e)
            {
                Log.WriteLine(" netsh mbn show readyinfo problem - " + e.Message);
            }
            Log.WriteLine();
            try
            {
                myProcess.StartInfo.UseShellExecute = false;
                if (sCh.Equals(""))
                {
                    myProcess.StartInfo.FileName = "cmd.exe";
                    myProcess.StartInfo.Arguments = " /k  ECHO OFF";
                    myProcess.StartInfo.RedirectStandardInput = true;
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                    myProcess.StandardInput.WriteLine("chcp 20127");
                    // This query takes no interface name, so its output does not depend on the
                    // earlier name lookup.
                    myProcess.StandardInput.WriteLine("netsh.exe interface ipv4 show subinterface");
                    myProcess.StandardInput.WriteLine("exit");
                }
                else
                {
                    myProcess.StartInfo.FileName = "netsh.exe";
                    myProcess.StartInfo.Arguments = $"interface ipv4 show subinterface";
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                }
                do
                {
                    string? sline = myProcess.StandardOutput.ReadLine();
                    if (sCh.Equals(""))
                    {
                        if (checkIgnoreString(sline))
                        {
                            Log.WriteLine(" " + sline);
                        }
                    }
                    else
                    {
                        Log.WriteLine(" " + sline);
                    }
                }
                while (!myProcess.StandardOutput.EndOfStream);
                myProcess.WaitForExit();
            }
            catch (Exception e)
            {
                Log.WriteLine(" netsh interface IPV4 show subinterface problem - " + e.Message);
            }

            Log.WriteLine();
            try
            {
                myProcess.StartInfo.UseShellExecute = false;
                if (sCh.Equals(""))
                {
                    myProcess.StartInfo.FileName = "cmd.exe";
                    myProcess.StartInfo.Arguments = " /k ECHO OFF ";
                    myProcess.StartInfo.RedirectStandardInput = true;
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                    myProcess.StandardInput.WriteLine("chcp 20127");
                    myProcess.StandardInput.WriteLine("netsh.exe mbn show radio interface=\"" + strmbinter + "\"");
                    myProcess.StandardInput.WriteLine("exit");
                }
                else
                {
                    myProcess.StartInfo.FileName = "netsh.exe";
                    myProcess.StartInfo.Arguments = $"mbn show radio interface=\"{strmbinter}\"";
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                }
                do
                {
                    string? sline = myProcess.StandardOutput.ReadLine();
                    if (sCh.Equals(""))
                    {
                        if (checkIgnoreString(sline))
                        {
                            Log.WriteLine(" " + sline);
                        }
                    }
                    else
                    {
                        Log.WriteLine(" " + sline);
                    }
                }
                while (!myProcess.StandardOutput.EndOfStream);
                myProcess.WaitForExit();
            }
            catch (Exception e)
            {
                Log.WriteLine(" netsh show radio interface problem - " + e.Message);
            }
            Log.WriteLine();

            // A registry section placed between the netsh blocks. It dumps the WcmSvc group policy
            // key if present, then writes fixed explanatory notes that are logged regardless of
            // what the key held.
            AddSubheading("[MBB Group Policy Checks]");
            Log.WriteLine("[MBB Group Policy Checks]");
            Log.WriteLine($"--------------------------------------------------------------------------------------------");

            Log.WriteLine(@"[HKEY_Local_Machine\Software\Policies\Microsoft\Windows\WcmSvc\GroupPolicy]");
            Log.WriteLine(@"--------------------------------------------------------------------------------");
            // A missing key is common when no policy is set, so only a not-found line is written.
            RegistryKey? sub = Registry.LocalMachine.OpenSubKey(@"Software\Policies\Microsoft\Windows\WcmSvc\GroupPolicy");
            if (sub is null)
            {
                Log.WriteLine("WcmSvc Group Policy Registry Key(s) not found.");
            }
            else
            {
                StringWriter sw = new StringWriter();
                Log.WriteLine(Util.TraverseRegTree(sw, sub, 0));
                sw.Close();
                sub.Close();
            }
            Log.WriteLine("GP MBB Registry keys if they exist will be above this line.");
            Log.WriteLine("GP Check 1:  Prohibit non-domain networks when connected to domain authenticated network  ");
            Log.WriteLine("Note:  This check is for a High CPU utilization specific to RS2.  ");
            Log.WriteLine("Note:  Ideally we want fBlockNonDomain disabled or set to a 0 on RS2.  ");
            Log.WriteLine(" Refer to this URL for more details. https://getadmx.com/?Category=Windows_10_2016&Policy=Microsoft.Policies.WindowsConnectionManager::WCM_BlockNonDomain ");
            Log.WriteLine("GP Check 2:  The second check we want to look for is if MBB Roaming is blocked by group policy.");
            Log.WriteLine("Note:  If fBlockRoaming = 1 clients are not allowed to roam with WWAN.  If disabled or 0 they can roam internationally.");
            Log.WriteLine(" Refer to this URL for more details. https://getadmx.com/?Category=Windows_10_2016&Policy=Microsoft.Policies.WindowsConnectionManager::WCM_DisableRoaming ");
            Log.WriteLine("---------------------------------------------------------------------------------");
            Log.WriteLine("");

            // The WLAN and TCP queries follow the same pattern as the earlier queries: either the
            // cmd path with filtering or a direct netsh.exe start, chosen by sCh.
            AddSubheading("[Netsh WLAN]");
            Log.WriteLine("[Netsh WLAN]");
            Log.WriteLine("----------");
            try
            {
                myProcess.StartInfo.UseShellExecute = false;
                if (sCh.Equals(""))
                {
                    myProcess.StartInfo.FileName = "cmd.exe";
                    myProcess.StartInfo.Arguments = " /k  ECHO OFF";
                    myProcess.StartInfo.RedirectStandardInput = true;
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                    myProcess.StandardInput.WriteLine("chcp 20127");
                    myProcess.StandardInput.WriteLine("netsh.exe wlan show interfaces");
                    myProcess.StandardInput.WriteLine("exit");
                }
                else
                {
                    myProcess.StartInfo.FileName = "netsh.exe";
                    myProcess.StartInfo.Arguments = $"wlan show interfaces";
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                }
                do
                {
                    string? sline = myProcess.StandardOutput.ReadLine();
                    if (sCh.Equals(""))
                    {
                        if (checkIgnoreString(sline))
                        {
                            Log.WriteLine(" " + sline);
                        }
                    }
                    else
                    {
                        Log.WriteLine(" " + sline);
                    }
                }
                while (!myProcess.StandardOutput.EndOfStream);
                myProcess.WaitForExit();
            }
            catch (Exception e)
            {
                Log.WriteLine(" netsh wlan show interfaces problem - " + e.Message);
            }

            Log.WriteLine();
            try
            {
                myProcess.StartInfo.UseShellExecute = false;
                if (sCh.Equals(""))
                {
                    myProcess.StartInfo.FileName = "cmd.exe";
                    myProcess.StartInfo.Arguments = " /k  ECHO OFF";
                    myProcess.StartInfo.RedirectStandardInput = true;
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                    myProcess.StandardInput.WriteLine("chcp 20127");
                    myProcess.StandardInput.WriteLine("netsh.exe wlan show all");
                    myProcess.StandardInput.WriteLine("exit");
                }
                else
                {
                    myProcess.StartInfo.FileName = "netsh.exe";
                    myProcess.StartInfo.Arguments = $"wlan show all";
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                }
                do
                {
                    string? sline = myProcess.StandardOutput.ReadLine();
                    if (sCh.Equals(""))
                    {
                        if (checkIgnoreString(sline))
                        {
                            Log.WriteLine(" " + sline);
                        }
                    }
                    else
                    {
                        Log.WriteLine(" " + sline);
                    }
                }
                while (!myProcess.StandardOutput.EndOfStream);
                myProcess.WaitForExit();
            }
            catch (Exception e)
            {
                Log.WriteLine(" netsh wlan show all problem - " + e.Message);
            }
            try
            {
                // The [Netsh TCP] heading is written inside the try, so an exception in
                // AddSubheading or Log skips this whole block.
                AddSubheading("[Netsh TCP]");
                Log.WriteLine("[Netsh TCP]");
                myProcess.StartInfo.UseShellExecute = false;
                if (sCh.Equals(""))
                {
                    myProcess.StartInfo.FileName = "cmd.exe";
                    myProcess.StartInfo.Arguments = " /k  ECHO OFF";
                    myProcess.StartInfo.RedirectStandardInput = true;
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                    myProcess.StandardInput.WriteLine("chcp 20127");
                    myProcess.StandardInput.WriteLine("netsh.exe interface tcp show global");
                    myProcess.StandardInput.WriteLine("exit");
                }
                else
                {
                    myProcess.StartInfo.FileName = "netsh.exe";
                    myProcess.StartInfo.Arguments = $"interface tcp show global";
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.Start();
                }
                do
                {
                    string? sline = myProcess.StandardOutput.ReadLine();
                    if (sCh.Equals(""))
                    {
                        if (checkIgnoreString(sline))
                        {
                            Log.WriteLine(" " + sline);
                        }
                    }
                    else
                    {
                        Log.WriteLine(" " + sline );
                    }
                }
                while (!myProcess.StandardOutput.EndOfStream);
                myProcess.WaitForExit();
            }
            catch (Exception e)
            {
                Log.WriteLine(" netsh tcp show global problem - " + e.Message);
            }
            Log.WriteLine();
        }
        /// <summary>
        /// Filters the echoed lines from the cmd path. It returns false for an empty line, and for
        /// a line whose first four characters are exactly "chcp", "nets" or "exit"
        /// (case-sensitive); otherwise it returns true. A line shorter than four characters makes
        /// Substring throw; str4 then stays empty, which is not in the list, so the line is kept.
        /// For example, "netsh.exe mb show interfaces" gives "nets" and is dropped, while "    Name
        /// : x" gives "    " and is kept.
        /// </summary>
        private bool checkIgnoreString(string? sLine)
        {
            List<string> IgnoreL = new List<string>();
            string[] strarr = { "chcp", "nets", "exit" };
            foreach (string str in strarr)
            {
                IgnoreL.Add(str);
            }

            // A null line throws here. The exception reaches the caller's try and ends that
            // command's block with its problem message.
            if (sLine.Length > 0)
            {
                string str4 = string.Empty;
                try
                {
                    str4 = sLine.Substring(0, 4);
                }
                catch
                {
                }
                if (IgnoreL.Contains(str4))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Runs Ipconfig
        /// </summary>
        private void RunIpconfig()
        {
            // Runs ipconfig /all directly, with no cmd wrapper or code page change, and logs each
            // line prefixed with a space. A failure to start or read is logged, and the method
            // continues with the blank line.
            AddSubheading("[IPConfig]");
            Log.WriteLine("[IPConfig]");
            Log.WriteLine("----------");
            Process ipP = new Process();
            try
            {
                ipP.StartInfo.UseShellExecute = false;
                ipP.StartInfo.FileName = "ipconfig.exe";
                ipP.StartInfo.Arguments = "/all";
                ipP.StartInfo.CreateNoWindow = true;
                ipP.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ipP.StartInfo.RedirectStandardOutput = true;
                ipP.Start();
                do
                {
                    string? sline = ipP.StandardOutput.ReadLine();
                    Log.WriteLine(" " + sline);
                }
                while (!ipP.StandardOutput.EndOfStream);
                ipP.WaitForExit();
            }
            catch (Exception e)
            {
                Log.WriteLine(" ipconfig.exe problem - " + e.Message);
            }
            Log.WriteLine();

        }


        /// <summary>
        /// Sorting by InterfaceMetric lists interfaces in ascending metric order, so the one with
        /// the lowest metric, which routing prefers, comes first. The PowerShell text is collected
        /// in sw and appended to Log as one block.
        /// </summary>
        private void GetNetIPInterfaceMetric()
        {
            AddSubheading("[NetIPInterface]");
            Log.WriteLine("[NetIPInterface]");
            Log.WriteLine("---------------");
            //Get Network settings
            //
            StringWriter sw = new StringWriter();
            Util.RunPowershellCmd1("Get-NetIPInterface | Sort-Object InterfaceMetric ", sw);
            Log.WriteLine(sw.ToString());
        }



        /// <summary>
        /// Lists a fixed set of Win32_NetworkAdapter properties for every adapter. Format-List with
        /// Out-String -Width 1000 keeps long values on one line instead of wrapping them at the
        /// default console width.
        /// </summary>
        private void GetNetworkAdapterconfig()
        {
            AddSubheading("[Win32_NetworkAdapter]");
            Log.WriteLine("[Win32_NetworkAdapter]");
            Log.WriteLine("----------------");
            //Get Network settings
            StringWriter sw = new StringWriter();
            // There is no try in this method, so whether a failed PowerShell call reaches Run
            // depends on Util.RunPowershellCmd1.
            Util.RunPowershellCmd1("Get-CimInstance Win32_NetworkAdapter | Select-Object AdapterType, AdapterTypeId, AutoSense, Availability, Caption, ConfigManagerErrorCode, ConfigManagerUserConfig, CreationClassName, Description, DeviceID, ErrorCleared, ErrorDescription, GUID, Index, InstallDate, Installed, InterfaceIndex, LastErrorCode, MACAddress, Manufacturer,  MaxNumberControlled, MaxSpeed, Name, NetConnectionID, NetConnectionStatus, NetEnabled, NetworkAddresses, PermanentAddress, PhysicalAdapter, PNPDeviceID, PowerManagementCapabilities, PowerManagementSupported, ProductName, ServiceName, Speed, Status, StatusInfo, SystemCreationClassName, SystemName, TimeOfLastReset   | Format-List | Out-String -Width 1000 ", sw);
            Log.WriteLine(sw.ToString());
            
        }

        /// <summary>
        /// Runs four PowerShell queries. Each one gets a fresh StringWriter, so each query's output
        /// is logged once and not repeated in the next block.
        /// </summary>
        private void GetAdvancedNetworkProperties()
    {
            
            AddSubheading("[Advanced_NetworkProperties]");
            Log.WriteLine("[Advanced_NetworkProperties]");
            Log.WriteLine("----------------------------");
            StringWriter sw = new StringWriter();
            Util.RunPowershellCmd1("Get-NetAdapterAdvancedProperty | Select-Object Name, DisplayName, DisplayValue, RegistryKeyword, RegistryValue | Format-Table  | Out-String -Width 500 ", sw);
            Log.WriteLine(sw.ToString());
            sw = new StringWriter();
            // Only adapters with both a Speed and a MACAddress are shown, which leaves out entries
            // that report neither.
            Util.RunPowershellCmd1("Get-WmiObject -Class Win32_NetworkAdapter | Where-Object { $_.Speed -ne $null -and $_.MACAddress -ne $null } | Format-Table -Property SystemName,Name,NetConnectionID,Speed   | Format-Table  | Out-String -Width 500 ", sw);
            Log.WriteLine(sw.ToString());
            sw = new StringWriter();
            // The Speed(MB) column divides the reported speed by 1,000,000. For example,
            // 1000000000 is shown as 1000.
            Util.RunPowershellCmd1("Get-WmiObject -Namespace Root/StandardCimv2 -Class MSFT_NetAdapter |  Where-Object { $_.State -eq 2 -and $_.OperationalStatusDownMediaDisconnected -eq $false -and  $_.NdisPhysicalMedium -eq 14 -and $_.Virtual -eq $false } |  Format-Table Name,Virtual,State,NdisPhysicalMedium, @{Label='Connected'; Expression={-not $_.OperationalStatusDownMediaDisconnected}}, @{Label='Speed(MB)'; Expression = {$_.Speed/1000000}}, FullDuplex, InterfaceDescription ", sw);
            Log.WriteLine(sw.ToString());
            sw = new StringWriter();
            Util.RunPowershellCmd1(" Get-NetAdapter | Select Name, InterfaceDescription,DriverVersion, DriverDate, DriverProvider  | Format-Table  | Out-String -Width 500 ", sw);
            Log.WriteLine(sw.ToString());
        }

        /// <summary>
        /// Runs netsh wlan show wlanreport, logs its output, and takes the report path from the
        /// line starting "Report written to:". It then checks for that file and, once found,
        /// archives it with Log as the message writer. The path test is case-sensitive on that
        /// exact text, so any other wording of the line leaves reportPath empty.
        /// </summary>
        private void GetNetshReports()
    {
        AddSubheading("[NETSH wlan show wlanreport]");
        Log.WriteLine("[NETSH wlan show wlanreport]");
        Log.WriteLine("----------------------------");
        string reportPath = string.Empty;
            Process myProcess = new Process();
        try
        {
            myProcess.StartInfo.UseShellExecute = false;
            myProcess.StartInfo.FileName = "netsh.exe";
            myProcess.StartInfo.Arguments = $" wlan show wlanreport";
            myProcess.StartInfo.CreateNoWindow = true;
            myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            myProcess.StartInfo.RedirectStandardOutput = true;
            myProcess.Start();
            do
            {
                string? sline = myProcess.StandardOutput.ReadLine();
                    Log.WriteLine(" " + sline); 
                if (sline.StartsWith("Report written to:"))
                {
                    // Removes the label and trims the rest. For example, "Report written to:
                    // C:\x\report.html" gives "C:\x\report.html".
                    reportPath = sline.Replace("Report written to:", "").Trim();
                }
            }
            while (!myProcess.StandardOutput.EndOfStream);
            myProcess.WaitForExit();
            int countreport = 0;
            // Checks for the file at most seven times, with no wait between checks. The counter
            // starts at 0; after the seventh failed check it reaches 6, which is greater than 5,
            // so the loop logs the not-found message and stops. An empty reportPath never exists,
            // so it always ends with that message.
            while (true)
            {
                if (File.Exists(reportPath))
                {
                        // Log is passed as the writer, so messages from the archive call appear
                        // directly in this section.
                        archive.AddFile(BatchId, reportPath, CommandName, Log, toolResult);
                    Log.Write("NETSH WLAN Report added to archive from path - " + reportPath);
                    break;
                }
                if (countreport > 5) { Log.Write("NETSH WLAN Report file not found at expected path - " + reportPath); break; }
                countreport += 1;
                    
                }
        }
        catch (Exception e)
        {
            Log.WriteLine("Problem in getting NETSH wlan show wlanreport Reports - " + e.Message);
        }

        Log.WriteLine();
    }

        /// <summary>
        /// Runs two PowerShell queries over the current TCP connections. The first counts
        /// connections per owning process name, sorted by count descending; the second lists each
        /// connection's addresses, ports, state and process name. Each query has its own empty
        /// catch, so a failure in one still lets the other run.
        /// </summary>
        private void GetNetworkPortReport()
        {
            AddSubheading("[Network Port Connection Report]");
            // Log.Write adds no line break, so the query output follows the heading text directly.
            Log.Write("[Network Port Connection Report]");
            
                try
            {
                StringWriter sw = new StringWriter();
                // The process name is looked up with Get-Process for each connection's
                // OwningProcess, and the connections are then grouped by that name.
                Util.RunPowershellCmd1(" (Get-NetTCPConnection  | Select-Object OwningProcess,  @{Name='ProcessName'; Expression={(Get-Process -Id $_.OwningProcess).Name}}) |  Group-Object ProcessName | Sort-Object Count -Descending | Select-Object Name, Count ", sw);
                Log.Write(sw.ToString());
                }
                catch { }
                try
                {
                    StringWriter sw = new StringWriter();
                    Util.RunPowershellCmd1(" Get-NetTCPConnection  | Select-Object -Property LocalAddress, LocalPort, RemoteAddress, RemotePort, State,   @{Name='ProcessName'; Expression={(Get-Process -Id $_.OwningProcess).Name}} | Format-Table ",sw);
                    Log.Write(sw.ToString());
                }
                catch
                { }
            }
        #endregion
    }
#pragma warning restore CA1416 // Validate platform compatibility
}
