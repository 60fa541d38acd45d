using Microsoft.WindowsAPICodePack.Sensors;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;

namespace JaltaRia
{
	public class SensorHubObject
	{
		/// <summary>
		/// Enumerated values for the current mode of the sensor hub.
		/// </summary>
		public enum Mode
		{
			/// <summary>
			/// Mode is unable to be determined.
			/// </summary>
			Unknown,
			/// <summary>
			/// Device is in bootloader mode.
			/// </summary>
			Bootloader,
			/// <summary>
			/// Device is in non-volatile debug mode.
			/// </summary>
			Debug,
			/// <summary>
			/// Device is in normal operating sensor mode.
			/// </summary>
			Sensor
		};

		/// <summary>
		/// Enumerated values for the current microprocessor.
		/// </summary>
		public enum Processor
		{
			/// <summary>
			/// Processor is unable to be determined.
			/// </summary>
			Unknown,
			/// <summary>
			/// STM32F103 based device.
			/// </summary>
			STM32F103,
			/// <summary>
			/// STM32L151 based device.
			/// </summary>
			STM32L151
		};

		public enum Connection
		{
			/// <summary>
			/// No device is present.
			/// </summary>
			Unknown,
			/// <summary>
			/// I2C connection type is present.
			/// </summary>
			I2C,
			/// <summary>
			/// USB connection type is present.
			/// </summary>
			USB
		};

		private static HidObject bootloaderHidObject = new HidObject(0x0483, 0x91D0);
		private static HidObject debugHidObject = new HidObject(0x0483, 0x91D2);
		private static HidObject sensorHidObject = new HidObject(0x0483, 0x91D1);

		private Mode deviceMode;
		private Processor deviceProcessor;
		private short bootloaderVersion;
		private short sensorVersion;

		public SensorHubObject()
		{
			// The debug and sensor HID objects are shared statics, so every construction sets
			// their column number again before any of the mode probes below read them.
			debugHidObject.ColumnNumber = 2;
			debugHidObject.IsColumnNumberValid = true;
			sensorHidObject.ColumnNumber = 2;
			sensorHidObject.IsColumnNumberValid = true;

			// The probe order matters: each Is...Mode call sets deviceMode as a side effect, and
			// the short-circuit stops at the first handle that opens, so bootloader wins over
			// debug and debug over sensor.
			if (IsBootloaderMode() || IsDebugMode())
			{
				/// One of the USB agnostic modes is connected.
			}
			else if (IsSensorMode())
			{
				/// Sensor mode is active, so query available modes.
				SensorClass sensorClass = new SensorClass();
				// Only the HID sensor-mode path fills in the bootloader version and processor; in
				// the bootloader and debug paths they keep their defaults of zero and Unknown.
				bootloaderVersion = sensorClass.GetBootloaderVersion();
				deviceProcessor = sensorClass.GetProcessorType();
			}
			else if (SensorApiClass.STCustomSensor != null)
			{
				// Reached when no HID handle opens but the platform sensor API exposes the custom
				// sensor, so the mode is inferred without direct HID access.
				deviceMode = Mode.Sensor;
				sensorVersion = SensorApiClass.GetVersion();
			}
		}

		/// <summary>
		/// Determines the operating mode of the sensor hub.
		/// </summary>
		/// <returns>The mode of the device.</returns>
		public Mode DeviceMode
		{
			get
			{
				return deviceMode;

			}
			set
			{
				deviceMode = value;
			}
		}

		/// <summary>
		/// Determines the processor type of the sensor hub.
		/// </summary>
		/// <returns>The processor type of the device.</returns>
		public Processor DeviceProcessor
		{
			get
			{
				return deviceProcessor;
			}
			set
			{
				deviceProcessor = value;
			}
		}

		public short BootloaderVersion
		{
			get
			{
				return bootloaderVersion;
			}
			set
			{
				bootloaderVersion = value;
			}
		}

		public short SensorVersion
		{
			get
			{
				return sensorVersion;
			}
			set
			{
				sensorVersion = value;
			}
		}

		public void PrintInfo()
		{
			if (DeviceMode != Mode.Unknown)
			{
				// DeviceConnection is static and queries device status on every read, so this line
				// may report a connection that differs from the one the mode was detected through.
				Console.WriteLine("Sensor Hub Type:\t" + DeviceConnection.ToString());
				Console.WriteLine("Current Mode:\t\t" + DeviceMode.ToString());
				Console.WriteLine("Processor Type: \t" + DeviceProcessor.ToString());
				// Versions are printed in hexadecimal, so a stored value of 0x0123 is shown as
				// "123".
				Console.WriteLine("Current Version:\t" + SensorVersion.ToString("x"));
				Console.WriteLine("Bootloader Version:\t" + BootloaderVersion.ToString("x"));
			}
		}

