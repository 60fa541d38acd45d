/*
 * Samples ACPI thermal zone temperatures at intervals of about 1.5 seconds plus query time until
 * cancelled, then writes the samples as a CSV file and a fixed-width text table and adds them,
 * with the raw query output, to the archive. StartTask guards one run with the archive's running
 * flag and launches ExecuteAsync, and StopTask cancels the token that run watches. Each sample
 * runs an external WMI query whose output lines become one row in two DataTables: one holds bare
 * kelvin, Celsius and Fahrenheit numbers, the other unit-suffixed text. One fan status string is
 * also kept per sample. After the loop ends, the tables and fan strings are joined row by row into
 * the output files.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Util = MimeRa.Systems.Utils.Util;

namespace MimeRa.Systems.Service
{
    public class ThermalLogService : BackgroundService
    {
        /// <summary>
        /// Holds a reference to the file archive
        /// </summary>
        private readonly IArchive archive;

        /// <summary>
        /// Generic Log
        /// </summary>
        protected StringWriter log;

        /// <summary>
        /// Holds a reference to the logger
        /// </summary>
        private readonly ILogger<ThermalLogService> _logger;

        /// <summary>
        /// Holds a reference to cancellation token source
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Holds a reference to current Batchid
        /// </summary>
        public string BatchId = "";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="archive"></param>
        public ThermalLogService(ILogger<ThermalLogService> logger, IArchive archive)
        {
            // Collects error text from this service and is passed to every AddFile call; nothing
            // in this class clears it, so text builds up across runs.
            log = new StringWriter();
            _logger = logger;
            // A source exists from construction, so StopTask before any StartTask cancels an
            // unused source instead of failing on null.
            _cts = new CancellationTokenSource();
            this.archive = archive;
        }

        /// <summary>
        /// Starts collection of Thermal Logs
        /// </summary>
        public void StartTask()
        {
            // One sampler runs at a time: a start while the flag is set is ignored. The flag is set
            // before the loop starts, and the finally block in ExecuteAsync always clears it, even
            // when collection or writing fails.
            if (archive.IsThermalLogRuning)
            {
                return;
            }
            archive.IsThermalLogRuning = true;
            // A fresh source per run is needed because a cancelled source stays cancelled;
            // StopTask always cancels the most recent one.
            _cts = new CancellationTokenSource();
            // Not awaited: the method runs on this thread until its first incomplete await, the
            // delay after the first sample, so the folder reset and first query finish before
            // StartTask returns. The rest continues on its own and handles its exceptions inside.
            ExecuteAsync(_cts.Token);
            _logger.LogInformation("Thermal Log requested to start.");
        }

        /// <summary>
        /// Cancels collection of Thermal Logs
        /// </summary>
        public void StopTask()
        {
            // Ends the loop either at the next while check or by making the pending Task.Delay
            // throw; both paths go on to write the files.
            _cts.Cancel();
            _logger.LogInformation("Thermal Log requested to stop.");
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                string strPROCESSOR_ARCHITECTURE = string.Empty;
                // Read once per run and used with the third OS version element to choose the query
                // tool.
                strPROCESSOR_ARCHITECTURE = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");

                var responsedata = string.Empty;
                var toolPath = Path.Combine(Util.ToolPath, "ThermalLog");
                // Each run starts with an empty ThermalLog folder under the tool path, so files
                // from an earlier run are removed; if the reset fails the error is only logged and
                // the run goes on.
                try
                {
                    if (Directory.Exists(toolPath))
                        Directory.Delete(toolPath, true);
                    Directory.CreateDirectory(toolPath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Got Error to create or delete ThermalLog directory.");
                }

                var csvpath = Path.Combine(toolPath, "ThermalLog.csv");
                // filepath is passed to every query call and archived as is, next to the CSV and
                // the fixed-width table.
                var filepath = Path.Combine(toolPath, "ThermalLog.log");
                var filepathNew = Path.Combine(toolPath, "ThermalLog_New.log");
                // dtThermals feeds the MIN, MAX and AVG figures; dtThermalsKCF holds the same
                // readings as suffixed text for the table and CSV rows. Both gain columns
                // together, so they always have the same width.
                DataTable dtThermals = new DataTable();
                DataTable dtThermalsKCF = new DataTable();
                // Fan strings are matched to table rows by index when writing.
                List<string> columndatalistFanDetails = new List<string>();

                int[] ionOSVersion = Util.GetOSVersion_1(log);
                try
                {
                    // Cancellation seen here ends the loop normally; cancellation during a delay
                    // throws TaskCanceledException, which the catch below logs as an error before
                    // the files are written anyway.
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        List<string> items = new List<string>();
                        try
                        {
                            // A third version element at or below 19042, or an x86 architecture,
                            // selects wmic; other systems run the PowerShell query. The parsing
                            // below expects each line to start with the temperature followed by
                            // the instance name.
                            if ((ionOSVersion[2] <= 19042) || strPROCESSOR_ARCHITECTURE.ToUpper().Contains("X86"))
                            {
                                Util.ExecuteProcess("wmic.exe", "/NAMESPACE:\\\\root\\WMI path MSAcpi_ThermalZoneTemperature get InstanceName,CurrentTemperature", filepath, items, out responsedata);
                            }
                            else
                            {
                                Util.ExecuteProcessPS(" Get-WmiObject MSAcpi_ThermalZoneTemperature -Namespace \"root\\WMI\" | Select-Object CurrentTemperature, InstanceName | Format-Table", filepath, items, out responsedata);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Got Error to get thermal log data.");
                            // A failed query skips this sample without adding a row; the next
                            // attempt waits the same delay as a sample.
                            await Task.Delay(1500, stoppingToken);
                            continue;
                        }

                        // Three values per zone line, in column order; DateTime is not included.
                        List<string> listcolumndata = new List<string>();
                        List<string> listcolumndataKCF = new List<string>();

                        DateTime dt = DateTime.Now;
                        dt.ToString();
                        // The DateTime column is created on the first sample only, so it is always
                        // column 0; later zones are appended after it when first seen.
                        if (!dtThermals.Columns.Contains("DateTime"))
                        {
                            dtThermals.Columns.Add(new DataColumn("DateTime"));
                            dtThermalsKCF.Columns.Add(new DataColumn("DateTime"));
                        }

                        foreach (var item in items)
                        {
                            // Header and separator lines of the tool output carry no reading.
                            if (item.StartsWith("---") || item.StartsWith("CurrentTemperature"))
                            {
                                continue;
                            }
                            // Splitting on spaces and backslashes leaves the raw temperature first
                            // and the name parts after it; for example "3010
                            // ACPI\ThermalZone\TZ00_0" gives ACPI_ThermalZone_TZ00_0, stored as
                            // ACPI_TZ00_0.
                            var columnnames = item.Split(new char[] { ' ', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                            var columnname = String.Join("_", columnnames, 1, (columnnames.Length - 1));
                            DataColumn column = new DataColumn();
                            column.ColumnName = columnname.Replace("ThermalZone_", "");
                            // A new zone adds its three columns to both tables, in the same order
                            // its values are appended below.
                            if (!dtThermals.Columns.Contains(column.ColumnName))
                            {
                                dtThermals.Columns.Add(column);
                                dtThermals.Columns.Add(new DataColumn(column.ColumnName + "_C"));
                                dtThermals.Columns.Add(new DataColumn(column.ColumnName + "_F"));

                                dtThermalsKCF.Columns.Add(new DataColumn(column.ColumnName + "_K"));
                                dtThermalsKCF.Columns.Add(new DataColumn(column.ColumnName + "_C"));
                                dtThermalsKCF.Columns.Add(new DataColumn(column.ColumnName + "_F"));
                            }

                            bool bval = true;
                            Int32 val = 0;
                            Int32 valC = 0;
                            Int32 valF = 0;
                            Int32 val1 = 0;
                            try
                            {
                                // The raw value is in tenths of a kelvin. For example, 3010 gives
                                // 301 K, 28 C and 82 F.
                                val1 = Convert.ToInt32(columnnames[0]);

                                // A reading of zero or less leaves all three values at 0; integer
                                // arithmetic truncates at each step.
                                if (val1 > 0)
                                {
                                    val = val1 / 10;
                                    valC = val - 273;
                                    valF = valC * 9 / 5 + 32;
                                }
                            }
                            catch (Exception)
                            {
                                // An unparsable temperature adds no text values but still adds
                                // three zeros to the numeric list.
                                bval = false;
                            }
                            if (bval)
                            {
                                string sval1 = string.Format("{0} K ", val);
                                listcolumndataKCF.Add(sval1);
                                sval1 = string.Format("{0} C ", valC);
                                listcolumndataKCF.Add(sval1);
                                sval1 = string.Format("{0} F ", valF);
                                listcolumndataKCF.Add(sval1);
                            }

                            listcolumndata.Add(val.ToString());
                            listcolumndata.Add(valC.ToString());
                            listcolumndata.Add(valF.ToString());
                        }
                        int kCnt = 0;
                        // Rows are filled by position, so a cell lands under the right zone only
                        // while zone lines arrive in the order their columns were added.
                        var dr = dtThermals.NewRow();
                        var drKCF = dtThermalsKCF.NewRow();

                        dr[kCnt++] = dt.ToString();

                        foreach (var item in listcolumndata)
                        {
                            dr[kCnt++] = item;
                        }

                        kCnt = 0;
                        drKCF[kCnt++] = dt.ToString();
                        foreach (var item in listcolumndataKCF)
                        {
                            drKCF[kCnt++] = item;
                        }

                        dtThermals.Rows.Add(dr);
                        dtThermalsKCF.Rows.Add(drKCF);

                        try
                        {
                            // A failed fan query is logged and adds no entry for this sample.
                            var columndataFanDetails = Util.CollectFanStatus();
                            columndatalistFanDetails.Add(columndataFanDetails);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Got Error to get Collect Fan Status.");
                        }

                        // Cancelling the token ends this wait at once by throwing.
                        await Task.Delay(1500, stoppingToken);
                    }

                }
                catch (Exception ex)
                {
                    log.Write("Error Noted in the Thermal Log Start");
                    log.Write("Error Details:" + ex.ToString());
                    log.Write("Error Noted in the Thermal Log End");
                    _logger.LogError(ex, "Got Error to get thermal log.");
                }

                // Opened before the summary is built, and the finally below always closes it;
                // records are written only at the end, so a failure while building leaves the CSV
                // empty.
                var writer = new StreamWriter(csvpath);
                List<string> records = new List<string>();

                StringBuilder str = new StringBuilder();
                StringBuilder strPath = new StringBuilder();
                int colCnt = 0;
                int FaneCnt = 0;

                var columnNames = new List<string>();
                var valueMIn = new List<string>();
                var valueMax = new List<string>();
                var valueAVG = new List<string>();
                var valuesThermalsCF = new List<string>();

                valueMIn.Add("MIN");
                valueMax.Add("MAX");
                valueAVG.Add("AVG");
                try
                {
                    try
                    {
                        // The fan column count comes from the comma-separated parts of the first
                        // fan string; with no fan data no fan columns are written.
                        if (columndatalistFanDetails.Count > 0)
                            FaneCnt = columndatalistFanDetails[0].Split(new[] { "," }, StringSplitOptions.None).Length;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                    foreach (DataColumn dc in dtThermals.Columns)
                    {
                        columnNames.Add(dc.ColumnName);
                        // All rows of the table; each Min, Max and Average call below scans them
                        // again.
                        var dcValue = dtThermals.AsEnumerable().Select(column => column);
                        // In the summary rows the DateTime column holds the MIN, MAX and AVG
                        // labels. It is followed by the fan columns, which get blank summary
                        // cells.
                        if (dc.ColumnName.Equals("DateTime"))
                        {
                            str.Append(string.Format("{0, -23}", dc.ColumnName));
                            strPath.Append(string.Format("{0, -23}", new string('-', 22)));
                            for (int i = 0; i < FaneCnt; i++)
                            {
                                // The last two fan columns are renamed: with four parts the names
                                // are Fan01 Speed, Fan02 Speed, FanTachSpeed and F_TargetTS, and
                                // with one part the only column is F_TargetTS.
                                string columnsName = string.Format("{0, -13}", "Fan" + (i + 1).ToString("00") + " Speed");
                                if (i == (FaneCnt - 2))
                                    columnsName = string.Format("{0, -13}", "FanTachSpeed");
                                if (i == (FaneCnt - 1))
                                    columnsName = string.Format("{0, -13}", "F_TargetTS");

                                str.Append(columnsName);
                                strPath.Append(string.Format("{0, -13}", new string('-', 12)));
                                columnNames.Add(columnsName);
                                valueMIn.Add("");
                                valueMax.Add("");
                                valueAVG.Add("");
                            }
                        }
                        else
                        {
                            // Min, max and average are taken over every row of the column. An
                            // empty cell, such as one from a zone that appeared late, reads as
                            // null and counts as 0.
                            valueMIn.Add(dcValue.Min(column => Convert.ToDecimal(column.Field<string>(dc.ColumnName))).ToString());
                            valueMax.Add(dcValue.Max(column => Convert.ToDecimal(column.Field<string>(dc.ColumnName))).ToString());
                            valueAVG.Add(dcValue.Average(column => Convert.ToDecimal(column.Field<string>(dc.ColumnName))).ToString());

                            // Each value cell of the text table is 7 characters wide; the zone
                            // name is printed once per triple, padded to 21, and a space separates
                            // triples.
                            strPath.Append(string.Format("{0, -07}", new string('-', 7)));
                            colCnt += 1;
                            // colCnt counts value columns only, so a remainder of 1 marks the
                            // first column of each kelvin, Celsius and Fahrenheit triple.
                            if ((colCnt % 3) == 1)
                            {
                                str.Append(string.Format("{0, -21}", dc.ColumnName.Substring(0, (dc.ColumnName.Length))));
                            }

                            if ((colCnt % 3) == 0)
                            {
                                str.Append(" ");
                                strPath.Append(" ");
                            }
                        }
                    }
                    // The CSV starts with the header and the MIN, MAX and AVG rows, and sample
                    // rows follow. The header uses dtThermals names while sample rows come from
                    // dtThermalsKCF, which has the same column count.
                    string _columnNamesTemp = string.Join(",", columnNames);
                    string _MinTemp = string.Join(",", valueMIn);
                    string _MaxTemp = string.Join(",", valueMax);
                    string _AVGTemp = string.Join(",", valueAVG);

                    records.Add(_columnNamesTemp);
                    records.Add(_MinTemp);
                    records.Add(_MaxTemp);
                    records.Add(_AVGTemp);

                    // The fixed-width table is written directly: its header and dash rule first,
                    // then one line per sample.
                    StreamWriter writerTemp = new StreamWriter(filepathNew);
                    writerTemp.WriteLine(str.ToString());
                    writerTemp.WriteLine(strPath.ToString());
                    // tmpK pairs the n-th table row with the n-th fan string.
                    int tmpK = 0;
                    foreach (DataRow r in dtThermalsKCF.Rows)
                    {
                        // A cell left empty (DBNull) by a late zone or an unparsable reading is
                        // written as an empty string.
                        List<string> cells = r.ItemArray.Select(cell => cell.ToString()).ToList();
                        String strTemp = string.Empty;
                        colCnt = 0;
                        foreach (var cr in r.ItemArray)
                        {
                            // The first cell is DateTime; the row's fan parts are printed after it
                            // and inserted into the CSV cells at index 1, matching the header
                            // order.
                            if (strTemp == string.Empty)
                            {
                                strTemp = string.Format("{0 , -23}", cr.ToString());
                                var columndataFanDetails = columndatalistFanDetails[tmpK++].Split(new[] { "," }, StringSplitOptions.None);
                                cells.InsertRange(1, columndataFanDetails);

                                for (int fCnt = 0; fCnt < FaneCnt; fCnt++)
                                {
                                    // Fan strings with fewer parts than the first one are padded
                                    // with blank cells in the table, while the CSV row gets only
                                    // the parts present.
                                    if (fCnt < columndataFanDetails.Length)
                                        strTemp += string.Format("{0, -13}", columndataFanDetails[fCnt]);
                                    else
                                        strTemp += string.Format("{0, -13}", "");
                                    strTemp += " ";
                                }
                                continue;
                            }

                            strTemp += string.Format("{0 , -07}", cr.ToString());
                            colCnt += 1;

                            // A space after each triple matches the grouping of the header.
                            if ((colCnt % 3) == 0)
                                strTemp += " ";
                        }
                        string line = string.Join(",", cells);
                        records.Add(line);
                        writerTemp.WriteLine(strTemp);
                    }
                    writerTemp.Flush();
                    writerTemp.Close();

                    // The CSV is written only after every row has been built.
                    foreach (var line in records)
                        writer.WriteLine(line);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Got Error to write thermal log data to CSV.");
                    log.Write("Error Noted in the Thermal1 Log Start");
                    log.Write("Error Details:" + ex.ToString());
                    log.Write("Error Noted in the Thermal1 Log End");
                }
                finally
                {
                    writer.Flush();
                    writer.Close();
                }

                try
                {
                    // All three files go under the ThermalLogs entry for the BatchId current at
                    // this moment, so BatchId must be set before the run ends.
                    archive.AddFile(BatchId, filepath, "ThermalLogs", log);
                    archive.AddFile(BatchId, filepathNew, "ThermalLogs", log);
                    archive.AddFile(BatchId, csvpath, "ThermalLogs", log);
                    _logger.LogInformation("Thermal Logs file added to zip folder.");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error occured in adding the Thermals to the ZIp file.");
                    log.Write("Error occured in adding the Thermals to the ZIp file. Error Details:" + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Got Error to get thermal log data.");
            }
            finally
            {
                archive.IsThermalLogRuning = false;
            }
        }
    }
}
