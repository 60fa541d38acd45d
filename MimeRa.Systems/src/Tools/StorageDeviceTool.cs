/*
 * Gathers a text report about the machine's disks, partitions, SMART health, boot configuration,
 * recovery partition, Secure Boot variables and WMI repository. It gets this by running PowerShell
 * commands, WMI queries and system or bundled executables one after another. Run drives the whole
 * sequence, and most steps write a heading and their output into the shared Log. Most steps also
 * record their heading through AddSubheading in ee, which Run returns as the result's sub-headers
 * together with the Log text. Nearly every step catches its own exceptions, so a failing probe
 * only leaves a message and later steps still run. The bundled executables and the DBX script are
 * looked up under toolPath, which Run creates if it is missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Inherits the command-line runner that EnumBCD and RecoveryPartitionInfo use through
    /// base.Run; the other probes start their own Process objects and read standard output
    /// themselves.
    /// </summary>
    public class StorageDeviceTool : CommandLineExe, IStorageDeviceTool
    {
        /// <summary>
        /// Used only by RunSecureBootUEFIPowerShell, to add each exported Secure Boot variable file
        /// to the archive under BatchId.
        /// </summary>
        private readonly IArchive archive;
        private readonly ILogger<StorageDeviceTool> _logger;
        /// <summary>
        /// Passed unchanged to archive.AddFile for every exported Secure Boot file, and it is read
        /// during Run, so set it before calling Run.
        /// </summary>
        public string BatchId { get; set; }
        /// SMART data structure for HDDs
        #region SMART-structure
        public struct Smart
        {
            public byte index;    // attribute ID number   
            public byte value; // normalized value (255 best)
            public byte worst;    // worst ever recorded normalized value
            public byte threshold; // vendor specific threshold value
            /// <summary>
            /// Built from the two low raw bytes as high*256+low and cast to Int16, so a pair above
            /// 0x7FFF prints negative; for example, low 0x01 with high 0x80 gives -32767.
            /// </summary>
            public Int16 raw;    // current raw value   
        };
        #endregion

        /// <summary>
        /// Starts as the 32-bit name; RunSmartmonTools overwrites it according to
        /// Environment.Is64BitOperatingSystem, and RunSmartctl reads the updated value for both its
        /// header and the executable path.
        /// </summary>
        private string SMARTCTL_FILENAME = "smartctl32.exe";
        /// <summary>
        /// Run by RunDbxPowerShell through a relative .\ path, with toolPath handed to the
        /// PowerShell helper alongside the command.
        /// </summary>
        private string DBX_SCRIPT_FILENAME = "Check_UEFI_KEK_DB_and_DBX.ps1";
        /// <summary>
        /// ExtractFiles is called before archive and _logger are assigned, so at that point both
        /// fields are still null.
        /// </summary>
        public StorageDeviceTool(IArchive archive, IToolResult toolResult, ILogger<StorageDeviceTool> logger) : base("DISK", toolResult)
        {
            ExtractFiles();
            this.archive = archive;
            _logger = logger;
        }
        /// <summary>
        /// Run never calls this, so the caller has to call it once Run has finished with the files
        /// under toolPath.
        /// </summary>
        public void Dispose()
        {
            ClearExtractFiles();
        }

        #region Run
        /// <summary>
        /// Runs every probe in a fixed order and returns the shared toolResult with the full Log
        /// text and the collected sub-headers; even when a step throws into the outer catch, the
        /// result is still filled and returned.
        /// </summary>
        public override IToolResult Run()
        {
            // Create the extract folder, if doesn't exist
            if (!Directory.Exists(toolPath))
            {
                Directory.CreateDirectory(toolPath);
            }

            // An exception not caught inside a step ends up in the outer catch, which logs it and
            // skips every step after that point.
            try
            {
                //
                // Display disk information
                //


                // For HP's

                if (Util.IsHPComputer(Log).Item1)
                {
                    // Runs only when the first item of the computer check's tuple is true; it
                    // reads the BIOS 'Storage Devices' setting from the vendor BIOS WMI namespace
                    // and prints it as a table.
                    StringWriter outStr = new StringWriter();
                    Util.RunPowershellCmd1(@"(Get-CimInstance -Namespace root\HP\InstrumentedBIOS -Class HP_BIOSSetting | Where-Object Name -eq 'Storage Devices' | Select -Property  Value).Value", outStr);

                    // Left-aligns vendor in 18, model/serial in 35 and size in 10 characters; the
                    // dashed rows of 17, 34 and 10 leave one space between the columns.
                    string format = "{0,-18} {1,-35} {2,-10}";
                    Log.WriteLine(); Log.WriteLine(new string('-', 63));
                    Log.WriteLine(string.Format(format, "Vendor", "Model/Serial Number", "Size"));
                    Log.WriteLine(string.Format(format, new string('-', 17), new string('-', 34), new string('-', 10)));

                    string results = outStr.ToString();
                    if (results.Contains(","))
                    {
                        // Several devices come back comma separated, and each entry is expected as
                        // four space-separated words; for example, 'VendorA ModelB 256 GB' prints
                        // VendorA, ModelB and '256 GB' in the three columns, while any other word
                        // count prints the entry raw.
                        string[] lines = results.Split(',');
                        foreach (string line in lines)
                        {
                            string[] items = line.Split(' ');
                            if (items.Length == 4)
                            {
                                Log.WriteLine(string.Format(format, items[0], items[1], items[2] + " " + items[3]));
                            }
                            else
                            {
                                Log.WriteLine(line);
                            }
                        }
                    }
                    else
                    {
                        // With no comma the output is treated as one device and gets the same
                        // four-word test.
                        string[] items = outStr.ToString().Split(' ');
                        if (items.Length == 4)
                        {
                            Log.WriteLine(string.Format(format, items[0], items[1], items[2] + " " + items[3]));
                        }
                        else
                        {
                            Log.WriteLine(outStr.ToString());
                        }
                    }
                }

                #region Iteration1
                // Iterations one to three each swallow their own failures silently, so a missing
                // cmdlet or executable only leaves that part out of the report.
                try
                {
                    StringWriter outStr = new StringWriter();
                    Util.RunPowershellCmd1(@"(Get-PhysicalDisk | Select-Object  DeviceID, FriendlyName, serialnumber, AdapterSerialNumber)", outStr);
                    Log.WriteLine(outStr.ToString());
                }
                catch { }
                #endregion

                #region Iteration2
                try
                {
                    StringWriter outStr = new StringWriter();
                    Util.RunPowershellCmd1(@"(Get-WMIObject win32_physicalmedia | Format-Table Tag, SerialNumber)", outStr);
                    Log.WriteLine(outStr.ToString());
                }
                catch { }
                #endregion

                //Iteration 3
                //Disk information with crystal tools
                try
                {
                    RunCrystalDiskInfoTools();
                }
                catch { }

                // Only the third element is used. At 19042 or below, the WMIC helper reads the
                // three classes. Above it, Get-WmiObject in PowerShell reads the same three
                // classes. Both branches print Win32_DiskDrive, Win32_LogicalDisk and
                // Win32_DiskPartition under matching headings.
                int[] os_versions = Util.GetOSVersion_1(Log);

                // Use WMIC up to Win 10 20H2 and powershell beyond
                StringWriter outputStr = new StringWriter();
                // One WMIC object is reused: Path, Fields and Format are reassigned before each
                // Run, and Results is logged right after that Run.
                WMIC wmic = new WMIC(outputStr);
                if (os_versions[2] <= 19042) // less than equal to win-10 20H2
                {
                    wmic.Path = "Win32_DiskDrive";
                    wmic.Fields = "DeviceID, BytesPerSector, Model, FirmwareRevision, SerialNumber, Size, Status";
                    wmic.Format = WMICFormat.TABLE;
                    wmic.Run();
                    Log.WriteLine("Win32_DiskDrive");
                    Log.WriteLine("---------------");
                    Log.WriteLine(wmic.Results);

                    wmic.Path = "Win32_LogicalDisk";
                    wmic.Fields = "DeviceID, Caption, FileSystem, Size, FreeSpace, Compressed, VolumeName";
                    wmic.Format = WMICFormat.TABLE;
                    wmic.Run();
                    Log.WriteLine("Win32_LogicalDisk");
                    Log.WriteLine("-----------------");
                    Log.WriteLine(wmic.Results);

                    wmic.Path = "Win32_DiskPartition";
                    wmic.Fields = "DeviceID, Description, DiskIndex, Index, Type, Size,  Size, Bootable, BootPartition, StartingOffset";
                    wmic.Format = WMICFormat.TABLE;
                    wmic.Run();
                    Log.WriteLine("Win32_DiskPartition");
                    Log.WriteLine("-------------------");
                    Log.WriteLine(wmic.Results);

                    // Whatever the WMIC helper wrote to outputStr during the three queries is
                    // printed once here, after the tables.
                    Log.WriteLine(outputStr.ToString());
                }
                else
                {
                    StringWriter outStr2 = new StringWriter();
                    // Out-String -Width keeps the wide tables from being cut at the console width,
                    // so lines up to 1800 or 1500 characters stay whole.
                    Util.RunPowershellCmd(@"Get-WmiObject -class Win32_DiskDrive -namespace root\CIMV2 | Select-Object BytesPerSector , DeviceID , FirmwareRevision , Model,SerialNumber,Size,Status  | Format-Table -AutoSize | Out-String -Width 1800", outStr2);
                    Log.WriteLine("Win32_DiskDrive");
                    Log.WriteLine("---------------");
                    Log.WriteLine(outStr2.ToString());

                    outStr2 = new StringWriter();
                    Util.RunPowershellCmd(@"Get-WmiObject -class Win32_LogicalDisk | Select-Object DeviceID, Caption, FileSystem, Size, FreeSpace, Compressed, VolumeName | Format-Table -AutoSize | Out-String -Width 1500", outStr2);
                    Log.WriteLine("Win32_LogicalDisk");
                    Log.WriteLine("---------------");
                    Log.WriteLine(outStr2.ToString());

                    outStr2 = new StringWriter();
                    Util.RunPowershellCmd(@"Get-WmiObject -class Win32_DiskPartition -namespace root\CIMV2 | Select-Object DeviceID, Description, DiskIndex, Index, Type, Size , Bootable, BootPartition, StartingOffset | Format-Table -AutoSize | Out-String -Width 1500", outStr2);
                    Log.WriteLine("Win32_DiskPartition");
                    Log.WriteLine("---------------");
                    Log.WriteLine(outStr2.ToString());
                }

                //
                // Detect 4K and 1M alignment
                //
                long offset = Convert.ToInt64(Util.QueryWMISingleValue("root\\CIMV2", "SELECT StartingOffset FROM Win32_DiskPartition"));

                // A StartingOffset divisible by 4096 counts as 4K aligned, and one divisible by
                // 1048576 counts as 1M aligned. For example, 1048576 gives yes and yes, while
                // 32256 leaves 3840 after division by 4096 and so gives no and no.
                string isLargePageAligned4k, isLargePageAligned1M;

                if ((offset % (4 * 1024)) == 0)
                {
                    isLargePageAligned4k = "yes";
                }
                else
                {
                    isLargePageAligned4k = "no";
                }

                if ((offset % (1024 * 1024)) == 0)
                {
                    isLargePageAligned1M = "yes";
                }
                else
                {
                    isLargePageAligned1M = "no";
                }

                Log.WriteLine("4K Align: {0}", isLargePageAligned4k);
                Log.WriteLine("1M Align: {0}\n", isLargePageAligned1M);


                // WmiSmartData and RunDiskPowerShell catch their own errors, so the sections after
                // them still appear when SMART data or the storage cmdlets are unavailable.
                WmiSmartData();
                RunDiskPowerShell();
                #region Smart tool
                // Returns false on failure, but Run does not check the value; the exception
                // message is already in Log by then.
                RunSmartmonTools();
                #endregion
                #region BCD
                EnumBCD();
                #endregion


                #region Recovery partition
                RecoveryPartitionInfo();
                #endregion


                #region Secure Boot
                //SecureBoot Details with PowerShell
                RunSecureBootUEFIPowerShell();
                //perform DBX Check
                RunDbxPowerShell();
                #endregion

                RunWMIMgMTool();
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }

            // Log holds the whole report text, and ee holds the headings added by AddSubheading in
            // the order the steps ran.
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = ee;
            return toolResult;
        }

        /// <summary>
        /// Headings added here are returned as sub-headers; each caller also writes the same text
        /// to Log, so the two lists match.
        /// </summary>
        private void AddSubheading(string subheading)
        {
            ee.Add(subheading);
        }

        #endregion



        #region EnumBCD
        /// <summary>
        /// The base runner's fields are shared with RecoveryPartitionInfo, so writer, path,
        /// arguments, timeout (30000 ms) and log are all set afresh before base.Run. The new
        /// StringWriter keeps output from an earlier base.Run from being printed again.
        /// </summary>
        private void EnumBCD()
        {
            try
            {
                AddSubheading("[BCD]");
                Log.WriteLine("[BCD]");
                Log.WriteLine("----------");
                OutputTextWriter = new StringWriter();
                FilePath = @"C:\windows\System32\bcdedit.exe";
                Arguments = "/enum all /v";
                Timeout = 30000;
                CommandLineLog = Log;
                // If bcdedit.exe is absent, the section shows the missing path instead of
                // throwing.
                if (File.Exists(FilePath))
                {
                    base.Run();
                    Log.WriteLine(OutputTextWriter.ToString());
                }
                else
                {
                    Log.WriteLine("Executiable path not found. (" + FilePath + ")");
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }
        }
        #endregion

        #region RecoveryPartitionInfo
        /// <summary>
        /// This has the same setup as EnumBCD, but it uses Log.Write instead of WriteLine for its
        /// output, so its output lines are not ended with a line break by this method.
        /// </summary>
        private void RecoveryPartitionInfo()
        {
            // As the next section starts with Log.WriteLine, its heading follows straight after
            // this text whenever the tool's output does not already end with a line break.
            try
            {
                AddSubheading("[Recovery Partition Info]");
                Log.WriteLine("[Recovery Partition Info]");
                Log.WriteLine("------------------------");
                CommandLineLog = Log;
                OutputTextWriter = new StringWriter();
                FilePath = @"C:\windows\System32\ReAgentc.exe";
                Arguments = "/info ";
                Timeout = 30000;
                if (File.Exists(FilePath))
                {
                    base.Run();
                    Log.Write(OutputTextWriter.ToString());
                }
                else
                {
                    Log.Write("Executiable path not found. (" + FilePath + ")");
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        #endregion

        #region RunSmartmonTools
        /// <summary>
        /// Chooses the 32- or 64-bit executable and runs it with --scan. Each device line whose
        /// name starts with /dev/sd or /dev/csmi is passed to RunSmartctl. The method returns true
        /// unless starting or reading the scan throws.
        /// </summary>
        private Boolean RunSmartmonTools()
        {
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    SMARTCTL_FILENAME = "smartctl64.exe";
                }
                else
                {
                    SMARTCTL_FILENAME = "smartctl32.exe";
                }

                Process process = new Process();
                StringWriter strWriter = new StringWriter();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = Path.Combine(toolPath, SMARTCTL_FILENAME);
                process.StartInfo.Arguments = "--scan";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                string line = string.Empty;
                // The do-while reads before it tests EndOfStream, so empty output still writes one
                // blank line, because ReadLine returns null. All output is read before
                // WaitForExit, so the child never blocks on a full pipe while this method waits
                // for it.
                do
                {
                    line = process.StandardOutput.ReadLine();
                    strWriter.WriteLine(line);
                } while (!process.StandardOutput.EndOfStream);
                process.WaitForExit();
                process.Dispose();

                StringReader sReader = new StringReader(strWriter.ToString());
                while ((line = sReader.ReadLine()) != null)
                {
                    // Only the text before '#' is kept; for example, '/dev/sda -d ata # /dev/sda,
                    // ATA device' yields '/dev/sda -d ata ', which still carries the device-type
                    // option that smartctl receives.
                    string[] strData = line.Split('#');
                    if (strData.Length > 0)
                    {
                        if (strData[0].StartsWith("/dev/sd", StringComparison.InvariantCultureIgnoreCase)
                            || strData[0].StartsWith("/dev/csmi", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // RunSmartctl returns false only when its process cannot be started or
                            // read; the failure is noted without a line break, and the scan goes
                            // on to the next line.
                            if (!RunSmartctl(strData[0]))
                            {
                                Log.Write("Device {0} exception. Continuing...", strData[0]);
                            }
                        }
                    }
                }

                return true;

            }
            catch (Exception ex)
            {
                Log.WriteLine(ex.Message);
                return false;
            }
        }
        #endregion
        #region  RunCrystalDiskInfoTools
        /// <summary>
        /// Runs the bundled disk-info executable with /CopyExit, then logs its standard output
        /// followed by any DiskInfo.txt found in toolPath; it returns false, with the message
        /// logged, if anything throws.
        /// </summary>
        private Boolean RunCrystalDiskInfoTools()
        {
            AddSubheading("[Disk Info with Crystal]");
            Log.WriteLine();
            Log.WriteLine("[Disk Info with Crystal]");
            Log.WriteLine("------------------------");
            try
            {
                // Starts at the 64-bit name and is set again below, so the OS bitness alone
                // decides which of the two executables runs.
                string DISK_FILENAME = "DiskInfo64.exe";
                string diskSummaryInfoname = @"DiskInfo.txt";
                if (Environment.Is64BitOperatingSystem)
                {
                    DISK_FILENAME = "DiskInfo64.exe";
                }
                else
                {
                    DISK_FILENAME = "DiskInfo32.exe";
                }

                Process process = new Process();
                StringWriter strWriter = new StringWriter();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = Path.Combine(toolPath, DISK_FILENAME);
                process.StartInfo.Arguments = " /CopyExit";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                string line = string.Empty;
                do
                {
                    line = process.StandardOutput.ReadLine();
                    strWriter.WriteLine(line);

                } while (!process.StandardOutput.EndOfStream);
                process.WaitForExit();
                process.Dispose();

                // The summary file is optional; if it is missing, only the process output is
                // logged.
                string newDiskSummaryFilePath = Path.Combine(toolPath, diskSummaryInfoname);
                if (File.Exists(newDiskSummaryFilePath))
                {
                    foreach (string s in File.ReadAllLines(newDiskSummaryFilePath))
                    {
                        strWriter.WriteLine(s);
                    }
                }
                Log.WriteLine(strWriter.ToString());
                return true;

            }
            catch (Exception ex)
            {
                Log.WriteLine(ex.Message);
                return false;
            }
        }
        #endregion

        #region RunDiskPowerShell
        /// <summary>
        /// Pipes each physical disk into Get-StorageReliabilityCounter; any error is swallowed, so
        /// a failure leaves only the heading, the note and whatever text was captured.
        /// </summary>
        private void RunDiskPowerShell()
        {
            AddSubheading("[Disk Info with PowerShell]");
            Log.WriteLine("[Disk Info with PowerShell]");
            Log.WriteLine("---------------------------");
            Log.WriteLine("Note: SATA devices only!");
            Log.WriteLine();
            StringWriter outStr = new StringWriter();
            try
            {
                Util.RunPowershellCmd1("Get-PhysicalDisk | Get-StorageReliabilityCounter | Format-List ", outStr);
            }
            catch
            {
            }
            Log.WriteLine(outStr.ToString());
        }
        #endregion

        #region RunSecureBootUEFIPowerShell
        private void RunSecureBootUEFIPowerShell()
        {
            AddSubheading("[SecureBootUEFI with PowerShell]");
            Log.WriteLine("[SecureBootUEFI with PowerShell]");
            Log.WriteLine("-------------------------------");
            Log.WriteLine();
            StringWriter outStr = new StringWriter();

            // Each of these twelve UEFI variable names gets its own Get-SecureBootUefi call,
            // output file and error file.
            string[] arrArgs = { @"PK", @"KEK", @"db", @"dbx", @"SetupMode", @"SecureBoot", @"PKDefault", @"KEKDefault", @"dbDefault", @"dbxDefault", @"dbt", @"dbtDefault" };
            foreach (string arguments in arrArgs)
            {
                string outFileName = Path.Combine(toolPath, arguments + ".bin");
                string errFileName = Path.Combine(toolPath, arguments + "_Error.log");
                try
                {
                    // The doubled braces are literal PowerShell braces in string.Format. For
                    // example, the name 'db' exports to db.bin under toolPath. A failure writes
                    // 'db: ' plus the exception message to db_Error.log, so the error reaches C#
                    // through that file.
                    string cmds = string.Format("try {{ Get-SecureBootUefi -Name {0} -OutputFilePath '{1}' | Format-List  }} catch {{ '{0}' + ': ' + $_.Exception.Message | Out-File -FilePath '{2}' }} ", arguments, outFileName, errFileName);
                    StringWriter outStr2 = new StringWriter();
                    // The files are checked only when the helper reports success; on false,
                    // nothing from this variable is shown, and any exception is swallowed so the
                    // next name still runs.
                    if (Util.RunPowershellCmd1(cmds, outStr2))
                    {
                        outStr.Write(outStr2.ToString());

                        if (File.Exists(outFileName))
                        {
                            // The exported binary is added to the archive under BatchId and
                            // commandName, in addition to the Format-List text kept in outStr.
                            archive.AddFile(BatchId, outFileName, commandName, Log, toolResult);
                        }

                        if (File.Exists(errFileName))
                        {
                            using (StreamReader sr = new StreamReader(errFileName))
                            {
                                outStr.Write("Error: " + sr.ReadToEnd());
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            Log.WriteLine(outStr.ToString());
        }
        #endregion

        #region RunDbxPowerShell
        /// <summary>
        /// Logs the system product version and then runs the DBX check script. The script's output
        /// goes through Out-File to New_Check_Dbx.txt, which is read back with its color codes
        /// removed. Errors from either command are logged, and the file is still read if it exists.
        /// </summary>
        private void RunDbxPowerShell()
        {
            AddSubheading("[DBX Info with PowerShell]");
            Log.WriteLine("[DBX Info with PowerShell]");
            Log.WriteLine("-------------------------");
            StringWriter outStr = new StringWriter();
            string outFilePath = Path.Combine(toolPath, "New_Check_Dbx.txt");

            try
            {
                string sys_ver = string.Format(@"(Get-CimInstance -ClassName Win32_ComputerSystemProduct).Version");
                outStr.Write("SystemVersion     :");
                // The version text is written right after the 'SystemVersion     :' label in
                // outStr, so the two form one labelled line.
                Util.RunPowershellCmd1(sys_ver, toolPath, outStr);


                // The script's output goes to New_Check_Dbx.txt rather than to outStr, so it is
                // read back below; the empty second format argument fills the {1} slot that the
                // format string never uses.
                Util.RunPowershellCmd1(string.Format(@"  powershell -File .\{0}           | Out-File -FilePath '{2}'", DBX_SCRIPT_FILENAME, "", outFilePath), toolPath, outStr);
            }
            catch (Exception ex)
            {
                Log.WriteLine("RunDbxPowerShell Error Details:" + ex.ToString());
            }
            Log.WriteLine(outStr.ToString());

            //removing ESC color character to elimate junk
            string esc_color_Red = "\u001b[91m";
            string esc_color_White = "\u001b[0m";
            string esc_color_Green = "\u001b[92m";
            string esc_color_Bold = "\u001b[1m";
            // The script's text can carry ANSI color and bold sequences; all four are removed so
            // that Log gets plain text, for example ESC[92mOK ESC[0m becomes 'OK '.
            if (File.Exists(outFilePath))
            {
                string line;
                using (StreamReader sr = new StreamReader(outFilePath))
                {
                    line = sr.ReadToEnd();
                }
                string[] esc_color_characters = { esc_color_Red, esc_color_Green, esc_color_Bold, esc_color_White };
                foreach (string pattern in esc_color_characters)
                {
                    line = line.Replace(pattern, "");
                }
                Log.WriteLine(line);
            }
        }
        #endregion


        #region RunSmartctl
        /// <summary>
        /// Runs the executable chosen in SMARTCTL_FILENAME with -x -T verypermissive against one
        /// device and returns true once all output is read. The finally block writes the headers
        /// and output to Log even when starting the process throws. Failures are also reported to
        /// the console and to _logger.
        /// </summary>
        private Boolean RunSmartctl(string device)
        {
            StringWriter outStr = new StringWriter();
            outStr.WriteLine("[{0}]", SMARTCTL_FILENAME);
            outStr.WriteLine("-------------------");
            try
            {
                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = Path.Combine(toolPath, SMARTCTL_FILENAME);
                // For the scanned line '/dev/sda -d ata ', the arguments become '-x -T
                // verypermissive /dev/sda -d ata ', so the device-type option from the scan is
                // kept.
                process.StartInfo.Arguments = string.Format("-x -T verypermissive {0}", device);
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                string line = string.Empty;
                outStr.WriteLine("[smartctl - device {0}]", device);
                outStr.WriteLine("-------------------");
                do
                {
                    line = process.StandardOutput.ReadLine();
                    outStr.WriteLine(line);

                } while (!process.StandardOutput.EndOfStream);
                process.WaitForExit();
                process.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("RunSmartctl Device: {0} Exception: {1}", device, ex.Message);
                _logger.LogError("RunSmartctl Device: {0} Exception: {1}", device, ex.Message);
                return false;
            }
            finally
            {
                Log.WriteLine(outStr.ToString());
                outStr.Flush();
                outStr.Close();
            }
        }
        #endregion



        #region RunWMIMgMTool
        /// <summary>
        /// Runs 'winmgmt /verifyrepository' through CMD and copies each non-null output line to
        /// Log, then adds a blank line; it returns false, with the message written without a line
        /// break, if starting or reading throws.
        /// </summary>
        private Boolean RunWMIMgMTool()
        {
            try
            {
                AddSubheading("[WMI Repository]");
                Log.WriteLine("[WMI Repository]");
                Log.WriteLine("----------------");
                Process process = new Process();
                StringWriter outStr = new StringWriter();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "CMD.EXE";
                process.StartInfo.Arguments = " /c winmgmt /verifyrepository ";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                string line = string.Empty;
                do
                {
                    line = process.StandardOutput.ReadLine();
                    if (line != null)
                    {
                        if (line == "WMI repository is consistent")
                        {
                            Log.WriteLine("WMI repository is consistent");
                        }
                        else
                        {
                            Log.WriteLine(line);
                        }

                        outStr.WriteLine(line);
                    }

                } while (!process.StandardOutput.EndOfStream);
                process.WaitForExit();
                process.Dispose();
                Log.WriteLine("");
                return true;
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
                return false;
            }
        }
        #endregion


        #region WmiSmartData
        /// <summary>
        /// Builds two SMART sections from the root\wmi storage driver classes. The first gives the
        /// pass/fail status per drive. The second gives an attribute table per drive, built from
        /// FailurePredictData and FailurePredictThresholds matched by InstanceName. The whole text
        /// goes to Log in the finally block, whichever way the method exits.
        /// </summary>
        private void WmiSmartData()
        {
            Console.WriteLine(" Analyzing SMART data, please wait... ");

            StringWriter outStr = new StringWriter();
            outStr.WriteLine("[SMART Data Status]");
            outStr.WriteLine("-------------------");
            outStr.Flush();
            // mc and moc are reassigned for each WMI class, and the finally block disposes
            // whichever pair is current when the method leaves.
            ManagementClass mc = null;
            ManagementObjectCollection moc = null;
            try
            {
                mc = new ManagementClass(@"\\.\root\wmi", "MSStorageDriver_FailurePredictStatus", null);
                moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // Only an Active value of "True" with a non-null PredictFailure prints a
                    // verdict; any other Active value prints 'inactive', and a null Active prints
                    // only the blank line below.
                    if (mo.Properties["Active"].Value != null)
                    {
                        if (mo.Properties["Active"].Value.ToString() == "True")
                        {
                            if (mo.Properties["PredictFailure"].Value != null)
                            {
                                if (mo.Properties["InstanceName"].Value != null)
                                {
                                    outStr.WriteLine(" Drive name = " + mo.Properties["InstanceName"].Value.ToString());
                                }
                                if (mo.Properties["PredictFailure"].Value.ToString() == "False")
                                {
                                    outStr.WriteLine(" SMART data is active and PredictFailure is False (no drive failure eminent), PASS");
                                    outStr.Flush();
                                }
                                else
                                {
                                    // A true PredictFailure adds the Reason property to the FAIL
                                    // line.
                                    outStr.WriteLine(" SMART data is active and PredictFailure is True (drive failure eminent), FAIL, reason = " + mo.Properties["Reason"].Value.ToString());
                                    outStr.Flush();
                                }
                            }
                        }
                        else
                        {
                            outStr.WriteLine(" SMART data is inactive"); outStr.Flush();
                        }
                    }
                    outStr.WriteLine();
                }
                moc.Dispose();
                mc.Dispose();

                outStr.WriteLine("[SMART Data Data]");
                outStr.WriteLine("-----------------");
                outStr.Flush();

                mc = new ManagementClass(@"\\.\root\wmi", "MSStorageDriver_FailurePredictData", null);
                moc = mc.GetInstances();
                try
                {
                    // Count is read inside its own try because reading it can throw. A 'Not
                    // Supported' message means there is no SMART data, and the method returns, but
                    // the finally block still logs the status section. Any other exception goes on
                    // to the outer catch.
                    if (moc.Count == 0)
                    {
                        Console.WriteLine("No SMART data found. Please run HP Advanced Diags.");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.Trim().Equals("Not Supported", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Console.WriteLine("No SMART data found. Please run HP Advanced Diags.");
                        return;
                    }
                    else
                    {
                        throw ex;
                    }
                }

                foreach (ManagementObject mo in moc)
                {
                    string deviceName = null;
                    if (mo.Properties["InstanceName"].Value != null)
                    {
                        deviceName = mo.Properties["InstanceName"].Value.ToString();
                        outStr.WriteLine(" Drive name = " + deviceName);
                        outStr.WriteLine("");
                    }

                    moc.Dispose();
                    mc.Dispose();
                    // Slots are indexed by attribute ID, which is one byte, so each ID from 0 to
                    // 255 has a slot; a slot whose index stays 0 counts as unused and is not
                    // printed.
                    Smart[] mySmart = new Smart[256]; //empty smart array for processing and collecting raw data
                    //init array
                    for (int i = 0; i < 256; i++)
                    {
                        mySmart[i].index = 0;
                        mySmart[i].value = 0;
                        mySmart[i].worst = 0;
                        mySmart[i].threshold = 0;
                        mySmart[i].raw = 0;
                    }

                    // The data class is queried again and matched by InstanceName, so only the
                    // current drive's bytes fill this table.
                    mc = new ManagementClass(@"\\.\root\wmi", "MSStorageDriver_FailurePredictData", null);
                    moc = mc.GetInstances();
                    foreach (ManagementObject mo2 in moc)
                    {
                        if (mo2.Properties["InstanceName"].Value.ToString() == deviceName)
                        {
                            // VendorSpecific holds 12-byte attribute records starting at byte 2.
                            // Record i sits at i*12+2, holding the ID, the normalized value at +3,
                            // the worst at +4 and the raw bytes at +5 and +6. For example, record
                            // 1 starts at 14, and 0x10 at byte 19 with 0x01 at byte 20 give raw
                            // 0x01*256+0x10 = 272.
                            Byte[] mine = (Byte[])mo2.Properties["VendorSpecific"].Value;
                            uint iLength = (UInt32)mo2.Properties["Length"].Value;
                            Byte ModelNum = mine[1];
                            Byte ModelNum2 = mine[0];
                            int i = 0;

                            // The do-while always reads record 0, then stops as soon as the ID
                            // byte of the next record is 0.
                            do
                            {
                                Int16 index = (Int16)(i * 12 + 2);
                                UInt16 id = mine[index];
                                mySmart[id].index = mine[index];
                                mySmart[id].value = mine[index + 3];
                                mySmart[id].worst = mine[index + 4];
                                mySmart[id].raw = (Int16)(mine[index + 6] * 256 + mine[index + 5]);
                                i++;
                            } while (mine[i * 12 + 2] != 0);
                        }
                    }
                    moc.Dispose();
                    mc.Dispose();

                    // Thresholds come from their own class in the same 12-byte record layout,
                    // matched to the drive by InstanceName and stored in the slot for the same ID.
                    mc = new ManagementClass(@"\\.\root\wmi", "MSStorageDriver_FailurePredictThresholds", null);
                    moc = mc.GetInstances();
                    foreach (ManagementObject mo3 in moc)
                    {
                        if (mo3.Properties["InstanceName"].Value.ToString() == deviceName)
                        {
                            Byte[] mine2 = (Byte[])mo3.Properties["VendorSpecific"].Value;
                            Byte ModelNum = mine2[1];
                            Byte ModelNum2 = mine2[0];
                            int i = 0;
                            do
                            {
                                Int16 index = (Int16)(i * 12 + 2);
                                UInt16 id = mine2[index];
                                if (id == 194 && mine2[index + 1] == 0)	// ID=194 has Threshold in bytes 5 and 6, not 1
                                {
                                    mySmart[id].threshold = mine2[index + 5];
                                }
                                else
                                {
                                    mySmart[id].threshold = mine2[index + 1];
                                }
                                i++;
                            } while (mine2[i * 12 + 2] != 0);
                        }
                    }

                    outStr.WriteLine(" Index  Value    Raw    Thres  Worst   Attribute Name");
                    outStr.WriteLine(" -----  -----  -------  -----  -----   --------------");
                    // Walking slots 0 to 255 prints attributes in ascending ID order, whatever
                    // order the drive reported them in.
                    for (int i = 0; i < 256; i++)
                    {
                        if (mySmart[i].index != 0)
                        {
                            // Index, value, threshold and worst take three characters each and raw
                            // takes seven, to line up under the header row.
                            outStr.Write("  {0,3}    {1,3}  {2,7}    {3,3}    {4,3} ",
                                mySmart[i].index, mySmart[i].value, mySmart[i].raw, mySmart[i].threshold, mySmart[i].worst);
                            // IDs not listed get an empty name, so the row still ends with a line
                            // break.
                            switch (mySmart[i].index)
                            {
                                case 1:
                                    outStr.WriteLine("  - Raw read error rate"); break;
                                case 2:
                                    outStr.WriteLine("  - Throughput performance"); break;
                                case 3:
                                    outStr.WriteLine("  - Spin up time"); break;
                                case 4:
                                    outStr.WriteLine("  - Start/Stop count"); break;
                                case 5:
                                    outStr.WriteLine("  - Reallocated sector count"); break;
                                case 6:
                                    outStr.WriteLine("  - Read channel margin"); break;
                                case 7:
                                    outStr.WriteLine("  - Seek error rate"); break;
                                case 8:
                                    outStr.WriteLine("  - Seek time performance"); break;
                                case 9:
                                    outStr.WriteLine("  - Power on hours count"); break;
                                case 10:
                                    outStr.WriteLine("  - Spin retry count"); break;
                                case 11:
                                    outStr.WriteLine("  - Calibration retry count"); break;
                                case 12:
                                    outStr.WriteLine("  - Power cycle count"); break;
                                case 170:
                                    outStr.WriteLine("  - Reserve block count (FLASH)"); break;
                                case 171:
                                    outStr.WriteLine("  - Program fail block count (FLASH)"); break;
                                case 172:
                                    outStr.WriteLine("  - Erase fail block count (FLASH)"); break;
                                case 173:
                                    outStr.WriteLine("  - Wear leveling count (FLASH)"); break;
                                case 174:
                                    outStr.WriteLine("  - Unexpected power loss count"); break;
                                case 183:
                                    outStr.WriteLine("  - SATA downshift error count"); break;
                                case 184:
                                    outStr.WriteLine("  - End to end error"); break;
                                case 185:
                                    outStr.WriteLine("  - Head stability"); break;
                                case 187:
                                    outStr.WriteLine("  - Reported uncorrectable errors"); break;
                                case 188:
                                    outStr.WriteLine("  - Command timeout"); break;
                                case 189:
                                    outStr.WriteLine("  - High fly writes"); break;
                                case 190:
                                    outStr.WriteLine("  - Airflow temp"); break;
                                case 191:
                                    outStr.WriteLine("  - G-sense error rate"); break;
                                case 192:
                                    outStr.WriteLine("  - Power-off retract count"); break;
                                case 193:
                                    outStr.WriteLine("  - Load cycle count"); break;
                                case 194:
                                    outStr.WriteLine("  - Temperature"); break;
                                case 195:
                                    outStr.WriteLine("  - Hardware ECC recovered"); break;
                                case 196:
                                    outStr.WriteLine("  - Reallocation event count"); break;
                                case 197:
                                    outStr.WriteLine("  - Current pending sector count"); break;
                                case 198:
                                    outStr.WriteLine("  - Offline scan uncorrectable sector count"); break;
                                case 199:
                                    outStr.WriteLine("  - Ultra DMA CRC error count"); break;
                                case 200:
                                    outStr.WriteLine("  - Multi-Zone Error Rate"); break;
                                case 201:
                                    outStr.WriteLine("  - Soft read error rate"); break;
                                case 220:
                                    outStr.WriteLine("  - Disk shift"); break;
                                case 223:
                                    outStr.WriteLine("  - Load/Unload Retry Count"); break;
                                case 254:
                                    outStr.WriteLine("  - Free fall protection"); break;
                                default:
                                    outStr.WriteLine(""); break;
                            }
                            outStr.Flush();
                        }
                    }
                    outStr.WriteLine(); // finish each device
                }
            }
            catch (Exception)
            {
                // Any WMI failure, including exceptions passed on from the count check, ends the
                // section with this notice after whatever was already written.
                outStr.WriteLine(" Problem with \\root\\wmi\\MSStorageDriver_ keys on this system");
                outStr.WriteLine("  - SMART data not available");
                outStr.WriteLine("");
            }
            finally
            {
                // Runs on every exit, including the early returns, so Log always gets the text
                // collected so far.
                Log.WriteLine(outStr.ToString());
                outStr.Flush();
                outStr.Close();
                if (moc != null) moc.Dispose();
                if (mc != null) mc.Dispose();
            }
        }
        #endregion

    }


}
