/*
 * Samples ACPI thermal zone temperatures every 15 seconds on a background task and, when sampling
 * ends, writes the collected data as a CSV file and an aligned text log in the application's base
 * directory. Run starts the task and returns the tool result at once, without waiting for it. Each
 * pass runs a WMI query through PowerShell or wmic and parses one line per zone into kelvin,
 * Celsius and Fahrenheit. It then appends one row to each of two DataTables and one fan status
 * string to a list. The report stage joins these three collections by row index, so they must stay
 * the same length.
 */
#nullable disable
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MimeRa.Systems.Tools
{
    public class ThermalLogTool : BaseTool, IThermalLogTool
    {
        private readonly IArchive archive;
        private ILogger<ThermalLogTool> _logger;
        public string BatchId { get; set; }
        public ThermalLogTool(IArchive archive, IToolResult toolResult, ILogger<ThermalLogTool> logger) : base("ThermalLog", toolResult)
        {
            base.ExtractFiles();
            this.archive = archive;
            this._logger = logger;
        }
        /// <summary>
        /// Returns toolResult as soon as the task is queued. The temperatures and the report are
        /// produced later, and nothing in Run assigns a result to toolResult.
        /// </summary>
        public override IToolResult Run()
        {
            try
            {

                // Checked below so that hosts whose architecture contains X86 always use the wmic
                // path; a value such as AMD64 can use PowerShell.
                string strPROCESSOR_ARCHITECTURE = string.Empty;
                strPROCESSOR_ARCHITECTURE = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                // These locals are captured by the task's lambda and shared with it. pBreakThermal
                // is the loop's stop flag and is checked at the top of every pass.
                bool pBreakThermal = false;
                bool pThermalRunInProgress = true;
                // All three paths are in the application's base directory. filepath is handed to
                // the process helpers on each pass, while csvpath and filepathNew receive the
                // final report.
                string csvpath = AppDomain.CurrentDomain.BaseDirectory + "ThermalLog.csv";
                string filepath = AppDomain.CurrentDomain.BaseDirectory + "ThermalLog.log";
                string filepathNew = AppDomain.CurrentDomain.BaseDirectory + "ThermalLog_New.log";

                int iOSVersion, iOSBuildVersion;
                string datetime;

                // dtThermals holds plain numeric strings for each zone and feeds the MIN, MAX and
                // AVG lines. dtThermalsKCF holds the same readings with unit suffixes for the text
                // log and the CSV rows. Both tables gain columns as new zones appear.
                DataTable dtThermals = new DataTable();
                DataTable dtThermalsKCF = new DataTable();
                List<string> columndatalistFanDetails = new List<string>();
                // Index 1 is used as the OS version and index 2 as the build number.
                int[] OSVersion = Util.GetOSVersion_1(Log);

                iOSVersion = OSVersion[1];
                iOSBuildVersion = OSVersion[2];

                Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            List<string> output = new List<string>();
                            if (pBreakThermal == true)
                                break;
                            try
                            {
                                // Builds above 19042 on an architecture without X86 query WMI
                                // through PowerShell's Get-WmiObject, and all others use wmic.
                                // Both calls fill output with the result lines and return
                                // datetime, which becomes the first cell of this pass's rows.
                                if (iOSBuildVersion > 19042 && strPROCESSOR_ARCHITECTURE.ToUpper().Contains("X86") == false)
                                {
                                    Util.ExecuteProcessPS(@" Get-WmiObject MSAcpi_ThermalZoneTemperature -Namespace ""root\WMI"" | Select-Object CurrentTemperature, InstanceName | Format-Table", filepath, output, out datetime);
                                }
                                else
                                {
                                    Util.ExecuteProcess("wmic.exe", "/NAMESPACE:\\\\root\\WMI path MSAcpi_ThermalZoneTemperature get InstanceName,CurrentTemperature", filepath, output, out datetime);

                                }
                            }
                            catch (Exception ex3)
                            {
                                Console.WriteLine(ex3.ToString());
                                // continue skips the sleep at the end of the pass, so after a
                                // failed command the next attempt starts at once, and no row or
                                // fan entry is added.
                                continue;
                            }
                            List<string> rows_K = new List<string>();
                            List<string> rows_KCF = new List<string>();

                            DateTime dtTempCvt = DateTime.Now;
                            string strTempCvt = dtTempCvt.ToString();
                            // Added only on the first pass, so DateTime is always column 0 in both
                            // tables.
                            if (dtThermals.Columns.Contains("DateTime") == false)
                            {
                                dtThermals.Columns.Add(new DataColumn("DateTime"));
                                dtThermalsKCF.Columns.Add(new DataColumn("DateTime"));
                            }
                            foreach (string row in output)
                            {
                                // Skips blank lines and the separator and header lines of the table
                                // output. Every other line is treated as one zone: the temperature
                                // comes first, then the instance name.
                                if (string.IsNullOrWhiteSpace(row) == false && row.StartsWith("---") == false && row.StartsWith("CurrentTemperature") == false)
                                {
                                    // Splitting on spaces and backslashes turns a line such as
                                    // "3032  ACPI\ThermalZone\TZ00_0" into 3032, ACPI, ThermalZone
                                    // and TZ00_0. The name parts are rejoined with underscores and
                                    // "ThermalZone_" is dropped, which gives the column name
                                    // ACPI_TZ00_0.
                                    string[] cols = row.Split(new char[] { ' ', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                                    string colstring = String.Join("_", cols, 1, (cols.Length - 1));
                                    DataColumn dc = new DataColumn();

                                    dc.ColumnName = colstring.Replace("ThermalZone_", "");
                                    // Columns are added in the order zones first appear, three per
                                    // zone. Values are later placed by position, so each pass
                                    // relies on the zones arriving in the same order.
                                    if (dtThermals.Columns.Contains(dc.ColumnName) == false)
                                    {
                                        dtThermals.Columns.Add(dc);
                                        dtThermals.Columns.Add(new DataColumn(dc.ColumnName + "_C"));
                                        dtThermals.Columns.Add(new DataColumn(dc.ColumnName + "_F"));

                                        dtThermalsKCF.Columns.Add(new DataColumn(dc.ColumnName + "_K"));
                                        dtThermalsKCF.Columns.Add(new DataColumn(dc.ColumnName + "_C"));
                                        dtThermalsKCF.Columns.Add(new DataColumn(dc.ColumnName + "_F"));

                                    }
                                    // temp becomes false when cols[0] is not an integer, and then
                                    // no unit strings are added for this zone.
                                    bool temp = true;
                                    int temp1 = 0;
                                    int temp2 = 0;
                                    int temp3 = 0;
                                    int templast = 0;
                                    try
                                    {

                                        // The raw reading is in tenths of a kelvin. For example
                                        // 3032 gives 303 K, 30 C and 86 F. The F value is
                                        // C * 9 / 5 + 32. A reading of 0 or below leaves all
                                        // three at 0.
                                        templast = Convert.ToInt32(cols[0]);
                                        if (templast > 0)
                                        {
                                            temp1 = templast / 10;
                                            temp2 = temp1 - 273;
                                            temp3 = temp2 * 9 / 5 + 32;
                                        }
                                    }
                                    catch (Exception ex5)
                                    {
                                        temp = false;
                                    }
                                    if (temp)
                                    {
                                        string s2 = string.Format("{0} K ", temp1);
                                        rows_KCF.Add(s2);
                                        s2 = string.Format("{0} C ", temp2);
                                        rows_KCF.Add(s2);
                                        s2 = string.Format("{0} F ", temp3);
                                        rows_KCF.Add(s2);
                                    }
                                    // rows_K always gets three values per zone, all 0 when parsing
                                    // failed or the reading was not positive.
                                    rows_K.Add(temp1.ToString());
                                    rows_K.Add(temp2.ToString());
                                    rows_K.Add(temp3.ToString());

                                }
                            }
                            // Fills each new row by position: cell 0 is datetime, then the values
                            // in the order they were collected.
                            int jj = 0;
                            DataRow dr = dtThermals.NewRow();
                            DataRow drKCF = dtThermalsKCF.NewRow();
                            dr[jj++] = datetime;
                            foreach (string str1 in rows_K)
                            {
                                dr[jj++] = str1;
                            }
                            jj = 0;
                            drKCF[jj++] = datetime;
                            foreach (string str1 in rows_KCF)
                            {
                                drKCF[jj++] = str1;
                            }
                            dtThermals.Rows.Add(dr);
                            dtThermalsKCF.Rows.Add(drKCF);

                            try
                            {
                                string columndatalist = Util.CollectFanStatus();
                                // Adds one fan entry per thermal row. Later, the report reads fan
                                // details by row index, so a failed fan query adds an empty entry
                                // to keep them in step.
                                columndatalistFanDetails.Add(columndatalist);
                            }
                            catch (Exception ex34)
                            {
                                columndatalistFanDetails.Add(string.Empty);
                                Console.WriteLine(ex34.ToString());
                            }
                            // Waits 15 seconds between samples. The stop flag is read only at the
                            // top of the next pass.
                            Thread.Sleep(15000);
                        }

                    }
                    catch (Exception ex3)
                    {
                        // An exception that escapes the loop ends sampling and lands here. The
                        // report below is still built from whatever was collected.
                        Log.Write("Error Noted in the Thermal Log Start");
                        Log.Write("Error Details:" + ex3.ToString());
                        Log.Write("Error Noted in the Thermal Log End");
                    }

                    // Opened before the report is built and closed in the finally, so the CSV file
                    // exists even when building fails.
                    StreamWriter swOutput = new StreamWriter(csvpath);

                    List<string> outputList = new List<string>();
                    StringBuilder builder1 = new StringBuilder();
                    StringBuilder builder2 = new StringBuilder();
                    int j = 0;
                    int numOfFans = 0;
                    // Column1 becomes the CSV header, and MIN, MAX and AVG become the three
                    // summary lines. Each summary line starts with its label in the DateTime
                    // position.
                    List<string> Column1 = new List<string>();
                    List<string> MIN = new List<string>();
                    List<string> MAX = new List<string>();
                    List<string> AVG = new List<string>();
                    List<string> RETVAL = new List<string>();
                    MIN.Add("MIN");
                    MAX.Add("MAX");
                    AVG.Add("AVG");
                    try
                    {
                        try
                        {
                            if (columndatalistFanDetails.Count > 0)
                            {
                                // The fan count comes from the number of comma-separated fields in
                                // the first sample. The text log pads or cuts later samples to
                                // this count, while the CSV inserts all of their fields.
                                numOfFans = columndatalistFanDetails[0].Split(new string[] { "," }, StringSplitOptions.None).Length;
                            }
                        }
                        catch (Exception ex3)
                        {
                            Console.WriteLine(ex3.ToString());
                        }
                        foreach (DataColumn dc in dtThermals.Columns)
                        {
                            Column1.Add(dc.ColumnName);

                            // column holds every row of dtThermals, and the statistics below read
                            // one field from each.
                            var column = from row in dtThermals.AsEnumerable()
                                         select row;

                            if (dc.ColumnName.Equals("DateTime"))
                            {
                                builder1.Append(string.Format("{0, -23}", dc.ColumnName));
                                builder2.Append(string.Format("{0, -23}", new string('-', 22)));
                                // The last two fan positions get fixed names. For example, with 4
                                // fields the headers are Fan01 Speed, Fan02 Speed, FanTachSpeed
                                // and F_TargetTS. With 1 field the only header is F_TargetTS. The
                                // summary lines get empty cells under all of them.
                                for (int i = 0; i < numOfFans; i++)
                                {
                                    string s1 = string.Format("{0, -13}", "Fan" + (i + 1).ToString("00") + " Speed");
                                    if (i == (numOfFans - 2))
                                    {
                                        s1 = string.Format("{0, -13}", "FanTachSpeed");
                                    }
                                    if (i == (numOfFans - 1))
                                    {
                                        s1 = string.Format("{0, -13}", "F_TargetTS");
                                    }
                                    builder1.Append(s1);
                                    builder2.Append(string.Format("{0, -13}", new string('-', 12)));
                                    Column1.Add(s1);
                                    MIN.Add("");
                                    MAX.Add("");
                                    AVG.Add("");
                                }
                            }
                            else
                            {
                                // Each cell is converted from string to decimal. A cell never set
                                // for a row reads as null and converts to 0. With no rows, Min
                                // throws, which skips the rest of the report and leaves the CSV
                                // file empty.
                                MIN.Add(column.Min(column => Convert.ToDecimal((column.Field<string>(dc.ColumnName)))).ToString());
                                MAX.Add(column.Max(column => Convert.ToDecimal((column.Field<string>(dc.ColumnName)))).ToString());
                                AVG.Add(column.Average(column => Convert.ToDecimal((column.Field<string>(dc.ColumnName)))).ToString());
                                builder2.Append(string.Format("{0, -07}", new string('-', 7)));

                                // j counts zone columns, which come in groups of three: the zone
                                // name column, then _C, then _F. A group takes 21 characters plus
                                // a space, and the zone's name is written once, at the first
                                // column of its group.
                                j++;
                                if (j % 3 == 1)
                                {
                                    builder1.Append(string.Format("{0, -21}", dc.ColumnName.Substring(0, dc.ColumnName.Length)));
                                }
                                if (j % 3 == 0)
                                {
                                    builder1.Append(" ");
                                    builder2.Append(" ");
                                }
                            }
                        }
                        String csvcol1 = String.Join(",", Column1);
                        String csvmin = String.Join(",", MIN);
                        String csvmax = String.Join(",", MAX);
                        String csvavg = String.Join(",", AVG);
                        outputList.Add(csvcol1);
                        outputList.Add(csvmin);
                        outputList.Add(csvmax);
                        outputList.Add(csvavg);

                        using StreamWriter writer1 = new StreamWriter(filepathNew);
                        // The text log has two header lines, then one line per row of
                        // dtThermalsKCF.
                        writer1.WriteLine(builder1.ToString());
                        writer1.WriteLine(builder2.ToString());
                        int k = 0;
                        foreach (DataRow dr in dtThermalsKCF.Rows)
                        {
                            // CSVRow starts as the suffixed cells. The fan fields are inserted
                            // right after DateTime so they line up with the fan headers in
                            // Column1.
                            List<string> CSVRow = dr.ItemArray.Select(x => x.ToString()).ToList();
                            string strbld = string.Empty;
                            j = 0;
                            foreach (var row in dr.ItemArray)
                            {
                                // The first cell is the DateTime, padded to 23 characters and
                                // followed by the fan fields, each padded to 13 characters plus a
                                // space.
                                if (strbld == string.Empty)
                                {
                                    strbld = string.Format("{0 , -23}", row.ToString());
                                    // k indexes fan samples in step with thermal rows.
                                    string[] StatusDetails = columndatalistFanDetails[k++].Split(new string[] { "," }, StringSplitOptions.None);
                                    CSVRow.InsertRange(1, StatusDetails);
                                    for (int ii = 0; ii < numOfFans; ii++)
                                    {
                                        if (ii < StatusDetails.Length)
                                        {
                                            strbld += string.Format("{0, -13}", StatusDetails[ii]);
                                        }
                                        else
                                        {
                                            strbld += string.Format("{0, -13}", "");
                                        }
                                        strbld += " ";
                                    }
                                }
                                else
                                {
                                    // Each unit value is padded to 7 characters, with an extra
                                    // space after every three so the values line up with the
                                    // header groups.
                                    strbld += string.Format("{0 , -07}", row.ToString());
                                    j++;
                                    if (j % 3 == 0)
                                    {
                                        strbld += " ";
                                    }
                                }
                            }
                            String csvrow = String.Join(",", CSVRow);
                            outputList.Add(csvrow);
                            writer1.WriteLine(strbld);
                        }
                        writer1.Flush();
                        writer1.Close();

                        // The CSV gets the header, MIN, MAX and AVG lines first, then one line per
                        // sample.
                        foreach (String output in outputList)
                        {
                            swOutput.WriteLine(output);
                        }
                    }
                    catch (Exception ex4)
                    {
                        _logger.LogError(ex4, "Error Noted in the Thermal1 Log");
                        Log.Write("Error Noted in the Thermal1 Log Start");
                        Log.Write("Error Details:" + ex4.ToString());
                        Log.Write("Error Noted in the Thermal1 Log End");

                    }
                    finally
                    {
                        swOutput.Flush();
                        swOutput.Close();
                    }


                    // Set only after the report stage finishes or fails.
                    pThermalRunInProgress = false;
                });
                return toolResult;
            }
            catch (Exception ex)
            {
                // Only errors raised before the task starts, such as from the OS version lookup,
                // reach this handler, where they are logged and rethrown.
                _logger.LogError(ex, "Got Error to get thermal log data.");
                throw;
            }

        }
    }
}
