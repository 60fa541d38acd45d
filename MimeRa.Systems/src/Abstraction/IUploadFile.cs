/*
 * Uploads a batch by its id, over SFTP or to SharePoint with credentials, returning a flag and a
 * string.
 */
namespace MimeRa.Systems.Abstraction
{
    public interface IUploadFile
    {
        Task<(bool, string)> SFTPUpload(string username, string password, string batchId);
        Task<(bool, string)> SharePointUpload(string userName, string password, string spURL, string batchId);
    }
}
