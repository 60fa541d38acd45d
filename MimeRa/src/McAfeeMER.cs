using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    /// <summary>
    /// Provides helper methods and values for working with McAfee MER
    /// </summary>
    class McAfeeMER
    {
        /// <summary>
        /// Determines if McAfee software producs are installed on this system
        /// </summary>
        /// <returns>Indicates if any McAfee software is installed.</returns>
        public static bool IsInstalled()
        {
            // Both hives are scanned under this same subkey, local machine first, then current
            // user.
            string regKey = @"SOFTWARE";

            RegistryKey software = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey);
            string[] names = software.GetSubKeyNames();

            foreach (string name in names)
            {
                // String.Contains is ordinal and case-sensitive, so only subkeys spelled exactly
                // "McAfee" count.
                if (name.Contains("McAfee"))
                {
                    software.Close();
                    return true;
                }
            }

            software.Close();
            software = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regKey);
            names = software.GetSubKeyNames();
            foreach (string name in names)
            {
                if (name.Contains("McAfee"))
                {
                    software.Close();
                    return true;
                }
            }

            software.Close();
            return false;
        }

        /// <summary>
        /// Runs the McAfee MER utility
        /// </summary>
        /// <returns>Always returns false; the MER findings are not evaluated.</returns>
        public static bool RunMER()
        {
            // Never set below, so the method returns false whatever MER finds.
            bool isDetected = false;

            //Upack McAfee MER.exe
            UnpackMcAfee();

            Console.WriteLine(" Running McAfee MER utility, please wait for several minutes... ");

            Process process = new Process();
            StreamWriter writer = File.AppendText(Program.sFileResults);

            writer.WriteLine("[McAfee MER Utility]");
            writer.WriteLine("-------------------");

            try
            {                
                //Use ProcessStartInfo class
                process.StartInfo.UseShellExecute = false;
                // Relative name, so MER.exe is looked up in the working directory where it was
                // unpacked.
                process.StartInfo.FileName = "MER.exe";
                // The archive is written to the working directory and is left there for
                // collection; only MER.exe is removed afterwards.
                process.StartInfo.Arguments = "/silent /detected /save McAfeeLogs.tgz";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = false;
                process.Start();
                
                // No timeout: the call blocks for as long as MER runs.
                process.WaitForExit();
                writer.WriteLine();
            }
            catch (Exception ex)
            {
                writer.WriteLine(" McAfee MER problem - " + ex.Message);
            }
            finally
            {
                writer.Close();
                process.Dispose();
            }

            // Runs whether or not the start succeeded; File.Delete does not throw when the file is
            // absent.
            File.Delete("MER.exe");

            return isDetected;
        }

        /// <summary>
        /// Unpacks the McAfee MER.exe that is emebbed within Util.exe
        /// </summary>
        /// <returns>Returns indication if this function completed successfully</returns>
        private static bool UnpackMcAfee()
        {
            return Util.ExtractResourceWithFilename("MER.exe");
        }
    }
}
