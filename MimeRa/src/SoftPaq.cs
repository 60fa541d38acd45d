namespace MimeRa
{
    /// <summary>
    /// A softpaq found in the product catalog, with the download, CVA and release notes URLs and
    /// the file version read from the catalog.
    /// </summary>
    public class SoftPaq : ProductModelSoftpaq
    {
        public SoftPaq(string id) : base(id)
        {
        }

        public string URL { get; set; } = string.Empty;
        public string CVAURL { get; set; } = string.Empty;
        public string ReleaseNotesURL { get; set; } = string.Empty;
        public string FileVersion { get; set; } = string.Empty;
    }
}
