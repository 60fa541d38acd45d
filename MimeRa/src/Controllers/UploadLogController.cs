/*
 * Uploads the log files for a batch on POST /UploadLog. The body, bound to FTPUserInfo, supplies
 * credentials and the upload type. The batchId header selects which batch is uploaded. The outcome
 * is always sent as 200 OK with a status flag and a message, including when an exception occurs.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Service;
using MimeRa.Model;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Cors;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;


namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class UploadLogController : ControllerBase
    {
        private readonly ILogger<UploadLogController> logger;
        private IConfiguration iConfig;
        private readonly IUploadFile uploadFile;

        public UploadLogController(IConfiguration iConfig, ILogger<UploadLogController> logger, IUploadFile uploadFile)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.uploadFile = uploadFile;
        }

        [HttpPost]
        public async Task<IActionResult> Post(FTPUserInfo userInfo)
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchId);
                (bool status, string message) result;
                // Ordinal, case-sensitive match: only the exact value "SharePoint" uses
                // SharePointUpload with the supplied Url. Any other value, including null, falls
                // through to SFTPUpload, which takes no Url.
                if (userInfo.UploadType == "SharePoint")                
                    result = await uploadFile.SharePointUpload(userInfo.UserId, userInfo.Password, userInfo.Url, (string)batchId);                
                else
                    result = await uploadFile.SFTPUpload(userInfo.UserId, userInfo.Password, (string)batchId);                

                // The tuple is wrapped in an anonymous object, so the JSON has status and message
                // fields.
                return Ok(new { status = result.status, message = result.message });
            }
            catch (Exception exe)
            {
                logger.LogError(exe, "UploadLogController.Post");
                // Errors return 200, not 400, so clients must check status in the body instead of
                // the HTTP status code.
                return Ok(new { status = false, message = exe.Message });
            }
        }
    }
}
