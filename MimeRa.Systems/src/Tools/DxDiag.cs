/*
 * Runs the system DirectX diagnostic tool to produce a text report, walks each display adapter
 * section of it, logs the adapter's name, driver version and date, and adds the report and the
 * adapter's INF file to an archive batch. Run drives the whole flow. After parsing, it calls the
 * Intel and AMD collectors, which act only if parsing set the matching static vendor flag. Callers
 * must assign Log, and normally ToolResult, before calling Run, because Log is written before any
 * try block and is passed to every archive call.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;

using static MimeRa.Systems.Utils.Util;

namespace MimeRa.Systems.Tools;

public class DxDiag
{
    /// <summary>
    /// Receives every collected file under BatchId, in category "DISPLAY" for report and INF files
    /// or CommandName for vendor logs.
    /// </summary>
    private readonly IArchive archive;
    private readonly ILogger _logger;
    private readonly string CommandName = string.Empty;
    const string DXDIAGS_FILENAME = "DXDIAG.EXE";

    /// <summary>
    /// Set to true while parsing and never reset here; being static, a true value carries over to
    /// later instances and runs.
    /// </summary>
    public static bool HAS_INTEL_GRAPHICS;
    public static bool HAS_AMD_GRAPHICS;
    protected StringWriter objLog1;
    protected IToolResult toolResult;
    private readonly string ToolPath = string.Empty;
    private string BatchId = string.Empty;

    public DxDiag(IArchive archive, string commandName, string toolPath, string batchId, ILogger logger) {
        this.archive = archive;
        this.CommandName = commandName;
        this.ToolPath = toolPath;
        BatchId = batchId;
        _logger = logger;
    }

    public IToolResult ToolResult {
        get => toolResult;
        set => toolResult = value;
    }

    public StringWriter Log {
        get => objLog1;
        set => objLog1 = value;
    }

    public void Run()
    {
        // Outside the try, so a null Log throws to the caller instead of being logged.
        Log.WriteLine("[Graphics INF Driver Version Details]");

        string Logfilepath = Path.Combine(this.ToolPath, "dxdiag.log");
        // "/t" writes the text report to the given path; the path is quoted so spaces in ToolPath
        // survive as one argument.
        string strCommand = string.Format("/whql:on /t \"{0}\"", Logfilepath);
        try
        {
            using Process exp = new Process();
            ProcessStartInfo px = new ProcessStartInfo();
            px.FileName = DXDIAGS_FILENAME;
            px.Arguments = strCommand;
            px.CreateNoWindow = true;
            px.WindowStyle = ProcessWindowStyle.Hidden;
            exp.StartInfo = px;
            Console.WriteLine(" Running dxdiags.exe to obtain graphics information, please wait...");
            exp.Start();
            // wait till exe s still running
            exp.WaitForExit();
            // If no report was produced, parsing is skipped, but the vendor checks below still run
            // with any flags set earlier.
            if (File.Exists(Logfilepath))
            {
                using StreamReader sr = new StreamReader(Logfilepath);
                string sLine = string.Empty;
                string CardNameLine = string.Empty;
                string DriverVersionLine = string.Empty;
                string DriverDateLine = string.Empty;
                string InfName = string.Empty;


                // Each pass handles one adapter. It expects, in order, the lines CARD NAME, DRIVER
                // VERSION, DRIVER DATE and DRIVER STRONG NAME. A missing field makes the scan
                // consume lines up to the next matching one.
                while (!sr.EndOfStream)
                {
                    do
                    {
                        sLine = sr.ReadLine().ToUpper();
                    }
                    while (!sLine.Contains("CARD NAME") && !sr.EndOfStream);
                    // An adapter whose card name line equals the one just processed is skipped, so
                    // two adapters reporting the same name are handled once.
                    if (!CardNameLine.Equals(sLine.Trim()))
                    {
                        CardNameLine = sLine.Trim();
                        if (!sr.EndOfStream)
                        {
                            do
                            {
                                sLine = sr.ReadLine().ToUpper();
                                // Lines are already uppercased, so lowering them gives
                                // case-insensitive matching; vendor detection only sees lines
                                // between CARD NAME and DRIVER VERSION.
                                if (sLine.ToLower().Contains("manufacturer") && sLine.ToLower().Contains("intel"))
                                {
                                    HAS_INTEL_GRAPHICS = true;
                                }
                                if (sLine.ToLower().Contains("manufacturer") && sLine.ToLower().Contains("advanced micro devices"))
                                {
                                    HAS_AMD_GRAPHICS = true;
                                }
                            }
                            while (!sLine.Contains("DRIVER VERSION") && !sr.EndOfStream);
                            DriverVersionLine = sLine.Trim();
                            if (!sr.EndOfStream)
                            {
                                do
                                {
                                    sLine = sr.ReadLine().ToUpper();
                                }
                                while (!sLine.Contains("DRIVER DATE") && !sr.EndOfStream);
                                DriverDateLine = sLine.Trim();
                                if (!sr.EndOfStream)
                                {
                                    do
                                    {
                                        sLine = sr.ReadLine().ToUpper();
                                    }
                                    while (!sLine.Contains("DRIVER STRONG NAME") && !sr.EndOfStream);
                                    // Example: "DRIVER STRONG NAME: OEM5.INF:ABC:1.0" splits into
                                    // four parts. Only " OEM5.INF" contains ".INF", so InfName
                                    // becomes "OEM5.INF". If several parts match, the last one
                                    // wins.
                                    string[] s = sLine.Split(':');
                                    InfName = string.Empty;
                                    foreach (string info in s)
                                    {
                                        if (info.Contains(".INF"))
                                        {
                                            InfName = info.Trim();
                                        }
                                    }
                                    Log.WriteLine();
                                    Log.WriteLine(CardNameLine);
                                    Log.WriteLine(DriverVersionLine);
                                    Log.WriteLine(DriverDateLine);
                                    Log.WriteLine();
                                    string copyInfPath = Path.Combine(@"C:\Windows\INF\", InfName);
                                    string copyToolPath = Path.Combine(this.ToolPath, InfName);
                                    // The read-only attribute is cleared on the source, then the
                                    // copy overwrites any earlier copy, and the copy is made
                                    // writable again.
                                    if (File.Exists(copyInfPath))
                                    {
                                        File.SetAttributes(copyInfPath, FileAttributes.Normal);
                                        File.Copy(copyInfPath, copyToolPath, true);
                                        File.SetAttributes(copyToolPath, FileAttributes.Normal);
                                    }

                                    if (CardNameLine != string.Empty)
                                    {
                                        int retrycount = 0;
                                        // Builds a file name from the card line. For example,
                                        // "CARD NAME: ABC (X) 100" becomes "ABC_(X)_100" and then
                                        // "ABC_X_100"; '&' and '?' become underscores and ':' is
                                        // removed.
                                        string DXLogDestinationFileName = CardNameLine.Replace("CARD NAME:", "").Trim().Replace(" ", "_").Replace("(", "").Replace(")", "").Replace("&", "_").Replace("?", "_").Replace(":", "");

                                        // The destination uses the static Util.ToolPath, not this
                                        // instance's ToolPath, and overwrites a report from an
                                        // earlier adapter with the same sanitized name.
                                        DXLogDestinationFileName = Path.Combine(Util.ToolPath, DXLogDestinationFileName.Trim() + "_dxdiag.log");
                                        File.Copy(Logfilepath, DXLogDestinationFileName, true);
                                        while (true)
                                        {
                                            try
                                            {
                                                archive.AddFile(BatchId, DXLogDestinationFileName, "DISPLAY", Log, ToolResult);
                                                break;
                                            }
                                            catch (Exception Ex)
                                            {
                                                _logger.LogError(Ex, "Error adding Graphic File to Zip. Error: {Message}", Ex.Message);

                                                // Retries while the count is at most 5. The first
                                                // call plus six retries gives seven attempts, with
                                                // one-second pauses between them. After that the
                                                // file is silently left out.
                                                if (retrycount <= 5)
                                                {
                                                    retrycount++;
                                                    Thread.Sleep(1000);
                                                    Console.WriteLine("Retry adding file to Zip In Progrss..");
                                                    continue;
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Falls back to archiving the raw report under its
                                        // original name.
                                        archive.AddFile(BatchId, Logfilepath, "DISPLAY", Log, ToolResult);
                                    }

                                    // Added even when the INF copy above did not happen, because
                                    // the source file was absent.
                                    archive.AddFile(BatchId, copyToolPath, "DISPLAY", Log, ToolResult);
                                }
                            }
                        }
                    }
                }
            }
            // Skipped if anything earlier threw, since control then jumps to the catch that writes
            // the exception to Log.
            CheckForIntelDCHUVen();
            AMDCheckandLogCollect();
        }
        catch (Exception ex)
        {
            Log.WriteLine(ex);
        }

    }

    /// <summary>
    /// Runs only when parsing saw an Intel manufacturer line. It looks up the DCHUVen value under
    /// the driver package database first, then under the service keys, and on success collects the
    /// Intel log folder. Failures go to the console, not to Log.
    /// </summary>
    public void CheckForIntelDCHUVen()
    {
        try
        {
            if (HAS_INTEL_GRAPHICS)
            {
                string foundKey = String.Empty;
                // The trailing true and the out key come from the statically imported Util helper.
                // foundKey names where the value was found.
                object dchuVen = FindRegValueHKLM(Log, "DRIVERS\\DriverDatabase\\DriverPackages", "DCHUVen", out foundKey, true);
                if (dchuVen == null)
                {
                    Log.WriteLine("\tUnable to find DCHUVen value\n");
                    dchuVen = FindRegValueHKLM(Log, "SYSTEM\\CurrentControlSet\\Services", "DCHUVen", out foundKey, true);
                }
                if (dchuVen != null)
                {
                    try
                    {
                        Log.WriteLine(String.Format("DCHUVen found at {0}", foundKey));
                        // Formats as at least four uppercase hex digits; for example, 4660 prints
                        // as "1234". A value that cannot convert lands in the inner catch.
                        uint uiDchuVen = Convert.ToUInt32(dchuVen);
                        string dchuHex = uiDchuVen.ToString("X4");
                        Log.WriteLine(String.Format("\tDCHUVen value: {0}", dchuHex));
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine("DCHUVen key found, but unable to convert value.");
                        Log.WriteLine(e.Message);
                        Log.WriteLine(e.StackTrace);
                        Log.WriteLine();
                        Log.WriteLine(e.Message);
                        Log.WriteLine();
                    }
                    // Reached even when conversion failed, as long as the value exists.
                    CollectIntelGraphicsLogs();
                }
                else
                {
                    Log.WriteLine("\tUnable to find DCHUVen value\n");
                }

            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }

    /// <summary>
    /// Copies each *.log from the Intel log folder into ToolPath with an "Intel_" prefix and
    /// archives it. A missing folder, or a copy whose target already exists, throws out of the loop
    /// and stops the remaining files; the caller catches that.
    /// </summary>
    public void CollectIntelGraphicsLogs()
    {
        DirectoryInfo dif = new DirectoryInfo(@"C:\Intel\Logs");
        foreach (FileInfo fl in dif.GetFiles("*.log"))
        {
            string NewFileName = "Intel_" + fl.Name;
            File.Copy(fl.FullName, Path.Combine(this.ToolPath, NewFileName));
            archive.AddFile(BatchId, Path.Combine(this.ToolPath, NewFileName), this.CommandName, Log, ToolResult);
        }
    }


    /// <summary>
    /// Copies every file from the AMD log folder into ToolPath with an "AMD_" prefix, only when
    /// parsing detected an AMD manufacturer line.
    /// </summary>
    public void AMDCheckandLogCollect()
    {
        try
        {
            if (HAS_AMD_GRAPHICS)
            {
                DirectoryInfo dif = new DirectoryInfo(@"C:\Program Files\AMD\CIM\Log");
                foreach (FileInfo fl in dif.GetFiles("*"))
                {
                    string NewFileName = fl.Name;
                    NewFileName = string.Format("AMD_{0}", NewFileName);
                    // Copy does not overwrite, so a file left by an earlier run throws. The catch
                    // then ends collection for all remaining files.
                    File.Copy(fl.FullName, Path.Combine(this.ToolPath, NewFileName));
                    archive.AddFile(BatchId, Path.Combine(this.ToolPath, NewFileName), this.CommandName, Log, ToolResult);
                }
            }
        }
        catch (Exception e)
        {
            // Errors go only to the console, so they never appear in Log or in the archive.
            Console.WriteLine(e);
            Console.WriteLine(e.StackTrace);
        }
    }
}
