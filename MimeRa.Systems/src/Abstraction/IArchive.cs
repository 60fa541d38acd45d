/*
 * Contract for per-batch zip archives: a file is added under a folder inside the zip for a batch
 * id, and the batch's zip is then saved, returning a flag and a string.
 */
namespace MimeRa.Systems.Abstraction
{
    public interface IArchive
    {
        public bool IsThermalLogRuning
        {
            get;
            set;
        }

        string GetZipArchivePath(string batchId);
        void AddFile(string batchId, string sourceFile, string folderInZip, TextWriter Log, IToolResult toolResult = null);
        Task AddFileAsync(string batchId, string sourceFile, string folderInZip, TextWriter Log, IToolResult toolResult);
        (bool, string) SaveZIP(string batchId);
        Task<(bool, string)> SaveZIPAsync(string batchId);
    }
}
