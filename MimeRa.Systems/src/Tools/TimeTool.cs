/*
 * Gathers Windows time service details by running w32tm with /query /status /verbose and by
 * printing three W32Time registry keys: Config and the NtpClient and NtpServer time providers.
 * Each part gets a subheading and is written to Log, and the accumulated log text becomes the tool
 * result.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using System;
using System.IO;

namespace MimeRa.Systems.Tools
{
    public class TimeTool : BaseTool, ITimeTool
    {
        public string BatchId { get; set; }
        public TimeTool(IToolResult toolResult) : base("Time", toolResult) { }

        public override IToolResult Run()
        {
            // Any exception is written into the log instead of being thrown, so Run still returns
            // a result with whatever was logged before the failure.
            try
            {
                Log.WriteLine();
                AddSubheading("[Win32 Time]");
                Log.WriteLine("[Win32 Time]");
                Log.WriteLine(GetWin32TimeInfo());
                AddSubheading("[Auto Time Service]");
                Log.WriteLine("[Auto Time Service]");
                Log.WriteLine(GetAutoTimeSvc());
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error in Time. Error Details:" + ex.ToString());
            }
            // The result is the whole log text, together with the subheadings added above.
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = _subHeadings;
            return toolResult;
        }

        private string GetWin32TimeInfo()
        {
            StringWriter sw = new StringWriter();
            Util.ExecuteProcess("w32tm.exe ", " /query /status /verbose ", sw);
            return sw.ToString();
        }

        private string GetAutoTimeSvc()
        {
            StringWriter sw = new StringWriter();
            // Errors are written into the same writer, so output from keys printed before a
            // failure is kept.
            try
            {
                SearchOption option = SearchOption.TopDirectoryOnly;
                // Each key is passed TopDirectoryOnly as its search option, with a blank line
                // between keys.
                Util.PrintRegistryKeyPath(sw, @"HKLM\SYSTEM\CurrentControlSet\Services\W32Time\Config", option, base.Log);
                sw.WriteLine();
                Util.PrintRegistryKeyPath(sw, @"HKLM\SYSTEM\CurrentControlSet\Services\W32Time\TimeProviders\NtpClient", option, base.Log);
                sw.WriteLine();
                Util.PrintRegistryKeyPath(sw, @"HKLM\SYSTEM\CurrentControlSet\Services\W32Time\TimeProviders\NtpServer", option, base.Log);
            }
            catch (Exception ex)
            {
                sw.WriteLine("Error in GetAutoTimeSvc. Error Details:" + ex.ToString());
            }
            return sw.ToString();
        }
    }
}
