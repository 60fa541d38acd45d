using System.Net;
using System.Text;
using MimeRa.Systems.Utils;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Collects the Windows startup entries (Win32_StartupCommand: the Run keys and the startup
    /// folders) into the log and into an HTML and a CSV report in the tool folder.
    /// </summary>
    public class WindowStartup
    {
        private static readonly string[] fields = { "Name", "Command", "Location", "User" };

        /// <summary>
        /// Paths of the last reports written; empty when a report was not written.
        /// </summary>
        public static string strHTMLReportPath = string.Empty;
        public static string strCSVReportPath = string.Empty;

        public void CollectThewindowStartupDetails(string toolPath, TextWriter Log, bool bWriteLog, bool bHTMLReport, bool bCSVReport)
        {
            strHTMLReportPath = string.Empty;
            strCSVReportPath = string.Empty;
            var entries = Util.QueryWMITable_GenerateKey(Log, @"root\CIMV2", "SELECT * FROM Win32_StartupCommand").Values.ToList();
            Directory.CreateDirectory(toolPath);

            if (bWriteLog)
            {
                foreach (var entry in entries)
                {
                    Log.WriteLine(string.Join(" | ", fields.Select(f => Value(entry, f))));
                }
                Log.WriteLine("Number of startup entries = " + entries.Count);
            }

            if (bHTMLReport)
            {
                StringBuilder html = new StringBuilder("<html><body><h2>Windows Startup Details</h2><table border=\"1\"><tr>");
                html.Append(string.Concat(fields.Select(f => "<th>" + f + "</th>"))).Append("</tr>");
                foreach (var entry in entries)
                {
                    html.Append("<tr>").Append(string.Concat(fields.Select(f => "<td>" + WebUtility.HtmlEncode(Value(entry, f)) + "</td>"))).Append("</tr>");
                }
                html.Append("</table></body></html>");
                strHTMLReportPath = Path.Combine(toolPath, "WindowsStartup.html");
                File.WriteAllText(strHTMLReportPath, html.ToString());
            }

            if (bCSVReport)
            {
                StringBuilder csv = new StringBuilder(string.Join(",", fields)).AppendLine();
                foreach (var entry in entries)
                {
                    csv.AppendLine(string.Join(",", fields.Select(f => "\"" + Value(entry, f).Replace("\"", "\"\"") + "\"")));
                }
                strCSVReportPath = Path.Combine(toolPath, "WindowsStartup.csv");
                File.WriteAllText(strCSVReportPath, csv.ToString());
            }
        }

        private static string Value(IDictionary<string, string> entry, string field)
        {
            return entry.TryGetValue(field, out string value) ? value : string.Empty;
        }
    }
}
