// Stand-in for Windows WMI (System.Management): the object model the project calls, answering
// from wmi.json of the host description named by WINDOWS_HOST.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// A WMI object: an instance, a class, method parameters or an embedded object. Properties
    /// hold the described (or selected) properties; __CLASS and __NAMESPACE are system properties.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal readonly string ClassName;
        internal readonly string NamespacePath;
        private readonly List<PropertyData> properties = new List<PropertyData>();

        internal ManagementBaseObject(string className, string ns, JObject json)
        {
            ClassName = className ?? (string)Host.Get(json, "__CLASS");
            NamespacePath = ns;
            foreach (JProperty p in json?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                if (!p.Name.StartsWith("__"))
                {
                    properties.Add(new PropertyData(p.Name, Wmi.Value(p.Value)));
                }
            }
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(properties);

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { SetPropertyValue(propertyName, value); }
        }

        /// <summary>
        /// A property's value, null for one the description leaves out.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            return propertyName.StartsWith("__") ? Lookup(propertyName) : Properties[propertyName].Value;
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            PropertyData p = Find(propertyName);
            if (p == null)
            {
                properties.Add(new PropertyData(propertyName, propertyValue));
            }
            else
            {
                p.Value = propertyValue;
            }
        }

        internal PropertyData Find(string name)
        {
            return properties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A property or system property value, null when there is none.
        /// </summary>
        internal object Lookup(string name)
        {
            if (name.Equals("__CLASS", StringComparison.OrdinalIgnoreCase))
            {
                return ClassName;
            }
            if (name.Equals("__NAMESPACE", StringComparison.OrdinalIgnoreCase))
            {
                return NamespacePath;
            }
            return Find(name)?.Value;
        }

        /// <summary>
        /// The object as a SELECT list returns it: the named properties only, null where absent.
        /// </summary>
        internal ManagementBaseObject Select(IEnumerable<string> names)
        {
            ManagementObject row = new ManagementObject(ClassName, NamespacePath, null);
            foreach (string name in names)
            {
                row.properties.Add(new PropertyData(Find(name)?.Name ?? name, Lookup(name)));
            }
            return row;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A WMI instance; its methods answer from the "Class::Method" entries of wmi.json.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, string ns, JObject json)
            : base(className, ns, json)
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject("__PARAMETERS", NamespacePath, null);
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return Wmi.Invoke(NamespacePath, ClassName, methodName, inParameters);
        }
    }

    /// <summary>
    /// A WMI class, named by a class name in root\cimv2, a "namespace:Class" path, or a scope and
    /// a path. Nothing is looked up until it is used, as on Windows.
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
            : this(null, path, null)
        {
        }

        public ManagementClass(string scope, string path, ObjectGetOptions options)
            : base(Wmi.ClassOf(path), Wmi.Namespace(scope ?? (path.Contains(":") ? path : null)), null)
        {
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : this(scope?.Path.Path, path?.Path, options)
        {
        }

        internal ManagementClass(string ns, string className)
            : base(className, ns, null)
        {
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Wmi.Instances(NamespacePath, ClassName));
        }

        public ManagementObject CreateInstance()
        {
            Wmi.Instances(NamespacePath, ClassName);
            return new ManagementObject(ClassName, NamespacePath, null);
        }
    }

    /// <summary>
    /// The objects a query or GetInstances returned.
    /// </summary>
    public class ManagementObjectCollection : ICollection, IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public bool IsSynchronized => false;

        public object SyncRoot => this;

        public void CopyTo(Array array, int index)
        {
            ((ICollection)objects).CopyTo(array, index);
        }

        public void CopyTo(ManagementBaseObject[] objectCollection, int index)
        {
            objects.CopyTo(objectCollection, index);
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Runs a WQL query in a namespace (root\cimv2 when none is given).
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string ns;
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
            : this((string)null, queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            ns = Wmi.Namespace(scope);
            query = queryString;
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
            : this(scope?.Path.Path, query?.QueryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Wmi.Query(ns, query));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One property of a WMI object.
    /// </summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    /// <summary>
    /// The properties of a WMI object. A name the description leaves out reads as null: the
    /// description holds no class schema, and WMI gives null for a property its class defines
    /// but the instance does not set.
    /// </summary>
    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public int Count => properties.Count;

        public PropertyData this[string propertyName] =>
            properties.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            ?? new PropertyData(propertyName, null);

        public IEnumerator GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }

    /// <summary>
    /// A WMI namespace path; Connect checks that the namespace is described.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = new ManagementPath(path);
        }

        public ManagementPath Path { get; set; }

        public void Connect()
        {
            Wmi.Classes(Wmi.Namespace(Path.Path));
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery(string query)
            : base(query)
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementNamedValueCollection
    {
    }

    public class ObjectGetOptions
    {
        public ObjectGetOptions()
        {
        }

        public ObjectGetOptions(ManagementNamedValueCollection context, TimeSpan timeout, bool useAmendedQualifiers)
        {
            Timeout = timeout;
            UseAmendedQualifiers = useAmendedQualifiers;
        }

        public TimeSpan Timeout { get; set; }

        public bool UseAmendedQualifiers { get; set; }
    }

    /// <summary>
    /// The WMI error codes the stand-in raises.
    /// </summary>
    public enum ManagementStatus
    {
        Failed = -2147217407,
        NotFound = -2147217406,
        InvalidNamespace = -2147217394,
        InvalidClass = -2147217392,
        InvalidQuery = -2147217385,
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; }
    }

    /// <summary>
    /// CIM DMTF datetimes ("yyyymmddHHMMSS.mmmmmmsUUU", UUU the offset in minutes).
    /// </summary>
    public static class ManagementDateTimeConverter
    {
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
