/*
 * Serves GET /CPUInformation: copies the batchId request header onto an injected tool, calls its
 * Run and returns the result as 200, or logs any exception and returns 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class CPUInformationController : ControllerBase
    {
        private readonly ILogger<CPUInformationController> logger;
        private IConfiguration iConfig;
        private readonly ICPUInformationTool tool;

        public CPUInformationController(IConfiguration iConfig, ILogger<CPUInformationController> logger, ICPUInformationTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ToolRuningCheck is resolved from the service container by ServiceFilter, so it must be
        /// registered there before this action can run.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public ActionResult Get()
        {
            try
            {
                // A missing header makes TryGetValue return false and leaves batchId empty; it is
                // still assigned before Run.
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get CPU Information");
                return BadRequest(ex.Message);
            }
        }
    }
}
