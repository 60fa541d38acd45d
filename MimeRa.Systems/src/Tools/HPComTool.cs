/*
 * On HP computers, gathers the product name, identifying number and OS caption from WMI, plus the
 * Windows product name and display version from the registry and the Edge default profile path. It
 * then runs PythonHPApp5.exe from the tool folder with those values. CVA_LIST_Final.log is copied
 * into the log, and CVA_LIST.log and every .txt file are archived under both the command name and
 * "DevLogs". If no CVA_LIST.log appears, the helper runs once more with the product name in place
 * of the identifying number. Lookup failures are swallowed one by one, and missing essentials skip
 * the tool.
 */
using System.Diagnostics;
using System.IO.Compression;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MimeRa.Systems.Tools;

public class HPComTool : BaseTool, IHPComTool, IDisposable
{
    #region Member Variables
    private readonly IArchive archive;
    private readonly ILogger<HPComTool> _logger;
    public string? BatchId { get; set; }
    #endregion

    #region Constructor and Destructor
    /// <summary>
    /// Initialize a new instance of HPComTool class with required interface parameters
    /// </summary>
    /// <param name="archive">IArchive</param>
    /// <param name="toolResult">IToolResult</param>
    public HPComTool(IArchive archive, IToolResult toolResult, ILogger<HPComTool> logger) : base("HPCOM", toolResult) 
    { 
        ExtractFiles();
        this.archive = archive;
        _logger = logger;
        IsHPSpecific = true;
    }
    /// <summary>
    /// Clears the extracted tool files
    /// </summary>
    public void Dispose()
    {
        ClearExtractFiles();
    }
    #endregion