		public Dictionary<string, string> GetSensors()
		{
			Dictionary<string, string> sensorDictionary = new Dictionary<string, string>
					{
							{"Accelerometer", "Not Detected"},
							{"Gyrometer", "Not Detected"},
							{"Magnetometer", "Not Detected"},
							{"Barometer", "Not Detected"},
							{"Light Sensor", "Not Detected"},
							{"Proximity Sensor", "Not Detected"}
					};

			// Each sensor entry keeps "Not Detected" when its property returns null, which covers
			// both an absent sensor and a failed query.
			if (SensorApiClass.STAccelerometer != null)
			{
				sensorDictionary["Accelerometer"] = SensorApiClass.STAccelerometer.Model;
			}
			if (SensorApiClass.STGyrometer != null)
			{
				sensorDictionary["Gyrometer"] = SensorApiClass.STGyrometer.Model;
			}
			if (SensorApiClass.STCompass != null)
			{
				sensorDictionary["Magnetometer"] = SensorApiClass.STCompass.Model;
			}
			if (SensorApiClass.STBarometer != null)
			{
				sensorDictionary["Barometer"] = SensorApiClass.STBarometer.Model;
			}
			if (SensorApiClass.ProximitySensor != null)
			{
				sensorDictionary["Proximity Sensor"] = SensorApiClass.ProximitySensor.Model;
			}

			SensorClass sensorClass = new SensorClass();
			// The light sensor entry is always overwritten, whatever the helper returns, rather
			// than being guarded by a null check like the others.
			sensorDictionary["Light Sensor"] = sensorClass.GetLightSensorModel();
			return sensorDictionary;
		}

		/// <summary>
		/// HID Object description for DfuSe bootloader reprogramming.
		/// </summary>
		public static HidObject BootloaderHidObject
		{
			get
			{
				return bootloaderHidObject;
			}
		}

		/// <summary>
		/// HID Object description for Virtual Com Port non-volatile debug mode.
		/// </summary>
		public static HidObject DebugHidObject
		{
			get
			{
				return debugHidObject;
			}
		}

		/// <summary>
		/// HID Object description for normal operating sensor hub mode.
		/// </summary>
		public static HidObject SensorHidObject
		{
			get
			{
				return sensorHidObject;
			}
		}

		public static SafeFileHandle GetBootloaderHandle()
		{
			SafeFileHandle safeFileHandle = ManagedHidClass.GetDeviceHandle(BootloaderHidObject);
			if (safeFileHandle != null)
			{
				// A handle that comes back closed or invalid is treated the same as no device, so
				// callers only need to test for null.
				if ((safeFileHandle.IsClosed) || (safeFileHandle.IsInvalid))
				{
					safeFileHandle = null;
				}
			}
			return safeFileHandle;
		}

		public static SafeFileHandle GetDebugHandle()
		{
			SafeFileHandle safeFileHandle = ManagedHidClass.GetDeviceHandle(DebugHidObject);
			if (safeFileHandle != null)
			{
				if ((safeFileHandle.IsClosed) || (safeFileHandle.IsInvalid))
				{
					safeFileHandle = null;
				}
			}
			return safeFileHandle;
		}

		public static SafeFileHandle GetSensorHandle()
		{
			SafeFileHandle safeFileHandle = ManagedHidClass.GetDeviceHandle(SensorHidObject);
			if (safeFileHandle != null)
			{
				if ((safeFileHandle.IsClosed) || (safeFileHandle.IsInvalid))
				{
					safeFileHandle = null;
				}
			}
			return safeFileHandle;
		}

		public static Connection DeviceConnection
		{
			get
			{
				Connection result = Connection.Unknown;

				// The I2C variant is checked first; the USB pattern is tried only if the ACPI
				// entry does not report one of the accepted status codes.
				int status = NativeDevconClass.GetStatus("ACPI\\SMO91D0");
				if ((status == 5)
				 || (status == 6)
				 || (status == 7))
				{
					result = Connection.I2C;
				}
				else
				{
					// The trailing wildcard matches any product ID starting with 91D, so
					// bootloader, sensor and debug USB devices all count as a USB connection.
					status = NativeDevconClass.GetStatus("USB\\VID_0483&PID_91D*");
					if ((status == 5)
					 || (status == 6)
					 || (status == 7))
					{
						result = Connection.USB;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Changes the mode of the sensor hub device.
		/// </summary>
		/// <param name="DesiredMode">Specifies the desired  mode of the device</param>
		/// <returns>Flag indicating</returns> 
		public Boolean SetMode(Mode DesiredMode)
		{
			Boolean result = false;

			if (deviceMode != DesiredMode)
			{
				switch (deviceMode)
				{
					case Mode.Bootloader:
						break;
					case Mode.Debug:
						break;
					case Mode.Sensor:
						break;
				}
			}
			return result;
		}

		private bool IsBootloaderMode()
		{
			bool result = false;
			// The handle only proves the device is present and is disposed at once; the version is
			// read from the shared HID object, not through this handle.
			using (SafeFileHandle safeFileHandle = GetBootloaderHandle())
			{
				if (safeFileHandle != null)
				{
					deviceMode = Mode.Bootloader;
					bootloaderVersion = BootloaderHidObject.VersionNumber;
					result = true;
				}
			}
			return result;
		}

		private bool IsDebugMode()
		{
			bool result = false;
			using (SafeFileHandle safeFileHandle = GetDebugHandle())
			{
				if (safeFileHandle != null)
				{
					deviceMode = Mode.Debug;
					sensorVersion = DebugHidObject.VersionNumber;
					result = true;
				}
			}
			return result;
		}

		private bool IsSensorMode()
		{
			bool result = false;
			using (SafeFileHandle safeFileHandle = GetSensorHandle())
			{
				if (safeFileHandle != null)
				{
					deviceMode = Mode.Sensor;
					sensorVersion = SensorHidObject.VersionNumber;
					result = true;
				}
			}
			return result;
		}
	}
}
