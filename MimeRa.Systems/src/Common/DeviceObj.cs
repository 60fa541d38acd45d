/*
 * Holds one device's driver and configuration details as string properties. Inheriting
 * CollectionObjectBase lets callers fill and read these properties by name, so the names used must
 * match the property names exactly, not the field names.
 */
namespace MimeRa.Systems.Common
{
    public class DeviceObj : CollectionObjectBase
    {
        /// <summary>
        /// Each field starts as a single space, so an unset value reads as " " rather than null or
        /// empty.
        /// </summary>
        private string name = " "; //Name
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

        private string description = " "; //Description
		public string Description
		{

			get { return description; }
			set { description = value; }
		}

        private string deviceId = " ";
        /// <summary>
        /// By-name access must use "DeviceID" with this casing, because reflection lookup is
        /// case-sensitive.
        /// </summary>
        public string DeviceID
        {
            get { return deviceId; }
            set { deviceId = value; }
        }

        private string hardwareId = " "; //HardwareID
		public string HardwareID
		{

			get { return hardwareId; }
			set { hardwareId = value; }
		}

		private string driverVersion = " "; //DriverVersion
		public string DriverVersion
		{

			get { return driverVersion; }
			set { driverVersion = value; }
		}

		private string installDate = " ";//InstallDate
		public string InstallDate
		{

			get { return installDate; }
			set { installDate = value; }
		}

		private string driverDate = " "; //DriverDate
		public string DriverDate
		{

			get { return driverDate; }
			set { driverDate = value; }
		}

		private string driveFileVersion = " ";//DriverFileVersion
		/// <summary>
		/// Lookups use the property name DriverFileVersion; the backing field is named
		/// driveFileVersion.
		/// </summary>
		public string DriverFileVersion
		{
			get { return driveFileVersion; }
			set { driveFileVersion = value; }
		}

		private string configErrorCode = " ";//ConfigErrorCode
		/// <summary>
		/// By-name access needs ConfigManagerErrorCode; the trailing comment's ConfigErrorCode is
		/// not a property here.
		/// </summary>
		public string ConfigManagerErrorCode
		{

			get { return configErrorCode; }
			set { configErrorCode = value; }
		}

		private string status = " ";//Status
		public string Status
		{

			get { return status; }
			set { status = value; }
		}

		private string service = " ";//Service
		public string Service
		{

			get { return service; }
			set { service = value; }
		}

		private string filePath = " ";//FilePath
		public string FilePath
		{

			get { return filePath; }
			set { filePath = value; }
		}

		private string infName = " ";//InfName
		public string InfName
		{

			get { return infName; }
			set { infName = value; }
		}

		private string manufacturer = " ";//Manufacturer
		public string Manufacturer
		{

			get { return manufacturer; }
			set { manufacturer = value; }
		}

		private string errorStr = " ";//ErrorString
		/// <summary>
		/// Reflection finds this as ErrorString, not errorStr.
		/// </summary>
		public string ErrorString
		{

			get { return errorStr; }
			set { errorStr = value; }
		}

		private string availability = " ";//Availability
		public string Availability
		{

			get { return availability; }
			set { availability = value; }
		}
	}
}
