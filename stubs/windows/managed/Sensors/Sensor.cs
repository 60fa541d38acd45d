// Stand-in for Windows: Microsoft.WindowsAPICodePack.Sensors (the Windows Sensor API), answering from the
// host description WINDOWS_HOST/sensorhub.json. A sensor is an entry of its "Sensors" array:
//   { "Type": "<SensorTypes field name or type GUID>", "Manufacturer": "...", "Model": "...",
//     "DataReports": [ { ... }, ... ] }
// Only the members JaltaRia calls.
using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAPICodePack.Sensors
{
    /// <summary>
    /// Raised when a sensor delivers a new data report.
    /// </summary>
    public delegate void DataReportChangedEventHandler(Sensor sender, EventArgs e);

    /// <summary>
    /// One sensor of the host description. The sensor manager keeps one object per sensor, so
    /// what an application sets on it holds across lookups, as it does for a Windows sensor.
    /// </summary>
    public class Sensor
    {
        private readonly object sync = new object();
        private JToken description;
        private bool autoUpdateDataReport;
        private bool reporting;
        private DataReportChangedEventHandler dataReportChanged;

        internal Sensor(JToken description)
        {
            this.description = description;
        }

        internal void Describe(JToken description)
        {
            this.description = description;
        }

        public string Manufacturer
        {
            get { return (string)Host.Get(description, "Manufacturer"); }
        }

        public string Model
        {
            get { return (string)Host.Get(description, "Model"); }
        }

        /// <summary>
        /// The interval, in milliseconds, the application asks reports at.
        /// </summary>
        public uint ReportInterval { get; set; }

        /// <summary>
        /// When true (and a handler listens), the sensor raises DataReportChanged for each new
        /// report.
        /// </summary>
        public bool AutoUpdateDataReport
        {
            get { return autoUpdateDataReport; }
            set
            {
                autoUpdateDataReport = value;
                StartReports();
            }
        }

        public event DataReportChangedEventHandler DataReportChanged
        {
            add
            {
                lock (sync)
                {
                    dataReportChanged += value;
                }
                StartReports();
            }
            remove
            {
                lock (sync)
                {
                    dataReportChanged -= value;
                    reporting = dataReportChanged != null && reporting;
                }
            }
        }

        /// <summary>
        /// Once the application wants reports and listens, the sensor delivers the data reports
        /// the description lists, each once, from another thread as the Sensor API does.
        /// </summary>
        private void StartReports()
        {
            JArray reports = Host.Get(description, "DataReports") as JArray;
            lock (sync)
            {
                if (!autoUpdateDataReport || dataReportChanged == null || reporting || reports == null)
                {
                    return;
                }
                reporting = true;
            }
            ThreadPool.QueueUserWorkItem(state =>
            {
                foreach (JToken report in reports)
                {
                    DataReportChangedEventHandler handler = dataReportChanged;
                    if (handler != null && autoUpdateDataReport)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            });
        }
    }
}
