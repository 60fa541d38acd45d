// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader): answers from
// eventlogs.json of the host description named by WINDOWS_HOST, honouring the query's XPath.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2,
    }

    /// <summary>
    /// A log name or .evtx path, as the code passes it, and an XPath filter.
    /// </summary>
    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }

        internal string Query { get; }

        public bool ReverseDirection { get; set; }
    }

    /// <summary>
    /// Reads the described records of a log that the query's XPath selects, in record order
    /// (newest first with ReverseDirection). A log that is not described gives
    /// EventLogNotFoundException, as on Windows.
    /// </summary>
    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> records;

        public EventLogReader(EventLogQuery eventQuery)
        {
            if (!(Host.Get(Host.Load("eventlogs.json"), eventQuery.Path) is JArray log))
            {
                throw new EventLogNotFoundException("The specified channel could not be found.");
            }
            Func<EventRecord, bool> filter = new EventXPath(eventQuery.Query).Parse();
            IEnumerable<EventRecord> all = log.OfType<JObject>().Select(e => new EventRecord(eventQuery.Path, e))
                .OrderBy(r => r.RecordId ?? 0).Where(filter);
            records = new Queue<EventRecord>(eventQuery.ReverseDirection ? all.Reverse() : all);
        }

        /// <summary>
        /// The next record, null after the last.
        /// </summary>
        public EventRecord ReadEvent()
        {
            return records.Count > 0 ? records.Dequeue() : null;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One described event: Id, TimeCreated, ProviderName, Level (1 Critical, 2 Error, 3 Warning,
    /// 4 Information), Message, Properties, RecordId.
    /// </summary>
    public class EventRecord : IDisposable
    {
        private readonly JObject json;

        internal EventRecord(string logName, JObject json)
        {
            LogName = logName;
            this.json = json;
        }

        public string LogName { get; }

        public int Id => (int?)Host.Get(json, "Id") ?? 0;

        public byte? Level => (byte?)Host.Get(json, "Level");

        public string LevelDisplayName
        {
            get
            {
                string[] names = { "Information", "Critical", "Error", "Warning", "Information", "Verbose" };
                return Level < names.Length ? names[Level.Value] : null;
            }
        }

        public string ProviderName => (string)Host.Get(json, "ProviderName");

        public long? RecordId => (long?)Host.Get(json, "RecordId");

        /// <summary>
        /// The time the event was written, in local time as Windows gives it.
        /// </summary>
        public DateTime? TimeCreated
        {
            get
            {
                string time = (string)Host.Get(json, "TimeCreated");
                return time == null ? (DateTime?)null
                    : DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToLocalTime();
            }
        }

        public IList<EventProperty> Properties =>
            ((Host.Get(json, "Properties") as JArray) ?? new JArray()).Select(t => new EventProperty(((JValue)t).Value)).ToList();

        /// <summary>
        /// The event message, null when none is described (as when the provider's messages
        /// cannot be loaded).
        /// </summary>
        public string FormatDescription()
        {
            return (string)Host.Get(json, "Message");
        }

        /// <summary>
        /// The event as Windows renders its XML: System, then EventData with one Data per property.
        /// </summary>
        public string ToXml()
        {
            XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            XElement system = new XElement(ns + "System",
                new XElement(ns + "Provider", new XAttribute("Name", ProviderName ?? "")),
                new XElement(ns + "EventID", Id),
                new XElement(ns + "Level", Level ?? 0),
                new XElement(ns + "TimeCreated", new XAttribute("SystemTime", TimeCreated?.ToUniversalTime().ToString("o") ?? "")),
                new XElement(ns + "EventRecordID", RecordId ?? 0),
                new XElement(ns + "Channel", LogName));
            XElement data = new XElement(ns + "EventData", Properties.Select(p => new XElement(ns + "Data", p.Value)));
            return new XElement(ns + "Event", system, data).ToString(SaveOptions.DisableFormatting);
        }

        public void Dispose()
        {
        }
    }

    public class EventProperty
    {
        internal EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message)
            : base(message)
        {
        }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message)
            : base(message)
        {
        }
    }
}
