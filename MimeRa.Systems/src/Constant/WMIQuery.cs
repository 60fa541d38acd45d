/*
 * WMI namespace and query text for reading the system SKU.
 */
namespace MimeRa.Systems.Constant
{
    public static class WMIQuery
    {
        public const string Scope = "root\\WMI";
        public static readonly string SystemSKU = "SELECT SystemSKU FROM ms_SystemInformation";
    }
}
