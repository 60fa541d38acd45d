/*
 * Serves GET /MSInfo: the batchId header is set on an injected tool, its Run is called and the
 * result is returned as 200; failures are logged and returned as 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class MSInfoController : ControllerBase
    {
        private readonly ILogger<MSInfoController> logger;
        private IConfiguration iConfig;
        private readonly IMSInfoTool tool;

        public MSInfoController(IConfiguration iConfig,ILogger<MSInfoController> logger, IMSInfoTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ToolRuningCheck is supplied by the service container through ServiceFilter and must be
        /// registered.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                // The header is optional to this code: when missing, batchId is empty and still
                // assigned before Run.
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get MSInfo Tool");
                // Exception messages are returned as the body of a 400 response after being logged.
                return BadRequest(ex.Message); 
            }
        }
    }
}
