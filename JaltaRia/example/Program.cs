using System;
using System.Collections.Generic;
using JaltaRia;

namespace JaltaRia.Example
{
    /// <summary>
    /// Detects the sensor hub and prints its information and sensors, then sets the lid angle
    /// (the first argument, 180 when none is given) and reads it back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            SensorHubObject sensorHub = new SensorHubObject();
            if (sensorHub.DeviceMode == SensorHubObject.Mode.Unknown)
            {
                Console.WriteLine("No sensor hub found.");
                return 1;
            }
            sensorHub.PrintInfo();

            Console.WriteLine();
            Console.WriteLine("Sensors:");
            foreach (KeyValuePair<string, string> sensor in sensorHub.GetSensors())
            {
                Console.WriteLine("  " + sensor.Key + ":\t" + sensor.Value);
            }

            if (sensorHub.DeviceMode != SensorHubObject.Mode.Sensor)
            {
                Console.WriteLine("The lid angle can only be set in sensor mode.");
                return 1;
            }
            int angle = args.Length > 0 ? int.Parse(args[0]) : 180;
            int readBack = -1;
            SensorClass sensorClass = new SensorClass();
            if (!sensorClass.SetAngle(angle) || !sensorClass.GetAngle(ref readBack))
            {
                Console.WriteLine("Setting the lid angle failed.");
                return 1;
            }
            Console.WriteLine();
            Console.WriteLine("Lid angle set to " + angle + ", read back " + readBack + ".");
            return readBack == angle ? 0 : 1;
        }
    }
}
