/*
 * Serves GET /Device by handing the batchId header to an injected tool, calling its Run and
 * returning the result as 200, or 400 after logging on failure.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class DeviceController : ControllerBase
    {
        private readonly ILogger<DeviceController> logger;
        private IConfiguration iConfig;
        private readonly IDeviceTool tool;

        public DeviceController(IConfiguration iConfig,ILogger<DeviceController> logger, IDeviceTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ToolRuningCheck must be registered with dependency injection, since ServiceFilter
        /// resolves it from there.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchId);
                // BatchId is assigned before Run on every request; with no header the value
                // assigned is empty.
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Windows devices and drivers");
                // The 400 response body is the exception message.
                return BadRequest(ex.Message);
            }
        }
    }
}
