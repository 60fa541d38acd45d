/*
 * Serves GET /Crashdump: sets the injected tool's BatchId from the batchId header, awaits its
 * asynchronous run and returns the result as 200; exceptions are logged and answered with 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class CrashdumpController : ControllerBase
    {
        private readonly ILogger<CrashdumpController> logger;
        private IConfiguration iConfig;
        private readonly ICrashdumpTool tool;

        public CrashdumpController(IConfiguration iConfig, ILogger<CrashdumpController> logger, ICrashdumpTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ServiceFilter pulls ToolRuningCheck from dependency injection, so the filter type must
        /// be registered as a service.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public async Task<IActionResult> Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                // Awaiting RunAsync rethrows a faulted task's exception here, so asynchronous
                // failures reach the same catch as synchronous ones.
                IToolResult result = await tool.RunAsync();
                return Ok(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Crashdump Tool");
                // The exception message is passed into the 400 response body.
                return BadRequest(ex.Message);
                
            }
        }
    }
}
