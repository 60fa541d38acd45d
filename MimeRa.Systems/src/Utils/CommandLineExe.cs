/*
 * Runs an external program as a child process and records how it ended in the shared tool result
 * inherited from BaseTool. The caller sets the path, arguments, window and shell options, and
 * optionally an output writer and a log writer. Run then starts the program, copies its standard
 * output line by line when a writer is set, and waits up to Timeout. Afterwards it checks the exit
 * code against ERROR_SUCCESS and successCodes. A timeout, an unexpected exit code or an exception
 * is written to the log; the last two also clear succeeded.
 */
using MimeRa.Systems;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Tools;
using System;
using System.Diagnostics;
using System.IO;

namespace MimeRa.Systems.Utils
{
    public abstract class CommandLineExe : BaseTool
    {
        /// <summary>
        /// When set, standard output is redirected and every line is copied here; when null, output
        /// is not redirected and goes wherever the child would normally write it.
        /// </summary>
        protected TextWriter textWriter;
        protected bool useShellExecute;
        /// <summary>
        /// False by default, which means the child starts with no window and a hidden window style.
        /// </summary>
        protected bool unHideWindow;
        /// <summary>
        /// Written without a null check on the timeout, bad exit code and exception paths, so it
        /// must be assigned through CommandLineLog before Run reaches any of them.
        /// </summary>
        protected StringWriter objLog; 
        /// <summary>
        /// One Process object is reused across Run calls by giving it a new StartInfo each time; it
        /// is only replaced after a timed-out child has been killed.
        /// </summary>
        protected Process process = new Process();
        protected string arguments = string.Empty;

        public CommandLineExe(string name, IToolResult toolResult)
            : base(name, toolResult)
        {

        }

        public string Arguments
        {
            get { return arguments; }
            set { arguments = value; }
        }

        public TextWriter OutputTextWriter
        {
            get { return textWriter; }
            set { textWriter = value; }
        }

        public StringWriter CommandLineLog
        {
            get { return objLog; }
            set { objLog = value; }
        }

        /// <summary>
        /// Always returns the same toolResult object, so callers read the outcome from its state. A
        /// timeout returns early and leaves succeeded unchanged.
        /// </summary>
        public override IToolResult Run()
        {
            string pipeLine = string.Empty;

            try
            {
                if (process == null)
                {
                    process = new Process();
                }

                var processStartInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = arguments,
                    UseShellExecute = useShellExecute,
                };
                if (!unHideWindow)
                {
                    processStartInfo.CreateNoWindow = true;
                    processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }
                // Redirection is tied to textWriter because redirected output that nobody reads
                // can fill the pipe and stall the child.
                if (textWriter == null)
                {
                    processStartInfo.RedirectStandardOutput = false;
                }
                else
                {
                    processStartInfo.RedirectStandardOutput = true;
                }
                process.StartInfo = processStartInfo;
            

                process.Start();

                if (textWriter != null)
                {
                    int limit = 0;


                    // The loop tests EndOfStream only after reading, so at least one line is
                    // written. If the child prints nothing, ReadLine returns null and an empty
                    // line is written.
                    do
                    {
                        pipeLine = process.StandardOutput.ReadLine();
                        limit++;
                        textWriter.WriteLine(pipeLine);
                    }
                    while (!process.StandardOutput.EndOfStream);

                    // The wait starts only after the output stream has ended, so Timeout limits
                    // the time after output closes, not the whole run.
                    if (process.WaitForExit(Timeout) == false)
                    {
                        objLog.WriteLine("{0} timed out after {1} milliseconds.", Path.GetFileName(filePath), Timeout);
                        try
                        {
                            objLog.WriteLine("Process Status :" + process.HasExited.ToString());
                            if(process.HasExited == false)
                            {
                                // The killed Process is disposed and replaced so that the next Run
                                // starts from a fresh object instead of a torn-down one.
                                process.Kill();
                                process.Dispose();
                                process = new Process();
                            }
                        }
                        catch { }
                        return toolResult;
                    }
                    
                    // Any existing log file is replaced with textWriter.ToString(), which for a
                    // StringWriter is the captured output text.
                    if (logFilePath.Equals(string.Empty) == false && textWriter != null)
                    {
                        if (File.Exists(logFilePath))
                        {
                            File.Delete(logFilePath);
                        }
                        File.WriteAllText(logFilePath, textWriter.ToString());
                    }
                }
                else
                {
                    if (process.WaitForExit(Timeout) == false)
                    {
                        objLog.WriteLine("{0} timed out after {1} milliseconds.", Path.GetFileName(filePath), Timeout);
                        try
                        {
                            objLog.WriteLine("Process Status :" + process.HasExited.ToString());
                            if (process.HasExited == false)
                            {
                                process.Kill();
                                process.Dispose();
                                process = new Process();
                            }
                        }
                        catch { }
                        return toolResult;
                    }
                }

                try
                {
                    // ExitCode throws InvalidOperationException when no exit information is
                    // available. In that case eh keeps the value it held before and the code
                    // pauses for 2500 ms.
                    eh = process.ExitCode;
                    process.Close();
                }
                catch (InvalidOperationException )
                {
                    System.Threading.Thread.Sleep(2500);
                }

                // A code counts as success if it equals ERROR_SUCCESS or appears in successCodes;
                // for example, exit code 3 passes only if successCodes contains 3.
                if (eh != ERROR_SUCCESS && !successCodes.Contains(eh))
                {
                    objLog.WriteLine("{0} returned exit code {1} which could be an error. Args:{2}", Path.GetFileName(filePath), eh, Arguments);
                    succeeded = false;
                }
            }
            catch (Exception ex)
            {
                objLog.WriteLine(ex);
                succeeded = false;
            }
            return toolResult;
        }

        /// <summary>
        /// Starts the program with the same file, argument and window settings as Run, but never
        /// redirects output and never waits or reads an exit code.
        /// </summary>
        public void RunToolTest()
        {
            try
            {
                Process pr = new System.Diagnostics.Process();
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = arguments,
                    UseShellExecute = useShellExecute,
                };
                if (!unHideWindow)
                {
                    processStartInfo.CreateNoWindow = true;
                    processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }
                pr.StartInfo = processStartInfo;

                pr.Start();
                // Dispose releases only this object's handle; the started program keeps running on
                // its own.
                pr.Dispose();
            }
            catch (Exception ex)
            {
                objLog.WriteLine(ex);
                succeeded = false;
            }
        }
    }
}
