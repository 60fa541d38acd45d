/*
 * Extracts an embedded copy of the RWEverything utility, chosen by Program.gsOSArchitecture, into
 * a folder beside the executable. It runs the utility with several /command arguments and appends
 * the captured output to the results file named by Program.sFileResults. Run is the entry point:
 * Unpack fills rwPath and rwFiles, and then probes read an embedded-controller byte and a dock
 * port before PCI, SMBIOS and ACPI data are dumped. CleanupRWE deletes the files Unpack recorded
 * unless Program.bLeaveRWE is set. The dock probe also sets the shared flag
 * Program.bUltraSlimDocDetected.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Management;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    class RWEverything
    {
        /// <summary>
        /// Full paths of each file Unpack extracted; CleanupRWE deletes only these before removing
        /// rwPath with a non-recursive Directory.Delete, which needs the folder to be empty by
        /// then.
        /// </summary>
        List<string> rwFiles = new List<string>();
        string rwPath = string.Empty;

        /// <summary>
        /// Holds the last dock state found by IsUSDDocked and starts false; it keeps its previous
        /// value when no decisive port line is seen.
        /// </summary>
        public bool isDocked = false;

        public void Run()
        {
            string rwinitPath = string.Empty;

            // Unpack RWEverything
            Unpack(out rwinitPath);

            // Actual Path
            string rwPathExe = Path.Combine(rwinitPath, "rw.exe");

            Console.WriteLine(" Running RWE - Read Write Everything Utility, please wait... ");

            // File.AppendText creates the results file if it is missing; the finally below closes
            // it even when a probe throws.
            StreamWriter stream = File.AppendText(Program.sFileResults);
            try
            {
                //Write the header in log file
                stream.WriteLine("[RWEverything]");
                stream.WriteLine("--------------");
               
                //Get the AC Adapter size
                
                
                int adapterSize = 0;
                // On a workstation flagged as bad, the EC byte, dock and PCI tree probes are
                // skipped, and only PCI resources, SMBIOS and ACPI are gathered.
                if (Program.isBadWorkstation == false)
                {
                    adapterSize = GetApproximateACAdapterSize(rwPathExe);

                    // Zero means the byte line was not found or not parsed, so nothing is written
                    // for it.
                    if (adapterSize > 0)
                    {
                        stream.WriteLine("A\\C adapter size = {0}W", adapterSize);
                        stream.WriteLine();
                    }
                    stream.Flush();

                    // Check if docked
                    Program.bUltraSlimDocDetected = IsUSDDocked(rwPathExe);
                    if (Program.bUltraSlimDocDetected == true)
                    {
                        stream.WriteLine("Ultra-slim dock was detected.");
                    }
                    else
                    {
                        stream.WriteLine("Ultra-slim dock not detected.");
                    }
                    stream.Flush();

                    //Get the PCI Tree
                    stream.WriteLine(" [PCI Tree]");
                    stream.WriteLine(" ----------");
                    Util.ExecuteProcess(rwPathExe, "/command=PCITREE /stdout", stream);
                    stream.Flush();
                }
                //Get the PCI Resources
                stream.WriteLine(" [PCI Resources]");
                stream.WriteLine(" ---------------");
                Util.ExecuteProcess(rwPathExe, "/command=PCIRES /stdout", stream);
                stream.Flush();

                //Get the SMBIOS content
                stream.WriteLine(" [SMBIOS]");
                stream.WriteLine(" --------");
                Util.ExecuteProcess(rwPathExe, "/command=SMBIOS /stdout", stream);
               
                stream.Flush();
                
                // Get ACPI table
                StreamWriter acpiSw = new StreamWriter("RWE_ACPI.log", false);
                try
                {
                    acpiSw.WriteLine(" [ACPI Table]");
                    acpiSw.WriteLine(" --------");
                    Util.ExecuteProcess(rwPathExe, "/command=\"ACPI Dump\" /stdout", acpiSw);
                }
                finally
                {
                    acpiSw.Close();
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(" RWE problem - " + e.Message);
            }
            finally
            {
                stream.Close();
            }
            // Cleanup runs after the results stream is closed, and also after a caught probe
            // failure.
            if ((!Program.bLeaveRWE))
            {
                CleanupRWE();
            }
        }

        /// <summary>
        /// Extracts every manifest resource starting with the architecture prefix, plus those under
        /// the Config prefix, into an RWEverything folder next to the executing assembly. Each
        /// written path is recorded in rwFiles, and rwPath is set for later cleanup.
        /// </summary>
        private void Unpack(out string path)
        {
            Assembly assem = Assembly.GetExecutingAssembly();
            string[] names = assem.GetManifestResourceNames();

            // Create the RWEverything folder in the directory where the MimeRa executable is located
            // just to be consistent with this for New/Old MimeRa version.
            path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "RWEverything");

            string prefix = string.Empty;
            if (Program.gsOSArchitecture == "32")
                prefix = "MimeRa.RWEverything.Win32";
            else if (Program.gsOSArchitecture == "64")
                prefix = "MimeRa.RWEverything.Win64";

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            rwPath = path;

            string name = string.Empty;
            string fullname = string.Empty;
            foreach (string n in names)
            {
                if (n.StartsWith(prefix))
                {
                    // Skips the prefix and its separating dot: with prefix
                    // "MimeRa.RWEverything.Win64", the resource "MimeRa.RWEverything.Win64.rw.exe"
                    // is written as "rw.exe".
                    name = n.Substring(prefix.Length + 1, n.Length - prefix.Length - 1);
                    fullname = Path.Combine(path, name);
                    Util.ExtractEmbeddedResource(n, fullname);
                    rwFiles.Add(fullname);
                }
                else if (n.StartsWith("MimeRa.RWEverything.Config"))
                {
                    // 27 is the length of "MimeRa.RWEverything.Config" plus its trailing dot.
                    name = n.Substring(27, n.Length - 27);
                    fullname = Path.Combine(path, name);
                    Util.ExtractEmbeddedResource(n, fullname);
                    rwFiles.Add(fullname);
                }

            }
        }

        private void CleanupRWE()
        {
            foreach (string filename in rwFiles)
            {
                if (System.IO.File.Exists(filename))
                    System.IO.File.Delete(filename);
            }

            if (Directory.Exists(rwPath))
                Directory.Delete(rwPath);

        }

        /// <summary>
        /// Has the tool read embedded-controller byte 0xBA and parses the last two characters of
        /// the matching line as hex; for a line ending "0x2F" that gives 0x2F = 47. Returns 0 when
        /// no line matches or the parse throws, and the first successful parse wins.
        /// </summary>
        private int GetApproximateACAdapterSize(string rwExePath)
        {
            int adapterSize = 0;

            // Get to the 0xBA EC byte report
            StringWriter sw = new StringWriter();
            Util.ExecuteProcess(rwExePath, "/command=\"REC 0xBA\" /stdout", sw);
            string output = sw.ToString();

            //Look for the right line: " Read EC Byte 0xBA 0x2F"
            string[] words = output.Split('\r');
            foreach (string word in words)
            {
                if (word.Contains("Read EC Byte 0xBA"))
                {
                    try
                    {
                        adapterSize = Convert.ToInt32(word.Substring(word.Length - 2, 2), 16);
                        break;
                    }
                    catch (Exception)
                    {

                    }
                }

            }

            return adapterSize;
        }

        private bool IsUSDDocked(string rwExePath)
        {
            // Set the controller port for the port to read
            // MH2013 AMD Orchid has different USD Legacy indicator port.
            StringWriter sw = new StringWriter();
            // Program.isKitKat selects which I/O port the tool reads; all other machines read port
            // 0x090b.
            if (Program.isKitKat)
            {
                Util.ExecuteProcess(rwExePath, "/command=\"I 0x0A4b\" /stdout", sw);
            }
            else
            {
                Util.ExecuteProcess(rwExePath, "/command=\"I 0x090b\" /stdout", sw);
            }

            string output = sw.ToString();

            //Look for the right line: "In Port 0x0030 = 0x0"
            string[] words = output.Split('\r');
            foreach (string word in words)
            {
                // A port line ending "0x00" means docked and one ending "0x40" means not docked,
                // and the first such line decides. Any other value leaves isDocked unchanged.
                if (word.StartsWith("In Port 0x"))
                {
                    if (word.EndsWith("0x00"))
                    {
                        isDocked = true;
                        break;
                    }
                    else if (word.EndsWith("0x40"))
                    {
                        isDocked = false;
                        break;
                    }
                }
            }

            return isDocked;
        }
    }
}
