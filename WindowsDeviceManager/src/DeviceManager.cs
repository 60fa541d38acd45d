using System;
using WindowsDeviceManager.Api;

namespace WindowsDeviceManager {
    /// <summary>
    /// Entry point to the devices the configuration manager knows.
    /// </summary>
    public static class DeviceManager {
        /// <summary>
        /// Takes the configuration manager's list of device instance IDs, with no filter, so it
        /// holds devices that are not present too.
        /// </summary>
        public static DeviceList GetDevices() {
            uint result = CfgMgr32.CM_Get_Device_ID_List_Size(out uint length, null, 0);
            if (result != CfgMgr32.CR_SUCCESS) {
                throw new InvalidOperationException("CM_Get_Device_ID_List_Size failed: CONFIGRET 0x" + result.ToString("X2"));
            }
            char[] buffer = new char[length];
            result = CfgMgr32.CM_Get_Device_ID_List(null, buffer, length, 0);
            if (result != CfgMgr32.CR_SUCCESS) {
                throw new InvalidOperationException("CM_Get_Device_ID_List failed: CONFIGRET 0x" + result.ToString("X2"));
            }
            return new DeviceList(new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
