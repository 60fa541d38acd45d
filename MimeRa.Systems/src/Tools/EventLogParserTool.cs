/*
 * Builds a plain-text diagnostics report from Windows event logs, a reliability-record summary and
 * a few .evtx files, and returns it through an IToolResult. Run drives the whole flow: it writes
 * each titled section into one shared StringWriter, records the section title in a subheading
 * list, and wraps each section body in its own try/catch so a failure leaves an error note and the
 * later sections still run. Section helpers build an XPath filter, open a newest-first
 * EventLogReader through QueryEventLog, and pass it to one of several formatters that cap how many
 * events they read and pad fields into fixed-width columns. Callers strip repeated column headers
 * by the length of GetEventStringHeader, so the header builders and FormatEventString have to stay
 * in step with them.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Per-instance state: the report writer and the subheading list are created once in the
    /// constructor and only appended to, so a second Run on the same instance returns a report that
    /// still contains the first run's text.
    /// </summary>
    public class EventLogParserTool: IEventLogParserTool
    {
        /// <summary>
        /// Injected result object; Run fills its Result and SubHeaders and returns this same
        /// instance rather than a new one.
        /// </summary>
        private readonly IToolResult toolResult;
        /// <summary>
        /// Accumulates the whole report text; every section of Run writes here in order, and its
        /// final contents become the tool result.
        /// </summary>
        StringWriter sw;
       public string BatchId { get; set; }
        /// <summary>
        /// Section titles in the order Run writes them, handed out as SubHeaders; the Reliability
        /// Records section is written without an entry here.
        /// </summary>
        List<string > Subheadings;
        /// <summary>
        /// Only stores the result object and allocates the writer and list; no event log is touched
        /// until Run.
        /// </summary>
        public EventLogParserTool(IToolResult toolResult)
        {
            this.toolResult = toolResult;
            sw = new StringWriter();
            Subheadings = new List<string>();
        }

        /// <summary>
        /// Writes the sections in a fixed order and returns the filled result. Each section is a
        /// title followed by a body inside its own try/catch, so an exception writes an 'Error in
        /// getting' line with the message and the next section still runs.
        /// </summary>
        public IToolResult Run()
        {
            try
            {
                sw.WriteLine("");
                sw.WriteLine("Reliability Records");
                GetReliabilitySummary(sw);
            }

            catch (Exception e)
            {
                sw.WriteLine("Error in getting Reliability Records");
                sw.WriteLine("Error Details:" + e.Message);
            }

            // Matches the 75-event cap in GetEventsFromReader, GetSureRunErrors,
            // GetApplicationCrashes and GetSystemLogErrors; formatters called with their default
            // limit stop at 50, and sections built from several queries can exceed 75 rows in
            // total because the cap applies per reader.
            sw.WriteLine("\n*NOTE: All collections limited to last 75 entries.");

            // Each AddSubheading text is identical to the bracketed title written to the report
            // right after it; keep the two strings in step when renaming a section.
            AddSubheading("[Unexpected Reboots]");
            sw.WriteLine("\n[Unexpected Reboots]\n");
            // The legend is static text written before the query results; it is not derived from
            // the ids that GetUnexpectedReboots actually searches.
            sw.WriteLine("Note: 41 indicates system rebooted without clean shutdown; 6008 indicates that a shutdown was unexpected. 1001 indicates a bugcheck;\n");
            sw.WriteLine("      161 without a 1001 indicates a dump file perhaps couldn't be created, 24652 a Bitlocker Recovery prompt occurred;\n");
            sw.WriteLine("      6005 Indicates the computer was started.;\n");
            sw.WriteLine("      14101 Indicates a TDR (Graphics driver Timeout Detection Restart) occurred.;\n");
            sw.WriteLine("      88  - Indicates a critical thermal event has occurred.  It means your PC overheated, and we hit critical hibernation.;\n");
            sw.WriteLine("      The following events are Disk related event id errors in the system event log.;\n");
            sw.WriteLine("      161 without a 1001 indicates a dump file perhaps couldn't be created.  This can indicate the drive is not present or page file is too small or disk is full.;\n");
            sw.WriteLine("      153 - The IO operationg at logical block address 123456 for Disk 2 was retried.;\n");
            sw.WriteLine("      129 - Reset to device, ''Device''RaidPort1, was issued.;\n");
            sw.WriteLine("      157 - Disk 2 was surprise removed.;\n");
            sw.WriteLine("      55  - The file system structure on the disk is corrupt and unusable.  Please run the chkdsk utility on the volume.;\n");
            sw.WriteLine("      98  - Volume needs to be taken offline to perform a full Chkdsk.  Please run Chkdsk /f locally or run Repair-Volume;\n");
            sw.WriteLine("      https://learn.microsoft.com/en-us/troubleshoot/windows-server/backup-and-storage/troubleshoot-data-corruption-and-disk-errors ;\n");
            sw.WriteLine("      The following events are related to WMI namespace and provider events.;\n");
            sw.WriteLine("      28  - This event signifies a WMI namespace backup or restore operation.;\n");
            sw.WriteLine("      65  - When a WMI provider is registered or unregistered, this event is logged. It’s useful for monitoring changes to WMI providers.;\n");
            sw.WriteLine("      5600 - When the WMI repository undergoes a consistency check, this event is recorded.;\n");
            sw.WriteLine("      5601 - It specifically logs inconsistencies found during the check. If any issues arise during WMI repository validation, this event provides details.;\n");
            sw.WriteLine("      5614 - When a WMI provider initializes, this event is generated. It’s crucial for tracking the successful initialization of WMI providers.;\n");

            try
            {
                // GetUnexpectedReboots catches its own exceptions and returns the partial text
                // plus the message, so its errors normally arrive here as text rather than in this
                // catch.
                sw.WriteLine(GetUnexpectedReboots());
            }

            catch (Exception e)
            {
                sw.WriteLine("Error in getting Unexpected Reboots");
                sw.WriteLine("Error Details:" + e.Message);
            }


            AddSubheading("[WLAN Event Log errors]");
            sw.WriteLine("\n[WLAN Event Log errors]\n");

            try
            {
                // Set after the first id that yields records; it decides whether a result keeps
                // its column header and whether the 'No Records Found.' line is needed at the end.
                bool hasRecords = false;

                // Each id is queried on its own so that ids with no matches can be dropped one at
                // a time; the same ids appear in the legend table below, where 8002 is listed
                // three times.
                string[] EventIDs = { "5002", "5005", "5007", "5010", "5020", "5022", "5025", "5032", "5034", "5055", "6062", "7002", "8002", "10000", "10002", "10005", "11000", "11001", "11003", "11006", "20000", "20001" };

                foreach (string id in EventIDs)
                {
                    // Each call returns the GetEventsFromReader text for one id: header, up to 75
                    // rows, and 'No Records Found.' when the reader produced nothing or only one
                    // event whose description could not be read.
                    string result = GetWirelessDriverErrors(id);
                    // Ids with no matching events are skipped entirely, so only ids that returned
                    // events reach the report.
                    if (!result.Contains("No Records Found"))
                    {
                        if (!hasRecords)
                        {
                            // The first result with records keeps its column header. Its trailing
                            // newline is dropped, because every later result starts with the newline
                            // that ends its own header.
                            sw.Write(result.Substring(0, result.Length - Environment.NewLine.Length));
                        }

                        else
                        {
                            // Later results drop their header, the column-title and dash lines, and
                            // keep the newline after it.
                            int index = result.IndexOf(Environment.NewLine, GetEventStringHeader().Length);
                            result = result.Substring(index);
                            sw.Write(result.Substring(0, result.Length - Environment.NewLine.Length));
                        }

                        hasRecords = true;
                    }

                }

                // When no id had records, one plain line stands in for the whole table; otherwise
                // this WriteLine restores the newline removed from the last result.
                if (!hasRecords)
                {
                    sw.WriteLine("No Records Found.");
                }

                else
                {
                    sw.WriteLine("");
                }

                // The legend below is a fixed lookup table printed after the query results,
                // independent of what the log contained.
                sw.WriteLine("\n Note:-");
                // Data array
                string[][] data = new string[][]
                {
                new string[] { "Event ID", "WLAN Provider", "Event Source", "Description", "Possible Causes" },
                new string[] { "5002", "Intel, Realtek", "WLAN AutoConfig", "Adapter reset.", "Adapter reset due to internal errors, driver issues, or temporary loss of connectivity." },
                new string[] { "5005", "Intel, Realtek, MediaTek", "WLAN AutoConfig", "Adapter disconnected from the network.", "Disconnection due to signal issues, interference, or adapter reset. Power management settings or driver problems could also cause this." },
                new string[] { "5007", "Intel", "Intel(R) Wireless", "Intel wireless adapter encountered issues like dropped connections.", "Possible driver or firmware issues, network conflicts, or hardware problems." },  // Entry for 5007
                new string[] { "5010", "Intel, Realtek", "WLAN AutoConfig", "The network adapter returned an invalid value to the driver.", "This can indicate a problem with the driver interpreting data from the adapter, possibly due to corruption, a bug, or hardware issues." },
                new string[] { "5020", "Realtek, MediaTek", "WLAN AutoConfig", "Adapter failed to start.", "The adapter failed to initialize properly due to driver conflicts, hardware issues, or incorrect configuration settings." },
                new string[] { "5022", "Realtek", "Realtek Wireless LAN Adapter", "Realtek wireless adapter failed to connect to a network.", "Likely due to incorrect network settings, mismatched security configurations, or weak signal strength."},
                new string[] { "5025", "Realtek", "Realtek Wireless LAN Adapter", "Realtek wireless adapter successfully connected to a network.", "Indicates a successful connection to a wireless network. If issues persist, they may be due to intermittent connectivity or network stability problems." },
                new string[] { "5032", "Intel", "Intel(R) Wireless", "Intel wireless adapter reset.", "Adapter reset due to internal errors, possibly driver or network issues." },
                new string[] { "5034", "Intel", "Intel(R) Wireless", "Intel wireless adapter successfully connected to a network.", "Indicates that the adapter has connected to a network successfully." },
                new string[] { "5055", "Intel", "Intel(R) Wireless", "Adapter failed to start.", "Could indicate problems with the driver, hardware conflicts, or issues with the adapter itself." },
                new string[] { "6062", "Intel", "WLAN AutoConfig", "LSO was triggered.", "The network adapter encountered a problem related to Large Send Offload (LSO). This can be due to driver issues or incorrect network adapter settings." },
                new string[] { "7002", "Intel", "Intel(R) Wireless" , "Intel Wireless Software reports a driver or hardware issue.", "A general indication of an issue with the Intel wireless adapter or its driver, requiring further diagnostics or driver updates." },
                new string[] { "8002", "Realtek", "Realtek Wireless LAN Adapter", "Realtek wireless adapter failed to connect to a network.", "The driver disconnected while associating." },
                new string[] { "8002", "Realtek", "Realtek Wireless LAN Adapter", "Realtek wireless adapter failed to connect to a network.", "Failed to connect because no connectable Access Point was visible." },
                new string[] { "8002", "Realtek", "Realtek Wireless LAN Adapter", "Realtek wireless adapter failed to connect to a network.", "Dynamic key exchange did not succeed within configured time." },
                new string[] { "10000", "Qualcomm, MediaTek", "WLAN AutoConfig", "Adapter initialization failed.", "Failure to load drivers, hardware problems, or software conflicts that prevent the adapter from initializing." },
                new string[] { "10002", "Intel, MediaTek", "WLAN AutoConfig", "WLAN Extensibility Module has stopped.", "This may occur due to driver issues, conflicts with other software, or problems with the wireless adapter itself." },
                new string[] { "10005", "Qualcomm", "Qualcomm Wireless Adapter" , "Qualcomm wireless adapter disconnected from the network.", "Disconnection likely caused by signal loss, interference, or adapter reset, possibly due to power management or driver issues." },
                new string[] { "11000", "Qualcomm, MediaTek", "WLAN AutoConfig", "Adapter failed to connect to the network.", "Issues might include incorrect network settings, network incompatibility, or poor signal quality." },
                new string[] { "11001", "Qualcomm, MediaTek", "WLAN AutoConfig", "Connection attempt timed out.", "This typically occurs when the adapter is unable to establish a connection due to network congestion, weak signal, or access point issues." },
                new string[] { "11003", "Qualcomm", "Qualcomm Wireless Adapter", "Qualcomm wireless adapter successfully connected to the network.", "Indicates a successful connection, though other issues may persist before or after this event, such as intermittent connectivity." },
                new string[] { "11006", "Realtek", "Realtek Wireless LAN Adapter", "Realtek wireless adapter failed to connect to a network.", "Dynamic key exchange did not succeed within configured time." },
                new string[] { "20000", "Intel,Qualcomm, MediaTek", "WLAN AutoConfig", "Adapter encountered a driver error.", "This event usually signals that the adapter driver encountered an issue, such as a crash or failure to operate correctly. Updating or reinstalling the driver may help." },
                new string[] { "20001", "Qualcomm, MediaTek", "WLAN AutoConfig", "Adapter reset.", "Reset due to errors within the adapter, possibly related to software or firmware problems." },
                };

                // Calculate the maximum length for each column
                int[] columnLengths = new int[] { 10, 10, 10, 10, 10 }; ; // 5 columns

                // Widths come from the data rows only: i starts at 1 to skip the header row, and j
                // starts at 1 so the Event ID column keeps its fixed width of 10. Every other
                // column becomes the larger of 10 and its longest cell plus 5, so a column whose
                // longest text is 60 characters gets width 65.
                for (int i = 1; i < data.Length; i++)
                {
                    for (int j = 1; j < data[i].Length; j++)
                    {
                        if (columnLengths[j] < data[i][j].Length + 5)
                            columnLengths[j] = data[i][j].Length + 5; // Add padding for column width
                    }
                }

                // Calculate the total width of the table including separators
                int tableWidth = 0;
                // Sum of the column widths, before the separator characters are added.
                for (int i = 0; i < columnLengths.Length; i++)
                    tableWidth += columnLengths[i];

                // Create format string based on column lengths
                string format = "|";
                // Builds one composite format item per column, e.g. '|{0,10}|{1,-29}|...': the
                // positive alignment right-aligns the Event ID column and the leading minus
                // left-aligns the others. A cell longer than its width is not cut, but the widths
                // come from the longest cells, so every row fits.
                for (int i = 0; i < columnLengths.Length; i++)
                {
                    format += "{" + i + "," + (i > 0 ? "-" : "") + columnLengths[i] + "}|";
                }

                // Five columns print six '|' characters, so a row is tableWidth + 6 wide; (5 - 2)
                // + 3 equals that 6, which makes each dash line exactly as long as the rows.
                sw.WriteLine(new string('-', tableWidth + (columnLengths.Length - 2) + 3));
                // The string[] row is passed as the params object[] argument, so each cell fills
                // the matching {i} slot; a row with fewer than five cells would throw
                // FormatException, which the catch below reports.
                sw.WriteLine(string.Format(format, data[0])); // Header row
                sw.WriteLine(new string('-', tableWidth + (columnLengths.Length - 2) + 3));

                for (int i = 1; i < data.Length; i++)
                {
                    sw.WriteLine(string.Format(format, data[i]));
                }

                sw.WriteLine(new string('-', tableWidth + (columnLengths.Length - 2) + 3)); // Closing line
            }

            catch (Exception e)
            {
                sw.WriteLine("Error in getting Netwtw08 5002 errors");
                sw.WriteLine("Error Details:" + e.Message);
            }

            
            


            AddSubheading("[Graphics TimeoutDetectionRecovery errors]");
            sw.WriteLine("\n[Graphics TimeoutDetectionRecovery errors]\n");

            try
            {
                // The returned text starts with a fixed legend of the five TDR-related ids,
                // followed by the matching System log events.
                sw.WriteLine(GetGraphicsTDRErrors());
            }

            catch (Exception e)
            {
                sw.WriteLine("Error in getting Graphics TDR errors");
                sw.WriteLine("Error Details:" + e.Message);
            }

            AddSubheading("[Application Errors]");   
            sw.WriteLine("\n[Application Errors]\n");

            try
            {
                // GetApplicationCrashes opens its reader outside its own try, so an exception
                // while opening the Application log lands in this catch.
                sw.WriteLine(GetApplicationCrashes());
            }

            catch (Exception e)
            {
                sw.WriteLine("Error in getting Application Errors");
                sw.WriteLine("Error Details:" + e.Message);
            }

            AddSubheading("[HP SureRun Errors]");
            sw.WriteLine("\n[HP SureRun Errors]\n");

            try
            {
                // When the log file is absent, the method returns a one-line message instead of
                // throwing, so this section prints that message rather than an error.
                sw.WriteLine(GetSureRunErrors());
            }

            catch (Exception e)
            {
                sw.WriteLine("Error in getting HP SureRun Errors");
                sw.WriteLine("Error Details:" + e.Message);
            }

            AddSubheading("[System Log Errors]");
            // Unlike the earlier titles, this one has no surrounding blank lines; the previous
            // WriteLine ends the line before it.
            sw.WriteLine("[System Log Errors]");

            try
            {
                // Error-level events (Level=2) from the System log, up to 75, each with its full
                // description block.
                sw.WriteLine(GetSystemLogErrors());
            }
            catch (Exception e)
            {
                sw.WriteLine("Error in getting System Log Errors");
                sw.WriteLine("Error Details:" + e.Message);
            }

            AddSubheading("[WER Errors]");
            sw.WriteLine("[WER Errors]");

            try
            {
                // Application log events with id 1001, up to the formatter's default of 50.
                sw.WriteLine(GetWERErrors());
            }
            catch (Exception e)
            {
                sw.WriteLine("Error in getting WER Errors");
                sw.WriteLine("Error Details:" + e.Message);
            }

            AddSubheading("[Event Log Service Info]");

            sw.WriteLine("[Event Log Service Info]");
            sw.WriteLine("Note: 6006 indicates event log sevice was stopped.\n");

            try
            {
                // Passes an empty id string, so an empty result reads 'No Records Found.' with no
                // id list appended.
                sw.WriteLine(GetEventLogServiceInfo());
            }
            catch (Exception e)
            {
                sw.WriteLine("Error in getting Event Log Service Info");
                sw.WriteLine("Error Details:" + e.Message);
            }

            AddSubheading("[Setup evtx]");
            sw.WriteLine("[Setup evtx]");

            try
            {
                // Setup log events are listed with their descriptions appended to each row;
                // multi-line descriptions keep their line breaks.
                sw.WriteLine(GetWindowsSetupEvents());
            }
            catch (Exception e)
            {
                sw.WriteLine("Error in getting Setup evtx");
                sw.WriteLine("Error Details:" + e.Message);
            }



            AddSubheading("[Biometrics/HelloForBusiness evtx]");
            sw.WriteLine("[Biometrics/HelloForBusiness evtx]");
            try
            {
                sw.WriteLine(GetEventLogBioMetricsEvents());
            }
            catch (Exception e)
            {
                sw.WriteLine("Error in getting Biometrics/HelloForBusiness evtx");
                sw.WriteLine("Error Details:" + e.Message);
            }


            toolResult.Result = sw.ToString();
            toolResult.SubHeaders = Subheadings;
            return toolResult;
        }

        /// <summary>
        /// Reads every event from each Biometrics or HelloForBusiness .evtx file in the system
        /// event-log folder (top level only) and lists them one line per event. Each file gets its
        /// own header block, and files are read in the order the two searches return them. A file
        /// that fails to open or read adds nothing, because its exception is swallowed.
        /// </summary>
        private string GetEventLogBioMetricsEvents()
        {
            StringBuilder sb = new StringBuilder();
            SearchOption so = SearchOption.TopDirectoryOnly;
            // %SystemRoot% is expanded here, unlike GetSureRunErrors, which checks a path fixed to
            // the C: drive.
            string eventLogPath = Environment.ExpandEnvironmentVariables("%SystemRoot%\\System32\\winevt\\Logs");
            string[] biometricsItem = Util.GetFiles(eventLogPath, "*Biometrics*.evtx", so);
            string[] helloForBusinessItem = Util.GetFiles(eventLogPath, "*HelloForBusiness*.evtx", so);
            List<string> filelist = new List<string>();

            // Biometrics matches are added first, then HelloForBusiness matches; a file whose name
            // contains both words is listed, and read, twice.
            foreach (string item in biometricsItem)
            {
                try
                {
                    filelist.Add(item);
                }
                catch
                {

                }
            }

            foreach (string item in helloForBusinessItem)
            {
                try
                {
                    filelist.Add(item);
                }
                catch
                {

                }
            }

            // The existence check repeats the one in QueryEventLog; a file removed between the
            // search and this point is skipped quietly instead of throwing.
            foreach (string item in filelist)
            {
                if (System.IO.File.Exists(item))
                {
                    try
                    {
                        // The XPath accepts any EventID, whether zero, positive or negative, so in
                        // effect every event in the file is returned, newest first, up to 50 by
                        // the formatter's default.
                        EventLogReader logReader = QueryEventLog(item, "*[System/EventID>=0 or System/EventID<0]", true);
                        sb.Append(GetEventsFromReaderWithInlineDescriptionInoneLine(logReader));
                    }
                    catch
                    {

                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Queries the Setup log for events from the Microsoft-Windows-Servicing provider; opening
        /// the reader is not wrapped in a try, so a missing log throws to Run's catch.
        /// </summary>
        public string GetWindowsSetupEvents()
        {
            EventLogReader logReader = QueryEventLog("Setup", "*[System/Provider/@Name=\"Microsoft-Windows-Servicing\"]");
            return (GetEventsFromReaderWithInlineDescription(logReader));
        }

        /// <summary>
        /// Keeps subheading order equal to call order; duplicates are not filtered.
        /// </summary>
        private void AddSubheading(string subheading)
        {
            Subheadings.Add(subheading);
        }
        /// <summary>
        /// Lists System log events with id 6006, newest first, capped at 75 by GetEventsFromReader.
        /// </summary>
        private string GetEventLogServiceInfo()
        {
            EventLogReader logReader = QueryEventLog("System", "*[System/EventID=6006]");
            return (GetEventsFromReader(logReader, ""));
        }

        /// <summary>
        /// Level 2 is the Error level of Windows event records, so this returns error events of any
        /// id, with the limit raised from 50 to 75.
        /// </summary>
        private string GetSystemLogErrors()
        {
            EventLogReader logReader = QueryEventLog("System", "*[System/Level=2]");
            return (GetEventsFromReaderWithDescription(logReader, 75));
        }

        /// <summary>
        /// Id 1001 in the Application log, formatted as description blocks; the default limit of 50
        /// applies.
        /// </summary>
        private string GetWERErrors()
        {
            EventLogReader logReader = QueryEventLog("Application", "*[System/EventID=1001]");
            return (GetEventsFromReaderWithDescription(logReader));
        }

        private string GetSureRunErrors()
        {
            if (!System.IO.File.Exists("C:\\Windows\\System32\\winevt\\Logs\\HP SureRun.evtx"))
                return "SureRun log not found.";

            EventLogReader logReader = QueryEventLog("C:\\Windows\\System32\\winevt\\Logs\\HP SureRun.evtx", "*[System/EventID=0]", true);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@StartLongSection");
            try
            {
                int iTmp = 0;
                EventRecord eventInstance = logReader.ReadEvent();
                // iTmp++ runs only when an event was read, so the 76th event fails the test and at
                // most 75 are printed; unlike GetEventsFromReaderWithDescription, nothing is
                // printed when the file has no id-0 events.
                while (eventInstance != null && iTmp++ < 75)
                {
                    sb.AppendLine(GetEventStringHeader());
                    string str = FormatEventString(eventInstance);
                    string str2 = eventInstance.Properties[0].Value.ToString();

                    sb.AppendLine(str);
                    sb.AppendLine("\nEvent Data");
                    sb.AppendLine("----------");
                    sb.AppendLine(str2 + "\n");
                    sb.AppendLine(new string('-', 130));
                    sb.AppendLine();

                    eventInstance = logReader.ReadEvent();
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine(ex.Message);
            }
            // The end marker is written after the catch, so it is present even when reading fails
            // part-way.
            sb.AppendLine("@EndLongSection");
            return sb.ToString();
        }

        /// <summary>
        /// Runs a PowerShell pipeline that reads Win32_ReliabilityRecords, groups them by
        /// SourceName and EventIdentifier, sorts the groups by count in ascending order and formats
        /// Name and Count as a table; the report writer is passed along to Util.RunPowershellCmd.
        /// </summary>
        private void GetReliabilitySummary(StringWriter sw)
        {
            // powershell command to get reliability summary
            Util.RunPowershellCmd(" Get-WmiObject Win32_ReliabilityRecords -property @('SourceName', 'EventIdentifier') | Group-Object -property SourceName,EventIdentifier -noelement | Sort-Object Count | Select-Object Name, Count | Format-Table", sw, true);
        }

        /// <summary>
        /// Gets a list of unexpected reboots, this is because of the way the logname is being handled in the query.
        /// </summary>
        /// <returns></returns>
        private string GetUnexpectedReboots()
        {
            // Collects System log rows in sb and BitLocker Management rows in sbReco, then joins
            // them with one newline, so all System rows come before all BitLocker rows.
            StringBuilder sb = new StringBuilder();
            StringBuilder sbReco = new StringBuilder();
            try
            {
                // Ids are queried five at a time, so each XPath holds at most five or-terms.
                const int MAX = 5;
                int iterationCount = 0;

                // 66 entries; 782 appears twice, which only repeats an identical or-term within
                // the same batch.
                int[] ids = { 161, 41, 6005, 6008, 1001, 24652, 817, 28, 65, 5600, 5601, 5614, 19, 43, 44, 55, 81, 82, 83, 84, 85, 86, 87, 88, 89, 98, 117, 129, 141, 153, 157,
                521, 523, 526, 530, 531, 782, 782, 793, 823, 824, 842, 4101, 24604, 24629, 24630, 24632, 24635, 24636, 24637, 24638, 24639, 24641, 24643, 24645, 24653, 24654, 24657, 24658, 24659, 24672, 24680, 24681, 24682, 24684, 24685};
                iterationCount = ids.Length;


                // Ceiling division: (66 + 5 - 1) / 5 = 14 batches, the last holding only index 65
                // (24685). For mm = 2, i = 10 and iterationCount = 15, so indices 10 to 14 are
                // used: 5601, 5614, 19, 43, 44.
                for (int mm = 0; mm < (ids.Length + MAX - 1) / MAX; mm++)
                {
                    int i = mm * MAX;
                    // iterationCount is the exclusive end index of this batch; the j < ids.Length
                    // test trims the final, shorter batch.
                    iterationCount = MAX + (mm * MAX);
                    List<string> eventIDs = new List<string>();

                    for (int j = i; j < iterationCount && j < ids.Length; j++)
                    {
                        eventIDs.Add(string.Format("System/EventID={0}", ids[j]));
                    }


                    // For the first batch this gives '*[System/EventID=161 or System/EventID=41 or
                    // System/EventID=6005 or System/EventID=6008 or System/EventID=1001 ]'.
                    string queryEvents = "*[" + string.Join(" or ", eventIDs) + " ]";
                    EventLogReader logReader = QueryEventLog("System", queryEvents);
                    

                    // Strips the field prefix and the asterisk, leaving '[161 or 41 or 6005 or
                    // 6008 or 1001 ]' for the first batch; GetEventsFromReader appends it to its
                    // 'No Records Found.' line so an empty batch shows which ids it covered.
                    string queryEventIds = queryEvents.Replace("System/EventID=", "").Replace("*", "");
                    // Each batch gets its own 75-event cap, so the section can hold far more than
                    // 75 rows in total.
                    string events = GetEventsFromReader(logReader, queryEventIds);
                    logReader.Dispose();


                    // The same filter runs against the BitLocker Management log; no id list is
                    // passed, so its empty batches print a bare 'No Records Found.'.
                    EventLogReader logReaderRECO = QueryEventLog("Microsoft-Windows-BitLocker/BitLocker Management", queryEvents);

                    string eventsRECO = GetEventsFromReader(logReaderRECO);
                    logReaderRECO.Dispose();

                    if (mm != 0)
                    {
                        // Every batch after the first starts with the same header line from
                        // GetEventsFromReader (191 characters with a Windows line ending), so it is
                        // cut off to keep one header for the whole section.
                        int headerLength = GetEventStringHeader().Length + Environment.NewLine.Length;
                        events = events.Substring(headerLength);
                        eventsRECO = eventsRECO.Substring(headerLength);
                    }

                    // for filter 
                    sb.Append(events);
                    // bitlocker
                    sbReco.Append(eventsRECO);
                }

                return sb.ToString() + Environment.NewLine + sbReco.ToString();
            }
            catch (Exception e)
            {
                // Any exception, including one from opening either log, ends the remaining
                // batches; the text already gathered is still returned, followed by the message.
                return sb.ToString() + Environment.NewLine + sbReco.ToString() + Environment.NewLine + e.Message;
            }

        }

        /// <summary>
        /// Gets wireless driver errors for the given strIDS
        /// </summary>
        /// <returns></returns>
        private string GetWirelessDriverErrors(string strID)
        {
            // Filters the System log on one event id plus a fixed set of provider names (three
            // Netwtw names and two WLAN AutoConfig names). strID is inserted into the XPath
            // unchanged, so it must be a plain number for the query to parse; any failure,
            // including a bad query, is returned as the exception message instead of being thrown.
            try
            {
                string queryEvent = String.Format("*[System/EventID={0} and (System/Provider/@Name = \"Netwtw08\" " +
                    "or System/Provider/@Name = \"Netwtw09\" " +
                    "or System/Provider/@Name = \"Netwtw10\" " +
                "or System/Provider/@Name = \"WLAN-AutoConfig\" " +
                    "or System/Provider/@Name = \"Microsoft-Windows-WLAN-AutoConfig\")]", strID);
                EventLogReader logReader = QueryEventLog("System", queryEvent);
                    return GetEventsFromReader(logReader);
            }
            catch (Exception e)
            {
                return e.Message;
            }

        }

        /// <summary>
        /// Gets a list of Unexpected 41 errors, this is because of the way the logname is being handled in the query.
        /// </summary>
        /// <returns></returns>
        private string Get41RebootErrors()
        {
            try
            {
                EventLogReader logReader = QueryEventLog("System", "*[System/EventID=41]");
                return (GetEventsFromReader(logReader));
            }

            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Gets a list of Graphics Timeout errors, this is because of the way the logname is being handled in the query.
        /// </summary>
        /// <returns></returns>
        private string GetGraphicsTDRErrors()
        {
            // Builds a legend of the five TDR-related ids with descriptions, then appends the
            // System log events that match any of them.
            try
            {
                // Check the event-viewer entry of eventid 4101, 117 and 141
                int[] ids = { 116, 117, 141, 144, 4101 };
                // ids and details are parallel arrays: details[i] describes ids[i], so an added id
                // needs a description at the same position or the loop throws and the catch
                // returns only the message.
                string[] details = { "VIDEO_TDR_FAILURE: This error occurs when the display driver fails to respond within the allocated time, resulting in a system crash. Commonly associated with issues related to graphics drivers or hardware.",
                    "VIDEO_TDR_TIMEOUT_DETECTED: Indicates that the display driver took too long to execute a task, leading to a timeout. Similar to the 0x116 error, it’s often related to graphics driver issues." ,
                    "VIDEO_TDR_LIVEDUMP: This event indicates that a live dump was generated after a TDR event. It helps diagnose the cause of the failure.",
                    "VIDEO_TDR_ERROR: A general TDR error code that encompasses various timeout-related issues. It may require further investigation to pinpoint the exact cause.",
                    "Display driver %1 stopped responding and has successfully recovered. This event occurs when the graphics hardware or device driver takes longer than expected to complete an operation. Windows attempts to recover and reset the graphics hardware to restore the display system to a usable state1."};

                StringBuilder sb = new StringBuilder();

                // Add header
                sb.AppendLine($"{"Event ID",-25} {"Description",-250} \n{new string('-', 8),-24} {new string('-', 13),-250}");

                // Add rows
                for (int i = 0; i < ids.Length; i++)
                {
                    // Descriptions are padded to 250 characters, so each legend row ends with
                    // trailing spaces up to that width.
                    string row = $"{ids[i],-25} {details[i],-250}";
                    sb.AppendLine(row);
                }

                List<string> eventIDs = new List<string>();
                for (int j = 0; j < ids.Length; j++)
                {
                    eventIDs.Add(string.Format("System/EventID={0}", ids[j]));
                }

                // Uses the same or-joined XPath form as GetUnexpectedReboots; id 117 events from
                // Microsoft-Windows-HttpService are later dropped by GetEventsFromReader.
                string queryEvents = "*[" + string.Join(" or ", eventIDs) + " ]";
                EventLogReader logReader = QueryEventLog("System", queryEvents);
                return sb.ToString() + (GetEventsFromReader(logReader));
            }

            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Gets a list of Application Crashes, this is because of the way the logname is being handled in the query.
        /// </summary>
        /// <returns></returns>
        private string GetApplicationCrashes()
        {
            // Lists up to 75 Application log events with id 1000, adding columns for the first two
            // event properties, which this section labels App Name and Version.
            EventLogReader logReader = QueryEventLog("Application", "*[System/EventID=1000]");
            StringBuilder sb = new StringBuilder();

            // Add header
            sb.AppendLine($"{"Level",-15} {"Date and Time",-30} {"Source",-40} {"Id",-6} {"App Name",-35} {"Version",-12}\n{new string('-', 5),-15} {new string('-', 13),-30} {new string('-', 6),-40} {new string('-', 2),-6} {new string('-', 8),-35} {new string('-', 7),-12}");

            // With no matching events, only the two header lines are returned; this method has no
            // 'No events found.' line.
            int iTmp = 0;
            try
            {
                EventRecord eventInstance = logReader.ReadEvent();
                while (eventInstance != null && iTmp++ < 75)
                {
                    string name = "";
                    string version = "";
                    // A missing or null property leaves its cell empty instead of ending the
                    // listing, since each lookup has its own empty catch.
                    try
                    {
                        name = eventInstance.Properties[0].Value.ToString();
                    }
                    catch { }
                    try
                    {
                        version = eventInstance.Properties[1].Value.ToString();
                    }
                    catch { }

                    // The Id column here is 6 wide, matching the header above, while
                    // FormatEventString uses 8.
                    string row = $"{eventInstance.LevelDisplayName,-15} {eventInstance.TimeCreated,-30} {eventInstance.ProviderName,-40} {eventInstance.Id,-6} {name,-35} {version,-12}";
                    sb.AppendLine(row);

                    eventInstance = logReader.ReadEvent();
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine(ex.Message);
            }

            return sb.ToString();
        }


        private string GetEventsFromReaderWithDescription(EventLogReader logReader, int limit = 50)
        {
            using (StringWriter sw = new StringWriter())
            {
                sw.WriteLine("@StartLongSection");
                try
                {
                    int iTmp = 0;
                    EventRecord eventInstance = logReader.ReadEvent();
                    // With limit 50, the 51st event makes iTmp++ < limit false, so at most 50
                    // blocks are written; a null event stops the loop before iTmp is incremented.
                    while (eventInstance != null && iTmp++ < limit)
                    {
                        sw.WriteLine(GetEventStringHeader());
                        string str = FormatEventString(eventInstance);
                        // A null description is written as an empty line, because string
                        // concatenation treats null as empty.
                        string str2 = eventInstance.FormatDescription();

                        sw.WriteLine(str);
                        sw.WriteLine("\nEvent Data");
                        sw.WriteLine("----------");
                        sw.WriteLine(str2 + "\n");
                        sw.WriteLine(new string('-', 130));
                        sw.WriteLine();

                        eventInstance = logReader.ReadEvent();
                    }

                    if (iTmp == 0)
                    {
                        sw.WriteLine("No events found.");
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the listing but keeps the blocks already written.
                    sw.WriteLine(ex.Message);
                }
                // The end marker is written after the try, so it always closes the start marker.
                sw.WriteLine("@EndLongSection");

                return sw.ToString();
            }
        }


        /// <summary>
        /// Writes one header, then for each event the formatted row with the description appended
        /// with no separator, so it starts right after the 8-wide Id column, under the Description
        /// title of GetEventStringHeaderWithDescription. Line breaks inside a description are kept,
        /// so one event can span several lines; no section markers are added.
        /// </summary>
        private string GetEventsFromReaderWithInlineDescription(EventLogReader logReader, int limit = 50)
        {
            using (StringWriter sw = new StringWriter())
            {

                try
                {
                    int iTmp = 0;
                    sw.WriteLine(GetEventStringHeaderWithDescription());
                    EventRecord eventInstance = logReader.ReadEvent();
                    while (eventInstance != null && iTmp++ < limit)
                    {                        
                        string lastLine = FormatEventString(eventInstance) + eventInstance.FormatDescription(); ;

                        sw.WriteLine(lastLine);

                        eventInstance = logReader.ReadEvent();
                    }

                    if (iTmp == 0)
                    {
                        sw.WriteLine("No events found.");                       
                    }

                }
                catch (Exception ex)
                {
                    sw.WriteLine(ex.Message);
                }

                return sw.ToString();
            }
        }

        /// <summary>
        /// Like GetEventsFromReaderWithInlineDescription, but every carriage return and line feed
        /// is removed from the description so each event stays on one line; 'first\r\nsecond'
        /// becomes 'firstsecond' with no space. A null description throws on Replace, and the catch
        /// ends the listing with the exception message.
        /// </summary>
        private string GetEventsFromReaderWithInlineDescriptionInoneLine(EventLogReader logReader, int limit = 50)
        {
            using (StringWriter sw = new StringWriter())
            {

                try
                {
                    int iTmp = 0;
                    sw.WriteLine(GetEventStringHeaderWithDescription());
                    EventRecord eventInstance = logReader.ReadEvent();
                    while (eventInstance != null && iTmp++ < limit)
                    {
                        string lastLine = FormatEventString(eventInstance) + (eventInstance.FormatDescription().Replace("\r", "").Replace("\n", "").Replace(Environment.NewLine, ""));

                        sw.WriteLine(lastLine);

                        eventInstance = logReader.ReadEvent();
                    }

                    if (iTmp == 0)
                    {
                        sw.WriteLine("No events found.");
                    }

                }
                catch (Exception ex)
                {
                    sw.WriteLine(ex.Message);
                }

                return sw.ToString();
            }
        }

        /// <summary>
        /// Shared row formatter for most sections: writes the short column header, then one row per
        /// event, newest first, up to 75. How a row looks depends on the event id: 817 gets extra
        /// indented lines, 117 from Microsoft-Windows-HttpService is left out, ids in AdditionalIDS
        /// with a non-empty description get it appended, and all others show only the base columns.
        /// Callers rely on the output starting with the header and a newline when they strip it by
        /// length.
        /// </summary>
        private string GetEventsFromReader(EventLogReader logReader, string strIDS = "")
        {
            StringBuilder sb = new StringBuilder();
            // Records id and description for each event whose description could be read; only its
            // count is used, to decide whether to print the empty-result line.
            List<Tuple<int, string>> msgs = new List<Tuple<int, string>>();
            int iTmp = 0;            
            try
            {
                sb.AppendLine(GetEventStringHeader());
                // Ids whose rows carry their description; 817 and 117 are listed too, but the
                // earlier branches match them first.
                int[] AdditionalIDS = { 1001, 24652, 817, 81, /*reco*/82, 83, 84, 85, 86, 87, /*reco*/ 88, /*reco*/ 89, /*reco*/116, 117, 141, 144, /*reco*/4101 ,/*reco*/521, 523, 526, 530, 531, /*reco*/ 782, 782, 793, 823, 824, 842, 24604, 24629, 24630, 24632, 24635, 24636, 24637, 24638, 24639/*info*/, 24641, 24643/*info*/, 24645/*info*/, 24653/*info*/, 24654/*info*/, 24657/*info*/, 24658/*info*/, 24659/*info*/, 24672/*info*/, 24680/*info*/, 24681/*info*/, 24682/*info*/, 24684/*info*/, 24685/*info*/ };

                EventRecord eventInstance = logReader.ReadEvent();
                // Counts through 75 events; iTmp stays 0 when the first read returns null.
                while (eventInstance != null && iTmp++ < 75)
                {
                    string strMessage = string.Empty;
                    try
                    {
                        // FormatDescription is called twice; a null result becomes an empty
                        // string, and an exception leaves strMessage empty and skips the msgs
                        // entry.
                        strMessage = eventInstance.FormatDescription() != null ? eventInstance.FormatDescription() : string.Empty;
                        msgs.Add(new Tuple<int, string>(eventInstance.Id, strMessage));
                    }
                    catch
                    {
                        // ignored..
                    }

                    // 817 rows get the description flattened to one line. The inner text of a node
                    // at fixed child positions in the event XML is then split on the '0B00'
                    // separator, and each piece longer than 10 characters goes on its own line,
                    // indented by 14 tabs.
                    if (eventInstance.Id == 817)
                    {
                        strMessage = strMessage.Replace("\r", " ").Replace("\n", " ");
                        string xString = eventInstance.ToXml();
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xString);

                        // If the XML has fewer child nodes than these indexes expect, the inner
                        // try does not catch the exception; the outer catch does, appending its
                        // message and ending the read of the remaining events.
                        string[] recoIDS = xmlDoc.ChildNodes[0].ChildNodes[1].ChildNodes[3].InnerText.Split(new string[] { "0B00" }, StringSplitOptions.RemoveEmptyEntries);
                        sb.AppendLine(FormatEventString(eventInstance) + "\t " + strMessage);
                        foreach (string str in recoIDS)
                        {
                            if (str.Length > 10)
                                sb.AppendLine("\t\t\t\t\t\t\t\t\t\t\t\t\t\t" + str);
                        }
                    }

                    else if (eventInstance.Id == 117)
                    {
                        // Id 117 events from this provider produce no row at all, though they
                        // still count toward the 75-event cap and the msgs list.
                        if (eventInstance.ProviderName.Equals("Microsoft-Windows-HttpService"))
                        {

                        }
                        else
                        {
                            sb.AppendLine(FormatEventString(eventInstance) + "\t " + strMessage.Replace(Environment.NewLine, ""));
                        }
                    }

                    else if ( AdditionalIDS.Contains(eventInstance.Id) && strMessage != string.Empty)
                    {
                        // Environment.NewLine is removed without a replacement, so a two-line
                        // description is joined with no space, while a lone '\n' would remain.
                        sb.AppendLine(FormatEventString(eventInstance) + "\t " + strMessage.Replace(Environment.NewLine, ""));
                    }
                    else
                    {
                        sb.AppendLine(FormatEventString(eventInstance));
                    }
                    
                    eventInstance = logReader.ReadEvent();
                }

                // iTmp is 0 when nothing was read and 1 when a single event was read; together
                // with msgs.Count == 0, this prints the empty-result line when there were no
                // events, and also after a single event whose description could not be read.
                if (iTmp <= 1 && msgs.Count == 0)
                {
                    if (strIDS != "")
                    {
                        // strIDS is appended directly, e.g. 'No Records Found.[161 or 41 or 6005
                        // or 6008 or 1001 ]'. The WLAN section in Run searches for the 'No Records
                        // Found' text to decide whether an id had events.
                        sb.AppendLine("No Records Found." + strIDS);
                    }

                    else
                    {
                        sb.AppendLine("No Records Found.");
                    }
                }

                

            }
            catch (Exception ex)
            {
                sb.AppendLine(ex.Message);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Formats the four base columns padded to 15, 30, 40 and 8 characters, separated by single
        /// spaces; the inline-description formatters append text directly after the 8-wide Id. If
        /// LevelDisplayName throws, the word null is shown and the exception is written to the
        /// console.
        /// </summary>
        private string FormatEventString(EventRecord eventInstance)
        {
            string LevelDisplayName = "null";
            try
            {
                LevelDisplayName = eventInstance.LevelDisplayName;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            // TimeCreated is a nullable DateTime formatted with the current culture; a null value
            // pads to 30 spaces.
            return $"{LevelDisplayName,-15} {eventInstance.TimeCreated,-30} {eventInstance.ProviderName,-40} {eventInstance.Id,-8}";
        }

        /// <summary>
        /// Two lines joined by a bare '\n': titles and dashes padded to 15, 30, 40 and 6, so each
        /// line is 94 characters and the whole string 189. Run and GetUnexpectedReboots use this
        /// length to find and cut repeated headers, so changing any padding here changes where they
        /// cut.
        /// </summary>
        private string GetEventStringHeader()
        {
            return $"{"Level",-15} {"Date and Time",-30} {"Source",-40} {"Id",-6}\n{new string('-', 5),-15} {new string('-', 13),-30} {new string('-', 6),-40} {new string('-', 2),-6}";
        }

        /// <summary>
        /// Same columns with the Id title padded to 8 and 'Description' appended straight after it,
        /// matching rows built by FormatEventString plus an inline description.
        /// </summary>
        private string GetEventStringHeaderWithDescription()
        {
            return $"{"Level",-15} {"Date and Time",-30} {"Source",-40} {"Id",-8}{"Description"}\n{new string('-', 5),-15} {new string('-', 13),-30} {new string('-', 6),-40} {new string('-', 2),-8}{new string('-', 11)}";
        }
        /// <summary>
        /// Opens a reader for either a log name or, with filepath true, an .evtx file path that
        /// must exist or FileNotFoundException is thrown. ReverseDirection makes ReadEvent return
        /// the newest events first, so each limit in this class keeps the most recent entries. The
        /// query is an XPath event filter passed through unchanged, and disposing the reader is
        /// left to the caller.
        /// </summary>
        private EventLogReader QueryEventLog(string logname, string query, bool filepath = false)
        {
            EventLogQuery eventsQuery;
            if (filepath)
            {
                if (!System.IO.File.Exists(logname))
                    throw new System.IO.FileNotFoundException(logname + " not found on system");

                eventsQuery = new EventLogQuery(logname, PathType.FilePath, query);
            }
            else
            {
                eventsQuery = new EventLogQuery(logname, PathType.LogName, query);
            }

            eventsQuery.ReverseDirection = true;
            return new EventLogReader(eventsQuery);
        }

    }
}
