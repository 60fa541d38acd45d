// Stand-in for Windows: Microsoft.WindowsAPICodePack.Sensors.SensorList, the sensors a lookup of the
// sensor manager found in the host description WINDOWS_HOST/sensorhub.json.
using System.Collections.ObjectModel;

namespace Microsoft.WindowsAPICodePack.Sensors
{
    /// <summary>
    /// The sensors a sensor manager lookup returned.
    /// </summary>
    public class SensorList<TSensor> : Collection<TSensor> where TSensor : Sensor
    {
    }
}
