/*
 * Runs a PlatformDiscovery executable from the tool folder and turns its output into readable text
 * in the tool log. Run first reads the processor name through WMI and returns early for AMD or ARM
 * parts. Otherwise it stops the WRT service, runs the executable with an XML file as its output
 * writer, and restarts the service only if stopping it reported success. ReadPlatformDiscoveryData
 * and the recursive WriteNode flatten the XML file into an indented name/value listing, and the
 * non-blank lines of the text log follow it. Everything logged, including any exception, becomes
 * the tool result.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using System;
using System.IO;
using System.Xml;

namespace MimeRa.Systems.Tools
{
    public class IntelAMTTool : BaseTool, IIntelAMTTool
    {
        private const string PLATFORM_DISCOVERY_FILENAME = "PlatformDiscovery.exe";
        private const string PLATFORM_DISCOVERY_LOGFILENAME = "PlatformDiscovery.log";
        private const string PLATFORM_DISCOVERY_XMLFILENAME = "PlatformDiscovery.xml";

        private const int ERROR_SUCCESS = 0;
        private const int ERROR_FILE_NOT_FOUND = 0x2;
        private const int ERROR_GEN_FAILURE = 0x1f;

        private const int IAMT_ERROR_WITH_WARNINGS = ERROR_GEN_FAILURE + 1;
        private const int IAMT_ERROR_GEN_FAILURE = ERROR_GEN_FAILURE + 2;

        public string BatchId { get; set; }

        public IntelAMTTool(IToolResult toolResult)
            : base("IAMT", toolResult)
        {
            ExtractFiles();
        }

        public void Dispose()
        {
            ClearExtractFiles();
        }

        public override IToolResult Run()
        {
            try
            {
                // Querry if the system has AMT

                try
                {
                    // A failed WMI query falls into the empty catch below, so the tool still runs
                    // when the processor name cannot be read. Only a successful read that contains
                    // "AMD" or "ARM" skips it.
                    var cpuFilter = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Name FROM Win32_Processor");
                    if (cpuFilter.Contains("AMD") || cpuFilter.Contains("ARM"))
                    {
                        Log.WriteLine("Skipping the Tool as CPU is:" + cpuFilter);
                        toolResult.Result = Log.ToString();
                        return toolResult;
                    }
                }
                catch
                {
                }


                // flag keeps the StopService result, so the restart below happens only when this
                // call reported that it stopped the service.
                bool flag = Util.StopService("WRT");

                // Get the running directory of HECI tool.
                string logFilePath = Path.Combine(toolPath, PLATFORM_DISCOVERY_LOGFILENAME);

                string xmlLogFilePath = Path.Combine(toolPath, PLATFORM_DISCOVERY_XMLFILENAME);

                // FileMode.Create truncates any XML file left over from an earlier run before new
                // output is written.
                StreamWriter sw = new StreamWriter(new FileStream(xmlLogFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read));

                // Get the process name
                string processName = Path.Combine(toolPath, PLATFORM_DISCOVERY_FILENAME);

                // Get the process arguments
                // /Verbose /xmloutput <OutputFileName> /LogFile <OutputFileName>
                string processArgs = string.Format("/Verbose /LogFile \"{0}\"", logFilePath);

                // The tool will exit with this code:
                // Returns zero on success; a non-zero number otherwise.
                try
                {
                    // sw is handed to ExecuteProcess, and the file behind sw is the one parsed
                    // below. The arguments name only the text log file.
                    Util.ExecuteProcess(processName, processArgs, sw, true);
                }
                finally
                {
                    // Restart happens before the output writer is closed. Both also run when
                    // ExecuteProcess throws.
                    try
                    {
                        if (flag)
                        {
                            Util.StartService("WRT");
                        }
                    }
                    finally
                    {
                        sw.Close();
                    }
                }

                if (File.Exists(xmlLogFilePath))
                {
                    StringWriter stringWriter = new StringWriter();

                    // ReadPlatformDiscoveryData writes parse errors into stringWriter instead of
                    // throwing them, so the text log below is still read.
                    ReadPlatformDiscoveryData(xmlLogFilePath, stringWriter);
                    Log.WriteLine(stringWriter.ToString());
                }
                else
                {
                    Log.Write("IAMT PlatformDiscovery xml file \"{0}\" was not found.", xmlLogFilePath);
                }

                if (File.Exists(logFilePath))
                {
                    Log.Write("PlatformDiscovery tool log results:\n");
                    string[] lines = File.ReadAllLines(logFilePath);
                    foreach (string line in lines)
                    {
                        // Lines holding only whitespace are dropped, because Trim turns them into
                        // the empty string.
                        if (!line.Trim().Equals(string.Empty))
                        {
                            Log.WriteLine(line);
                        }
                    }
                }
                else
                {
                    Log.WriteLine("IAMT PlatformDiscovery log file \"{0}\" was not found.", logFilePath);
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the steps above is logged here, and Run still returns
                // a result instead of throwing.
                Log.WriteLine(ex);
            }
            toolResult.Result = Log.ToString();
            return toolResult;
        }

        /// <summary>
        /// Loads the whole file and walks its top-level nodes at level 0. Only element nodes
        /// produce output, so an XML declaration or a top-level comment adds nothing.
        /// </summary>
        static void ReadPlatformDiscoveryData(string xmlLogFilePath, TextWriter tw)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(xmlLogFilePath);

                foreach (XmlNode root in doc)
                {
                    WriteNode(tw, root, 0);
                }
            }
            catch (Exception ex)
            {
                tw.WriteLine(" An error occurred reading the Intel AMT discovery tool data in \"{0}\" - Message:{1}", PLATFORM_DISCOVERY_XMLFILENAME, ex.Message);
            }
        }

        /// <summary>
        /// Writes one line per element, indented one tab per level, with a first text child shown
        /// inline as "Name: text". Attributes follow one tab deeper, and then all children are
        /// recursed. Example: &lt;A x="1"&gt;&lt;B&gt;5&lt;/B&gt;&lt;/A&gt; at level 0 gives "A",
        /// "\tx: 1" and "\tB: 5". The text node 5 is visited again at level 2 but prints nothing.
        /// </summary>
        static void WriteNode(TextWriter tw, XmlNode node, int level)
        {
            // Text, comment and CDATA nodes print nothing themselves. An element whose first child
            // is CDATA or a comment shows only its name, and text that is not the first child is
            // never shown.
            if (node.NodeType == XmlNodeType.Element)
            {
                if (level > 0)
                {
                    if (node.FirstChild != null)
                    {
                        if (node.FirstChild.NodeType == XmlNodeType.Text)
                        {
                            tw.WriteLine(Tabs(level) + node.Name + ": {0}", node.FirstChild.InnerText);
                        }
                        else
                        {
                            tw.WriteLine(Tabs(level) + node.Name);
                        }
                    }
                    else
                    {
                        tw.WriteLine(Tabs(level) + node.Name);
                    }
                }
                else if (level == 0)
                {
                    if (node.FirstChild != null && node.FirstChild.NodeType == XmlNodeType.Text)
                    {
                        tw.WriteLine(node.Name + ": {0}", node.FirstChild.InnerText);
                    }
                    else
                    {
                        tw.WriteLine(node.Name);
                    }
                }

                foreach (XmlAttribute attr in node.Attributes)
                {
                    tw.WriteLine(Tabs(level + 1) + "{0}: {1}", attr.Name, attr.Value);
                }

                foreach (XmlNode child in node.ChildNodes)
                {
                    WriteNode(tw, child, level + 1);
                }
            }
        }

        static string Tabs(int n)
        {
            return new string('\t', n);
        }

    }
}
