/*
 * Serves GET /HPOSImageInfo: copies the batchId header onto an injected tool, calls its Run and
 * returns the result as 200, logging and returning 400 on any exception.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class HPOSImageInfoController : ControllerBase
    {
        private readonly ILogger<HPOSImageInfoController> logger;
        private IConfiguration iConfig;
        private readonly IHPOSImageInfoTool tool;

        public HPOSImageInfoController(IConfiguration iConfig, ILogger<HPOSImageInfoController> logger, IHPOSImageInfoTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ToolRuningCheck is built by the service container through ServiceFilter, so it must be
        /// registered as a service.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                // TryGetValue's result is ignored; a missing header just leaves batchId empty, and
                // that value is assigned before Run.
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get IXVEVO OS Image Information");
                // Failures are logged, then returned as 400 with the exception message in the body.
                return BadRequest(ex.Message); 
            }
        }
    }
}
