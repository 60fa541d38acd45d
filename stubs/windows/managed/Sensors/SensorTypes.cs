// Stand-in for Windows: Microsoft.WindowsAPICodePack.Sensors.SensorTypes, the Sensor API's type GUIDs
// (sensors.h); sensors themselves come from the host description WINDOWS_HOST/sensorhub.json.
using System;

namespace Microsoft.WindowsAPICodePack.Sensors
{
    /// <summary>
    /// Sensor type identifiers of the Windows Sensor API.
    /// </summary>
    public static class SensorTypes
    {
        public static readonly Guid Accelerometer3D = new Guid("C2FB0F5F-E2D2-4C78-BCD0-352A9582819D");
        public static readonly Guid Gyrometer3D = new Guid("09485F5A-759E-42C2-BD4B-A349B75C8643");
        public static readonly Guid Compass3D = new Guid("76B5CE0D-17DD-414D-93A1-E127F40BDF6E");
        public static readonly Guid EnvironmentalAtmosphericPressure = new Guid("0E903829-FF8A-4A93-97DF-3DCBDE402288");
        public static readonly Guid HumanProximity = new Guid("5220DAE9-3179-4430-9F90-06266D2A34DE");
    }
}
