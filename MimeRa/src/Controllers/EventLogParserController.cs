/*
 * Serves GET /EventLogParser: copies the batchId header to an injected tool, calls the tool's Run
 * and returns the result in a 200 response, logging and returning 400 on failure.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class EventLogParserController : ControllerBase
    {
        private readonly ILogger<EventLogParserController> logger;
        private IConfiguration iConfig;
        private readonly IEventLogParserTool tool;

        public EventLogParserController(IConfiguration iConfig, ILogger<EventLogParserController> logger, IEventLogParserTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// The ToolRuningCheck filter comes from dependency injection via ServiceFilter and must be
        /// registered as a service.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                // With no batchId header, TryGetValue returns false and batchId stays empty; the
                // assignment below still runs.
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Event Logs Significant Entries");
                // The exception is logged, then its message sent back as the body of a 400 response.
                return BadRequest(ex.Message);
            }
        }
    }
}
