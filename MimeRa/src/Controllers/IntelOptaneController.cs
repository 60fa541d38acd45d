/*
 * Serves GET /IntelOptane by copying the batchId header to an injected tool, calling its Run and
 * returning the result as 200; exceptions are logged and returned as 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class IntelOptaneController : ControllerBase
    {
        private readonly ILogger<IntelOptaneController> logger;
        private IConfiguration iConfig;
        private readonly IIntelOptaneTool tool;

        /// <summary>
        /// The tool arrives under the intelOptaneTool parameter name and is stored in the tool
        /// field used by Get.
        /// </summary>
        public IntelOptaneController(IConfiguration iConfig, ILogger<IntelOptaneController> logger,IIntelOptaneTool intelOptaneTool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            tool = intelOptaneTool;
        }

        /// <summary>
        /// ServiceFilter resolves ToolRuningCheck from dependency injection, which requires it to
        /// be registered.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get -Robust Office Inventory Scan");
                // The exception is logged, then its message returned in the body of a 400 response.
                return BadRequest(ex.Message); 
            }
        }
    }
}
