/*
 * Serves GET /MSQFEInstalled by setting an injected tool's BatchId from the batchId header,
 * calling the tool's Run and returning the result as 200, or 400 after logging a failure.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class MSQFEInstalledController : ControllerBase
    {
        private readonly ILogger<MSQFEInstalledController> logger;
        private IConfiguration iConfig;
        private readonly IMSQFETool tool;

        public MSQFEInstalledController(IConfiguration iConfig,ILogger<MSQFEInstalledController> logger, IMSQFETool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ToolRuningCheck is resolved from dependency injection by ServiceFilter, so it must be
        /// registered.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                // A request without the header leaves batchId empty; BatchId is assigned either
                // way before Run.
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get MS QFEs Installed");
                // Failures are logged and returned as 400 with the exception message.
                return BadRequest(ex.Message);
            }
        }
    }
}
