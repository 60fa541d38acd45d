using System;

namespace MimeRa
{
    /// <summary>
    /// Driver class storing information about a driver
    /// </summary>
    public class Driver
    {
        //driver file name/path
        private string fileName = string.Empty;

        /// <summary>
        /// Set only by the constructor unless reassigned; every other string member starts empty
        /// rather than null.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        //driver name
        private string name = string.Empty;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        //driver's hardware id
        private string hardwareId = string.Empty;

        public string HardwareId
        {
            get { return hardwareId; }
            set { hardwareId = value; }
        }

        //driver description
        private string description = string.Empty;

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        //driver version
        private Version version = new Version();

        public Version Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileName">file name/path</param>
        public Driver(string fileName)
        {
            this.fileName = fileName;
        }
    }
}
