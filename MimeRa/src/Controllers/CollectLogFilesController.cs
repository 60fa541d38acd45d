/*
 * Serves GET on the CollectLogFiles route behind the ToolRuningCheck service filter. It passes the
 * collectionType query value and the batchId header to the injected tool and returns the tool's
 * result as 200. Cancellation is reported as 504 with a fixed message, and every other failure as
 * 400 with the exception message.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using Microsoft.AspNetCore.Mvc;

namespace MimeRa.Controllers
{
    /// <summary>
    ///  Api to collect log files
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class CollectLogFilesController : ControllerBase
    {
        private readonly ILogger<CollectLogFilesController> logger;
        private IConfiguration iConfig;
        private readonly ICollectLogFileTool tool;
        public CollectLogFilesController(IConfiguration iConfig, ILogger<CollectLogFilesController> logger, ICollectLogFileTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }


        /// <summary>
        ///  To Get Log Files
        /// </summary>
        /// <param name="collectionType"></param>
        /// <returns></returns>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get(string collectionType)
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out Microsoft.Extensions.Primitives.StringValues batchId);
                tool.BatchId = batchId;
                // collectionType is bound from the query string and handed to Run unchanged, so
                // the tool decides which values it accepts.
                var toolData = tool.Run(collectionType);
                return Ok(toolData);
            }
            catch (OperationCanceledException ex)
            {
                logger.LogError(ex, "Get Collect Log File - Operation Canceled");
                return StatusCode(504, "Operation timed out.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Collect Log File");
                return BadRequest(ex.Message);
            }
        }
    }
}
