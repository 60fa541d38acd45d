/*
 * Serves GET /FanInfo by setting an injected tool's BatchId from the batchId header, calling the
 * tool's Run and returning the result as 200; failures are logged and answered with 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class FanInfoController : ControllerBase
    {
        private readonly ILogger<FanInfoController> logger;
        private IConfiguration iConfig;
        private readonly IFanInformationTool tool;

        public FanInfoController(IConfiguration iConfig, ILogger<FanInfoController> logger, IFanInformationTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ServiceFilter obtains ToolRuningCheck from the service container, so it must be
        /// registered for this action to execute.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                // An absent header leaves batchId empty rather than throwing, and the value is
                // still assigned.
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Fan Information");
                // The exception is logged and its message returned in a 400 response body.
                return BadRequest(ex.Message);
            }
        }
    }
}
