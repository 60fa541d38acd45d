/*
 * Runs winsat through cmd.exe with a five minute timeout, using the CommandLineExe base class. It
 * chooses "prepop" when WMI reports Win32_Battery status 1 and "formal" otherwise. It then appends
 * the Win32_WinSAT scores, read through WMIC when the third element from Util.GetOSVersion_1 is
 * 19042 or lower and through PowerShell otherwise. Errors are written to Log, whose text becomes
 * the result.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Sub-class of CommandLineExe
    /// </summary>
    public class WinSatTool : CommandLineExe, IWinSatTool
    {
        public string? BatchId { get; set; }
        /// <summary>
        /// -1 stands for "no battery status read". It is kept between runs, so an empty query
        /// result reuses the earlier value.
        /// </summary>
        private int batteryStatus = -1;
        public WinSatTool(IToolResult toolResult)
            : base("WinSAT", toolResult)
        {
            OutputTextWriter = new StringWriter();
            this.Timeout = 300000; // Timeout is 5 minutes
            this.filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");

            CommandLineLog = Log;
        }

        public override IToolResult Run()
        {
            try
            {
                string res = Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT BatteryStatus FROM Win32_Battery");
                // An empty result leaves batteryStatus unchanged, which means "formal" on a first
                // run; a non-numeric value makes Convert.ToInt32 throw, and the exception is
                // caught and logged below.
                if (res != string.Empty)
                {
                    batteryStatus = Convert.ToInt32(res);
                }
                // For example, a query result of "1" gives status 1 and runs "prepop"; "2" or no
                // battery runs "formal".
                if (batteryStatus == 1)
                {
                    this.arguments = "/c winsat.exe prepop -v";
                }
                else
                {
                    this.arguments = "/c winsat.exe formal -v";
                }
                base.Run();
                GetWinSatScores();
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex);
            }

            toolResult.Result = Log.ToString();
            return toolResult;
        }

        private void GetWinSatScores()
        {
            int[] osVer = Util.GetOSVersion_1(Log);
            Log.WriteLine();
            Log.WriteLine(@"WinSAT Performance Scores");
            Log.WriteLine(@"-------------------------");

            // For example, a value of 19041 queries through WMIC, while 19045 goes through
            // PowerShell.
            if (osVer[2] <= 19042)
            {
                StringWriter sw = new StringWriter();

                WMIC wmic = new WMIC(sw);
                wmic.Path = "Win32_WinSAT";
                wmic.Fields = "CPUScore, D3DScore, DiskScore, GraphicsScore, MemoryScore, TimeTaken, WinSATAssessmentState, WinSPRLevel";
                wmic.Format = WMICFormat.TABLE;
                wmic.Run();
                // The WMIC output, or its timeout message, was written into sw; WriteLine(object)
                // writes that text through sw.ToString().
                Log.WriteLine(sw);
            }
            else
            {
                StringWriter sw = new StringWriter();
                Util.RunPowershellCmd("Get-WMIObject Win32_WinSAT | Select-Object CPUScore, D3DScore, DiskScore, GraphicsScore, MemoryScore, TimeTaken, WinSATAssessmentState, WinSPRLevel | Format-Table", sw);
                Log.WriteLine(sw.ToString());
            }
        }

    }
}
