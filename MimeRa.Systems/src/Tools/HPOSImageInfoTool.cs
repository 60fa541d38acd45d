/*
 * Gathers evidence of how an HP machine's preinstalled Windows image was built and returns it as
 * the tool's log text. After confirming an HP machine, it classifies the image from the OEM
 * registry key or the osit folder. It then reads the BIOS Feature Byte through PowerShell for
 * image type codes, dumps known SYSTEM.SAV files and lists the SYSTEM.SAV and Recovery folders.
 * All of this goes into a local StringWriter that is copied to Log in one step. RunToGetRegValues
 * then appends the HPInc registry dump under its own subheading.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Describes how the preinstalled image was built from SYSTEM.SAV marker files, the OEM
    /// registry key, the BIOS Feature Byte and the HPInc registry values.
    /// </summary>
    public class HPOSImageInfoTool : BaseTool, IHPOSImageInfoTool
    {
        private readonly ILogger<HPOSImageInfoTool> _logger;
        public string BatchId { get; set; }

        /// <summary>
        /// The name "Image" goes to the base, and the bundled files are extracted as soon as the
        /// instance is built; Dispose clears them again.
        /// </summary>
        public HPOSImageInfoTool(IToolResult toolResult, ILogger<HPOSImageInfoTool> logger) : base("Image", toolResult)
        {
            ExtractFiles();
            _logger = logger;
            IsHPSpecific = true;
        }

        public override IToolResult Run()
        {

            try
            {
                // Item1 says whether this is an HP machine, and Item2 holds the message to print
                // when it is not.
                var hpsreocrdResult = Util.IsHPComputer(eg);
                bool isHPComputer = hpsreocrdResult.Item1;
                string noHPMessage = hpsreocrdResult.Item2;

                // On a non-HP machine the result is eg's text rather than Log's, and none of the
                // image checks or the registry dump run.
                if (!isHPComputer)
                {
                    eg.WriteLine(noHPMessage);
                    toolResult.Result = eg.ToString();
                    toolResult.SubHeaders = subheader;
                    return toolResult;
                }

                // Each path here is later read whole into the output when present, or reported as
                // missing; proteus.flg is also checked on its own for the SKU message.
                List<string> commonFilesToCollect = new List<string>()
                {
                    @"C:\SYSTEM.SAV\info.bom",
                    @"C:\SYSTEM.SAV\CTO.TXT",
                    @"C:\SYSTEM.SAV\CTOHW.TXT",
                    @"C:\SYSTEM.SAV\cpqdl.ini",
                    @"C:\SYSTEM.SAV\flags\proteus.flg",
                    @"C:\SYSTEM.SAV\logs\ImageBuilderReport.html",
                    @"C:\SYSTEM.SAV\logs\ImagePostProcessingReport.html",
                    @"C:\SYSTEM.SAV\logs\ReportDevices.xml",
                    @"C:\SYSTEM.SAV\logs\PSDrivers_list.csv"
               };

                // sw holds the image description and reaches Log only once, after the Recovery
                // listing. An exception before that point means nothing written to sw appears in
                // the result.
                StringWriter sw = new StringWriter();
                string listOfFiles = string.Empty;

                bool fileFound = false;

                //Check for the presence of the Proshs Logs Registry
                bool hpHwes = false;
                // Any exception while opening or reading the OEM key leaves hpHwes false, so the
                // classification falls through to the osit folder checks.
                try
                {
                    using RegistryKey r = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\OEM");
                    if (r != null)
                    {
                        string BuildDate = string.Empty; 
                        string BuildID = string.Empty;  
                        string BuildManufacturer = string.Empty;
                        string BuildName = string.Empty; 
                        string BuildOS = string.Empty; 
                        string BuildServicePack = string.Empty; 
                        string BuildVersion = string.Empty;

                        // Each value is read on its own, so one failing read leaves only that
                        // field empty. Convert.ToString turns a missing (null) value into an empty
                        // string, which keeps BuildDate empty when the value is absent.
                        try { BuildDate = Convert.ToString(r.GetValue("BuildDate")); } catch { }
                        try { BuildID = Convert.ToString(r.GetValue("BuildID")); } catch { }
                        try { BuildManufacturer = Convert.ToString(r.GetValue("BuildManufacturer")); } catch { }
                        try { BuildName = Convert.ToString(r.GetValue("BuildName")); } catch { }
                        try { BuildOS = Convert.ToString(r.GetValue("BuildOS")); } catch { }
                        try { BuildServicePack = Convert.ToString(r.GetValue("BuildServicePack")); } catch { }
                        try { BuildVersion = Convert.ToString(r.GetValue("BuildVersion")); } catch { }
                        // Only a non-empty BuildDate marks the image as modern; the other values
                        // are read but not used.
                        if (BuildDate != string.Empty)
                        {
                            hpHwes = true;
                        }

                    }
                }
                catch { hpHwes = false; }


                // The checks run in order, and the OEM registry result takes priority over the
                // osit folder checks.
                if (hpHwes)
                {
                    sw.WriteLine("This is an HP ProSvs Modern Image.");
                
                } 
                else if (Directory.Exists(@"C:\System.sav\logs\osit"))
                {
                    sw.WriteLine(@"The folder C:\System.sav\logs\osit exists");

                    // Once the osit folder is found, install_fpp.log decides between a
                    // preinstalled image and a cloud recovered one.
                    if (File.Exists(@"C:\System.sav\logs\install_fpp.log"))
                    {
                        sw.WriteLine(@"The file C:\System.sav\logs\install_fpp.log exists");
                        sw.WriteLine(@"This is an HP preinstalled image or a Modern Managed Device built from an HP preinstalled image.");
                    }
                    else
                    {
                        sw.WriteLine(@"This is an HP cloud recovered image.");
                    }
                }
                else
                {
                    sw.WriteLine(@"The folder C:\System.sav\logs\osit was not found, so this is most likley not a HP preinstalled image, or cloud recovery image.");
                }

                // fileFound only adds the proteus.flg sentence to the Feature Byte message, and it
                // has no effect when neither byte code is found.
                fileFound = false;
                if (File.Exists(@"C:\SYSTEM.SAV\flags\proteus.flg"))
                {
                    fileFound = true; 
                }
                else
                {
                    fileFound =  false;
                }

                StringWriter output = new StringWriter();                
                // The return value of the PowerShell call is not checked; whatever text it writes
                // to output is searched below.
                Util.RunPowershellCmd1(@"Get-WmiObject -Namespace root/hp/instrumentedBIOS -Class hp_biosSetting | Where-Object Name -eq 'Feature Byte' | Select-Object Value | ft -hide ", output);
            
                string message = string.Empty;

                // Line breaks are removed so that the byte codes are searched across the whole
                // output.
                string str = output.ToString().Replace("\r", "").Replace("\n", "");

                bool found_eM = false;
                bool found_bh = false;

                // Contains is an ordinal, case-sensitive substring test over the whole flattened
                // text, so "eM" anywhere in the value counts while "EM" does not.
                if (str.Contains("eM"))
                {
                    found_eM = true;
                }
                if (str.Contains("bh"))
                {
                    found_bh = true;
                }

               string message2 = string.Empty;
                // When both codes are present, eM takes priority; with neither, the message stays
                // empty.
                if (found_eM)
                {
                    message2 = "'eM' byte code is present. The OS is Corporate Ready image. " + Environment.NewLine;
                    if (fileFound)
                    {
                        message2 += "'c:\\system.sav\\flag\\proteus.flg' file found , not a CS(Customer Solution) sku.";
                    }
                }
                else if (found_bh)
                {
                    message2 = "'bh' byte code is present. The OS is Full/Premier image. " + Environment.NewLine;
                    if (fileFound)
                    {
                        message2 += "'c:\\system.sav\\flag\\proteus.flg' file found , not a CS(Customer Solution) sku."; 
                    }
                }

                commonFilesToCollect.ForEach(fileToCheck =>
                {
                    sw.WriteLine("Checking for the presence of {0} to determine if this an an HP OS Image.", fileToCheck);

                    var fileInfo = new FileInfo(fileToCheck);
                    if (fileInfo.Exists)
                    {
                        sw.WriteLine(File.ReadAllText(fileToCheck));
                    }
                    else
                    {
                        sw.WriteLine("No {0} file found indicating this is an HP OS Image.", fileToCheck);
                    }
                });
                
                // Only the FromPath column of the engineering reports table is used, to match
                // against each line of the SYSTEM.SAV listing below.
                IEnumerable<string> engineeringLogPaths = EngineeringReportsCollector.GetEngineeringReportsCollectionTable().Select(row => row.FromPath);
                sw.WriteLine();
                sw.WriteLine(message2);
                sw.WriteLine();
                sw.WriteLine("Contents of c:\\system.sav:");

                using Process proc = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "cmd.exe";
                // /s recurses into subfolders and /b prints one full path per line, which is the
                // form the comparison with FromPath needs.
                startInfo.Arguments = string.Format(@"/c ""{0}""", "dir c:\\system.sav /s /b");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Output is redirected so the listing can be read line by line here instead of
                // going to a console window.
                startInfo.RedirectStandardOutput = true;
                proc.StartInfo = startInfo;
                proc.Start();

                // A do-while reads at least one line even if the listing is empty, and that line
                // can be null.
                do
                {
                    String filepath = proc.StandardOutput.ReadLine();
                     
                        // Every line read is written as is, including a null read from an empty
                        // listing, which writes just a line break.
                        sw.WriteLine(filepath);
                    // Paths that are also collected as engineering reports get a note pointing to
                    // where they were stored in the archive.
                    if (engineeringLogPaths.ToList().FindIndex((collectedPath) => { return collectedPath.Equals(filepath, StringComparison.OrdinalIgnoreCase); }) != -1)
                    {
                        // The test is case-sensitive. C:\system.sav\logs\ReportDevices.xml gives
                        // the annotation "System Logs\PreinstallLogs\ReportDevices.xml", while
                        // C:\SYSTEM.SAV\logs\ReportDevices.xml gives "System
                        // Logs\Preinstall\ReportDevices.xml". A null line never matches FromPath,
                        // so it never gets here.
                        var log = filepath.Contains("system.sav\\logs") ? "Logs" : string.Empty;
                        sw.WriteLine(Util.CreateRelatedFileAnnotation(string.Format(@"System Logs\Preinstall{0}\{1}", log, Path.GetFileName(filepath))));
                    }

                }
                while (!proc.StandardOutput.EndOfStream);
                // Waiting only after stdout has been read to its end keeps the child process from
                // blocking on a full output pipe.
                proc.WaitForExit();

                sw.WriteLine();
                sw.WriteLine("Contents of c:\\Recovery:");
                Util.ExecuteProcess("cmd.exe", "/c dir c:\\recovery /s /b", sw);

                // Copying sw before the registry dump keeps the image description ahead of the
                // [Image SKU Detection] section in Log.
                Log.WriteLine(sw.ToString());

                //Starting the resigscript 
                RunToGetRegValues();

            }
            catch (Exception ex)
            {
                // The exception is written to Log, and the method still returns a result built
                // from whatever Log holds at that point.
                Log.WriteLine(ex);
            }

            // Returns the Log text rather than sw; sw is written into Log only after the listings
            // are done.
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = subheader;
            return toolResult;
        }

        /// <summary>
        /// Dumps the values of HKLM\SOFTWARE\HPInc and of each subkey; kinds other than Binary,
        /// DWord and String print "unable to parse".
        /// </summary>
        public void RunToGetRegValues()
        {
            try
            {
                StringWriter sw = new StringWriter();
                // The format string has no placeholder, so regPath is simply SOFTWARE\HPInc.
                string regPath = string.Format(@"SOFTWARE\HPInc", string.Empty);

                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regPath))
                {
                    // If the HPInc key is missing nothing is written, so the length test below
                    // fails and no section is added.
                    if (regKey != null)
                    {
                        foreach (string name in regKey.GetValueNames())
                        {
                            try
                            {
                                // GetValueKind is queried again for each check. A read or cast
                                // that throws skips only this value after logging it, and the loop
                                // goes on to the next name.
                                string nameValue = "unable to parse";

                                if (regKey.GetValueKind(name).ToString().Equals("Binary"))
                                {
                                    nameValue = Util.ConvertFormatBinaryByteArray((Byte[])regKey.GetValue(name));
                                }
                                if (regKey.GetValueKind(name).ToString().Equals("DWord"))
                                {
                                    nameValue = ((Int32)regKey.GetValue(name)).ToString();
                                }
                                if (regKey.GetValueKind(name).ToString().Equals("String"))
                                {
                                    nameValue = (string)regKey.GetValue(name);
                                }
                                // The name is left-aligned in 25 characters, so "Version" is
                                // followed by 18 spaces before its value. A longer name is not cut
                                // and pushes the value to the right.
                                sw.WriteLine($"{name, -25} {nameValue}");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.ToString());
                                _logger.LogError(ex, "");
                            }

                        }

                        sw.WriteLine();
                        foreach (var subKeyName in regKey.GetSubKeyNames())
                        {
                            // Each subkey gets its own block headed "Appx - " and the subkey name.
                            // The underline is as long as the name plus three, for example six
                            // dashes for "Foo".
                            sw.WriteLine($"{"Appx"} - {subKeyName}");
                            sw.WriteLine(new String('-', subKeyName.Length + 3));
                            using var subKey = regKey.OpenSubKey(subKeyName);
                            // A subkey that cannot be opened gives null, and the empty array makes
                            // its block print only the header, the underline and a blank line.
                            foreach (string name in subKey?.GetValueNames() ?? Array.Empty<string>())
                            {
                                try
                                {

                                    string nameValue = "unable to parse";
                                    if (subKey.GetValueKind(name).ToString().Equals("Binary"))
                                    {
                                        nameValue = Util.ConvertFormatBinaryByteArray((Byte[])subKey.GetValue(name));
                                    }
                                    if (subKey.GetValueKind(name).ToString().Equals("DWord"))
                                    {
                                        nameValue = ((Int32)subKey.GetValue(name)).ToString();
                                    }
                                    if (subKey.GetValueKind(name).ToString().Equals("String"))
                                    {
                                        nameValue = (string)subKey.GetValue(name);
                                    }

                                    sw.WriteLine($"{name, -25} {nameValue}");
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.ToString());
                                    _logger.LogError(ex, "");
                                }
                            }
                            sw.WriteLine();
                        }

                    }

                }
                // Writes the section and replaces any earlier subheadings only when the dump holds
                // more than five non-blank characters.
                if (sw.ToString().Trim().Length > 5)
                {
                    subheader= new List<string>();
                    AddSubheading("[Image SKU Detection]");
                    Log.WriteLine("[Image SKU Detection]");
                    Log.WriteLine(sw.ToString());
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Removes the files that the constructor extracted.
        /// </summary>
        public void Dispose()
        {
            ClearExtractFiles();
        }
    }
}
