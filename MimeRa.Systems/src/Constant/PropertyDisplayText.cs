/*
 * Label strings for displayed system properties. Several of them share names with CIMV2Query
 * constants, such as ProductName, SystemId, BoardSerialNumber and UUID.
 */
namespace MimeRa.Systems.Constant
{
    internal static class PropertyDisplayText
    {
        /// <summary>
        /// Identity labels of the computer and product.
        /// </summary>
        public const string Computer = "Computer";
        public const string ProductName = "Product Name";
        public const string SerialNumber = "Serial Number";
        public const string SystemSKU = "System SKU";

        public const string SystemId = "System Id";
        public const string SystemVersion = "System Version";
        public const string BoardSerialNumber = "Board S/N";

        public const string BiosVendor = "BIOS Vendor";
        public const string BiosVersion = "BIOS Version";

        public const string UUID = "UUID";
        public const string ChassisType = "Chassis Type";

        /// <summary>
        /// Only TotalMemory has a matching query in CIMV2Query, which is TotalPhysicalMemory; the
        /// other labels here have no query there.
        /// </summary>
        public const string TotalMemory = "Total Memory";
        public const string FeatureByte = "Feature Byte";
        public const string SWBuildNumber = "SW Build Number";
        public const string BiosCredentialSet = "Bios Credential Set";
        public const string LastBiosBootTime = "Last BIOS Boot Time";
        public const string SNTracking = "SN Tracking";
        public const string Note = "Note";

        /// <summary>
        /// Generic labels such as name, version, locale and domain.
        /// </summary>
        public const string Name = "Name";
        public const string Version = "Version";
        public const string Release = "Release";
        public const string BuildVersion = "Build Version";
        public const string ServicePack = "Service Pack";
        public const string Architecture = "Architecture";
        public const string LanguageId = "Language Id";
        public const string Locale = "Locale";
        public const string Markerfile = "Markerfile";
        public const string ComputerName = "Computer Name";
        public const string Domain = "Domain";
    }
}
