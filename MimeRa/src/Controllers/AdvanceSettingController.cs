/*
 * Exposes two endpoints on the AdvanceSetting route: a GET that reports free disk space and the
 * total size of dump files, and a POST that passes a SettingInfo body to the static
 * AdvanceSetting.Save. Both actions catch any exception, log it and answer 400 with the exception
 * message, so callers get a 400 rather than a 500 from these actions.
 */
using MimeRa.Configuration;
using MimeRa.Model;
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;

namespace MimeRa.Controllers
{
    /// <summary>
    ///  Api for Advance seting
    /// To save drive Path setting
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class AdvanceSettingController : ControllerBase
    {
        private readonly ILogger<AdvanceSettingController> logger;
        private IConfiguration iConfig;
        private readonly IToolHelpers toolHelpers;

        public AdvanceSettingController(IConfiguration iConfig, ILogger<AdvanceSettingController> logger, IToolHelpers toolHelpers)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.toolHelpers = toolHelpers;
        }


        /// <summary>
        ///  Get drive and dump files Disk space
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("GetDriveFreeSpace")]
        public ActionResult GetDriveFreeSpace()
        {
            try
            {
                // Current active drive free space
                long size = MimeRa.Configuration.AdvanceSetting.GetDriveFreeSpace();

                // Dump file size
                double dumpFilesSize = toolHelpers.GetDumpFilesSize();
                // A total of zero or less maps to 0. Otherwise it is divided once by 1024, so 2048
                // becomes 2 and 512 becomes 0.5 before rounding.
                double zipFilesSize = dumpFilesSize > 0 ? (dumpFilesSize / 1024) : 0;

                // FreeSpace is divided by 1024 three times and rounded to two decimals, so
                // 53,687,091,200 gives 50 and 1,073,741,823 gives 1.
                return Ok(new
                {
                    FreeSpace = Math.Round(size / 1024.0 / 1024.0 / 1024.0, 2)
                    ,
                    ZipFilesTotalSize = Math.Round(zipFilesSize, 2),
                });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Advance Setting - GetDriveInfo ");
                return BadRequest(ex.Message);
            }
        }


        /// <summary>
        ///  To save information
        /// </summary>
        /// <param name="settingInfo"></param>
        /// <returns></returns>
        [HttpPost()]
        public ActionResult Post(SettingInfo settingInfo)
        {
            try
            {
                // ApiController binds the complex parameter from the request body, and any
                // exception thrown inside Save lands in the catch below as a 400.
                MimeRa.Configuration.AdvanceSetting.Save(settingInfo);
                logger.LogInformation("Advance Setting Save Successfully.");
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Advance Setting ");
                return BadRequest(ex.Message);
            }

        }
    }
}
