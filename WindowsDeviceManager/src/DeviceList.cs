using System.Collections.Generic;
using WindowsDeviceManager.Api;

namespace WindowsDeviceManager {
    /// <summary>
    /// The device instance IDs of one DeviceManager.GetDevices call.
    /// </summary>
    public sealed class DeviceList {
        private readonly string[] instanceIds;

        internal DeviceList(string[] instanceIds) {
            this.instanceIds = instanceIds;
        }

        /// <summary>
        /// Locates the device node of each ID; an ID whose node cannot be located (a device
        /// removed since the list was taken) is left out.
        /// </summary>
        public IEnumerable<DeviceInfo> GetDevices() {
            List<DeviceInfo> devices = new List<DeviceInfo>();
            foreach (string instanceId in instanceIds) {
                // PHANTOM (1) also locates devices that are not present.
                if (CfgMgr32.CM_Locate_DevNode(out uint devInst, instanceId, 1) == CfgMgr32.CR_SUCCESS) {
                    devices.Add(new DeviceInfo(instanceId, devInst));
                }
            }
            return devices;
        }
    }
}
