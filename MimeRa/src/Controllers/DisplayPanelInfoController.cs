/*
 * Serves GET /DisplayPanelInfo: the batchId header value is stored on an injected tool, the tool's
 * Run is called and its result is returned as 200, formatted by the framework; exceptions are
 * logged.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    /// <summary>
    /// [ApiController] requires attribute routing, which the Route template here supplies.
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class DisplayPanelInfoController : ControllerBase
    {
        private readonly ILogger<DisplayPanelInfoController> logger;
        private IConfiguration iConfig;
        private readonly IDisplayPanelInfoTool tool;

        public DisplayPanelInfoController(IConfiguration iConfig, ILogger<DisplayPanelInfoController> logger, IDisplayPanelInfoTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                // TryGetValue does not throw for a missing key; it returns false and leaves
                // batchId empty, which is assigned all the same.
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
            
                logger.LogError(ex, "Get Display Panel Info");
                // Failures are logged, then returned as 400 with the exception message as the body.
                return BadRequest(ex.Message);
            }
        }
    }
}
