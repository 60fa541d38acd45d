/*
 * Serves GET /MSPowershell: copies the batchId header onto an injected tool, calls its Run and
 * returns the result as 200; any exception is logged and returned as 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class MSPowershellController : ControllerBase
    {
        private readonly ILogger<MSPowershellController> logger;
        private IConfiguration iConfig;
        private readonly IMSPowershellTool tool;

        public MSPowershellController(IConfiguration iConfig, ILogger<MSPowershellController> logger, IMSPowershellTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ServiceFilter creates ToolRuningCheck from the service container, so the filter type
        /// needs a registration.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                // Run is called without await; an exception from it skips Ok and goes to the
                // catch.
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Powershell Reports");
                // The exception is logged, then its message sent back as the body of a 400 response.
                return BadRequest(ex.Message);
            }
        }
    }
}
