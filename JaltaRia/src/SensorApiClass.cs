using Microsoft.WindowsAPICodePack.Sensors;
using System;
using System.Globalization;
using System.Linq;

namespace JaltaRia
{
	/// <summary>
	/// A managed wrapper around Microsoft's SensorManager class.
	/// </summary>
	public class SensorApiClass
	{
		/// <summary>
		/// The custom sensor GUID identification for the ZenviTixelectronics custom sensor.
		/// </summary>
		private static Guid CustomSensorGuid = new Guid("E83AF229-8640-4D18-A213-E22675EBB2C3");

		/// <summary>
		/// Retrieves the sensor object for the ZenviTixelectronics custom sensor.
		/// </summary>
		/// <returns>The sensor object for the ZenviTixelectronics custom sensor if found, otherwise null.</returns>
		public static Sensor STCustomSensor
		{
			get
			{
				try
				{
					SensorList<Sensor> sensorList = SensorManager.GetSensorsByTypeId(CustomSensorGuid);
					// First throws when no sensor matches, and that exception, like any from the
					// sensor manager, is swallowed so the property returns null.
					return sensorList.First(sensor => sensor.Manufacturer.Contains("ST"));
				}
				catch
				{
				}
				return null;
			}
		}

		/// <summary>
		/// Retrieves an ZenviTixelectronics accelerometer sensor object from the sensor manager.
		/// </summary>
		/// <returns>The sensor object if successful, otherwise null.</returns>
		public static Sensor STAccelerometer
		{
			get
			{
				try
				{
					SensorList<Sensor> sensorList = SensorManager.GetSensorsByTypeId(SensorTypes.Accelerometer3D);
					return sensorList.First(sensor => sensor.Manufacturer.Contains("ST"));
				}
				catch
				{
				}
				return null;
			}
		}

		/// <summary>
		/// Retrieves an ZenviTixelectronics gyrometer sensor object from the sensor manager.
		/// </summary>
		/// <returns>The sensor object if successful, otherwise null</returns>
		public static Sensor STGyrometer
		{
			get
			{
				try
				{
					SensorList<Sensor> sensorList = SensorManager.GetSensorsByTypeId(SensorTypes.Gyrometer3D);
					return sensorList.First(sensor => sensor.Manufacturer.Contains("ST"));

				}
				catch
				{
				}
				return null;
			}
		}

		/// <summary>
		/// Retrieves an ZenviTixelectronics compass/magnetometer sensor object from the sensor manager.
		/// </summary>
		/// <returns>The sensor object if successful, otherwise null</returns>
		public static Sensor STCompass
		{
			get
			{
				try
				{
					SensorList<Sensor> sensorList = SensorManager.GetSensorsByTypeId(SensorTypes.Compass3D);
					return sensorList.First(sensor => sensor.Manufacturer.Contains("ST"));

				}
				catch
				{
				}
				return null;
			}
		}

		/// <summary>
		/// Retrieves an ZenviTixelectronics barometer sensor object from the sensor manager.
		/// </summary>
		/// <returns>The sensor object if successful, otherwise null</returns>
		public static Sensor STBarometer
		{
			get
			{
				try
				{
					SensorList<Sensor> sensorList = SensorManager.GetSensorsByTypeId(SensorTypes.EnvironmentalAtmosphericPressure);
					return sensorList.First(sensor => sensor.Manufacturer.Contains("ST"));

				}
				catch
				{
				}
				return null;
			}
		}

		/// <summary>
		/// Retrieves the proximity sensor object from the sensor manager when exactly one is present.
		/// </summary>
		/// <returns>The sensor object if successful, otherwise null</returns>
		public static Sensor ProximitySensor
		{
			get
			{
				// No further refinement is attempted because no ST sensors use this sensor type.
				try
				{
					SensorList<Sensor> sensorList = SensorManager.GetSensorsByTypeId(SensorTypes.HumanProximity);
					// With zero or several proximity sensors this returns null, since there is no
					// manufacturer filter to choose between them.
					if (sensorList.Count == 1)
					{
						return sensorList[0];
					}
				}
				catch
				{
				}
				return null;
			}
		}
		/// <summary>
		/// Extracts the model version from the Custom Sensor model name string that Microsoft reports to the sensor class.
		/// </summary>
		/// <returns>The model version in hexadecimal.</returns>
		public static short GetVersion()
		{
			short result = 0;
			// STCustomSensor queries the sensor manager on each access, so the check and the read
			// of Model are two separate lookups.
			if (STCustomSensor != null)
			{
				// Characters 1 to 4 of the model string are taken, skipping the first; a model
				// shorter than five characters makes Substring throw, which this method does not
				// catch.
				string stVersion = STCustomSensor.Model.Substring(1, 4);
				// On a parse failure TryParse sets result to zero, so a malformed model yields
				// version 0; for example a model of "V0102" yields 0x0102.
				Int16.TryParse(stVersion, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out result);
			}
			return result;
		}
	}
}
