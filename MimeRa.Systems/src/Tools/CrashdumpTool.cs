/*
 * Finds crash dump files on the machine, queues them into a zip archive, and runs the console
 * debugger cdb.exe over each one, saving a per-dump analysis log that is zipped as well. The
 * constructor extracts cdb, its DLLs and its scripts from embedded resources into toolPath.
 * RunAsync collects the dump paths, then walks them one at a time. For each dump it may enqueue
 * the dump, starts cdb with a timeout, and enqueues the resulting log. Before building the result
 * it waits for the shared ZipQueue to drain. Dispose disposes the queue and clears the extracted
 * files.
 */
#pragma warning disable SA1600
#pragma warning disable CS0136
#pragma warning disable CS0168
#pragma warning disable CS8602
#pragma warning disable CS0219
#pragma warning disable SA1204
#pragma warning disable SA1516
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using static MimeRa.Systems.Utils.Util;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Runs cdb against dumps from four places: the registry-configured full dump file, the
    /// minidump folder, the DUMPPATH setting and LiveKernelReports.
    /// </summary>
    public class CrashdumpTool : CommandLineExe, ICrashdumpTool
    {
        private readonly IArchive archive;
        private readonly ILogger<CrashdumpTool> _logger;
        /// <summary>
        /// One queue serves the whole run, for both dumps and analysis logs, so RunAsync must call
        /// WaitForCompletionAsync before it reports the result.
        /// </summary>
        private readonly ZipQueue _zipQueue;
        /// <summary>
        /// Passed with every enqueue, so set it before calling RunAsync.
        /// </summary>
        public string BatchId { get; set; }
        /// <summary>
        /// 900000 ms is 15 minutes; the constructor assigns the same value again.
        /// </summary>
        private readonly int Timeout = 900000;
        /// <summary>
        /// Subfolders created under toolPath. "analysis" receives the per-dump logs, "symbols" is
        /// the local symbol cache given to cdb with -y, and the rest hold the extension DLLs and
        /// triage files.
        /// </summary>
        readonly string[] debuggerDirectories = new[] { "analysis", "symbols", "triage", "winext", "winxp" };

        /// <summary>
        /// The base constructor runs first, so ExtractFiles can use toolPath and commandName;
        /// ZipQueue is built only after the fields it needs are assigned.
        /// </summary>
        public CrashdumpTool(IArchive archive, IToolResult toolResult, ILogger<CrashdumpTool> logger, ILogger<ZipQueue> zipQueueLogger) : base("CDB", toolResult)
        {
            Timeout = 900000;
            ExtractFiles();
            this.archive = archive;
            _logger = logger;
            _zipQueue = new ZipQueue(archive, zipQueueLogger);
        }

        /// <summary>
        /// Disposes the zip queue before ClearExtractFiles runs.
        /// </summary>
        public void Dispose()
        {
            _zipQueue?.Dispose();
            ClearExtractFiles();
        }

        /// <summary>
        /// Runs the crash dump command line tool to analyze live
        /// computer crash dump files files.
        /// </summary>
        public override async Task<IToolResult> RunAsync()
        {
            try
            {
                List<string> dumpFiles = new();
                List<string> logFiles = new();
                // Reads the full memory dump location from CrashControl\DumpFile, passing
                // %SystemRoot%\MEMORY.DMP as the default value.
                var memoryDumpFile = GetRegValue(Microsoft.Win32.Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\CrashControl", "DumpFile", Environment.ExpandEnvironmentVariables("%SystemRoot%\\MEMORY.DMP"));
                
                if (await Task.Run(() => File.Exists(memoryDumpFile)))
                {
                    dumpFiles.Add(memoryDumpFile);
                }

                // The minidump folder comes from CrashControl\MinidumpDir, with
                // %SystemRoot%\Minidump given as the default; the value is also used later to cap
                // how many minidumps get analyzed.
                var miniDumpDir = GetRegValue(Microsoft.Win32.Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\CrashControl", "MinidumpDir", Environment.ExpandEnvironmentVariables("%SystemRoot%\\Minidump"));

                if (await Task.Run(() => Directory.Exists(miniDumpDir)))
                {
                    // Only *.dmp files created within the last year are kept, newest first. That
                    // order matters because the loop below analyzes only the first three minidumps
                    // it meets.
                    var filesToZip = await Task.Run(() =>
                            new DirectoryInfo(miniDumpDir)
                                .GetFiles("*.dmp")
                                .Select(f => new FileInfo(f.FullName))
                                .Where(f => f.CreationTime > DateTime.Now.AddYears(-1))
                                .OrderByDescending(f => f.CreationTime) // reverse the order of minidumps being zipped
                                .Select(f => f.FullName)
                                .ToList());

                    dumpFiles.AddRange(filesToZip);
                }

                // An extra dump folder taken from configuration; its files are not counted against
                // either cap of three below.
                var dumpPath = GetStringConfigSetting("DUMPPATH");
                if (await Task.Run(() => Directory.Exists(dumpPath)))
                {
                    var filesToZip = await Task.Run(() =>
                                new DirectoryInfo(dumpPath)
                                    .GetFiles("*.dmp")
                                    .Select(f => new FileInfo(f.FullName))
                                    .Where(f => f.CreationTime > DateTime.Now.AddYears(-1))
                                    .OrderByDescending(f => f.CreationTime) // reverse the order of minidumps being zipped
                                    .Select(f => f.FullName)
                                    .ToList());

                    dumpFiles.AddRange(filesToZip);
                }
                string liveKernelReportsDir;
                // LiveKernelReports is always taken from %SystemRoot%, not from the registry.
                liveKernelReportsDir = Environment.ExpandEnvironmentVariables("%SystemRoot%\\LiveKernelReports");
                if (await Task.Run(() => Directory.Exists(liveKernelReportsDir)))
                {
                    // Unlike the other folders, this one is searched recursively, so dumps in its
                    // subfolders are included.
                    var filesToZip = await Task.Run(() =>
                            new DirectoryInfo(liveKernelReportsDir)
                                .GetFiles("*.dmp", SearchOption.AllDirectories)
                                .Select(f => new FileInfo(f.FullName))
                                .Where(f => f.CreationTime > DateTime.Now.AddYears(-1))
                                .OrderByDescending(f => f.CreationTime) // reverse the order of minidumps being zipped
                                .Select(f => f.FullName)
                                .ToList());

                    dumpFiles.AddRange(filesToZip);
                }

                // The cdb.exe placed by ExtractFiles.
                string filePath = Path.Combine(toolPath, "cdb.exe");

                int minidumpCount = 0;
                int liveKernelReportsCount = 0;

                await Log.WriteLineAsync();
                await Log.WriteLineAsync("Dump Files Count:" + dumpFiles.Count);

                foreach (var item in dumpFiles)
                {
                    // Create log file.
                    string logFilePath = Path.Combine(Path.Combine(toolPath, "analysis"), $"{Path.GetFileNameWithoutExtension(item)}.log");
                    // The log is named after the dump, e.g. analysis\a.log for a.dmp. For
                    // C:\Windows\Minidump\a.dmp, the root "C:\" is cut, leaving
                    // Windows\Minidump\a.dmp, and the directory part Windows\Minidump becomes the
                    // relative folder used in the zip.
                    string pathWithoutRoot = Path.GetDirectoryName(item.Substring(Path.GetPathRoot(item).Length))!;

                    // The dump itself is zipped under CrashDumps\<folder> only when DC is true and
                    // the collection type is not Fast and Light. Under Fast and Light nothing is
                    // zipped or logged here, but analysis still runs.
                    if (GetBoolConfigSetting("DC") == true && GetStringConfigSetting("COLLECTION_TYPE_MSG") != "Collection Type: Fast and Light")
                    {
                        await _zipQueue.EnqueueAsync(BatchId, item, "CrashDumps\\" + pathWithoutRoot, Log, this.toolResult);
                    }
                    else if (GetStringConfigSetting("COLLECTION_TYPE_MSG") != "Collection Type: Fast and Light")
                    {
                        if (GetBoolConfigSetting("DC") == false)
                        {
                            _logger.LogError("Crash Dump Collection is disabled, so not adding file into zip folder.");
                        }
                        else
                        {
                            _logger.LogError("Error : Collection Type missmatch.");
                        }
                    }

                    // The dump was enqueued above before this check. So with five minidumps, all
                    // five are zipped, but only the three newest are analyzed. The skipped two
                    // also get no log file enqueued, because continue jumps past the end of the
                    // loop body.
                    if (item.Contains(miniDumpDir))
                    {
                        if (minidumpCount >= 3) continue;
                        minidumpCount++;
                    }

                    // Same cap of three for LiveKernelReports dumps, which are matched by the
                    // directory prefix in their path.
                    if (item.Contains(liveKernelReportsDir))
                    {
                        if (liveKernelReportsCount >= 3) continue;
                        liveKernelReportsCount++;
                    }

                    // Applied only after the dump was enqueued, so Windows\Minidump stays as-is
                    // for the dump. The log goes under CrashDumpAnalysis\Minidump instead.
                    if (pathWithoutRoot.StartsWith("windows", StringComparison.OrdinalIgnoreCase))
                    {
                        pathWithoutRoot = pathWithoutRoot.Substring("windows".Length).TrimStart('\\');
                    }

                    try
                    {
                        // -y sets a symbol path that caches to the symbols folder from the public
                        // Microsoft symbol server, -z opens the dump, -c runs mex_analysis.cmd as
                        // a script with $$><, and -logo writes cdb's output to the log file.
                        string Arguments = string.Format("-y \"SRV*{0}*https://msdl.microsoft.com/download/symbols\" -z \"{1}\" -c \"$$><{2}\" -logo \"{3}\"",
                           Path.Combine(toolPath, "symbols"), item, Path.Combine(toolPath, "mex_analysis.cmd"), logFilePath);

                        await Log.WriteLineAsync("Calling the exe");

                        string output = string.Empty;

                        try
                        {
                            // The process object is reused across dumps. After a timeout it is
                            // replaced with a fresh Process.
                            if (process == null)
                            {
                                process = new Process();
                            }

                            process.StartInfo = new ProcessStartInfo
                            {
                                FileName = filePath,
                                Arguments = Arguments,
                                UseShellExecute = useShellExecute,
                                CreateNoWindow = !unHideWindow,
                                WindowStyle = unHideWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                                RedirectStandardOutput = textWriter != null
                            };

                            // cdb runs for one dump at a time; the loop does not continue until
                            // this run has exited or timed out.
                            process.Start();

                            if (textWriter != null)
                            {
                                int lineCount = 0;
                                var runningProcess = process;
                                // Reads output in the background. The do/while reads one line
                                // before checking EndOfStream, so an empty stream still writes one
                                // line, which is null.
                                var readTask = Task.Run(async () =>
                                {
                                    do
                                    {
                                        output = await runningProcess.StandardOutput.ReadLineAsync();
                                        lineCount++;
                                        await textWriter.WriteLineAsync(output);
                                    }
                                    while (!runningProcess.StandardOutput.EndOfStream);
                                });
                                // Output is read in the background, so the 15-minute timeout
                                // also covers the time spent reading standard output.
                                bool readCompleted = await Task.WhenAny(readTask, Task.Delay(Timeout)) == readTask;
                                // Awaiting the finished task surfaces any read exception into the
                                // catch below.
                                if (readCompleted)
                                {
                                    await readTask;
                                }
                                // The exit wait gets its own full Timeout after reading ends, so
                                // one dump can take up to about 30 minutes. When the read did time
                                // out, the exit wait is skipped entirely.
                                if (!readCompleted || !await process.WaitForExitAsync(TimeSpan.FromMilliseconds(Timeout)))
                                {
                                    await Log.WriteLineAsync($"{Path.GetFileName(this.filePath)} timed out after {Timeout} milliseconds.");
                                    succeeded = false;
                                    // Any failure while killing is swallowed, so the loop carries
                                    // on to the next dump.
                                    try
                                    {
                                        await Log.WriteLineAsync("Process Status :" + process.HasExited);
                                        if (!process.HasExited)
                                        {
                                            process.Kill();
                                            process.Dispose();
                                            // A new Process has never started, so reading its
                                            // ExitCode below throws InvalidOperationException and
                                            // lands in the 2.5-second sleep.
                                            process = new Process();
                                        }
                                    }
                                    catch(Exception ex)
                                    {

                                    }


                                }

                                // Replaces any existing file at this.logFilePath with the captured
                                // standard output.
                                if (!this.logFilePath.Equals(string.Empty) && textWriter != null)
                                {
                                    if (await Task.Run(() => File.Exists(this.logFilePath)))
                                    {

                                        await Task.Run(() =>
                                        {
                                            File.Delete(this.logFilePath);
                                        });
                                    }

                                    await File.WriteAllTextAsync(this.logFilePath, textWriter.ToString());
                                }
                            }
                            else
                            {
                                // Without redirection cdb writes its own log through -logo, so
                                // only the exit is waited for here.
                                if (!await process.WaitForExitAsync(TimeSpan.FromMilliseconds(Timeout)))
                                {
                                    await Log.WriteLineAsync($"{Path.GetFileName(this.filePath)} timed out after {Timeout} milliseconds.");
                                    succeeded = false;
                                    try
                                    {
                                        await Log.WriteLineAsync("Process Status :" + process.HasExited);
                                        if (!process.HasExited)
                                        {
                                            process.Kill();
                                            process.Dispose();
                                            process = new Process();
                                        }
                                    }
                                    catch(Exception ex)
                                    {

                                    }


                                    // Keeps the result current with the log so far, even though
                                    // the run continues.
                                    this.toolResult.Result = Log.ToString();
                                    // When output is not redirected and cdb times out, the loop
                                    // continues with the remaining dumps, the zip wait and the
                                    // log listing.
                                }
                            }

                            try
                            {
                                // Close releases the process resources; the same Process object is
                                // then reused for the next dump.
                                exitCode = process.ExitCode;
                                process.Close();
                            }
                            catch (System.InvalidOperationException) // process already exited
                            {
                                Thread.Sleep(2500);  // give it time for file handles to close.
                            }

                            // The exit code is checked against both ERROR_SUCCESS and
                            // successCodes, and on mismatch the run is marked as failed.
                            if (exitCode != ERROR_SUCCESS || !successCodes.Contains(exitCode))
                            {
                                await Log.WriteLineAsync($"{Path.GetFileName(this.filePath)} returned exit code {exitCode} which could be an error. Args:{this.Arguments}");
                                succeeded = false;
                            }
                        }
                        catch (Exception exc)
                        {
                            // Exceptions from starting, waiting or reading only mark the run
                            // failed; the log file is still enqueued below.
                            await Log.WriteLineAsync(exc.ToString());
                            succeeded = false;
                        }
                    }
                    catch (Exception exc)
                    {
                        await Log.WriteLineAsync("Analyze crash dump failed. Message:" + exc.Message);
                        _logger.LogError("Analyze crash dump failed. Message:{0}", exc);
                    }
                    // Zip the log file to the CrashDumpAnalysis folder.
                    await _zipQueue.EnqueueAsync(BatchId, logFilePath, "CrashDumpAnalysis\\" + pathWithoutRoot, Log, this.toolResult);
                    logFiles.Add(logFilePath);

                    await Log.WriteLineAsync();
                }

                await Log.WriteLineAsync("Waiting for all zip operations to complete...");
                // Must finish before the result is built, so all queued dumps and logs are in the
                // archive when RunAsync returns.
                await _zipQueue.WaitForCompletionAsync();
                await Log.WriteLineAsync("All zip operations completed.");

                // Log all the log files.
                await Log.WriteLineAsync();
                // Lists each log path after the wait so the result shows which analyses were
                // queued.
                foreach (var file in logFiles)
                {
                    await Log.WriteLineAsync(file);
                }
            }
            catch (Exception exc)
            {
                // A failure while collecting dump paths ends the run early, but the partial log is
                // still returned below.
                await Log.WriteLineAsync(exc.ToString());
                _logger.LogError("Exception occurred while running CrashdumpTool: {Message}", exc);
            }

            // The result is filled in on every path, including after an exception.
            this.toolResult.Result = Log.ToString();
            this.toolResult.SubHeaders = this.subHeaders;
            return this.toolResult;
        }

        public override void ExtractFiles()
        {
            // Creating toolPath first is required, because the extractions below write straight
            // into it.
            if (!Directory.Exists(toolPath))
            {
                Directory.CreateDirectory(toolPath);
            }

            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.cdb.exe", Path.Combine(toolPath!, "cdb.exe"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.cdb.txt", Path.Combine(toolPath!, "cdb.txt"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.dbgeng.dll", Path.Combine(toolPath!, "dbgeng.dll"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.dbghelp.dll", Path.Combine(toolPath!, "dbghelp.dll"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.DbgModel.dll", Path.Combine(toolPath!, "DbgModel.dll"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.mex.dll", Path.Combine(toolPath!, "mex.dll"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.mex_analysis.cmd", Path.Combine(toolPath!, "mex_analysis.cmd"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.symsrv.dll", Path.Combine(toolPath!, "symsrv.dll"));

            // The subfolders must exist before the extension files below are extracted into them.
            // "analysis" and "symbols" stay empty here and are filled by cdb at run time.
            foreach (var item in debuggerDirectories)
            {
                var di = Path.Combine(new[] { Path.Combine(toolPath!, item) });
                if (!Directory.Exists(di))
                {
                    Directory.CreateDirectory(di);
                }
            }

            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.triage.pooltag.txt", Path.Combine(Path.Combine(toolPath!, "triage"), "pooltag.txt"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.triage.triage.ini", Path.Combine(Path.Combine(toolPath!, "triage"), "triage.ini"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.winext.ext.dll", Path.Combine(Path.Combine(toolPath!, "winext"), "ext.dll"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.winext.kext.dll", Path.Combine(Path.Combine(toolPath!, "winext"), "kext.dll"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.winxp.exts.dll", Path.Combine(Path.Combine(toolPath!, "winxp"), "exts.dll"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.winxp.kdexts.dll", Path.Combine(Path.Combine(toolPath!, "winxp"), "kdexts.dll"));
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.winxp.wmitrace.dll", Path.Combine(Path.Combine(toolPath!, "winxp"), "wmitrace.dll"));

            // Extracts a text file named after commandName into toolPath.
            var logFile = Path.Combine(toolPath!, $"{commandName}.txt");
            Util.ExtractEmbeddedResource($"MimeRa.Systems.Tools.{commandName}.{commandName}.txt", logFile);
        }
    }
}
