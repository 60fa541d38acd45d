using System;
using System.Collections.Generic;
using WindowsDeviceManager.ValueConverters;

namespace WindowsDeviceManager {
    /// <summary>
    /// One device node, read through the configuration manager.
    /// </summary>
    public sealed class DeviceInfo {
        /// <summary>
        /// The converter that decodes each property type's raw buffer.
        /// </summary>
        private static readonly Dictionary<DevicePropertyType, IValueConverter> converters = new Dictionary<DevicePropertyType, IValueConverter>() {
            { DevicePropertyType.String, new StringValueConverter() },
            { DevicePropertyType.StringList, new StringListValueConverter() },
        };

        private readonly uint devInst;

        internal DeviceInfo(string instanceId, uint devInst) {
            InstanceId = instanceId;
            this.devInst = devInst;
        }

        public string InstanceId { get; }

        /// <summary>
        /// Reads the property's size, then its bytes, and decodes them with the converter of the
        /// type the configuration manager reports. Throws when the device has no such property
        /// (CR_NO_SUCH_VALUE) or the type has no converter.
        /// </summary>
        public PropertyValue<DevicePropertyKey, DevicePropertyType> GetProperty(DevicePropertyKey key) {
            uint size = 0;
            uint result = Api.CfgMgr32.CM_Get_DevNode_Property(devInst, key, out DevicePropertyType type, null, ref size, 0);
            if (result == Api.CfgMgr32.CR_BUFFER_SMALL) {
                byte[] bytes = new byte[size];
                result = Api.CfgMgr32.CM_Get_DevNode_Property(devInst, key, out type, bytes, ref size, 0);
                if (result == Api.CfgMgr32.CR_SUCCESS) {
                    if (!converters.TryGetValue(type, out IValueConverter converter)) {
                        throw new NotSupportedException("No converter for property type 0x" + ((uint)type).ToString("X"));
                    }
                    return new PropertyValue<DevicePropertyKey, DevicePropertyType>(converter.BufferToObject(new Api.Buffer(bytes)));
                }
            }
            throw new InvalidOperationException("CM_Get_DevNode_Property failed for " + InstanceId + ": CONFIGRET 0x" + result.ToString("X2"));
        }
    }
}
