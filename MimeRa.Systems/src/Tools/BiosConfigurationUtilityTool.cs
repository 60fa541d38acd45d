/*
 * Runs a BIOS configuration utility to dump the current settings to a log file, then compares the
 * live settings against a CSV of defaults and reports any that differ. The constructor extracts
 * the bundled files into the tool folder and Dispose deletes them, so the files exist only for the
 * object's lifetime. Run picks the 64- or 32-bit executable from WMI, runs it, archives and echoes
 * its log, and then calls HPBIOSSettings. HPBIOSSettings queries the settings through PowerShell
 * three times: for the comparison, for an archived table file, and for a full listing added to
 * Log. Run stores Log and the subheadings in toolResult even after an error.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace MimeRa.Systems.Tools
{
    public class BiosConfigurationUtilityTool : CommandLineExe, IBiosConfigurationUtilityTool, IDisposable
    {
		private readonly IArchive archive;
		private readonly ILogger<BiosConfigurationUtilityTool> logger;
		public string BatchId { get; set; }

		public BiosConfigurationUtilityTool(IArchive archive, ILogger<BiosConfigurationUtilityTool> logger, IToolResult toolResult) : base("BCU", toolResult)
		{
			// Extraction relies only on Log, so it can run before archive and logger are assigned.
			this.ExtractFiles();
			this.archive = archive;
			this.logger = logger;
			this.IsHPSpecific = true;
			subheaders = new List<string>();
		}

		public void Dispose()
		{
			this.ClearExtractFiles();
		}

		public override IToolResult Run()
		{
			try
			{
				// Item1 says whether the machine passed the check; if it did not, Item2 holds the
				// message written to Log and nothing else runs.
				var hpResult = Util.IsHPComputer(this.Log);
				if (hpResult.Item1 == true)
				{
					var osArchitecture = Util.QueryWMISingleValue("root\\CIMV2", "SELECT OSArchitecture FROM Win32_OperatingSystem");
					// Matches the architecture text by substring; for example, "64-bit" selects
					// BiosConfigUtility64.exe.
					if (osArchitecture.Contains("64"))
					{
						this.filePath = Path.Combine(toolPath, "BiosConfigUtility64.exe");
					}
					else if (osArchitecture.Contains("32"))
					{
						this.filePath = Path.Combine(toolPath, "BiosConfigUtility.exe");
					}
					else
					{
						string error = "OS Architecture could not be found.";
						this.Log.WriteLine("OS Architecture could not be found.");
						// Caught below and logged through logger; Run still returns the Log
						// collected up to that point.
						throw new InvalidOperationException(error);
					}

					this.logFilePath = Path.Combine(toolPath, $"{commandName}.log");
					this.useShellExecute = true;
					// The quotes keep a tool path that contains spaces as one argument; the file
					// at this path is looked for after the run.
					this.arguments = $"/get:\"{this.logFilePath}\"";
					// Sends the base run's output into the same Log as everything else.
					this.CommandLineLog = this.Log;
					base.Run();
					
					// The file is archived and its full text added to Log only when the utility
					// produced it.
					if (File.Exists(logFilePath))
					{
						archive.AddFile(this.BatchId, logFilePath, this.CommandName, this.Log, this.toolResult);
						StringWriter log = new StringWriter();
						log.Write(File.ReadAllText(logFilePath));
						this.Log.WriteLine(log.ToString());
					}
					
					this.Log.WriteLine($"BCU Complete! See {Path.GetFileName(logFilePath)} in {Path.GetFileName(FileLocations.ArchiveFilePath)}\n");
					this.HPBIOSSettings();
				}
				else
				{
					this.Log.WriteLine(hpResult.Item2);
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Error while running Bios Configuration Utility Tool");
			}
			// Set on every path, including after a caught exception, so callers always get the log
			// text.
			this.toolResult.Result = Log.ToString();
			this.toolResult.SubHeaders = subheaders;

			return this.toolResult;
		}
		
		public void HPBIOSSettings()
		{
			List<BIOSDefaults> DefaultsBiosProps = new List<BIOSDefaults>();
			this.AddSubheading("[HP Bios Settings]");
			this.Log.WriteLine("");
			this.Log.WriteLine("[HP Bios Settings]");
			
            var log = new StringWriter();												
            var BIOSSheetLogger = new StringWriter();											
            string[] CSVData = { "" };
			
            try
			{
				// Each line is split on commas with empty pieces dropped. "Fast Boot,Enable" gives
				// a name and a default, a third piece becomes the description, and lines with any
				// other count are skipped. A value that contains a comma therefore yields too many
				// pieces and is ignored.
				CSVData = File.ReadAllLines(Path.Combine(toolPath, "HP_BIOS_G20_List_csv_01.csv"));
				foreach (var item in CSVData)
				{
					var M = item.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					if (M.Length == 2)
					{
						BIOSDefaults objFC1 = new BIOSDefaults(M[0], M[1]);
						DefaultsBiosProps.Add(objFC1);
					}
					else if (M.Length == 3)
					{
						BIOSDefaults objFC1 = new BIOSDefaults(M[0], M[1], M[2]);
						DefaultsBiosProps.Add(objFC1);
					}
				}
			} 
			catch (Exception ex){
				this.Log.WriteLine("Error reading the Default BIOS file. Error Details:" + ex.Message);		
			}
						
			try
			{
                StringWriter writer = new StringWriter();
                this.Log.WriteLine(writer.ToString());   
                var sw = new StringWriter();
                List<string> strings = new List<string>();
                strings.Add("  Get-ExecutionPolicy  ");
                strings.Add("  Get-ExecutionPolicy -l  ");
                strings.Add("  Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process -Force  ");
                strings.Add("  Set-ExecutionPolicy -ExecutionPolicy AllSigned -Scope Process ");
                strings.Add(" Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process ");
                strings.Add(" import-module HPCMSL \"");
                strings.Add("  Get-Module HP.ClientManagement \"");
                // Sets the process execution policy and loads the module that supplies
                // Get-HPBIOSSettingsList before the queries below; the output in sw is not kept,
                // and any failure is ignored.
                Util.ExecuteProcess(Common.MSPowershellHelper.PowershellPath(), strings, sw);

            }
            catch { }

            try
			{
                // Each setting that has a current value comes back as one
                // Name||CurrentValue||Value line, the format the comparison loop splits on.
                Util.RunPowershellCmd1("  Get-HPBIOSSettingsList | Where-Object { -not [string]::IsNullOrEmpty($_.CurrentValue) } | Select-Object @{name ='Data'; Expression={ $_.Name + '||' + $_.CurrentValue + '||' + $_.Value }}", log);
			}
			catch (Exception ex)
			{
				log.WriteLine("Some error in getting HP Bios Details. Find the details below");
				log.WriteLine("Error Details:" + ex.Message);
			}
            // Blank lines are dropped, so the indexes below count only non-empty lines.
            string[] hp_bios_settings = log.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			
			try
			{
				log = new StringWriter();
				// Runs the same query formatted as a wide table, saves it to a timestamped file in
				// the tool folder and archives it; any failure here is ignored.
				Util.RunPowershellCmd1("  Get-HPBIOSSettingsList | Where-Object { -not [string]::IsNullOrEmpty($_.CurrentValue) } | Select-Object Name , CurrentValue , Value |  Out-String -Width 250 | Format-Table      ", log);
				string sheetname = "HPBIOSSettingsList_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
				string filepath = Path.Combine(toolPath, sheetname);
				StreamWriter sw = new StreamWriter(File.Open(filepath, System.IO.FileMode.OpenOrCreate));
				sw.WriteLine(log.ToString());
				sw.WriteLine("Note: Yes/Enable/Enabled/Checked are assumed as equivalent and No/Disable/Disabled/Unchecked are assumed as equivalent.");
				sw.Flush();
				sw.Close();
				archive.AddFile(this.BatchId, filepath, this.commandName, this.Log, this.toolResult);
			}
			catch { }

			bool bFound = false;
            try
			{
				// Starting at 2 skips the first two lines, which the loop treats as the column
				// heading and its underline.
				for (int i = 2; i < hp_bios_settings.Length; i++)
				{
                    try
                    {
						// A row with an empty Value field splits into only two pieces, so reading
						// dataitems[2] throws and the inner catch skips that row.
						var dataitems = hp_bios_settings[i].Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
                        string bname = dataitems[0].Trim();
						string currvalue = dataitems[1].Trim();
						string[] biosvalue = dataitems[2].Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
						// Every CSV row with the same name is checked, so one setting can be
						// reported more than once.
						var tobeChecked = DefaultsBiosProps.Where(p => p.BName == bname);

						if (tobeChecked.Count() >= 1)
						{
							foreach (var item in tobeChecked)
							{
								if (item.DefaultValue.ToLower() != currvalue.ToLower())
								{
									var actual = item.DefaultValue.ToLower();
									var expected = currvalue.ToLower();
									// Here actual holds the default and expected holds the current
									// value. A difference is reported only if neither is a prefix
									// of the other and the pair is not enable/enabled against yes
									// or disable/disabled against no. Default "Enabled" with
									// current "Enable" passes by prefix, and default "Enable" with
									// "Yes" passes as equivalent. Default "Disable" with "Enable"
									// is reported as the row plus "(Default:Disable)".
									if (!actual.StartsWith(expected)  //not starting with correct expected
										&& !expected.StartsWith(actual) //not starting with word having expected as prefix
										&& !((actual == "enable" || actual == "enabled") && expected == "yes") && !((actual == "disable" || actual == "disabled") && expected == "no"))
									{
										BIOSSheetLogger.WriteLine(hp_bios_settings[i] + "(Default:" + item.DefaultValue + ")");
										bFound = true;
									}
								}
							}
						}
					}
					catch { }
                }
			}   
			catch { }
            
			// bFound is set only when at least one row was reported.
			if (bFound == true) 
			{ 
				this.Log.WriteLine(BIOSSheetLogger.ToString()); 
				this.Log.WriteLine("");
				this.Log.WriteLine("Note: Yes/Enable/Enabled are assumed as equivalent and No/Disable/Disabled are assumed as equivalent."); 
			}
			else 
			{ 
				this.Log.WriteLine("No BIOS Modification Present."); 
			}

			// A fresh writer, so the earlier query output is not repeated in the full listing.
			log = new StringWriter();
			log.WriteLine("");		
			log.WriteLine("");		
			log.WriteLine("Complete BIOS Settings");			
			log.WriteLine("----------------------");		
			try
			{
				Util.RunPowershellCmd1("  Get-HPBIOSSettingsList ", log);
			}
			catch (Exception ex)
			{
				log.WriteLine("Some error in getting HP Bios Details. Find the details below");
				log.WriteLine("Error Details:" + ex.Message);
			}
			this.Log.WriteLine(log.ToString());
        }
    }
	public class BIOSDefaults
    {
		public string BName { get; set; }
		public string Desc { get; set; }
		public string DefaultValue { get; set; }
		public bool bIsDefauleValue { get; set; }
		public List<string> DefauleValueList { get; set; }
		public List<string> DefauleConditionList { get; set; }

		public BIOSDefaults() { }

		/// <summary>
		/// Both constructors mark the entry as a default value; the list properties stay null.
		/// </summary>
		public BIOSDefaults(string bname, string dfvalue)
		{
			this.BName = bname;
			this.DefaultValue = dfvalue;
			this.Desc = string.Empty;
			this.bIsDefauleValue = true;
		}
		
		public BIOSDefaults(string bname, string dfvalue, string Desc)
		{
			this.BName = bname;
			this.DefaultValue = dfvalue;
			this.Desc = Desc;
			this.bIsDefauleValue = true;
		}
	}
}
