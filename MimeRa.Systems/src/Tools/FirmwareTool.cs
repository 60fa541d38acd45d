/*
 * Runs Firmwaretables.exe through the CommandLineExe base on HP computers and copies its captured
 * output into the tool log. It then hands every .log file in the tool folder to the archive under
 * the command name. On another manufacturer it records the mismatch message and returns without
 * running anything. Exceptions are logged, and the result and subheaders are still filled in.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;

namespace MimeRa.Systems.Tools;

public class FirmwareTool : CommandLineExe, IFirmwareTool
{
    #region Member Variables
    private readonly IArchive archive;
    public string? BatchId { get; set; }
    #endregion

    #region Constructor and Destructor

    /// <summary>
    /// Initialize a new instance of FirmwareTool class with required interface parameters
    /// </summary>
    /// <param name="archive">IArchive</param>
    /// <param name="toolResult">IToolResult</param>
    public FirmwareTool(IArchive archive, IToolResult toolResult) : base("Firmware", toolResult)
    {
        Timeout = 10000;
        ExtractFiles();
        this.archive = archive;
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
        try
        {
            (bool isHpModel, string missMatchedManufacturer) = Util.IsHPComputer(Log);

            if (!isHpModel)
            {
                Log.WriteLine(missMatchedManufacturer);
                toolResult.Result = Log.ToString();
                toolResult.SubHeaders = SubHeaders;
                return toolResult;
            }

            // The executable path, log file name and output writer are assigned before base.Run(),
            // and OutputTextWriter is read back after it returns.
            filePath = Path.Combine(toolPath, "Firmwaretables.exe");
            logFilePath = Path.Combine(toolPath, $"{commandName}.log");
            useShellExecute = false;
            CommandLineLog = Log;
            OutputTextWriter = new StringWriter();
            base.Run();

            Log.WriteLine(OutputTextWriter.ToString()
                                    .Replace("<S", "< S")
                                    .Replace("<s", "< s")
                                    .Replace("<U", "< U")
                                    .Replace("<u", "< u")
                                    .Replace("<i", "< i")
                                    .Replace("<I", "< I")
                                    .Replace("<B", "< B")
                                    .Replace("<b", "< b"));

            // Each .log file in toolPath, including the one named after the command, is added to
            // the batch given by BatchId.
            foreach (string file in Directory.GetFiles(toolPath, "*.log"))
            {
                if (File.Exists(file))
                {
                    archive.AddFile(BatchId, file, commandName, Log, toolResult);
                }
            }
        }
        catch (Exception ex)
        {
            Log.WriteLine(ex);
        }
        toolResult.Result = Log.ToString();
        toolResult.SubHeaders = SubHeaders;
        return toolResult;
    }
    #endregion
}
