using System;
using System.Runtime.InteropServices;

namespace WindowsDeviceManager {
    /// <summary>
    /// A DEVPROPKEY: the property set GUID and the property ID within it, laid out as the native
    /// structure that CM_Get_DevNode_Property reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class DevicePropertyKey {
        private readonly Guid formatId;
        private readonly uint propertyId;

        public DevicePropertyKey(Guid formatId, uint propertyId) {
            this.formatId = formatId;
            this.propertyId = propertyId;
        }
    }
}
