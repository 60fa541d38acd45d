/*
 * Serves GET /IntelAMT: an injected tool gets BatchId from the batchId header, its Run is called
 * and the result is returned as 200; exceptions are logged and returned as 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class IntelAMTController : ControllerBase
    {
        private readonly ILogger<IntelAMTController> logger;
        private IConfiguration iConfig;
        private readonly IIntelAMTTool tool;

        public IntelAMTController(IConfiguration iConfig, ILogger<IntelAMTController> logger, IIntelAMTTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// The ToolRuningCheck filter is created through dependency injection by ServiceFilter, so
        /// it must be registered.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                // If the header is absent, TryGetValue returns false and batchId is empty; it is
                // assigned to the tool regardless.
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Intel AMT");
                // Errors become 400 responses with the exception message as the body.
                return BadRequest(ex.Message);
            }
        }
    }
}
