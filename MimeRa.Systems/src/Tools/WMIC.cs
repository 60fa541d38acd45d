using MimeRa.Systems.Common;
using System.Diagnostics;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Execute WMIC, from command line, and return its content with the WMIC format;
    /// </summary>
    public class WMIC
    {
        private StringWriter Log;

        public WMIC(StringWriter sw)
        {
            this.Log = sw;
        }

        public bool UseAlias { get; set; }
        
        /// <summary>
        /// Path to WMI Class;
        /// </summary>
        public string Path { get; set; } = string.Empty;
        
        /// <summary>
        /// Fields list to show;
        /// By default, use ALL fileds;
        /// </summary>
        public string Fields { get; set; } = "/ALL";
        
        /// <summary>
        /// TABLE, the default output format;
        /// </summary>
        public WMICFormat Format { get; set; } = WMICFormat.TABLE;
        
        /// <summary>
        /// The default wmi namespace of CIMV2;
        /// </summary>
        public string Namespace { get; set; } = @"\\root\CIMV2";

        /// <summary>
        /// The result from wmic command;
        /// </summary>
        public string Results { get; set; } = string.Empty;

        /// <summary>
        /// the command timeout in milliseconds;
        /// </summary>
        private readonly int timeout = 30000; //30 seconds 

        public void Run()
        {
            try
            {
                ProcessStartInfo pro = new ProcessStartInfo();
                pro.FileName = "wmic.exe";
                if (!UseAlias)
                {
                    // With UseAlias off, Path is used as a WMI class name after PATH; with it on,
                    // Path is used as a wmic alias.
                    pro.Arguments = string.Format("PATH {0} GET {1} /FORMAT:{2}", Path, Fields, Format.ToString());
                }
                else
                {
                    pro.Arguments = string.Format("{0} GET {1} /FORMAT:{2}", Path, Fields, Format.ToString());
                }
                // Setting Namespace to an empty string leaves out the /NAMESPACE switch, so wmic
                // falls back to its own default namespace.
                if (!Namespace.Equals(string.Empty))
                {
                    pro.Arguments = string.Format("{0} {1}", string.Format("/NAMESPACE:{0}", Namespace), pro.Arguments);
                }

                // This local writer shadows the field. It collects only the non-blank output
                // lines, which become Results and are then copied to the caller's writer.
                StringWriter Log = new StringWriter();
                pro.RedirectStandardOutput = true;
                pro.UseShellExecute = false;
                pro.CreateNoWindow = true;

                //Execute Command
                using Process process = new Process();
                process.StartInfo = pro;
                process.Start();
                // Output is read asynchronously while waiting, so a full pipe buffer cannot block
                // the process. If it runs past the 30 second timeout, it is killed and Results
                // stays empty.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(timeout))
                {
                    process.Kill();
                    int timeoutSec = timeout / 1000;
                    this.Log.WriteLine("wmic.exe timed out after {0} seconds.", timeoutSec);
                    return;
                }

                StringReader reader = new StringReader(output.Result);
                string line = string.Empty;
                do
                {
                    line = reader.ReadLine();
                    if (line != null && !line.Trim().Equals(string.Empty))
                    {
                        Log.WriteLine(line);
                    }
                }
                while (reader.Peek() != -1);
                this.Results = Log.ToString();
                this.Log.WriteLine(Log.ToString());
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
