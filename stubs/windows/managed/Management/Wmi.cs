// Stand-in for Windows WMI (System.Management): answers from wmi.json of the host description
// named by WINDOWS_HOST, evaluating each WQL query on the described instances.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// The WMI repository of the described PC: namespaces, classes and their instances, method
    /// answers, and the WQL evaluation over them.
    /// </summary>
    internal static class Wmi
    {
        private static readonly Regex SelectQuery = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*(?:WHERE\s+(.+))?$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Dictionary<string, Type> CimTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "uint8", typeof(byte) }, { "sint8", typeof(sbyte) }, { "uint16", typeof(ushort) }, { "sint16", typeof(short) },
            { "uint32", typeof(uint) }, { "sint32", typeof(int) }, { "uint64", typeof(ulong) }, { "sint64", typeof(long) },
            { "real32", typeof(float) }, { "real64", typeof(double) }, { "boolean", typeof(bool) }, { "string", typeof(string) },
            { "datetime", typeof(string) }, { "char16", typeof(char) },
        };

        /// <summary>
        /// A namespace as WMI takes it: "\\.\root\wmi", "root/wmi" and "ROOT\WMI" are one namespace;
        /// no path means root\cimv2. A "namespace:Class" path gives its namespace part.
        /// </summary>
        public static string Namespace(string path)
        {
            string ns = (path ?? "").Replace('/', '\\');
            if (ns.StartsWith(@"\\"))
            {
                int server = ns.IndexOf('\\', 2);
                ns = server < 0 ? "" : ns.Substring(server + 1);
            }
            int colon = ns.IndexOf(':');
            ns = (colon < 0 ? ns : ns.Substring(0, colon)).Trim('\\');
            return ns.Length == 0 ? @"root\cimv2" : ns;
        }

        /// <summary>
        /// The class part of a path ("Win32_BIOS", or "\\.\root\wmi:WmiMonitorID").
        /// </summary>
        public static string ClassOf(string path)
        {
            return path == null ? null : path.Substring(path.IndexOf(':') + 1);
        }

        /// <summary>
        /// The classes of a namespace. A namespace exists when wmi.json lists it or one below it;
        /// any other gives ManagementException InvalidNamespace, as on Windows.
        /// </summary>
        public static JObject Classes(string ns)
        {
            JObject wmi = Host.Load("wmi.json") as JObject;
            if (wmi != null)
            {
                JProperty described = wmi.Properties().FirstOrDefault(p => p.Name.Replace('/', '\\').Equals(ns, StringComparison.OrdinalIgnoreCase));
                if (described?.Value is JObject classes)
                {
                    return classes;
                }
                if (ChildNamespaces(wmi, ns).Any())
                {
                    return new JObject();
                }
            }
            throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace ");
        }

        private static IEnumerable<string> ChildNamespaces(JObject wmi, string ns)
        {
            return wmi.Properties().Select(p => p.Name.Replace('/', '\\'))
                .Where(n => n.StartsWith(ns + "\\", StringComparison.OrdinalIgnoreCase))
                .Select(n => n.Substring(ns.Length + 1).Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static IEnumerable<string> ClassNames(JObject classes)
        {
            return classes.Properties().Select(p => p.Name.Split(new[] { "::" }, StringSplitOptions.None)[0])
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The instances of a class; "__namespace" gives the namespaces just below ns. A class that
        /// is not described gives ManagementException InvalidClass, as on Windows.
        /// </summary>
        public static List<ManagementBaseObject> Instances(string ns, string className)
        {
            JObject classes = Classes(ns);
            if (className.Equals("__namespace", StringComparison.OrdinalIgnoreCase))
            {
                return ChildNamespaces((JObject)Host.Load("wmi.json"), ns)
                    .Select(n => (ManagementBaseObject)new ManagementObject("__NAMESPACE", ns, new JObject { { "Name", n } }))
                    .ToList();
            }
            string name = ClassNames(classes).FirstOrDefault(c => c.Equals(className, StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class ");
            }
            return ((Host.Get(classes, name) as JArray) ?? new JArray()).OfType<JObject>()
                .Select(o => (ManagementBaseObject)new ManagementObject(name, ns, o)).ToList();
        }

        /// <summary>
        /// Runs a WQL SELECT: the select list, FROM a class, meta_class or __namespace, and WHERE.
        /// </summary>
        public static List<ManagementBaseObject> Query(string ns, string wql)
        {
            Match m = SelectQuery.Match(wql ?? "");
            if (!m.Success)
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query ");
            }
            List<ManagementBaseObject> rows = m.Groups[2].Value.Equals("meta_class", StringComparison.OrdinalIgnoreCase)
                ? ClassNames(Classes(ns)).Select(c => (ManagementBaseObject)new ManagementClass(ns, c)).ToList()
                : Instances(ns, m.Groups[2].Value);
            if (m.Groups[3].Success)
            {
                Func<ManagementBaseObject, bool> where = new WqlCondition(m.Groups[3].Value).Parse();
                rows = rows.Where(where).ToList();
            }
            string list = m.Groups[1].Value.Trim();
            if (list != "*")
            {
                string[] names = list.Split(',').Select(s => s.Trim()).ToArray();
                rows = rows.Select(r => r.Select(names)).ToList();
            }
            return rows;
        }

        /// <summary>
        /// Calls a method: the answer is the "out" of the first entry of "Class::Method" whose "in"
        /// holds only values that the given in-parameters hold too.
        /// </summary>
        public static ManagementBaseObject Invoke(string ns, string className, string method, ManagementBaseObject inParams)
        {
            JArray entries = Host.Get(Classes(ns), className + "::" + method) as JArray;
            if (entries == null)
            {
                throw new ManagementException(ManagementStatus.NotFound, "Not found ");
            }
            foreach (JToken entry in entries)
            {
                JToken want = Host.Get(entry, "in");
                if (want == null || Matches(want, inParams))
                {
                    return new ManagementBaseObject("__PARAMETERS", ns, Host.Get(entry, "out") as JObject);
                }
            }
            throw new ManagementException(ManagementStatus.Failed, "Generic failure ");
        }

        private static bool Matches(JToken want, object given)
        {
            if (want is JObject obj && !IsTyped(obj))
            {
                ManagementBaseObject mbo = given as ManagementBaseObject;
                return mbo != null && obj.Properties().All(p => Matches(p.Value, mbo.Lookup(p.Name)));
            }
            return Canon(Value(want)) == Canon(given);
        }

        private static string Canon(object value)
        {
            switch (value)
            {
                case null: return "null";
                case string s: return "\"" + s;
                case bool b: return b ? "true" : "false";
                case IEnumerable list: return "[" + string.Join(",", list.Cast<object>().Select(Canon)) + "]";
                case IConvertible number: return number.ToDecimal(CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        private static bool IsTyped(JObject obj)
        {
            return obj.Count == 2 && Host.Get(obj, "type") != null && Host.Get(obj, "value") != null;
        }

        /// <summary>
        /// A described value as WMI hands it out: string, bool, a whole number as UInt32 (Int32 when
        /// negative, UInt64 when larger), a number array as UInt16[], a string array as string[], an
        /// object as an embedded object; {"type": "uint8[]", "value": "0A0B"} names the CIM type.
        /// </summary>
        public static object Value(JToken token)
        {
            switch (token?.Type)
            {
                case null:
                case JTokenType.Null:
                    return null;
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Float:
                    return (double)token;
                case JTokenType.Integer:
                    decimal d = (decimal)token;
                    return d < 0 ? (d >= int.MinValue ? (object)(int)d : (long)d) : d <= uint.MaxValue ? (object)(uint)d : (ulong)d;
                case JTokenType.Object:
                    return IsTyped((JObject)token)
                        ? Typed((string)Host.Get(token, "type"), Host.Get(token, "value"))
                        : new ManagementBaseObject(null, null, (JObject)token);
                default:
                    JArray array = (JArray)token;
                    if (array.All(t => t.Type == JTokenType.String))
                    {
                        return array.Select(t => (string)t).ToArray();
                    }
                    if (array.All(t => t.Type == JTokenType.Object))
                    {
                        return array.Select(t => (ManagementBaseObject)Value(t)).ToArray();
                    }
                    return Typed("uint16[]", array);
            }
        }

        private static object Typed(string cimType, JToken value)
        {
            Type type = CimTypes[cimType.TrimEnd('[', ']')];
            if (!cimType.EndsWith("[]"))
            {
                return Convert.ChangeType(((JValue)value).Value, type, CultureInfo.InvariantCulture);
            }
            object[] items = value.Type == JTokenType.String
                ? Enumerable.Range(0, ((string)value).Length / 2).Select(i => (object)Convert.ToByte(((string)value).Substring(2 * i, 2), 16)).ToArray()
                : value.Select(t => ((JValue)t).Value).ToArray();
            Array result = Array.CreateInstance(type, items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                result.SetValue(Convert.ChangeType(items[i], type, CultureInfo.InvariantCulture), i);
            }
            return result;
        }
    }
}
