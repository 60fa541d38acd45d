/*
 * Runs a battery diagnostic executable and turns its XML output into a fixed-width report.
 * RunHPBatteryTest first checks that one of two HPFramework components is installed and deletes
 * stale result files. It then runs the program through the CommandLineExe base, copies the XML the
 * program produced into the tool folder and parses that copy. ParseBatteryTestResults reads every
 * r and p element into the static ResultsFromXML and prints one row per entry of rpvValuesMap,
 * translating r rows through GetResultString. The report is returned as a string, process output
 * goes to Log, and the debug log and XML copy are added to the archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using MimeRa.Systems.Tools;
using System.Xml;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;
using System.Management;

namespace MimeRa.Systems.Tools
{
    public class BatteryTest : CommandLineExe
    {

        /// <summary>
        /// Archive batch that the result files are filed under; set once by the constructor.
        /// </summary>
        private string batchId = "";
        private readonly IArchive archive;
        private readonly ILogger<SaveLogTool> _logger;

        public BatteryTest(IArchive archive, string batchId, IToolResult toolResult) : base("BatteryTest", toolResult)
        {
            this.archive = archive;
            this.batchId = batchId;
        }

        public string RunHPBatteryTest()
        {
            StringWriter log = new StringWriter();
            // Either installed component is enough; when both checks fail, the method returns a
            // one-line notice without running anything.
            if (!HPFramework.isCASLInstalled() && !HPFramework.isFusionInstalled())
            {
                log.WriteLine("Both CASL and Fusion not detected; BatteryTest will not run.");
                return log.ToString();
            }
            else
            {
                try
                {
                    string testProgram = "BatteryTest.exe";
                    // Tells the base run which program to start; the name matches exeName.
                    filePath = Path.Combine(toolPath, testProgram);
                    string toolCopyXMLLocation = Path.Combine(toolPath, "Battery.xml");

                    // Fresh writers so output from an earlier run on this instance does not carry
                    // over.
                    OutputTextWriter = new StringWriter();
                    CommandLineLog = new StringWriter();
                    // Deleting old results first means any XML found after the run must come from
                    // this run; without it, a stale file from an earlier test would be reported as
                    // current.
                    if (File.Exists(xmlOutputLocation))
                    {
                        File.Delete(xmlOutputLocation);
                    }
                    if (File.Exists(toolCopyXMLLocation))
                    {
                        File.Delete(toolCopyXMLLocation);
                    }
                    // Runs the program named in filePath through the base class; CommandLineLog is
                    // then written into Log, so that output stays out of the returned report.
                    base.Run();
                    Log.WriteLine(CommandLineLog);

                    if (File.Exists(xmlOutputLocation))
                    {
                        // The copy, not the original, is parsed and archived; overwrite is allowed
                        // because the file name repeats on every run.
                        File.Copy(xmlOutputLocation, toolCopyXMLLocation, true);
                        log.WriteLine(ParseBatteryTestResults(toolCopyXMLLocation));
                    }
                    else
                    {
                        log.WriteLine("[HP Battery Test]");
                        log.WriteLine("-No test results returned. This may be because no battery was detected in this device.");
                        log.WriteLine("-See BatteryTest_Debug.log for more information.");
                    }

                    // The debug log is filed under Power and the XML copy under Power\BatteryTest,
                    // both in the same batch.
                    archive.AddFile(batchId, debugLogLocation, "Power", log, toolResult);
                    archive.AddFile(batchId, toolCopyXMLLocation, @"Power\BatteryTest", log, toolResult);
                }
                catch (Exception ex)
                {
                    log.WriteLine(ex);
                }
                return log.ToString();
            }
        }

        public static string exeName = "BatteryTest.exe";
        public static string xmlOutputLocation = @"C:\ProgramData\Hewlett-Packard\HP Support Framework\Resources\Temp\Battery.xml";
        public static string debugLogLocation = @"C:\ProgramData\Hewlett-Packard\HP Support Framework\Resources\Temp\Debug.log";
        public static string exeArgs = "";
        /// <summary>
        /// Maps each XML key to a report label and fixes which rows appear; keys that are in the
        /// XML but not here are read and then left out of the report. An r prefix marks result
        /// codes decoded by GetResultString, and a p prefix marks measured values printed as they
        /// are.
        /// </summary>
        public static Dictionary<string, string> rpvValuesMap = new Dictionary<string, string>()
        {
            // result-type pymts
            {"r6", "TestResultCode"},
            {"r8", "BatteryIndividualLogicStateResult"},
            {"r9", "BatteryIndividualChargeResult"},
            // pymt-type pymts
            {"p1", "DesignCapacity (mAh)" },
            {"p2", "FullChargeCapacity (mAh)"},
            {"p3", "RemainingCapacity (mAh)"},
            {"p5", "CycleCount"},
            {"p6", "Temperature (C)"},
            {"p8", "Current (mA)"},
            {"p9", "Design Voltage (mV)"},
            {"p11", "CellVoltage1 (mV)"},
            {"p12", "CellVoltage2 (mV)"},
            {"p13", "CellVoltage3 (mV)"},
            {"p14", "CellVoltage4 (mV)"},
            { "p15", "SerialNumber + Date" },
            { "p17", "BatteryCTNumber" }
        };
        /// <summary>
        /// Static; cleared at the start of each parse so only entries from the latest XML file
        /// remain.
        /// </summary>
        public static Dictionary<string, string> ResultsFromXML = new Dictionary<string, string>();
        public static List<string> supportingFiles = new List<string>()
            {
                "BatteryTest.exe.hpsign",
                "HpBatteryCdm.dll",
                "HpBatteryChargeSubTest.dll",
                "HpBatteryStateSubTest.dll",
                "HpBlogic.dll",
                "HpBwcDecode.dll"
            };

        private string ParseBatteryTestResults(string xmlFileName)
        {
            FileStream fs = null;
            StringWriter builder = new StringWriter();
            try
            {
                ResultsFromXML.Clear();
                // FileShare.Read lets other readers open the file while it is parsed; the finally
                // block closes the stream on every path.
                fs = new FileStream(xmlFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlReader reader = XmlReader.Create(fs);

                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "r")
                    {
                        // The key is the element name plus its i attribute, so <r i="6">3</r>
                        // becomes "r6" with value "3". A repeated key keeps the last value, and an
                        // element with no i attribute gives the bare key "r".
                        string indexPymtKey = $"r{reader.GetAttribute("i")}";
                        // ReadElementContentAsString already moves the reader past the element, so
                        // the loop only calls Read itself when no element was consumed.
                        string pymtValue = reader.ReadElementContentAsString();
                        ResultsFromXML[indexPymtKey] = pymtValue;

                    }
                    else if (reader.NodeType == XmlNodeType.Element && reader.Name == "p")
                    {
                        string indexPymtKey = $"p{reader.GetAttribute("i")}";
                        string pymtValue = reader.ReadElementContentAsString();
                        ResultsFromXML[indexPymtKey] = pymtValue;

                    }
                    else
                    {
                        // Any other node is stepped over one node at a time until the end of the
                        // document.
                        reader.Read();
                    }

                }

                builder.WriteLine("");
                builder.WriteLine("[HP Battery Test Results]");
                builder.WriteLine("-------------------------");
                // Columns are left-aligned and padded to 7, 36 and 15 characters; longer text is
                // not cut and pushes the next column right.
                builder.WriteLine($"{"Node",-7} {"Name",-36} {"Value",-15}");
                builder.WriteLine($"{"----",-7} {"---------------------------------",-36} {"----------",-15}");

                // Rows come out in the map's enumeration order, and every mapped key gets a row
                // even when it is missing from the XML.
                foreach (var rpv in rpvValuesMap)
                {
                    string value = string.Empty;
                    // For example, r6 holding "3" prints "Status: OK", while p5 prints its text
                    // unchanged.
                    if (rpv.Key.StartsWith("r"))
                    {
                        // A mapped key missing from the XML leaves its row value empty.
                        value = ResultsFromXML.TryGetValue(rpv.Key, out string resultValue) ? GetResultString(resultValue) : string.Empty;
                    }
                    else
                    {
                        value = ResultsFromXML.TryGetValue(rpv.Key, out string measuredValue) ? measuredValue : string.Empty;
                    }
                    builder.WriteLine($"{rpv.Key,-7} {rpv.Value,-36} {value,-15}");
                }

                builder.WriteLine();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Any header lines and rows written before the failure stay in the returned text,
                // followed by this error line.
                builder.WriteLine($"-Error reading battery test results: {ex.Message}");
                _logger?.LogError(ex, "BatteryTest");
            }
            finally
            {
                fs?.Close();
            }
            return builder.ToString();
        }

        /// <summary>
        /// Maps the numeric test result to a status line; anything that fails to parse is reported
        /// as an undefined result code.
        /// </summary>
        private string GetResultString(string resultCode)
        {
            var result = string.Empty;
            int resultNum;
            // The code is parsed as a decimal number and then compared with hex literals: "69"
            // parses to 69, which is 0x45, and yields "Status: Replace - NOT CHARGING". Text such
            // as "0x45" fails to parse, becomes -1 and matches no range.
            if (!int.TryParse(resultCode, out resultNum))
            {
                resultNum = -1;
            }
            // Use Case numbers to make it easier to check ranges of result codes
            if (resultNum >= 0x00 && resultNum <= 0x04)
            {
                // Any code from 0 through 4 gives this line; the other bands work the same way
                // over their own ranges.
                result = "Status: OK";
            }
            else if (resultNum >= 0x20 && resultNum <= 0x24)
            {
                result = "Status: Calibrate";
            }
            else if (resultNum >= 0x30 && resultNum <= 0x34)
            {
                result = "Status: Weak";
            }
            else if (resultNum >= 0x40 && resultNum <= 0x49)
            {
                result = "Status: Replace";
                // Adds a reason suffix for specific codes; 0x43 has no case, so it stays plain
                // "Status: Replace".
                switch (resultNum)
                {
                    case 0x40:
                        result = $"{result} - BAD CELL";
                        break;
                    case 0x41:
                        result = $"{result} - TEMPERATURE ALARM";
                        break;
                    case 0x42:
                        result = $"{result} - BLOWN FUSE";
                        break;
                    case 0x44:
                        result = $"{result} - BAD DESIGN VOLTAGE";
                        break;
                    case 0x45:
                        result = $"{result} - NOT CHARGING";
                        break;
                    case 0x46:
                        result = $"{result} - VOLTAGE OUT OF SPEC";
                        break;
                    case 0x47:
                        result = $"{result} - CORRUPT CAPACITY";
                        break;
                    case 0x48:
                        result = $"{result} - TRICKLE OVERCHARGE";
                        break;
                    case 0x49:
                        result = $"{result} - LOW VOLTAGE DISABLE";
                        break;
                    default:
                        break;
                }
            }
            else if (resultNum == 0x60)
            {
                // 0x60 is decimal 96, so an XML value of "96" gives this line.
                result = "Status: No Battery Detected";
            }
            else if (resultNum >= 0x70 && resultNum <= 0x74)
            {
                result = "Status: Very weak";
            }
            else if (resultNum == 0x90)
            {
                result = "Status: Unknown - Invalid data returned";
            }
            else if (resultNum == 0x91)
            {
                result = "Status: Unknown - Battery not communicating";
            }
            else if (resultNum == 0x92)
            {
                result = "Status: Unknown - Battery busy";
            }
            else if (resultNum == 0x93)
            {
                result = "Status: Unknown - Battery test failure";
            }
            else if (resultNum == 0x94)
            {
                result = "Status: Unknown - Battery Check failure";
            }
            else if (resultNum == 0x95)
            {
                result = "Status: Unknown - BIOS failure";
            }
            else if (resultNum == 0xFF)
            {
                // 0xFF is decimal 255, so this line needs the text "255".
                result = "Status: Not Available";
            }
            else
            {
                // Shows the raw text, not the parsed number, so unparsable values stay visible
                // here.
                result = $"{resultCode} - reserved or undefined result code";
            }
            return result;
        }
    }
}
