/*
 * Builds a table of driver packages from the Windows driver store and writes it to Log, which must
 * be assigned before Run is called because Run writes to it unconditionally. GetDrivers first
 * reads every device instance ID from CfgMgr32 and, for each located devnode, records its INF file
 * name and display name in a local list. It then enumerates driver packages through DISM, attaches
 * a device name by matching INF names, and fills the static devices list. Run then walks the
 * FileRepository folders newest first, keeps the package whose original INF path starts with each
 * folder path, and tabulates the matches.
 */
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using System.Runtime.InteropServices;
using System.Text;

namespace MimeRa.Systems.Tools.Device
{
    internal class DriverStore
    {
        /// <summary>
        /// The lists are static, so Run clears them before each collection.
        /// </summary>
        private static List<Device> devices = new List<Device>();
        /// <summary>
        /// Holds the devices matched to repository folders, in newest-first folder order; this
        /// list, not devices, is what gets tabulated.
        /// </summary>
        private static List<CollectionObjectBase> deviceCollection = new List<CollectionObjectBase>();
        
        /// <summary>
        /// Backing field for Log; it is null until a caller assigns Log.
        /// </summary>
        private static StringWriter log;

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_Device_ID_List_Size(ref int length, string filter, CM_GETIDLIST_FILTER flags);

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_Device_ID_List(string filter, byte[] buffer, int bufferLength, CM_GETIDLIST_FILTER flags);

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Locate_DevNode(ref uint devInst, string deviceID, CM_LOCATE_DEVNODE_FLAG flags);

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_DevNode_Property(uint devInst, ref DevPropKey propertyKey, out DevPropType propertyType, IntPtr buffer, ref uint bufferSize, uint flags);

        public static StringWriter Log { get => log; set => log = value; }

        /// <summary>
        /// The single-space defaults only survive on fields that are never assigned; GetDrivers
        /// overwrites each field it sets, possibly with null from DISM or GetProperty.
        /// </summary>
        public class Device : CollectionObjectBase
        {
            public string DeviceName { get; set; } = " ";
            public string PublishedName { get; set; } = " ";
            public string InfName { get; set; } = " ";
            public string DriverClass { get; set; } = " ";
            public string Version { get; set; } = " ";
            public string LastModified { get; set; } = " ";
        }

        /// <summary>
        /// Laid out like the native DEVPROPKEY, a GUID followed by a property id, so it can be
        /// passed by ref to CM_Get_DevNode_Property.
        /// </summary>
        internal struct DevPropKey
        {
            public Guid fmtid;
            public uint pid;
            public DevPropKey(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k, uint pid)
            {
                fmtid = new Guid(a, b, c, d, e, f, g, h, i, j, k);
                this.pid = pid;
            }
        }

        internal static readonly DevPropKey DEVPKEY_Device_FriendlyName = new DevPropKey(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0, 14);
        /// <summary>
        /// FriendlyName and DeviceDesc share one format GUID and differ only in the property id, 14
        /// against 2.
        /// </summary>
        internal static readonly DevPropKey DEVPKEY_Device_DeviceDesc = new DevPropKey(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0, 2);
        internal static readonly DevPropKey DEVPKEY_Device_DriverInfPath = new DevPropKey(0xa8b865dd, 0x2e3d, 0x4094, 0xad, 0x97, 0xe5, 0x93, 0xa7, 0x0c, 0x75, 0xd6, 5);

        [Flags]
        internal enum CM_GETIDLIST_FILTER : uint
        {
            ENUMERATOR = 1,
            SERVICE = 2,
            EJECTRELATIONS = 4,
            REMOVALRELATIONS = 8,
            POWERRELATIONS = 0x10,
            BUSRELATIONS = 0x20,
            PRESENT = 0x100,
            CLASS = 0x200,
            TRANSPORTRELATIONS = 0x80,
            NONE = 0,
            BITS = 0x100003ff,
            DONOTGENERATE = 0x10000040
        }

