// Stand-in for Microsoft.Dism (the managed DISM API) on non-Windows builds: it answers from the
// host description named by WINDOWS_HOST, file drivers.json (the driver packages of the driver
// store). Only the members that MimeRa calls are here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Microsoft.Dism
{
    public enum DismLogLevel
    {
        LogErrors = 0
    }

    /// <summary>
    /// A session on the online image, the host itself. It holds nothing to release.
    /// </summary>
    public sealed class DismSession : IDisposable
    {
        internal DismSession()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A driver package of the driver store: one entry of drivers.json.
    /// </summary>
    public sealed class DismDriverPackage
    {
        public string ClassDescription { get; internal set; }

        public string OriginalFileName { get; internal set; }

        public string PublishedName { get; internal set; }

        public Version Version { get; internal set; }
    }

    public sealed class DismDriverPackageCollection : ReadOnlyCollection<DismDriverPackage>
    {
        internal DismDriverPackageCollection(IList<DismDriverPackage> list)
            : base(list)
        {
        }
    }

    public static class DismApi
    {
        /// <summary>
        /// A path in the Windows driver store, as DISM reports OriginalFileName.
        /// </summary>
        private static readonly Regex DriverStorePath = new Regex(@"^[a-z]:\\windows\\system32\\driverstore\\filerepository\\", RegexOptions.IgnoreCase);

        /// <summary>
        /// The stand-in writes no DISM log, so there is nothing to set up.
        /// </summary>
        public static void Initialize(DismLogLevel logLevel)
        {
        }

        public static void Shutdown()
        {
        }

        public static DismSession OpenOnlineSession()
        {
            return new DismSession();
        }

        /// <summary>
        /// Lists the packages of drivers.json. Without allDrivers DISM leaves out the packages
        /// that ship with Windows ("InBox": true).
        /// </summary>
        public static DismDriverPackageCollection GetDrivers(DismSession session, bool allDrivers)
        {
            List<DismDriverPackage> packages = new List<DismDriverPackage>();
            foreach (JObject entry in (Host.Load("drivers.json") ?? new JArray()).Children<JObject>())
            {
                if (!allDrivers && (bool?)Host.Get(entry, "InBox") == true)
                {
                    continue;
                }
                packages.Add(new DismDriverPackage
                {
                    ClassDescription = (string)Host.Get(entry, "ClassDescription"),
                    OriginalFileName = LocalPath((string)Host.Get(entry, "OriginalFileName")),
                    PublishedName = (string)Host.Get(entry, "PublishedName"),
                    Version = Version.Parse((string)Host.Get(entry, "Version"))
                });
            }
            return new DismDriverPackageCollection(packages);
        }

        /// <summary>
        /// A package path in the Windows driver store (C:\Windows\System32\DriverStore\FileRepository\
        /// folder\file.inf) becomes the same package path in this host's driver store, which is
        /// where Windows keeps it: the DriverStore\FileRepository folder of Environment.SystemDirectory.
        /// Other paths are given as described.
        /// </summary>
        private static string LocalPath(string path)
        {
            Match match = DriverStorePath.Match(path ?? string.Empty);
            if (!match.Success)
            {
                return path;
            }
            string repository = Path.Combine(Environment.SystemDirectory, @"DriverStore\FileRepository");
            return Path.Combine(new[] { repository }.Concat(path.Substring(match.Length).Split('\\')).ToArray());
        }
    }
}
