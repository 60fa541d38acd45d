using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace JaltaRia
{
    /// <summary>
    /// Reports the status of a device picked by a hardware ID pattern, as the device console's
    /// status command does, through the Setup API.
    /// </summary>
    public static class NativeDevconClass
    {
        /// <summary>
        /// No present device has a matching hardware ID.
        /// </summary>
        private const int NotFound = 0;

        /// <summary>
        /// A matching device is present but its driver is not started.
        /// </summary>
        private const int Stopped = 4;

        /// <summary>
        /// A matching device is present and its driver is running.
        /// </summary>
        private const int Running = 5;

        /// <summary>
        /// A matching device is present and disabled.
        /// </summary>
        private const int Disabled = 6;

        /// <summary>
        /// A matching device is present and has a problem.
        /// </summary>
        private const int Problem = 7;

        private const int DIGCF_PRESENT = 0x02;
        private const int DIGCF_ALLCLASSES = 0x04;
        private const int SPDRP_HARDWAREID = 0x01;
        private const int DN_STARTED = 0x08;
        private const int DN_HAS_PROBLEM = 0x400;
        private const int CM_PROB_DISABLED = 22;

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid, IntPtr Enumerator, IntPtr hwndParent, int Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, int MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, int Property, out int PropertyRegDataType, byte[] PropertyBuffer, int PropertyBufferSize, out int RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll")]
        private static extern int CM_Get_DevNode_Status(out int pulStatus, out int pulProblemNumber, int dnDevInst, int ulFlags);

        /// <summary>
        /// The status of the first present device with a hardware ID that matches the pattern
        /// (case-insensitive, '*' matches any characters): NotFound, Stopped, Running, Disabled
        /// or Problem.
        /// </summary>
        public static int GetStatus(string hardwareIdPattern)
        {
            Regex pattern = new Regex("^" + Regex.Escape(hardwareIdPattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            IntPtr deviceInfoSet = SetupDiGetClassDevs(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            if (deviceInfoSet == IntPtr.Zero || deviceInfoSet == new IntPtr(-1))
            {
                return NotFound;
            }
            try
            {
                SP_DEVINFO_DATA deviceInfo = new SP_DEVINFO_DATA();
                deviceInfo.cbSize = Marshal.SizeOf(deviceInfo);
                for (int index = 0; SetupDiEnumDeviceInfo(deviceInfoSet, index, ref deviceInfo); index++)
                {
                    foreach (string hardwareId in GetHardwareIds(deviceInfoSet, ref deviceInfo))
                    {
                        if (pattern.IsMatch(hardwareId))
                        {
                            return GetStatus(deviceInfo.DevInst);
                        }
                    }
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return NotFound;
        }

        private static string[] GetHardwareIds(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfo)
        {
            int type;
            int requiredSize;
            SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfo, SPDRP_HARDWAREID, out type, null, 0, out requiredSize);
            byte[] buffer = new byte[requiredSize];
            if (requiredSize == 0 || !SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfo, SPDRP_HARDWAREID, out type, buffer, buffer.Length, out requiredSize))
            {
                return new string[0];
            }
            // REG_MULTI_SZ: zero-terminated UTF-16 strings, ended by an empty one.
            return System.Text.Encoding.Unicode.GetString(buffer, 0, requiredSize).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static int GetStatus(int devInst)
        {
            int status;
            int problem;
            if (CM_Get_DevNode_Status(out status, out problem, devInst, 0) != 0)
            {
                return NotFound;
            }
            if ((status & DN_HAS_PROBLEM) != 0)
            {
                return problem == CM_PROB_DISABLED ? Disabled : Problem;
            }
            return (status & DN_STARTED) != 0 ? Running : Stopped;
        }
    }
}
