/*
 * Gathers power and battery diagnostics into the shared Log and the archive, under the batch named
 * by BatchId. The constructor extracts the tool's bundled files, and Dispose removes them. Run
 * first writes two readings obtained through PrivateWMI, then checks Win32_Battery. Only when a
 * battery is reported does it add the battery test, the WMI battery listing, a powercfg battery
 * report and an export of each listed power plan. It then runs RunPowerCfg. Each powercfg call
 * sets the inherited FilePath, Arguments, Timeout and OutputTextWriter properties, calls base.Run
 * and reads the output from OutputTextWriter. Any property not reset before a call keeps its
 * earlier value.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MimeRa.Systems.Tools
{
    public class PowerInfoTool : CommandLineExe, IPowerInfoTool, IDisposable
    {
        private readonly IArchive archive;
        public string BatchId { get; set; }
        /// <summary>
        /// Extraction happens at construction; Dispose is the matching cleanup through
        /// ClearExtractFiles.
        /// </summary>
        public PowerInfoTool(IArchive archive, IToolResult toolResult) : base("POWER", toolResult)
        {
            base.ExtractFiles();
            this.archive = archive;
        }
        public void Dispose() { base.ClearExtractFiles(); }
        private readonly ILogger<PowerInfoTool> _logger;
        /// <summary>
        /// Each section has its own try so that a failure in the PrivateWMI readings does not stop
        /// the battery and powercfg sections. The Log text is returned in toolResult.
        /// </summary>
        public override IToolResult Run()
        {
            // Built from the system folder, for example C:\Windows\System32\powercfg.exe on a
            // default install.
            string exeFullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe");

            try
            {
                Log.WriteLine(GetACPowerDetails());
                Log.WriteLine(GetECShutDownDetails());
            }
            catch { }

            // battery information
            try
            {
                var batteryStatusResults = GetWMIBatteryStatus();
                // Without a battery, only "No battery found" is written, and the flow goes on to
                // RunPowerCfg.
                if (BatteryFound(batteryStatusResults))
                {
                    AddSubheading("[Battery]");
                    Log.WriteLine("[Battery]");

                    // if IXVEVO computer > include IXVEVO Battery Test Results
                    if (Util.IsHPComputer(Log).Item1)
                    {
                        // Created only when the first tuple item from Util.IsHPComputer is true;
                        // its files are extracted before the test and cleared after it, inside
                        // this block.
                        BatteryTest batteryTest = new(archive, BatchId, toolResult);
                        batteryTest.ExtractFiles();

                        AddSubheading("[IXVEVO Battery Test Results]");
                        Log.WriteLine(batteryStatusResults);
                        Log.WriteLine(batteryTest.RunHPBatteryTest());

                        batteryTest.ClearExtractFiles();
                    }

                    Log.WriteLine(GetWMIBatteryInfo());

                    // powercfg battery report
                    Log.WriteLine("[PowerCfg - Battery Report]");
                    // powercfg writes the HTML report to this file in toolPath; 14 is passed as
                    // the /duration value.
                    string outputPath = Path.Combine(toolPath, "battery-report.html");
                    OutputTextWriter = new StringWriter();
                    // Sets CommandLineLog to Log; the later calls in this method keep that
                    // setting.
                    CommandLineLog = Log; 
                    FilePath = exeFullPath;
                    Arguments = string.Format("/BATTERYREPORT /duration 14 /OUTPUT \"{0}\"", outputPath);
                    Timeout = 60 * 1000;
                    base.Run();
                    Log.WriteLine(OutputTextWriter.ToString());
                    OutputTextWriter.Flush();

                    // The file is archived only if powercfg created it; the annotation names it
                    // relative to the POWER folder.
                    if (File.Exists(outputPath))
                    {
                        archive.AddFile(BatchId, outputPath, CommandName, Log, toolResult);
                        Log.WriteLine(Util.CreateRelatedFileAnnotation(@"POWER\battery-report.html"));
                        Log.WriteLine(string.Empty);
                    }

                    // Add Power Save Files - exporting to .pow file encodes settings and user data as per MSFT article:
                    // https://docs.microsoft.com/en-us/windows-hardware/customize/power-settings/powercfg-command-line-options
                    // #BKMK_exp_import_export_a_power_plan_and_user_data 
                    StringWriter powerCfgResults = new StringWriter();
                    try
                    {
                        Log.WriteLine("[PowerCfg - Power Report]");
                        FilePath = exeFullPath;
                        OutputTextWriter = powerCfgResults;
                        Arguments = string.Format(" /list ");
                        Timeout = 60 * 1000;
                        base.Run();

                        Log.WriteLine(OutputTextWriter.ToString());
                        OutputTextWriter.Flush();

                        //  Determine number of saved power plan(s) i.e. FileName
                        string[] powerCfgResult = powerCfgResults.ToString().Split(new string[] { "Power Scheme GUID:" }, StringSplitOptions.RemoveEmptyEntries);

                        // At least two parts are needed: the header plus one scheme.
                        if (powerCfgResult.Length >= 2)
                        {
                            for (int i = 1; i < powerCfgResult.Length; i++)
                            {
                                // Splitting on spaces puts the GUID first, and the rest is
                                // rejoined as the description with line breaks and parentheses
                                // removed. For example, "A (Balanced) *" gives GUID "A" and
                                // description "Balanced *".
                                string[] results = powerCfgResult[i].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                                string GUID = results[0].Trim();
                                string description = String.Join(" ", results.Skip(1).ToArray());
                                description = description.Replace(Environment.NewLine, "").Replace("(", "").Replace(")", "");


                                // For example, the first and second plans become MyPowerPlan_1.pow
                                // and MyPowerPlan_2.pow.
                                string FileName = string.Format("MyPowerPlan_{0}.pow", i.ToString()); // file name just needs to be unique
                                Log.WriteLine($"GUID: [{GUID}] - {description} - FileName: {FileName}");

                                FilePath = exeFullPath;
                                string powFilePath = Path.Combine(toolPath, FileName);
                                OutputTextWriter = new StringWriter();
                                // Exports the scheme with this GUID into toolPath; a fresh writer
                                // keeps this export's output apart from the /list text already
                                // parsed.
                                Arguments = string.Format(" -export \"{0}\" {1} ", powFilePath, GUID);
                                Timeout = 60 * 1000;
                                base.Run();

                                Log.WriteLine(OutputTextWriter.ToString());
                                OutputTextWriter.Flush();

                                if (File.Exists(powFilePath))
                                {
                                    archive.AddFile(BatchId, powFilePath, commandName, Log, toolResult);
                                    Log.WriteLine(Util.CreateRelatedFileAnnotation(@"POWER\" + FileName));
                                    Log.WriteLine(string.Empty);
                                }
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        Log.WriteLine(exp);
                    }
                }
                else
                {
                    Log.WriteLine("No battery found");
                }


                // Runs after the battery branch whether or not a battery was found. It is skipped
                // if that branch throws outside its inner try.
                Log.WriteLine(RunPowerCfg());
            }
            catch (Exception exp)
            {
                Log.WriteLine(exp);
            }


            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = ee;
            return toolResult;
        }

        // battery status from Win32_Battery
        private string GetWMIBatteryStatus()
        {
            // Index 2 of the returned array is compared as the build number. Up to 19042 the WMIC
            // wrapper is used, and later builds query through PowerShell. For example, build 19041
            // takes the WMIC path and 22631 the PowerShell path.
            int[] sysVersion = Util.GetOSVersion_1(Log);
            StringWriter stringWriter = new StringWriter();

            if (sysVersion[2] <= 19042)
            {
                // Build 20H2 and below => run WMIC
                StringWriter tempStringWriter = new StringWriter();
                WMIC wmi = new WMIC(tempStringWriter);
                wmi.Path = "Win32_Battery";
                wmi.Fields = "BatteryStatus";
                wmi.Format = WMICFormat.LIST;
                wmi.Run();

                // Both the text written to the temporary writer and wmi.Results go into the
                // returned string, and BatteryFound searches all of it.
                stringWriter.WriteLine(tempStringWriter.ToString());
                stringWriter.WriteLine(wmi.Results);
            }
            else
            {
                // Newer builds => run powershell
                Util.RunPowershellCmd("Get-WmiObject -class Win32_Battery | Select-Object BatteryStatus | Format-List", stringWriter);
            }
            return stringWriter.ToString();
        }

        /// <summary>
        /// Case-insensitive containment check through ToLower. Output containing "BatteryStatus :
        /// 2" matches, and so does a line naming the property with no value; empty output returns
        /// false.
        /// </summary>
        private bool BatteryFound(string batteryStatusResults)
        {
            return batteryStatusResults.ToLower().Contains("batterystatus");
        }

        // battery status through powershell
        private string GetWMIBatteryInfo()
        {
            // Registers its subheading and returns the PowerShell Win32_Battery listing as text;
            // an exception is written into the returned text instead of thrown.
            StringWriter stringWriter = new StringWriter();
            try
            {
                AddSubheading("[WMI Battery Info]");
                stringWriter.WriteLine("[WMI Battery Info]\n");

                Util.RunPowershellCmd("Get-WmiObject -class Win32_Battery -namespace root\\CIMV2 | Select-Object BatteryStatus | Format-List", stringWriter);

                stringWriter.WriteLine();
            }
            catch (Exception e)
            {
                stringWriter.WriteLine(e);
            }
            return stringWriter.ToString();
        }
        /// <summary>
        /// Writes straight into Log and archives report files. The return value is always an empty
        /// string, so the caller's Log.WriteLine adds only a line break. Calls run in a fixed
        /// order: sleep states, sleep study report, scheme list, active scheme contents, energy
        /// report, usage export, wake-capable devices and wake-armed devices. The first exception
        /// stops the rest and is logged.
        /// </summary>
        public string RunPowerCfg()
        {
            try
            {
                AddSubheading("[PowerCfg - List Available Sleep States]");
                Log.WriteLine("[PowerCfg - List Available Sleep States]");

                CommandLineLog = Log;
                OutputTextWriter = new StringWriter();
                // FilePath and Timeout are set again only where they change; the calls that do not
                // set them reuse the previous values.
                FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe");
                Arguments = "/A";
                Timeout = 10 * 1000;
                base.Run();
                Log.WriteLine();
                Log.WriteLine(OutputTextWriter.ToString());
                OutputTextWriter.Flush();

                // Add Powercfg Sleepstudy Report
                OutputTextWriter = new StringWriter();
                FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe");
                string outputFilePath = Path.Combine(toolPath, "sleepstudy-report.html");
                // Passes 28 as /DURATION; the HTML goes to toolPath and is archived only if it was
                // created.
                Arguments = string.Format("/Sleepstudy /DURATION 28 /OUTPUT \"{0}\"", outputFilePath);
                Timeout = 10 * 1000;
                base.Run();
                Log.WriteLine();
                Log.WriteLine(OutputTextWriter.ToString());
                OutputTextWriter.Flush();
                if (File.Exists(outputFilePath))
                {
                    archive.AddFile(BatchId, outputFilePath, CommandName, Log, toolResult);
                }

                AddSubheading("[PowerCfg - Power Schemes]");
                Log.WriteLine("[PowerCfg - Power Schemes]");


                //POWERCFG /L        : List Power Schemes
                //POWERCFG /Q        : List currently active Power Scheme details

                OutputTextWriter = new StringWriter();
                FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe");
                Arguments = "-L";
                Timeout = 10 * 1000;
                base.Run();
                Log.WriteLine();
                Log.WriteLine(OutputTextWriter.ToString());

                OutputTextWriter.Flush();
                // Closing the writer after its text is logged and creating a new one keeps the -Qh
                // output separate from the -L output.
                OutputTextWriter.Close();
                OutputTextWriter = new StringWriter();
                Log.WriteLine(OutputTextWriter.ToString());

                AddSubheading("[PowerCfg - Power Scheme Contents]");
                Log.WriteLine("[PowerCfg - Power Scheme Contents]");
                // Reuses FilePath and the 10 * 1000 timeout from the -L call.
                Arguments = "-Qh";
                base.Run();
                Log.WriteLine();
                Log.WriteLine(OutputTextWriter.ToString());
                OutputTextWriter.Flush();

                string reportPath = Path.Combine(toolPath, "energy-report.html");
                Arguments = string.Format("-ENERGY /OUTPUT \"{0}\"", reportPath); // -ENERGY by default will generate a report called energy-report.html in the current directory

                // The energy report gets the largest timeout in this method, 120 * 1000. Its
                // console output goes into the same writer as the -Qh text and is not logged
                // afterwards; only the report file is archived.
                Timeout = 120 * 1000;
                base.Run();

                if (File.Exists(reportPath))
                {
                    archive.AddFile(BatchId, reportPath, CommandName, Log, toolResult);
                }


                Log.WriteLine();
                reportPath = Path.Combine(toolPath, "srumutil.csv");
                // OutputTextWriter is set to null for the usage export, and only the CSV file is
                // kept, if it exists.
                OutputTextWriter = null;
                Arguments = string.Format("/srumutil /OUTPUT \"{0}\"", reportPath);
                Timeout = 60 * 1000;
                base.Run();


                if (File.Exists(reportPath))
                {
                    archive.AddFile(BatchId, reportPath, CommandName, Log, toolResult);
                }

                Log.WriteLine();
                AddSubheading("[PowerCfg - Devices that support system wakeup from standby]");
                Log.WriteLine("[PowerCfg - Devices that support system wakeup from standby]");
                // A fresh writer is needed here because the previous one was set to null.
                OutputTextWriter = new StringWriter();
                Arguments = "-devicequery wake_from_any";
                Timeout = 60 * 1000;
                base.Run();
                Log.WriteLine();
                Log.WriteLine(OutputTextWriter.ToString());

                AddSubheading("[PowerCfg - Devices currently set to wake system from standby]");
                Log.WriteLine("[PowerCfg - Devices currently set to wake system from standby]");
                OutputTextWriter.Close();
                OutputTextWriter = new StringWriter();
                // Reuses the 60 * 1000 timeout from the previous device query.
                Arguments = "-devicequery wake_armed";

                base.Run();
                Log.WriteLine();
                Log.WriteLine(OutputTextWriter.ToString());
                OutputTextWriter.Close();
            }
            catch (Exception exp)
            {
                Log.WriteLine(exp.ToString());
            }
            return "".ToString();
        }




        /// <summary>
        /// Calls PrivateWMI.ExecuteMethod with a two-byte argument and a 128-byte result buffer. It
        /// prints only result[0], once in hex and once in decimal with a "watt" label; a result
        /// byte of 0x41 prints "41" and "65 watt". Errors from creating PrivateWMI or from the call
        /// are written as their message.
        /// </summary>
        private string GetACPowerDetails()
        {
            StringWriter stringWriter = new StringWriter();
            try
            {
                PrivateWMI wmi = new PrivateWMI();
                uint theWMIID = 1u;
                uint theControlCode = PrivateWMI.ECACPowerCommandType;
                try
                {

                    StringWriter tempStringWriter = new StringWriter();

                    byte[] arg = { 0xBA, 0x02 };
                    byte[] result = new byte[128];
                    string retMsg = null;

                    // result is passed by ref, so the buffer filled by the call is the one printed
                    // below.
                    wmi.ExecuteMethod(theWMIID, theControlCode, arg, ref result, out retMsg);

                    tempStringWriter.WriteLine("AC Power Adapter:");
                    tempStringWriter.Write("Hex     :");
                    tempStringWriter.Write(string.Format("{0:X}", result[0]));
                    tempStringWriter.WriteLine("");
                    tempStringWriter.Write("Decimal :");
                    tempStringWriter.Write(string.Format("{0} watt", result[0]));
                    stringWriter.WriteLine(tempStringWriter.ToString());

                }
                catch (Exception se)
                {
                    stringWriter.WriteLine(se.Message);
                }
            }
            catch (Exception e)
            {
                stringWriter.WriteLine(e.Message);
            }
            return stringWriter.ToString();
        }

        /// <summary>
        /// Sends a one-byte argument through PrivateWMI.ExecuteMethod with the ECRAM control code
        /// and a 4-byte result buffer. It lists every byte as "index:hex" on its own line, then a
        /// decimal line. For result {0x1A, 0, 0, 0}, the lines are "0:1A", "1:0", "2:0", "3:0", and
        /// the decimal line writes the values back to back as "26000".
        /// </summary>
        private string GetECShutDownDetails()
        {
            StringWriter stringWriter = new StringWriter();
            try
            {
                PrivateWMI wmi = new PrivateWMI();
                uint theWMIID = 131089u;
                uint theRAMControlCode = PrivateWMI.ECRAMCommandType;
                try
                {
                    StringWriter tempStringWriter = new StringWriter();

                    byte[] def = { 0x04 };
                    byte[] result = new byte[4];
                    string retMsg = null;
                    tempStringWriter.WriteLine("EC ShutDown :");
                    tempStringWriter.Write("Hexa    :");
                    wmi.ExecuteMethod(theWMIID, theRAMControlCode, def, ref result, out retMsg);
                    for (int i = 0; i < result.Length; i++)
                    {
                        tempStringWriter.WriteLine(string.Format("{1}:{0:X}", result[i], i));
                    }
                    tempStringWriter.WriteLine("");
                    tempStringWriter.Write("Decimal :");
                    for (int i = 0; i < result.Length; i++)
                    {
                        uint val = result[i];
                        tempStringWriter.Write(string.Format("{1}", i, val));
                    }
                    stringWriter.WriteLine(tempStringWriter.ToString());

                }
                catch (Exception se)
                {
                    stringWriter.WriteLine(se.Message);
                }
            }
            catch (Exception e)
            {
                stringWriter.WriteLine(e.Message);
            }
            return stringWriter.ToString();
        }
    }
}
