/*
 * Carries an upload type, credentials and a target URL; unset properties stay null.
 */
#nullable disable
namespace MimeRa.Model
{
    public class FTPUserInfo
    {
        public string UploadType { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }

    }
}
