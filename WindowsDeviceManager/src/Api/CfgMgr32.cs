using System.Runtime.InteropServices;

namespace WindowsDeviceManager.Api {
    /// <summary>
    /// Configuration manager calls (CfgMgr32.dll); they return a CONFIGRET, 0 being CR_SUCCESS.
    /// </summary>
    internal static class CfgMgr32 {
        internal const uint CR_SUCCESS = 0x00;
        internal const uint CR_BUFFER_SMALL = 0x1A;

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_Device_ID_List_Size(out uint length, string filter, uint flags);

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_Device_ID_List(string filter, [Out] char[] buffer, uint bufferLength, uint flags);

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Locate_DevNode(out uint devInst, string deviceId, uint flags);

        /// <summary>
        /// The key is a formatted class, so it goes to the DLL as a DEVPROPKEY pointer.
        /// </summary>
        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_DevNode_Property(uint devInst, DevicePropertyKey propertyKey, out DevicePropertyType propertyType, byte[] buffer, ref uint bufferSize, uint flags);
    }
}
