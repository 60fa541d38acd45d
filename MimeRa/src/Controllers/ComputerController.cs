/*
 * Serves GET on the Computer route behind the ToolRuningCheck service filter. It runs the injected
 * system summary tool on a thread-pool thread with the caller's batchId header and returns its
 * data as 200. Failures are logged and returned as 400 with the exception message.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;

namespace MimeRa.Controllers
{
    /// <summary>
    /// Api for Get system summary information
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class ComputerController : ControllerBase
    {
        private readonly ILogger<ComputerController> logger;
        private IConfiguration iConfig;
        private readonly ISystemSummaryTool tool;

        public ComputerController(IConfiguration iConfig, ILogger<ComputerController> logger, ISystemSummaryTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// Get system summary data
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public async Task<ActionResult> Get()
        {
            try
            {
                // Awaiting the Task.Run result brings any exception from the tool back into this
                // try, and result holds the Ok response built inside the lambda.
                var result = await Task.Run(() =>
                {
                    // This is logged before the header is read, so the entry appears even when the
                    // run later fails.
                    logger.LogInformation("Start to run System Summary Tool");
                     Request.Headers.TryGetValue("batchId", out Microsoft.Extensions.Primitives.StringValues batchId);
                    tool.BatchId = batchId;
                    var toolData = tool.Run();
                    return Ok(toolData);
                });

                return result;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get System Summary Information");
                return BadRequest(ex.Message);
            }
        }
    }
}
