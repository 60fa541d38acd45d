/*
 * WQL query strings for the root\CIMV2 namespace. Each query selects one property from a Win32
 * class to read memory, product, baseboard, BIOS and enclosure details.
 */
namespace MimeRa.Systems.Constant
{
    public static class CIMV2Query
    {
        public const string Scope = @"root\CIMV2";

        /// <summary>
        /// The queries on Win32_PhysicalMemory return one row per installed memory module, so one
        /// query can yield several values.
        /// </summary>
        public const string TotalPhysicalMemory = "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem";
        public const string Manufacturer = "SELECT Manufacturer FROM Win32_PhysicalMemory";
        public const string PartNumber = "SELECT PartNumber FROM Win32_PhysicalMemory";
        public const string PMSerialNumber = "SELECT SerialNumber FROM Win32_PhysicalMemory";
        public const string Speed = "SELECT Speed FROM Win32_PhysicalMemory";
        public const string Capacity = "SELECT Capacity FROM Win32_PhysicalMemory";
        public const string Location = "SELECT DeviceLocator FROM Win32_PhysicalMemory";

        public const string ProductName = "SELECT Name FROM Win32_ComputerSystemProduct";
        /// <summary>
        /// IdentifyingNumber holds the product serial number.
        /// </summary>
        public const string CSPSerialNumber = "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct";

        /// <summary>
        /// The Product property of Win32_BaseBoard is what this code uses as the system id.
        /// </summary>
        public const string SystemId = "SELECT Product FROM Win32_BaseBoard";
        public const string SystemVersion = "SELECT Version FROM Win32_BaseBoard";
        public const string BoardSerialNumber = "SELECT SerialNumber FROM Win32_BaseBoard";

        public const string BIOSVendor = "SELECT Manufacturer FROM Win32_BIOS";
        public const string BIOSVersion = "SELECT SMBIOSBIOSVersion FROM Win32_BIOS";

        public const string UUID = "SELECT UUID FROM Win32_ComputerSystemProduct";
        /// <summary>
        /// ChassisTypes is an array of integers, not a single string.
        /// </summary>
        public const string ChassisType = "SELECT ChassisTypes FROM Win32_SystemEnclosure";
        /// <summary>
        /// OemStringArray is a string array, so its result has several entries.
        /// </summary>
        public const string OemStringArray = "SELECT OemStringArray FROM Win32_ComputerSystem";
    }
}
