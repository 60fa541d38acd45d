// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader): the XPath
// filter of an event query, evaluated on records of eventlogs.json (host description WINDOWS_HOST).
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>
    /// The event XPath subset: *[...] over System/EventID, System/Level, System/Provider/@Name,
    /// System/TimeCreated/@SystemTime, System/EventRecordID and System/Channel, with =, !=, &lt;,
    /// &gt;, &lt;=, &gt;=, and, or, parentheses, nested predicates (System[EventID=1]) and
    /// timediff(@SystemTime).
    /// </summary>
    internal sealed class EventXPath
    {
        private static readonly Regex Token = new Regex(@"\s*(""[^""]*""|'[^']*'|<=|>=|!=|[=<>()\[\]*]|[^\s=<>!()\[\]'""*]+)");

        private readonly List<string> tokens = new List<string>();
        private int pos;

        public EventXPath(string query)
        {
            foreach (Match m in Token.Matches(query ?? "*"))
            {
                tokens.Add(m.Groups[1].Value);
            }
        }

        public Func<EventRecord, bool> Parse()
        {
            Expect("*");
            Func<EventRecord, bool> filter = r => true;
            if (Accept("["))
            {
                filter = Or("");
                Expect("]");
            }
            if (pos != tokens.Count)
            {
                throw new EventLogException("The specified query is invalid.");
            }
            return filter;
        }

        private Func<EventRecord, bool> Or(string context)
        {
            Func<EventRecord, bool> left = And(context);
            while (Accept("or"))
            {
                Func<EventRecord, bool> l = left, r = And(context);
                left = e => l(e) || r(e);
            }
            return left;
        }

        private Func<EventRecord, bool> And(string context)
        {
            Func<EventRecord, bool> left = Term(context);
            while (Accept("and"))
            {
                Func<EventRecord, bool> l = left, r = Term(context);
                left = e => l(e) && r(e);
            }
            return left;
        }

        private Func<EventRecord, bool> Term(string context)
        {
            if (Accept("("))
            {
                Func<EventRecord, bool> inner = Or(context);
                Expect(")");
                return inner;
            }
            string name = Next();
            Func<EventRecord, object> value;
            if (name == "timediff" && Accept("("))
            {
                string path = context + Next();
                Expect(")");
                value = e => Field(e, path) is DateTime t ? (object)(decimal)(DateTime.UtcNow - t).TotalMilliseconds : null;
            }
            else
            {
                string path = context + name;
                if (Accept("["))
                {
                    Func<EventRecord, bool> inner = Or(path + "/");
                    Expect("]");
                    return inner;
                }
                value = e => Field(e, path);
            }
            string op = pos < tokens.Count ? tokens[pos] : "";
            if (op != "=" && op != "!=" && op != "<" && op != ">" && op != "<=" && op != ">=")
            {
                return e => value(e) != null;
            }
            pos++;
            string literal = Next().Trim('"', '\'');
            return e => Compare(value(e), op, literal);
        }

        private static object Field(EventRecord record, string path)
        {
            switch (path)
            {
                case "System/EventID": return record.Id;
                case "System/Level": return record.Level;
                case "System/Provider/@Name": return record.ProviderName;
                case "System/TimeCreated/@SystemTime": return record.TimeCreated?.ToUniversalTime();
                case "System/EventRecordID": return record.RecordId;
                case "System/Channel": return record.LogName;
                // Any other path, such as EventData/Data[@Name='x'], reads as null here, so a
                // comparison on it is false and a query that filters on event data matches no
                // record in this stub, unlike Windows, which evaluates EventData/Data in event
                // XPath queries.
                default: return null;
            }
        }

        private static bool Compare(object value, string op, string literal)
        {
            int order;
            if (value == null)
            {
                return false;
            }
            if (value is DateTime time)
            {
                order = time.CompareTo(DateTime.Parse(literal, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
            }
            else if (!(value is string) && decimal.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number))
            {
                order = Convert.ToDecimal(value, CultureInfo.InvariantCulture).CompareTo(number);
            }
            else
            {
                order = string.CompareOrdinal(value.ToString(), literal);
            }
            switch (op)
            {
                case "=": return order == 0;
                case "!=": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                default: return order >= 0;
            }
        }

        private string Next()
        {
            if (pos >= tokens.Count)
            {
                throw new EventLogException("The specified query is invalid.");
            }
            return tokens[pos++];
        }

        private bool Accept(string token)
        {
            if (pos < tokens.Count && tokens[pos] == token)
            {
                pos++;
                return true;
            }
            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
            {
                throw new EventLogException("The specified query is invalid.");
            }
        }
    }
}
