/*
 * Shared base for command tools: the constructor fixes a working folder named after the command
 * under Util.ToolPath, and each subclass implements Run. ExtractFiles copies the embedded
 * resources whose names carry the command's prefix into that folder and records their paths.
 * ClearExtractFiles later deletes exactly those recorded paths, so it only removes anything after
 * ExtractFiles has run. All output goes into one StringWriter, exposed as Log and through several
 * aliases, and headings collect in one list that many aliases also reach.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using MimeRa.Systems.Tools;
using System.Threading.Tasks;

namespace MimeRa.Systems.Tools
{
    public abstract class BaseTool : ITool
    {
        protected static readonly int ERROR_SUCCESS = 0;
        protected readonly IToolResult toolResult;
        protected List<string> subheaders = new List<string>();
        private const int THREAD_WAIT_TIMEOUT = 600000;
        protected bool isHPSpecific = false;
        protected StringWriter logger;
        protected string[] embeddedResourceFilePath = null;
        protected string resourceName = string.Empty;
        protected string filePath = String.Empty;
        protected string logFilePath = string.Empty;
        protected string commandName = string.Empty;
        protected string toolPath = string.Empty;
        protected int exitCode = 0;
        protected bool succeeded = false;
        /// <summary>
        /// Exit codes that count as success; the list starts with only zero, and subclasses may add
        /// more.
        /// </summary>
        protected List<int> successCodes = new List<int>(new List<int> { ERROR_SUCCESS });
        /// <summary>
        /// Default timeout given to each new tool; setting Timeout changes only that tool.
        /// </summary>
        protected static int TIMEOUT_DEFAULT = 600000;
        /// <summary>
        /// Copied from the static default when the instance is built, so later changes to
        /// TIMEOUT_DEFAULT reach only tools created afterwards.
        /// </summary>
        private int timeout = TIMEOUT_DEFAULT;

        public BaseTool(string commandName, IToolResult toolResult)
        {
            this.toolResult = toolResult;
            this.logger = new StringWriter();
            this.commandName = commandName;
            // Example: commandName "BCU" gives a folder named BCU inside Util.ToolPath, and
            // ExtractFiles then looks for the resource prefix MimeRa.Systems.Tools.BCU.
            this.toolPath = Path.Combine(Util.ToolPath, commandName);
        }
        public string CommandName => this.commandName;
        public string ToolPath => this.toolPath;
        public bool Succeeded => this.succeeded;
        public bool IsHPSpecific { get => this.isHPSpecific; set => this.isHPSpecific = value; }
        public string FilePath { get => this.filePath; set => this.filePath = value; }
        public int Timeout { get => this.timeout; set => this.timeout = value; }
        /// <summary>
        /// Valid only after ExtractFiles has stored paths; before that the array is null and ToList
        /// throws ArgumentNullException.
        /// </summary>
        public List<string> EmbeddedResourceFilePath => this.embeddedResourceFilePath.ToList();
        public StringWriter Log => this.logger;
        /// <summary>
        /// Other names the tools use for Log; all write to the same writer.
        /// </summary>
        protected StringWriter eg => this.logger;
        protected StringWriter sw => this.logger;
        protected StringWriter tw => this.logger;
        /// <summary>
        /// Other names the tools use for the subheading list that AddSubheading fills.
        /// </summary>
        protected List<string> ee { get => subheaders; set => subheaders = value; }
        protected List<string> SubHeaders { get => subheaders; set => subheaders = value; }
        protected List<string> subHeaders { get => subheaders; set => subheaders = value; }
        protected List<string> subheader { get => subheaders; set => subheaders = value; }
        protected List<string> _subHeadings { get => subheaders; set => subheaders = value; }
        protected List<string> SubHeadersList { get => subheaders; set => subheaders = value; }

        public void AddSubheading(string subheading)
        {
            subheaders.Add(subheading);
        }

        public abstract IToolResult Run();

        /// <summary>
        /// Calls Run on the calling thread and wraps its finished result, so awaiting this adds no
        /// concurrency.
        /// </summary>
        public virtual Task<IToolResult> RunAsync()
        {
            return Task.FromResult(Run());
        }

        public virtual void ExtractFiles()
        {
            try
            {
                // The folder has to exist before resources can be written into it.
                if (!Directory.Exists(this.toolPath))
                {
                    Directory.CreateDirectory(this.toolPath);
                }
                embeddedResourceFilePath = Util.ExtractEmbeddedResourcesWithPrefix($"MimeRa.Systems.Tools.{commandName}", this.toolPath, true, this.Log);
            }
            catch (Exception ex)
            {
                // Failures are written to Log instead of propagating, and the stored paths keep
                // their earlier value, which is null on first use.
                Log.WriteLine(ex);
            }
        }

        public virtual void ClearExtractFiles()
        {
            try
            {
                if (embeddedResourceFilePath != null)
                {
                    foreach (var file in embeddedResourceFilePath)
                    {
                        // A delete that throws ends the whole loop, so any files after it stay on
                        // disk; the error goes to Log.
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }
        }

        public int ExitCode { get => exitCode; set => exitCode = value; }
        /// <summary>
        /// eh reads and writes the same exitCode as ExitCode.
        /// </summary>
        protected int eh { get => exitCode; set => exitCode = value; }
    }
}