        internal enum CM_LOCATE_DEVNODE_FLAG : uint
        {
            CM_LOCATE_DEVNODE_NORMAL = 0x00000000,
            CM_LOCATE_DEVNODE_PHANTOM = 0x00000001,
            CM_LOCATE_DEVNODE_CANCELREMOVE = 0x00000002,
            CM_LOCATE_DEVNODE_NOVALIDATION = 0x00000004,
            CM_LOCATE_DEVNODE_BITS = 0x00000007
        }

        internal enum DevPropType : uint
        {
            Empty = 0x00000000,
            Null = 0x00000001,
            Sbyte = 0x00000002,
            Byte = 0x00000003,
            Int16 = 0x00000004,
            Uint16 = 0x00000005,
            Int32 = 0x00000006,
            Uint32 = 0x00000007,
            Int64 = 0x00000008,
            Uint64 = 0x00000009,
            Float = 0x0000000A,
            Double = 0x0000000B,
            Decimal = 0x0000000C,
            Guid = 0x0000000D,
            Currency = 0x0000000E,
            Date = 0x0000000F,
            FileTime = 0x00000010,
            Boolean = 0x00000011,
            String = 0x00000012
        }

        /// <summary>
        /// Clears both static lists, runs GetDrivers, then keeps one package per repository folder
        /// and writes the table to Log.
        /// </summary>
        public static void Run()
        {
            // The table is buffered here and written to Log at the end, so a failure still writes
            // whatever was buffered after the error text.
            StringWriter stringWriter = new StringWriter();
            devices.Clear();
            deviceCollection.Clear();
            try
            {
                // Must run before the folder loop, because the matching below reads the devices
                // list it fills.
                GetDrivers();
                // Get the driver folders in order of most recently updated first
                foreach (string dir in Directory.EnumerateDirectories(Path.Combine(Environment.SystemDirectory, @"DriverStore\FileRepository")).ToList().OrderByDescending(d => Directory.GetLastWriteTimeUtc(d)))
                {
                    // Each folder is handled on its own, so an exception for one folder is printed
                    // to the console and the loop moves on to the next.
                    try
                    {
                        // Only the first package whose original INF path starts with the folder
                        // path is taken, so a folder yields at most one row.
                        Device device = devices.Where(e => e.InfName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)).Select(e => e).FirstOrDefault();
                        if (device != null && (device.DriverClass != null || device.PublishedName != null || device.DeviceName != null || device.InfName != null || device.Version != null))
                        {
                            // Shortening InfName in place to the bare file name also means this
                            // device can no longer start with a later folder's full path, so it is
                            // added once at most.
                            device.InfName = Path.GetFileName(device.InfName);
                            // The folder's write time, not the INF file's, is reported as
                            // LastModified, formatted with the current culture.
                            device.LastModified = Directory.GetLastWriteTimeUtc(dir).ToString();
                            deviceCollection.Add(device);
                        }

                        continue;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
                Util.WriteListToTable(stringWriter, deviceCollection, "PublishedName", "InfName", "LastModified", "Version", "DeviceName", "DriverClass");
            }
            catch (Exception ex)
            {
                // On failure the count of devices collected before the error is logged, followed
                // by the error text.
                Log.WriteLine(deviceCollection.Count.ToString());
                Log.Write("Error:" + ex);
            }
            Log.Write(stringWriter.ToString());
        }

        private static void GetDrivers()
        {
            // Local list of devnode INF names and display names, used only to look up a device
            // name for each DISM package.
            List<Device> deviceList = new List<Device>();
            // Start by getting a list of all devices on the system. Detached devices and removed devices are in this list.
            try
            {

                int len = 0;
                // The first call returns the needed length in characters of the multi-string of
                // all device IDs; 0 is success, and a null filter with flags 0 asks for every
                // device.
                if (CM_Get_Device_ID_List_Size(ref len, null, 0) == 0U)
                {
                    // for some reason the filter doesn't work so we just don't use a filter
                    byte[] buffer = new byte[len * 2 + 2];
                    // len is passed in characters while the buffer holds len * 2 + 2 bytes, since
                    // each UTF-16 character takes two bytes, plus room for one more character.
                    if (CM_Get_Device_ID_List(null, buffer, len, 0) == 0U)
                    {
                        // The buffer is a double-null-terminated list; splitting on '\0' with
                        // RemoveEmptyEntries turns "A\0B\0\0" into just "A" and "B".
                        foreach (string id in Encoding.Unicode.GetString(buffer).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            uint devInst = 0U; // Device Instance (pointer)
                            // The phantom flag also locates devnodes that are not currently
                            // present, so drivers of detached devices are still picked up.
                            if (CM_Locate_DevNode(ref devInst, id, CM_LOCATE_DEVNODE_FLAG.CM_LOCATE_DEVNODE_PHANTOM) == 0U)
                            {
                                // Read information about the devices attatched and present
                                try
                                {
                                    Device details = new Device();
                                    details.InfName = GetProperty(devInst, DEVPKEY_Device_DriverInfPath);
                                    // GetProperty returns null when a property is missing, so the
                                    // device description is used only when there is no friendly
                                    // name.
                                    details.DeviceName = GetProperty(devInst, DEVPKEY_Device_FriendlyName) ?? GetProperty(devInst, DEVPKEY_Device_DeviceDesc);
                                    // A device is kept even if both lookups returned null.
                                    deviceList.Add(details);
                                }
                                catch (Exception e) { Console.WriteLine(e.ToString()); }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }

            // Dism to retrieve all the other drivers and appending to 'devices' list;
            Microsoft.Dism.DismApi.Initialize(Microsoft.Dism.DismLogLevel.LogErrors);
            // Shutdown sits in finally so DISM is released even when enumeration throws;
            // exceptions from this block are not caught here and reach Run's catch.
            try
            {
                using (Microsoft.Dism.DismSession session = Microsoft.Dism.DismApi.OpenOnlineSession())
                {
                    foreach (Microsoft.Dism.DismDriverPackage driver in Microsoft.Dism.DismApi.GetDrivers(session, false))
                    {
                        string driverClass = driver.ClassDescription;
                        string originalFileName = driver.OriginalFileName;
                        string driverOem = driver.PublishedName;
                        string driverVersion = driver.Version.ToString();

                        // Joins the DISM package to a devnode by comparing the devnode's INF file
                        // name with the package's published name, ignoring case, so "oem12.inf"
                        // matches "OEM12.INF".
                        Device device = deviceList.FirstOrDefault(e => string.Equals(Path.GetFileName(e.InfName), driverOem, StringComparison.OrdinalIgnoreCase));
                        // InfName is set to the package's original file name, a path that Run
                        // later compares with each repository folder path; DeviceName is empty
                        // when no devnode uses the package.
                        Device DSDevice = new Device()
                        {
                            DriverClass = driverClass,
                            PublishedName = driverOem,
                            Version = driverVersion,
                            DeviceName = device?.DeviceName ?? string.Empty,
                            InfName = originalFileName
                        };
                        if (driverClass != null || driverOem != null || device.DeviceName != null || originalFileName != null || driverVersion != null)
                        {
                            devices.Add(DSDevice);
                        }
                    }
                }
            }
            finally
            {
                Microsoft.Dism.DismApi.Shutdown();
            }
        }

        /// <summary>
        /// Reads a devnode property into a fixed 2048-byte buffer and returns it as a UTF-16
        /// string, or null when the call does not succeed or reports zero size.
        /// </summary>
        private static string GetProperty(uint devInst, DevPropKey pKey)
        {
            IntPtr buffer = Marshal.AllocHGlobal(2048);
            // size is in bytes and is passed by ref, so the call can report the size it needed or
            // wrote.
            uint size = 2048;
            try
            {
                // The returned property type is not checked; any property that succeeds is read as
                // text, and any nonzero result, such as a value larger than 2048 bytes, falls
                // through to return null.
                if (CM_Get_DevNode_Property(devInst, ref pKey, out DevPropType propertyType, buffer, ref size, 0) == 0U && (size > 0U))
                {
                    return Marshal.PtrToStringUni(buffer);
                }
            }
            catch (Exception e) 
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // Marshal.PtrToStringUni has already copied the text into a managed string, so
                // freeing the buffer here does not affect the returned value.
                Marshal.FreeHGlobal(buffer);
            }
            return null;
        }
    }
}
