// Stand-in for WUApiLib (the Windows Update Agent API) on non-Windows builds: it answers from the
// host description named by WINDOWS_HOST, file windowsupdate.json (the update history). Only the
// members that MimeRa calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WUApiLib
{
    public enum OperationResultCode
    {
        orcNotStarted = 0,
        orcInProgress = 1,
        orcSucceeded = 2,
        orcSucceededWithErrors = 3,
        orcFailed = 4,
        orcAborted = 5
    }

    public interface IUpdateIdentity
    {
        string UpdateID { get; }
    }

    public interface IUpdateHistoryEntry
    {
        string ClientApplicationID { get; }
        OperationResultCode ResultCode { get; }
        DateTime Date { get; }
        string Title { get; }
        string SupportUrl { get; }
        IUpdateIdentity UpdateIdentity { get; }
    }

    /// <summary>
    /// The collection interface here gives only the indexer, unlike WUApiLib, whose
    /// IUpdateHistoryEntryCollection also has Count and can be enumerated.
    /// </summary>
    public interface IUpdateHistoryEntryCollection
    {
        IUpdateHistoryEntry this[int index] { get; }
    }

    public interface IUpdateSearcher
    {
        int GetTotalHistoryCount();
        IUpdateHistoryEntryCollection QueryHistory(int startIndex, int Count);
    }

    public class UpdateSession
    {
        public IUpdateSearcher CreateUpdateSearcher()
        {
            return new UpdateSearcher();
        }
    }

    /// <summary>
    /// Reads the "History" array of windowsupdate.json. As on Windows, the history is given newest
    /// first.
    /// </summary>
    internal class UpdateSearcher : IUpdateSearcher
    {
        private readonly List<IUpdateHistoryEntry> history;

        internal UpdateSearcher()
        {
            JToken entries = Host.Get(Host.Load("windowsupdate.json"), "History") ?? new JArray();
            history = entries.Children<JObject>().Select(e => (IUpdateHistoryEntry)new UpdateHistoryEntry(e)).OrderByDescending(e => e.Date).ToList();
        }

        public int GetTotalHistoryCount()
        {
            return history.Count;
        }

        public IUpdateHistoryEntryCollection QueryHistory(int startIndex, int Count)
        {
            return new UpdateHistoryEntryCollection(history.Skip(startIndex).Take(Count).ToList());
        }
    }

    internal class UpdateHistoryEntryCollection : IUpdateHistoryEntryCollection
    {
        private readonly List<IUpdateHistoryEntry> entries;

        internal UpdateHistoryEntryCollection(List<IUpdateHistoryEntry> entries)
        {
            this.entries = entries;
        }

        public IUpdateHistoryEntry this[int index] => entries[index];
    }

    /// <summary>
    /// One history entry: "Date" (UTC), "Title", "ResultCode" (a name such as "Succeeded" or
    /// "orcFailed", or its number), "SupportUrl", "UpdateID", "ClientApplicationID".
    /// </summary>
    internal class UpdateHistoryEntry : IUpdateHistoryEntry, IUpdateIdentity
    {
        private readonly JObject entry;

        internal UpdateHistoryEntry(JObject entry)
        {
            this.entry = entry;
        }

        private JToken Value(string name)
        {
            return Host.Get(entry, name);
        }

        public string ClientApplicationID => (string)Value("ClientApplicationID");

        public OperationResultCode ResultCode
        {
            get
            {
                JToken code = Value("ResultCode");
                if (code.Type == JTokenType.Integer)
                {
                    return (OperationResultCode)(int)code;
                }
                string name = (string)code;
                return (OperationResultCode)Enum.Parse(typeof(OperationResultCode), name.StartsWith("orc", StringComparison.OrdinalIgnoreCase) ? name : "orc" + name, true);
            }
        }

        public DateTime Date
        {
            get
            {
                JToken date = Value("Date");
                string text = date.Type == JTokenType.Date ? ((DateTime)date).ToString("o", CultureInfo.InvariantCulture) : (string)date;
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
        }

        public string Title => (string)Value("Title");

        public string SupportUrl => (string)Value("SupportUrl");

        public IUpdateIdentity UpdateIdentity => this;

        public string UpdateID => (string)Value("UpdateID");
    }
}