    #region Implementation
    public override IToolResult Run()
    {
        (bool isHpModel, string missMatchedManufacturer) = Util.IsHPComputer(Log);

        // Another manufacturer ends the run here with only the mismatch message.
        if (!isHpModel)
        {
            Log.WriteLine(missMatchedManufacturer);
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = SubHeaders;
            return toolResult;
        }

        List<Process> processes = new List<Process>();
        Process process = new Process();
        string sProductName = string.Empty;
        string sSystemIDValue = string.Empty;
        string osCaption = string.Empty;
        string osversion = string.Empty;
        string displayVersion = string.Empty;
        string userPath = string.Empty;
        string cvaFinalFilePath = Path.Combine(toolPath, "CVA_LIST_Final.log");
        string cvaFilePath = Path.Combine(toolPath, "CVA_LIST.log");
        string errorFilePath = Path.Combine(toolPath, "PythonHPApp5.exe.txt");

        int iRun = 0; //Once HPcom fails, retry in the next iteration with the product name.
        try
        {
            try
            {
                // Each WMI query has its own empty catch, so a failure leaves that value empty and
                // the check further down decides whether to go on.
                sProductName = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Name FROM Win32_ComputerSystemProduct");
            }
            catch { }

            try
            {
                osCaption = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Caption FROM Win32_OperatingSystem");
            }
            catch { }

            try
            {
                sSystemIDValue = Util.QueryWMISingleValue("root\\CIMV2", "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
            }
            catch { }

            // Removes the vendor prefix, e.g. "Microsoft Windows 11 Pro" becomes "Windows 11 Pro".
            osCaption = osCaption.Replace("Microsoft ", "");

            try
            {
                using (RegistryKey? _localKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    try
                    {
                        // A missing key or value leaves the field empty through the
                        // null-conditional chain.
                        osversion = _localKey?.GetValue("ProductName")?.ToString() ?? string.Empty;
                    }
                    catch { }

                    try
                    {
                        displayVersion = _localKey?.GetValue("DisplayVersion")?.ToString() ?? string.Empty;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }

            try
            {
                using RegistryKey? _localKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Edge\Profiles\Default");
                if (_localKey is not null)
                {
                    Log.WriteLine(_localKey.Name);
                    try
                    {
                        // Convert.ToString returns an empty string for a missing value, so
                        // userPath may be empty and is still passed on.
                        userPath = Convert.ToString(_localKey.GetValue("Path"))!;
                    }
                    catch { }
                    Log.WriteLine(userPath);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }
            Log.WriteLine($"ProductName = {sProductName}/{sSystemIDValue} \n OS = {osversion}/{osCaption} \n Version = {displayVersion}");

            // Only the WMI product name, registry product name and caption are required. The
            // identifying number, display version and profile path may be empty.
            if (sProductName == string.Empty || osversion == string.Empty || osCaption == string.Empty)
            {
                Log.WriteLine("Error in getting the details to run the tool. So Skipping the tool.");
                toolResult.Result = Log.ToString();
                return toolResult;
            }

            // The helper needs the browser files from this archive in its working folder; existing
            // files are overwritten. A missing archive ends the run through the catch below.
            ZipFile.ExtractToDirectory(Path.Combine(toolPath, "chrome-win.zip"), toolPath, true);
            bool isWin11 = true;
            while (true)
            {
                string[] argList;
                if (sProductName.ToUpper().Contains("XXX") | isWin11)
                {
                    Log.Write($"ProductName = {sSystemIDValue} \n OS = {osCaption.Substring(0, 10)} \n Version = {displayVersion}");
                    // Substring(0, 10) keeps the first ten characters, so "Windows 11 Pro" becomes
                    // "Windows 11". A shorter caption throws, ending the run in the outer catch.
                    // ArgumentList quotes each value, so values with spaces arrive as single
                    // arguments.
                    argList = new[] { "-SYSID", sSystemIDValue, "-OS", osCaption.Substring(0, 10), "-VER", displayVersion, "-USERPATH", userPath };
                }
                else
                {
                    Log.Write($"ProductName = {sSystemIDValue} \n OS = {osCaption.Substring(0, 10)} \n Version = {displayVersion}");
                    argList = new[] { "-SYSID", sSystemIDValue, "-OS", osCaption.Substring(0, 10), "-VER", displayVersion, "-USERPATH", userPath };
                }

                // Disposes the previous pass's process before creating a new one; the last process
                // is disposed in the finally block.
                process.Dispose();
                process = new Process
                {
                    StartInfo =
                    {
                        FileName = Path.Combine(toolPath, "PythonHPApp5.exe"),
                        WorkingDirectory = toolPath,
                        CreateNoWindow = true
                    }
                };
                foreach (string arg in argList)
                    process.StartInfo.ArgumentList.Add(arg);

                process.Start();
                Thread.Sleep(40);
                process.WaitForExit();
                int timeout = 0;
                // Without PythonHPApp5.exe.txt the run returns at once, skipping all archiving
                // below; the return still passes through the finally block.
                if (File.Exists(errorFilePath))
                {
                    while (true)
                    {
                        try
                        {
                            // Any exception while reading triggers a retry. timeout counts from 0
                            // to 5, giving six one-second waits and seven attempts. A missing
                            // final list ends the wait with no output.
                            if (File.Exists(cvaFinalFilePath))
                            {
                                // Blank lines are dropped and each remaining line is written to
                                // the log.
                                string[]? output = File.ReadAllText(cvaFinalFilePath).Split(new char[]
                                {
                                    '\r',
                                    '\n'
                                }, StringSplitOptions.RemoveEmptyEntries);

                                if (output != null)
                                {
                                    foreach (string item in output)
                                    {
                                        Log.WriteLine(item);
                                    }
                                }
                            }
                            break;
                        }
                        catch
                        {
                            if (timeout <= 5)
                            {
                                timeout++;
                                Thread.Sleep(1000);
                                continue;
                            }
                            break;
                        }
                    }
                }
                else
                {
                    toolResult.Result = Log.ToString();
                    toolResult.SubHeaders = SubHeaders;
                    return toolResult;
                }
                // CVA_LIST.log is archived under the command name and again under "DevLogs", and
                // its presence ends the loop.
                if (File.Exists(cvaFilePath))
                {
                    archive.AddFile(BatchId, cvaFilePath, CommandName, Log, toolResult);
						archive.AddFile(BatchId, cvaFilePath, "DevLogs", Log, toolResult);
					break;
                }
                // Retry pass: the product name replaces the identifying number after -SYSID. iRun
                // allows at most two helper runs.
                sSystemIDValue = sProductName;
                isWin11 = true;
                if (iRun > 0)
                    break;

                iRun += 1;
            }

            #region Kill All processes spawned
            try
            {
                foreach (Process p in processes)
                {
                    Log.WriteLine(p.ProcessName);
                    Log.WriteLine(p.StandardOutput.ReadToEnd());
                    try
                    {
                        p.Kill();
                    }
                    catch { }
                }
            }
            catch { }
            #endregion
            try
            {
                // Every .txt file in the tool folder, including PythonHPApp5.exe.txt, is added
                // under both groups. Each AddFile has its own catch, so one failure does not block
                // the other call or the remaining files.
                foreach (string file in Directory.GetFiles(toolPath, "*.txt"))
                {
                    try
                    {
                        if (File.Exists(file))
                        {
                            try
                            {
                                archive.AddFile(BatchId, file, CommandName, Log, toolResult);
                            }
                            catch { }
                            try
                            {
                                archive.AddFile(BatchId, file, "DevLogs", Log, toolResult);
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error while adding file to archive in HPComTool. File: {File}", file);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure listing the folder is written to the console and to the logger.
                Console.WriteLine(ex.ToString());
                _logger.LogError(ex, "Error while adding files to archive in HPComTool.");
            }
        }
        catch (Exception ex)
        {
            // Any other exception, such as a missing chrome-win.zip or a failed process start,
            // ends the run with its message in the log.
            Log.WriteLine("Exception extracting and running Tool HPCOM. Msg:{0}", ex.Message);
        }
        finally
        {
            process.Dispose();
        }
        // Reached after the loop and the archiving, or after a caught exception, and returns the
        // whole log.
        toolResult.Result = Log.ToString();
        toolResult.SubHeaders = SubHeaders;
        return toolResult;
    }
    #endregion
}
