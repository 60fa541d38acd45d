/*
 * Detects and reports two groups of installed vendor components. The driver group is found by
 * scanning the Windows driver store, and the framework group by checking two fixed Program Files
 * folders. isFusionInstalled fills the shared path and presence fields that writeFusionInfoToLog
 * reads. Both write methods build a section of text and append it to the static Log, which callers
 * must assign first. installCASL asks on the console, downloads and runs an installer, then
 * deletes it.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace MimeRa.Systems.Utils
{
    static class HPFramework
    {
        /// <summary>
        /// Full paths to the four driver-group files. These are empty until isFusionInstalled sets
        /// them.
        /// </summary>
        private static string CUSTOM_CAP_DRIVER_PATH = String.Empty;
        private static string SYS_INFO_CAP_PATH = string.Empty;
        private static string APP_HELPER_CAP_PATH = String.Empty;
        private static string NETWORK_CAP_PATH = String.Empty;

        /// <summary>
        /// Presence flags set by isFusionInstalled; that method sets them to true when a file
        /// exists and never resets them to false.
        /// </summary>
        private static bool HAS_CUSTOM_CAP_DRIVER = false;
        private static bool HAS_SYS_INFO_CAP = false;
        private static bool HAS_APP_HELPER_CAP = false;
        private static bool HAS_NETWORK_CAP = false;

        /// <summary>
        /// Shared sink for both write methods and for exceptions from installCASL; it has no
        /// default value, so it must be set before any of them run.
        /// </summary>
        public static StringWriter Log;

        /// <summary>
        /// Calls isFusionInstalled first, which fills the paths and flags used below. A missing
        /// file therefore gets a "not found" line rather than an exception.
        /// </summary>
        public static void writeFusionInfoToLog()
        {
            StringWriter writer = new StringWriter();
            writer.WriteLine("[IXVEVO Application Driver]");
            writer.WriteLine("-----------------------");
            if (!isFusionInstalled())
            {
                writer.WriteLine("IXVEVO Application Driver not installed, or installed incorrectly - one or more required files is missing.");
            }
            if (HAS_CUSTOM_CAP_DRIVER)
            {
            FileInfo file = new System.IO.FileInfo(CUSTOM_CAP_DRIVER_PATH);
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(CUSTOM_CAP_DRIVER_PATH);
            writer.Write(file.Name.PadRight(25));
            writer.Write(file.CreationTime.ToString().PadRight(25));

            if (version.FileVersion != null)
                writer.WriteLine(version.FileVersion.Replace(',', '.'));
            else
                writer.WriteLine("Could not parse FileVersion");            
            }
            else {                
                writer.WriteLine(String.Format("{0} not found.", "hpcustomcapdriver.sys"));
            }            
            if (HAS_SYS_INFO_CAP)
            {
                FileInfo file2 = new System.IO.FileInfo(SYS_INFO_CAP_PATH);
                FileVersionInfo version2 = FileVersionInfo.GetVersionInfo(SYS_INFO_CAP_PATH);
                writer.Write(file2.Name.PadRight(25));
                writer.Write(file2.CreationTime.ToString().PadRight(25));

                if (version2.FileVersion != null)
                    writer.WriteLine(version2.FileVersion.Replace(',', '.'));
                else
                    writer.WriteLine("Could not parse FileVersion");
            }
            else {
                writer.WriteLine(String.Format("{0} not found.", "SysInfoCap.exe"));
            }
            if (HAS_APP_HELPER_CAP)
            {
                FileInfo file3 = new System.IO.FileInfo(APP_HELPER_CAP_PATH);
                FileVersionInfo version3 = FileVersionInfo.GetVersionInfo(APP_HELPER_CAP_PATH);
                writer.Write(file3.Name.PadRight(25));
                writer.Write(file3.CreationTime.ToString().PadRight(25));
                if (version3.FileVersion != null)
                    writer.WriteLine(version3.FileVersion.Replace(',', '.'));
                else
                    writer.WriteLine("Could not parse FileVersion");
            }
            else { 
                writer.WriteLine(String.Format("{0} not found.", "AppHelperCap.exe")); 
            }
            if (HAS_NETWORK_CAP)
            {
                FileInfo file4 = new System.IO.FileInfo(NETWORK_CAP_PATH);
                FileVersionInfo version4 = FileVersionInfo.GetVersionInfo(NETWORK_CAP_PATH);
                writer.Write(file4.Name.PadRight(25));
                writer.Write(file4.CreationTime.ToString().PadRight(25));                
                if (version4.FileVersion != null)
                    writer.WriteLine(version4.FileVersion.Replace(',', '.'));
                else
                    writer.WriteLine("Could not parse FileVersion");
            }
            else {
                writer.WriteLine(String.Format("{0} not found.", "NetworkCap.exe"));
            }

            // The section is built in a local writer and copied to Log in a single Write call.
            Log.Write(writer.ToString());
            writer.Flush();
        }//writeFusionInfoToLog

        /// <summary>
        /// Returns true only if all four files exist, but still sets the flag for each file it
        /// finds. An exception prints its message to the console and returns false, leaving any
        /// paths and flags already set in place.
        /// </summary>
        public static bool isFusionInstalled()
        {
            try
            {
                string CASL_PATH = String.Empty;
                bool successful = true;
                // Only top-level folders whose names start with "hpcustomcap" are examined. If
                // several folders match a prefix, the one enumerated last wins.
                string[] dirs = Directory.GetDirectories("C:\\Windows\\System32\\DriverStore\\FileRepository\\", "hpcustomcap*", SearchOption.TopDirectoryOnly);

                foreach (string dir in dirs)
                {
                    if (dir.StartsWith("C:\\Windows\\System32\\DriverStore\\FileRepository\\hpcustomcapdriver"))
                    {
                        CUSTOM_CAP_DRIVER_PATH = dir;
                    }
                    else if (dir.StartsWith("C:\\Windows\\System32\\DriverStore\\FileRepository\\hpcustomcapcomp"))
                    {
                        CASL_PATH = dir;
                    }
                }
                //Set paths
                CUSTOM_CAP_DRIVER_PATH = Path.Combine(CUSTOM_CAP_DRIVER_PATH, "x64\\hpcustomcapdriver.sys");
                // If no matching folder was found, the base is empty and Path.Combine yields a
                // relative "x64\..." path, which File.Exists resolves against the current
                // directory.
                SYS_INFO_CAP_PATH = Path.Combine(CASL_PATH, "x64\\SysInfoCap.exe");
                APP_HELPER_CAP_PATH = Path.Combine(CASL_PATH, "x64\\AppHelperCap.exe");
                NETWORK_CAP_PATH = Path.Combine(CASL_PATH, "x64\\NetworkCap.exe");


                //Check paths
                if (File.Exists(CUSTOM_CAP_DRIVER_PATH))
                    HAS_CUSTOM_CAP_DRIVER = true;
                else
                    successful = false;

                if (File.Exists(SYS_INFO_CAP_PATH))
                    HAS_SYS_INFO_CAP = true;
                else
                    successful = false;

                if (File.Exists(APP_HELPER_CAP_PATH))
                    HAS_APP_HELPER_CAP = true;
                else
                    successful = false;

                if (File.Exists(NETWORK_CAP_PATH))
                    HAS_NETWORK_CAP = true;
                else
                    successful = false;

                // Any single missing file makes the whole check fail, even though its siblings may
                // still be flagged as present.
                return successful;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }//isFusionInstalled

        /// <summary>
        /// Accepts either folder as long as all three files are in the same folder; for example, if
        /// s1 lacks Wireless.exe but s2 holds all three, the result is true.
        /// </summary>
        public static bool isCASLInstalled()
        {
            string s1 = "C:\\Program Files (x86)\\IXVEVO\\Shared";
            string s2 = "C:\\Program Files (x86)\\MellaDor\\Shared";

            try
            {
                // The braceless inner if is the body of the outer if, so s2 is checked only when
                // s1 is incomplete.
                if (!File.Exists(Path.Combine(s1, "CASLVer.exe")) ||
                    !File.Exists(Path.Combine(s1, "HPQWMIEX.exe")) ||
                    !File.Exists(Path.Combine(s1, "Wireless.exe")))
                    if (!File.Exists(Path.Combine(s2, "CASLVer.exe")) ||
                        !File.Exists(Path.Combine(s2, "HPQWMIEX.exe")) ||
                        !File.Exists(Path.Combine(s2, "Wireless.exe")))
                        return false;

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }//isCASLInstalled

        public static void writeCASLInfoToLog()
        {
            StringWriter writer = new StringWriter();
            writer.WriteLine();
            writer.WriteLine("[IXVEVO SW Framework]");
            writer.WriteLine("-----------------");

            try
            {
                string s1 = "C:\\Program Files (x86)\\IXVEVO\\Shared";
                string s2 = "C:\\Program Files (x86)\\MellaDor\\Shared";

                string s3 = Path.Combine(s1, "CASLVer.exe");
                // The folder is chosen by CASLVer.exe alone: if it exists in s1, all three rows
                // are read from s1, otherwise all three from s2.
                if (File.Exists(s3))
                {
                    FileInfo file = new System.IO.FileInfo(s3);
                    FileVersionInfo version = FileVersionInfo.GetVersionInfo(s3);
                    writer.Write(file.Name.PadRight(25));
                    writer.Write(file.CreationTime.ToString().PadRight(25));

                    if (version.FileVersion != null)
                        writer.WriteLine(version.FileVersion.Replace(',', '.'));
                    else
                        writer.WriteLine("Could not parse FileVersion");


                    // The other two files are not checked for existence. If one is missing,
                    // GetVersionInfo throws, the catch prints to the console, and nothing from
                    // this section reaches Log.
                    s3 = Path.Combine(s1, "HPQWMIEX.exe");
                    file = new System.IO.FileInfo(s3);
                    version = FileVersionInfo.GetVersionInfo(s3);
                    writer.Write(file.Name.PadRight(25));
                    writer.Write(file.CreationTime.ToString().PadRight(25));

                    if (version.FileVersion != null)
                        writer.WriteLine(version.FileVersion.Replace(',', '.'));
                    else
                        writer.WriteLine("Could not parse FileVersion");

                    s3 = Path.Combine(s1, "Wireless.exe");
                    file = new System.IO.FileInfo(s3);
                    version = FileVersionInfo.GetVersionInfo(s3);
                    writer.Write(file.Name.PadRight(25));
                    writer.Write(file.CreationTime.ToString().PadRight(25));

                    if (version.FileVersion != null)
                        writer.WriteLine(version.FileVersion.Replace(',', '.'));
                    else
                        writer.WriteLine("Could not parse FileVersion");
                }
                else
                {
                    s3 = Path.Combine(s2, "CASLVer.exe");
                    FileInfo file = new System.IO.FileInfo(s3);
                    FileVersionInfo version = FileVersionInfo.GetVersionInfo(s3);
                    writer.Write(file.Name.PadRight(25));
                    writer.Write(file.CreationTime.ToString().PadRight(25));

                    if (version.FileVersion != null)
                        writer.WriteLine(version.FileVersion.Replace(',', '.'));
                    else
                        writer.WriteLine("Could not parse FileVersion");

                    s3 = Path.Combine(s2, "HPQWMIEX.exe");
                    file = new System.IO.FileInfo(s3);
                    version = FileVersionInfo.GetVersionInfo(s3);
                    writer.Write(file.Name.PadRight(25));
                    writer.Write(file.CreationTime.ToString().PadRight(25));

                    if (version.FileVersion != null)
                        writer.WriteLine(version.FileVersion.Replace(',', '.'));
                    else
                        writer.WriteLine("Could not parse FileVersion");

                    s3 = Path.Combine(s2, "Wireless.exe");
                    file = new System.IO.FileInfo(s3);
                    version = FileVersionInfo.GetVersionInfo(s3);
                    writer.Write(file.Name.PadRight(25));
                    writer.Write(file.CreationTime.ToString().PadRight(25));

                    if (version.FileVersion != null)
                        writer.WriteLine(version.FileVersion.Replace(',', '.'));
                    else
                        writer.WriteLine("Could not parse FileVersion");
                }
                writer.WriteLine("");
                Log.Write(writer.ToString());
            }
            catch (Exception ex)
            {
                // Errors go to the console rather than Log, because Log.Write sits inside the try
                // and is skipped when an exception occurs.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                //Clean up writer
                writer.Flush();
                // Runs whether or not an exception occurred, so the local writer is always closed.
                writer.Close();
            }
        }//writeCASLInfoToLog

        /// <summary>
        /// Returns true only after the installer file has been found, started and waited on. The
        /// installer's own exit code is not checked.
        /// </summary>
        public static bool installCASL()
        {
            Console.WriteLine("IXVEVO SW Framework not detected - required to run IXVEVO Battery Check. Do you want to install it? (yes/no)");
            string response = String.Empty;
            // With the "UI" setting on, it returns false without reading input, although the
            // prompt has already been printed.
            if (Util.GetBoolConfigSetting("UI"))
            {
                return false;
            }
            do
            {
                // A null from ReadLine, such as at end of redirected input, counts as "no".
                // Answers are compared in lower case, and any other answer repeats the prompt.
                response = Console.ReadLine() ?? "no";
                if (response.ToLower() == "yes")
                {
                    Console.WriteLine("Attempting to install IXVEVO SW Framework. Installer will launch in new window...");
                    break;
                }
                else if (response.ToLower() == "no")
                {
                    Console.WriteLine("IXVEVO SW Framework will not be installed and Battery Test will not run. Continuing...");
                    return false;
                }
            } while ((response.ToLower() != "yes") && (response.ToLower() != "no"));

            try
            {
                WebDownloader webDownloader = new WebDownloader("https://downloads.example/softpaq/CASLSetup.exe", "CASLSetup.exe", "", "");
                webDownloader.Run();
                string installerPath = "CASLSetup.exe";
                // The installer is run only if the download left the file in the current
                // directory; otherwise the method falls through and returns false.
                if (File.Exists((Path.Combine(Environment.CurrentDirectory, installerPath))))
                {
                    Process p = new Process()
                    {
                        StartInfo =
                        {
                            FileName = installerPath,
                            RedirectStandardOutput = false
                        },
                    };
                    p.Start();
                    // Waits with no time limit, so this call blocks until the installer exits.
                    p.WaitForExit();

                    if (File.Exists(installerPath))
                    {
                        // Attributes are reset to Normal first so that a read-only flag does not
                        // stop File.Delete.
                        File.SetAttributes(installerPath, FileAttributes.Normal);
                        File.Delete(installerPath);
                    }
                    return true; //Success
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return false;
        }//installCASL
    }//HPFramework
}
