using System;
using System.IO.Compression;

namespace MimeRa.Systems.Utils
{
    /// <summary>
    /// Represents a large file that has been pre-compressed in a separate temp zip
    /// </summary>
    public class PreCompressedFile
    {
        /// <summary>
        /// ArchivePath is where the entry goes in the main zip. TempZipPath is set only after
        /// compression succeeds.
        /// </summary>
        public string OriginalPath { get; set; }
        public string TempZipPath { get; set; }
        public string ArchivePath { get; set; }
        public long OriginalSize { get; set; }
        public long CompressedSize { get; set; }
        public DateTimeOffset LastWriteTime { get; set; }
        public Task BackgroundTask { get; set; }
        /// <summary>
        /// IsCompleted is set on both success and failure. HasError tells which one happened.
        /// </summary>
        public bool IsCompleted { get; set; } = false;
        public bool HasError { get; set; } = false;
    }
}
