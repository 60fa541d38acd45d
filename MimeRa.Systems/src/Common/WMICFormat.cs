/*
 * Type-safe set of WMIC output format names. The private constructor limits instances to the nine
 * static fields. ToString returns the format word, for example WMICFormat.CSV.ToString() gives
 * "CSV".
 */
namespace MimeRa.Systems.Common
{
    public class WMICFormat
    {
        public static readonly WMICFormat CSV = new WMICFormat("CSV");
        public static readonly WMICFormat HFORM = new WMICFormat("HFORM");
        public static readonly WMICFormat HTABLE = new WMICFormat("HTABLE");
        public static readonly WMICFormat LIST = new WMICFormat("LIST");
        public static readonly WMICFormat MOF = new WMICFormat("MOF");
        public static readonly WMICFormat RAWXML = new WMICFormat("RAWXML");
        public static readonly WMICFormat TABLE = new WMICFormat("TABLE");
        public static readonly WMICFormat VALUE = new WMICFormat("VALUE");
        public static readonly WMICFormat XML = new WMICFormat("XML");

        /// <summary>
        /// Equals is not overridden, so comparison is by reference; each name has exactly one
        /// instance.
        /// </summary>
        private WMICFormat(string value)
        {
            this.value = value;
        }

        private readonly string value;

        public override string ToString()
        {
            return value;
        }
    }
}
