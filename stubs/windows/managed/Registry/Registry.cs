// Stand-in for the Windows registry (Microsoft.Win32): answers from registry.json of the host
// description named by WINDOWS_HOST. Left out of the net48 build: Mono has its own registry.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;

namespace Microsoft.Win32
{
    public enum RegistryHive
    {
        ClassesRoot = int.MinValue,
        CurrentUser,
        LocalMachine,
        Users,
        PerformanceData,
        CurrentConfig,
    }

    public enum RegistryView
    {
        Default = 0,
        Registry64 = 0x100,
        Registry32 = 0x200,
    }

    public enum RegistryValueKind
    {
        None = -1,
        Unknown = 0,
        String = 1,
        ExpandString = 2,
        Binary = 3,
        DWord = 4,
        MultiString = 7,
        QWord = 11,
    }

    /// <summary>
    /// The hive keys, and GetValue by a full key name ("HKEY_LOCAL_MACHINE\SOFTWARE\X").
    /// </summary>
    public static class Registry
    {
        public static readonly RegistryKey ClassesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);
        public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
        public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
        public static readonly RegistryKey Users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
        public static readonly RegistryKey CurrentConfig = RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig, RegistryView.Default);

        /// <summary>
        /// Null when the key does not exist, defaultValue when the value does not.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            RegistryKey key = new RegistryKey(keyName.TrimEnd('\\'), RegistryView.Default);
            return key.Exists ? key.GetValue(valueName, defaultValue) : null;
        }
    }

    /// <summary>
    /// A registry key. A key exists when registry.json lists it or a key below it. In the 32-bit
    /// view, HKEY_LOCAL_MACHINE\SOFTWARE\X is read from HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\X.
    /// </summary>
    public sealed class RegistryKey : IDisposable
    {
        private readonly RegistryView view;
        private SafeRegistryHandle handle;

        internal RegistryKey(string name, RegistryView view)
        {
            Name = name;
            this.view = view;
        }

        public string Name { get; }

        /// <summary>
        /// A handle whose value points at the key's full path as a UTF-16 string, for the
        /// advapi32 stand-in.
        /// </summary>
        public SafeRegistryHandle Handle => handle ?? (handle = new SafeRegistryHandle(Marshal.StringToHGlobalUni(Path), true));

        private string Path
        {
            get
            {
                const string Software = @"HKEY_LOCAL_MACHINE\SOFTWARE";
                bool wow = view == RegistryView.Registry32 && (Name + "\\").StartsWith(Software + "\\", StringComparison.OrdinalIgnoreCase)
                    && !(Name + "\\").StartsWith(Software + @"\WOW6432Node\", StringComparison.OrdinalIgnoreCase);
                return wow ? Software + @"\WOW6432Node" + Name.Substring(Software.Length) : Name;
            }
        }

        internal bool Exists =>
            Name.IndexOf('\\') < 0 || Data() != null || Keys().Any(k => k.StartsWith(Path + "\\", StringComparison.OrdinalIgnoreCase));

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            string[] names = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS", "HKEY_PERFORMANCE_DATA", "HKEY_CURRENT_CONFIG" };
            return new RegistryKey(names[hKey - RegistryHive.ClassesRoot], view);
        }

        /// <summary>
        /// The subkey, or null when it does not exist.
        /// </summary>
        public RegistryKey OpenSubKey(string name)
        {
            RegistryKey key = new RegistryKey(Name + "\\" + name.Trim('\\'), view);
            return key.Exists ? key : null;
        }

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            return OpenSubKey(name);
        }

        public object GetValue(string name)
        {
            return GetValue(name, null);
        }

        /// <summary>
        /// The value as Windows returns it: REG_SZ string, REG_EXPAND_SZ string with %VARIABLES%
        /// expanded from the environment, REG_DWORD int, REG_QWORD long, REG_MULTI_SZ string[],
        /// REG_BINARY byte[]; defaultValue when the value does not exist.
        /// </summary>
        public object GetValue(string name, object defaultValue)
        {
            JToken value = Host.Get(Data(), name ?? "");
            if (value == null)
            {
                return defaultValue;
            }
            JToken data = value is JObject ? Host.Get(value, "value") : value;
            switch (Kind(value))
            {
                case RegistryValueKind.ExpandString:
                    return Environment.ExpandEnvironmentVariables((string)data);
                case RegistryValueKind.DWord:
                    return unchecked((int)(long)data);
                case RegistryValueKind.QWord:
                    return (long)data;
                case RegistryValueKind.MultiString:
                    return data.Select(t => (string)t).ToArray();
                case RegistryValueKind.Binary:
                    string hex = (string)data;
                    return Enumerable.Range(0, hex.Length / 2).Select(i => byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();
                default:
                    return (string)data;
            }
        }

        /// <summary>
        /// The kind of a value; IOException when it does not exist, as on Windows.
        /// </summary>
        public RegistryValueKind GetValueKind(string name)
        {
            JToken value = Host.Get(Data(), name ?? "");
            if (value == null)
            {
                throw new IOException("The system cannot find the file specified.");
            }
            return Kind(value);
        }

        public string[] GetValueNames()
        {
            return (Data() as JObject)?.Properties().Select(p => p.Name).ToArray() ?? new string[0];
        }

        public string[] GetSubKeyNames()
        {
            return Keys().Where(k => k.StartsWith(Path + "\\", StringComparison.OrdinalIgnoreCase))
                .Select(k => k.Substring(Path.Length + 1).Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public void Close()
        {
            handle?.Dispose();
            handle = null;
        }

        public void Dispose()
        {
            Close();
        }

        public override string ToString()
        {
            return Name;
        }

        private static RegistryValueKind Kind(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Integer:
                    return RegistryValueKind.DWord;
                case JTokenType.Array:
                    return RegistryValueKind.MultiString;
                case JTokenType.Object:
                    string[] types = { "REG_SZ", "REG_EXPAND_SZ", "REG_BINARY", "REG_DWORD", "REG_MULTI_SZ", "REG_QWORD" };
                    RegistryValueKind[] kinds = { RegistryValueKind.String, RegistryValueKind.ExpandString, RegistryValueKind.Binary, RegistryValueKind.DWord, RegistryValueKind.MultiString, RegistryValueKind.QWord };
                    return kinds[Array.FindIndex(types, t => t.Equals((string)Host.Get(value, "type"), StringComparison.OrdinalIgnoreCase))];
                default:
                    return RegistryValueKind.String;
            }
        }

        private static string[] Keys()
        {
            return (Host.Load("registry.json") as JObject)?.Properties().Select(p => p.Name.TrimEnd('\\')).ToArray() ?? new string[0];
        }

        private JToken Data()
        {
            return (Host.Load("registry.json") as JObject)?.Properties()
                .FirstOrDefault(p => p.Name.TrimEnd('\\').Equals(Path, StringComparison.OrdinalIgnoreCase))?.Value;
        }
    }
}

namespace Microsoft.Win32.SafeHandles
{
    /// <summary>
    /// A registry key handle: native memory holding the key's full path.
    /// </summary>
    public sealed class SafeRegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeRegistryHandle(IntPtr preexistingHandle, bool ownsHandle)
            : base(ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        protected override bool ReleaseHandle()
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }
}
