namespace WindowsDeviceManager {
    /// <summary>
    /// DEVPROPTYPE values of the properties this library decodes.
    /// </summary>
    public enum DevicePropertyType : uint {
        /// <summary>DEVPROP_TYPE_STRING</summary>
        String = 0x00000012,

        /// <summary>DEVPROP_TYPE_STRING_LIST (DEVPROP_TYPEMOD_LIST | DEVPROP_TYPE_STRING)</summary>
        StringList = 0x00002012
    }
}
