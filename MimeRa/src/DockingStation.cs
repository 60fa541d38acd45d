using System;
using System.IO;
using System.Diagnostics;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    /// <summary>
    /// Extracts and runs the docking firmware utility. Its update.log is copied into the results
    /// only when a dock is present.
    /// </summary>
    public class DockingStation
	{
        // Unpacks the Synaptics Docking FW update tool from the MimeRa.exe.
        public static bool UnpackUltraSlimDocTool()
        {
            if (Util.ExtractResourceWithFilename("TeslaUpdater_7.1.exe"))
                return true;
            return false;
        }

        // Delete Synaptics Ultraslim Docking Station Software Tool
        public static void DeleteUltraSlimDocTool()
        {
            if (File.Exists("TeslaUpdater_7.1.exe"))
                File.Delete("TeslaUpdater_7.1.exe");
            // The tool writes update.log itself. Deleting it here stops a stale log from being
            // read by a later run.
            if (File.Exists("update.log")) // and delete automatic log file
                File.Delete("update.log");
        }

        // Collect the version from the Synaptics Ultraslim Docking Station FW update tool.
        // 1. TeslaUpdate.exe : Synaptics Ultraslim FW update tool
        // 2. Arguments       : -s -v = Scan the devices and display the current version
        // 3. Example Output  :
        //      ver7.95.001 
        //      Docking ID: 6155
        //      ERR_NEED_UPDATE_NOW
        //      ERR_BL_UPDATE_NGOOD_TO_WORK
        //      Hardware ID: 00072625
        public static bool CollectUltraSlimDocFWVersion()
        {
            try
            {
                Console.WriteLine(" Collecting Ultraslim Docking Station Firmware version with Synaptics utility TeslaUpdater.exe, please wait... ");

                // Scan the devices and display the current version
                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "TeslaUpdater_7.1.exe";
                process.StartInfo.Arguments = "-s -v";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = false;
                process.Start();
                // RedirectStandardOutput is false, so the tool's console output is not captured.
                // The results come only from update.log.
                process.WaitForExit();
                process.Dispose();

                // Add the update.log output to the results log.
                if (System.IO.File.Exists("update.log"))
                {
                    string[] lines = System.IO.File.ReadAllLines("update.log");
                    if (lines.Length > 0)
                    {
                        string line1 = lines[0];
                        // The first line must start with "ver" (case-insensitive) followed by the
                        // version. For example, "ver7.95.001" gives "7.95.001".
                        if (line1.StartsWith("ver", StringComparison.InvariantCultureIgnoreCase) && line1.Length > 3)
                        {
                            string valuestr = line1.Substring(3, line1.Length - 3);
                            if (!valuestr.Equals("0.00.000")) // version 0.00.000 means no Ultraslim Docking Station, so do NOT report it
                            {
                                StreamWriter sw = File.AppendText(Program.sFileResults);
                                sw.WriteLine("[Ultraslim Docking Station Tool - TeslaUpdater]");
                                sw.WriteLine("-----------------------------------------------");
                                foreach (string line in lines)
                                    sw.WriteLine(line);
                                sw.Flush();
                                sw.Close();
                                // This flag is set only when a non-zero version is found. No exit
                                // code is checked.
                                Program.bUltraSlimDocDetected = true;
                            }
                        }
                    }
                }

                // Returns true whenever the tool ran, even if no dock was found or no log was
                // produced.
                return true;
            }
#pragma warning disable 0168
            catch (Exception ex)
            {
                Console.WriteLine("TeslaUpdater Exception: {0}", ex.Message);
                return false;
            }
#pragma warning restore 0168
        }

        // Collect the Synaptics Docking FW data with the input fields via '-d<Filename>' options.
        // 1. TeslaUpdate.exe : Synaptics Ultraslim FW update tool
        // 2. Arguments       : '-dSynapticsUltraSlimDocFWData.txt'
        public static bool DumpAllUltraSlimDocFWData()
        {
            try
            {
                Console.WriteLine(" Collecting all Ultraslim Docking Station Firmware data with Synaptics utility TeslaUpdater.exe, please wait... ");

                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "TeslaUpdater_7.1.exe";
                // The output file name comes right after -d with no space. This method neither
                // reads nor deletes that file.
                process.StartInfo.Arguments = "-dSynapticsUltraSlimDocFWData.txt";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = false;
                process.Start();
                process.WaitForExit();
                process.Dispose();

                return true;
            }
#pragma warning disable 0168
            catch (Exception ex)
            {
                Console.WriteLine("DumpAllUltraSlimDocFWData Exception: {0}", ex.Message);
                return false;
            }
#pragma warning restore 0168
        }
	}
}
