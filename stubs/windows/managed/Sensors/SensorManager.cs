// Stand-in for Windows: Microsoft.WindowsAPICodePack.Sensors.SensorManager, finding sensors in the
// "Sensors" array of the host description WINDOWS_HOST/sensorhub.json (format in Sensor.cs).
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAPICodePack.Sensors
{
    /// <summary>
    /// Finds the sensors attached to this PC.
    /// </summary>
    public static class SensorManager
    {
        private static readonly Dictionary<string, Sensor> sensors = new Dictionary<string, Sensor>();

        /// <summary>
        /// The described sensors whose type is typeId; an empty list when there are none.
        /// </summary>
        public static SensorList<Sensor> GetSensorsByTypeId(Guid typeId)
        {
            SensorList<Sensor> list = new SensorList<Sensor>();
            JArray described = Host.Get(Host.Load("sensorhub.json"), "Sensors") as JArray;
            for (int index = 0; described != null && index < described.Count; index++)
            {
                if (TypeOf(described[index]) != typeId)
                {
                    continue;
                }
                string key = Environment.GetEnvironmentVariable("WINDOWS_HOST") + "|" + index;
                lock (sensors)
                {
                    Sensor sensor;
                    if (sensors.TryGetValue(key, out sensor))
                    {
                        sensor.Describe(described[index]);
                    }
                    else
                    {
                        sensors[key] = sensor = new Sensor(described[index]);
                    }
                    list.Add(sensor);
                }
            }
            return list;
        }

        /// <summary>
        /// A sensor's "Type": a type GUID, or the name of a SensorTypes field.
        /// </summary>
        private static Guid TypeOf(JToken sensor)
        {
            string type = (string)Host.Get(sensor, "Type") ?? string.Empty;
            Guid typeId;
            if (Guid.TryParse(type, out typeId))
            {
                return typeId;
            }
            FieldInfo field = typeof(SensorTypes).GetField(type, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            return field == null ? Guid.Empty : (Guid)field.GetValue(null);
        }
    }
}
