/*
 * Holds one batch's zip archive open for the lifetime of the object, using the same file name and
 * folder rule as Archive. The archive is opened in the constructor, and Dispose closes it, which
 * writes the file. LastActivity and Touch record the time of the last use in UTC, and SyncRoot is
 * an object for callers to lock on. Nothing in the class locks on SyncRoot or reads LastActivity.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using MimeRa.Systems;
using MimeRa.Systems.Utils;

namespace MimeRa.Systems.Utils
{
    public sealed class CollectionZipSession : IDisposable
    {
        private readonly Microsoft.Extensions.Logging.ILogger<ZipWorker> _logger;
        public string BatchId { get; }
        public string ZipPath { get; }
        public ZipArchive Archive { get; }
        public DateTime LastActivity { get; private set; } = DateTime.UtcNow;
        public bool IsClosed { get; private set; }
        public object SyncRoot { get; } = new object();

        public CollectionZipSession(string batchId, string root, Microsoft.Extensions.Logging.ILogger<ZipWorker> logger)
        {
            _logger = logger;
            BatchId = batchId;
            ZipPath = GetZipArchivePath(batchId);
            // Opening happens in the constructor, so a failure to open the zip surfaces as an
            // exception from new.
            Archive = GetZipArchive(ZipPath);
        }

        public string GetZipArchivePath(string batchId)
        {
            var serialNumber = MimeRa.Systems.Utils.Util.GetSystemSerialNumber();
            var fileName = $"IDR_{serialNumber}_{batchId}.zip";
            var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
            if (dir.Name == "API")
            {
                if (dir.Parent?.Name.StartsWith("MimeRa") == true)
                {
                    return System.IO.Path.Combine(dir.Parent.Parent!.FullName, fileName);
                }
            }
            return System.IO.Path.Combine(System.AppContext.BaseDirectory, fileName);
        }

        private ZipArchive GetZipArchive(string filePath)
        {
            FileStream? stream = null;
            try
            {
                if (!File.Exists(filePath))
                {
                    _logger.LogInformation("Zip file does not exist at {FilePath}, creating a new one", filePath);
                    // A new file is written in Create mode, and CreateNew fails if the file
                    // already exists.
                    stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite);
                    return new ZipArchive(stream, ZipArchiveMode.Create);
                }
                else
                {
                    _logger.LogInformation("Creating new ZipArchive for file {FilePath}", filePath);
                    // An existing zip is opened in Update mode, and its current entries are kept.
                    stream = new FileStream(filePath, FileMode.OpenOrCreate);
                    return new ZipArchive(stream, ZipArchiveMode.Update, false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Try to get Zip Archive object");
                // Disposing the stream here releases the file handle when creating the archive
                // fails, since no ZipArchive owns the stream yet.
                stream?.Dispose();
                throw;
            }
        }

        public void Touch() => LastActivity = DateTime.UtcNow;

        public void Dispose()
        {
            if (IsClosed) return;
            // IsClosed is set before Archive.Dispose, so any later call returns at once, even if
            // this disposal throws.
            IsClosed = true;
            Archive.Dispose();
        }
    }
}
