using System.IO.Compression;

namespace MimeRa.Systems.Utils
{
    /// <summary>
    /// Pairs a zip file path with the archive opened on it.
    /// </summary>
    public class ZIPEntity
    {
        public string Path { get; set; }
        public ZipArchive Archive { get; set; }
    }
}
