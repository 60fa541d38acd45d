/*
 * Serves GET /HPSureStartLogs by storing the batchId header on an injected tool, calling the
 * tool's Run and returning the result as 200; failures are logged and returned as 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class HPSureStartLogsController : ControllerBase
    {
        private readonly ILogger<HPSureStartLogsController> logger;
        private IConfiguration iConfig;
        private readonly ISureStartTools tool;

        public HPSureStartLogsController(IConfiguration iConfig, ILogger<HPSureStartLogsController> logger, ISureStartTools tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ServiceFilter resolves ToolRuningCheck from the service container, so it needs a service
        /// registration.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                // Run is called without await, and whatever it returns is handed to Ok for the 200
                // body.
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get IXVEVO Sure Start Logs");
                // Any exception is logged and its message sent back as a 400 response body.
                return BadRequest(ex.Message);
            }
        }
    }
}
