/*
 * Gathers Windows update and servicing details into one text report: installed hotfixes, Windows
 * Update history, the DISM package list sorted by date, the output of a PowerShell script, a PCI
 * device check against an ID list, and one TPM registry value. Run writes each section through Log
 * in that fixed order, then hands Log's text and the subheadings collected by AddSubheading to
 * toolResult. The script and the ID list are read from ToolPath. The constructor calls
 * ExtractFiles and Dispose calls ClearExtractFiles, so Run belongs between the two.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace MimeRa.Systems.Tools
{
    public class MSQFETool : BaseTool, IMSQFETool, IDisposable
    {
        private readonly ILogger<MSQFETool> _logger;

        public string BatchId { get; set; }

        /// <summary>
        /// Script file name, run from ToolPath in the missing-update section.
        /// </summary>
        string strMissingQFEScript = "CheckWindowsUpdatesAvailable.ps1";

        /// <summary>
        /// File under ToolPath holding comma-separated PCI device IDs for the device check in Run.
        /// </summary>
        string strUSBAVMalfunction = "USBCAudioVideoMalfunctionIDs.txt";
        
        public MSQFETool(IToolResult toolResult, ILogger<MSQFETool> logger)
            : base("QFE", toolResult)
        {
            // _logger is still null while ExtractFiles runs, because it is assigned only
            // afterwards.
            ExtractFiles();
            _logger = logger;
        }

        public void Dispose()
        {
            ClearExtractFiles();
        }

        public override IToolResult Run()
        {
            // The DISM log is written into toolPath below, so the folder must exist first.
            if (!Directory.Exists(toolPath))
            {
                Directory.CreateDirectory(toolPath);
            }

            var osver = Util.GetOSVersion_1(Log); //int[] { versionMajor, versionMinor, bBuildNumber }; 

            WMIC wmic = new WMIC(Log);
            // Builds up to 19042 list hotfixes through WMIC's QFE alias with all fields as a
            // table. Later builds query Win32_QuickFixEngineering through PowerShell and keep only
            // the description, hotfix ID and install date.
            if (osver[2] <= 19042)
            {
                wmic.Path = "QFE";
                wmic.UseAlias = true;
                wmic.Fields = "/ALL";
                wmic.Format = WMICFormat.TABLE;
                wmic.Run();
                Log.WriteLine();
            }
            else
            {
                StringWriter sw = new StringWriter();
                Util.RunPowershellCmd("Get-WmiObject -Class Win32_QuickFixEngineering | Select-Object -Property Description, HotFixID, InstalledOn | Format-Table", sw);
                Log.Write(sw.ToString());
            }

            Dictionary<string, List<string>> dictUpdateHistory = new Dictionary<string, List<string>>();
            WUApiLib.UpdateSession session = new WUApiLib.UpdateSession();
            WUApiLib.IUpdateSearcher updateSearcher = session.CreateUpdateSearcher();
            // The total count bounds both QueryHistory and the loop. With zero entries the history
            // section, headers included, is skipped.
            int historyCount = updateSearcher.GetTotalHistoryCount();

            if (historyCount>0)
            {
                try
                {
                    WUApiLib.IUpdateHistoryEntryCollection histories = updateSearcher.QueryHistory(0, historyCount);
                    // The header and dash rows use the same widths as the entry rows below, so the
                    // columns line up.
                    Log.WriteLine(string.Format("{0,-19}{1, -21}\t{2, -120}{3, -100}{4, -32}",
                                                    "Result",
                                                    "Date",
                                                    "Title",
                                                    "SupportUrl",
                                                    "UpdateID"));
                    Log.WriteLine(string.Format("{0,-19}{1, -21}\t{2, -120}{3, -100}{4, -32}",
                                                    "------",
                                                    "----",
                                                    "-----",
                                                    "----------",
                                                    "--------"));
                    for (int i = 0; i < historyCount; i++)
                    {
                        string clientApplication = histories[i].ClientApplicationID;
                        string Result = histories[i].ResultCode.ToString();

                        // Each row goes to the console as well as the log. Removing "orc" turns
                        // result names such as orcSucceeded into Succeeded.
                        Console.WriteLine(string.Format("{0,-19}{1, -21}\t{2, -120}{3, -100}{4, -32}",
                                                   histories[i].ResultCode.ToString().Replace("orc", ""),
                                                   histories[i].Date,
                                                   histories[i].Title,
                                                   histories[i].SupportUrl,
                                                   histories[i].UpdateIdentity.UpdateID
                                                   ));
                        Log.WriteLine(string.Format("{0,-19}{1, -21}\t{2, -120}{3, -100}{4, -32}",
                                                   histories[i].ResultCode.ToString().Replace("orc", ""),
                                                   histories[i].Date,
                                                   histories[i].Title,
                                                   histories[i].SupportUrl,
                                                   histories[i].UpdateIdentity.UpdateID
                                                   ));
                    }
                    Log.WriteLine();
                }
                catch (Exception ex)
                {
                    // A failure while reading entries ends the loop early, and rows already
                    // written stay in the log ahead of this message.
                    Log.WriteLine(string.Format("Error in getting Update History Count({0})", historyCount));
                }

            }
            // A timestamp to the second keeps file names apart between runs. The file is deleted
            // after the script section.
            String outputFileName = Path.Combine(toolPath, string.Format("DISM_{0}.Log", DateTime.Now.ToString("yyyyMMddHHmmss")));

            Util.ExecuteProcess("Dism.exe ", " /online /get-packages /format:table", string.Format("{0}", outputFileName));
            StringWriter stringWriter = new StringWriter();
            // Sorts rows on column 3 of the "|"-split table, and the first 12 lines (indices 0 to
            // 11) pass through unchanged as the header.
            FormatTheDISMOutput(outputFileName, stringWriter, 3, new string[] { "|" }, 11);
            Log.WriteLine(stringWriter.ToString());

            #region Missing update driver section 
            try
            {
                AddSubheading("[Missing Window Update Driver]");
                Log.Write("[Missing Window Update Driver]");
                Log.Write("------------------------------");
                String sFilePath = Path.Combine(ToolPath, strMissingQFEScript);
                string tempDirectory = Path.GetDirectoryName(sFilePath);

                var strArgs = @"-File """ + sFilePath + @"""";
                StringWriter sw = new StringWriter();
                var scriptPath = MSPowershellHelper.PowershellPath();
                // If the first attempt, which uses -File with the full script path, reports
                // failure, a fresh writer drops its partial output. The script is then started
                // again as a relative .\ path, with ToolPath passed in.
                if (!Util.ExecuteProcess(scriptPath, strArgs, sw, true))
                {
                    sw = new StringWriter();
                    if (!Util.ExecuteProcessNew(scriptPath, ToolPath, @".\" + strMissingQFEScript, sw,true))
                    {
                        // The doubled braces print literal braces around the script name.
                        sw.WriteLine($"Error running {{{strMissingQFEScript}}} script");
                    }
                }

                Log.Write(sw.ToString());


            }
            catch (Exception ex)
            {
                ex.ToString();
                // Errors here go only to _logger, so the report keeps just the heading lines
                // written before the failure.
                _logger.LogError(ex, "");
            }
            #endregion

            try
            {
                // Delete errors are swallowed so the remaining sections still run.
                File.Delete(outputFileName);
            }
            catch 
            { }
            #region USB AV malfunction driver section

            try
            {
                // The PCI device check and the TPM value share this one heading.
                AddSubheading("[TPM]");
                Log.Write("[TPM]");
                Log.Write("-----");

                try
                {
                    using (StreamReader sr = new StreamReader(Path.Combine(ToolPath, strUSBAVMalfunction)))
                    {
                        // IDs are matched exactly and case-sensitively against subkey names, so
                        // spaces or line breaks around commas become part of an ID.
                        List<string> lstMddlewareArr = new List<string>(sr.ReadToEnd().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries));

                        StringWriter sw = new StringWriter();
                        var reg = Util.RegistryKeyFromPath(@"HKLM\SYSTEM\CurrentControlSet\Enum\PCI", sw);
                        bool bFound = false;
                        string strFoundItem = string.Empty;

                        // The search stops at the first match, so at most one device is reported.
                        foreach (var subKey in reg.GetSubKeyNames())
                        {
                            if (lstMddlewareArr.Contains(subKey))
                            {
                                bFound = true;
                                strFoundItem = subKey;
                                break;
                            }
                        }
                        if (bFound)
                        {
                            Log.WriteLine("Found vulnerable device: " + strFoundItem);
                            Log.WriteLine("This device is expected to need the registry workaround");
                        }
                        else
                        {
                            Log.WriteLine("This device is not expected to need the registry workaround");
                        }

                    }
                }
                catch (Exception ex)
                {
                    // A failure reading the file or the registry lands here, and the TPM lookup
                    // below still runs.
                    Log.WriteLine("Error :" + ex.Message);
                }

                // -50 is the default returned when the value is absent, so a stored value of -50
                // is also reported as missing.
                int iUSBAVMalfunction = Util.GetRegValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Tpm", "TPMDriverReadAfterWriteCount",-50);
                if (iUSBAVMalfunction== -50 )
                {
                    Log.WriteLine("No TMP(TPMDriverReadAfterWriteCount) Details found in the Registery.\n");

                }
                else
                {
                    Log.WriteLine(string.Format("{0} : {1}", "TPMDriverReadAfterWriteCount", iUSBAVMalfunction));
                    Log.WriteLine("\n");

                }
            }
            catch
            {
            }

            #endregion

            // The report text and the subheadings gathered in all sections go back in the shared
            // toolResult.
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = subheaders;
            return toolResult;
        }

        /// <summary>
        /// Writes the first iIGnoreLines+1 lines unchanged, then the remaining lines reordered by
        /// the date in column iSortColumn. Lines with too few columns, empty text or an unparsable
        /// date keep DateTime's default value and so sort last. When iIGnoreLines is 0, nothing is
        /// written at all.
        /// </summary>
        public void FormatTheDISMOutput(string strDISMLOgPAth, StringWriter sw, int iSortColumn,string[] sSeperator,int iIGnoreLines=0, bool bAssending=true)
        {

            string[] lines = File.ReadAllLines(strDISMLOgPAth);
            if (iIGnoreLines > 0)
            {

                for (int i = 0; i <= iIGnoreLines && i < lines.Length; i++)
                {
                    sw.WriteLine(lines[i]);
                }
                List<Tuple<DateTime, int>> slines = new List<Tuple<DateTime, int>>();
                for (int i = iIGnoreLines+1; i < lines.Length; i++)
                {
                    string[] sibList = lines[i].Split(sSeperator, StringSplitOptions.None);

                    string strSortString = string.Empty;
#pragma warning disable CS8600 // Suppress warnings for the initialization of dt
                    // The default value marks lines without a usable date.
                    DateTime dt = default(DateTime);
#pragma warning restore CS8600 // Re-enable warnings
                    try
                    {
                        if (iSortColumn < sibList.Length)
                        {
                            strSortString = sibList[iSortColumn].Trim();
                            //if no date or string empty ..ignore.
                            if (!string.IsNullOrEmpty(strSortString))
                                dt= Convert.ToDateTime(strSortString);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse error is reported to the console and the logger, and the line is
                        // still kept with the default date.
                        Console.WriteLine(ex.ToString());
                        _logger.LogError(ex, "");
                    }
                    slines.Add(new Tuple<DateTime, int>(dt, i));


                }
                // Comparing s2 to s1 puts the newest dates first. Among lines with equal dates,
                // such as several undated ones, List.Sort does not keep a fixed order.
                slines.Sort((s1, s2) => s2.Item1.CompareTo(s1.Item1));
                foreach (var s in slines)
                {
                    sw.WriteLine(lines[s.Item2]);
                }
                // A blank line closes the sorted table in the output.
                sw.WriteLine();

            }

   
        }


    }
}
