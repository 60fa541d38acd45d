/*
 * Serves GET /DockingStationDevices, passing the batchId header to an injected tool, calling its
 * Run and returning the result as 200; on any exception it logs and answers 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class DockingStationDevicesController : ControllerBase
    {
        private readonly ILogger<DockingStationDevicesController> logger;
        private IConfiguration iConfig;
        private readonly IDockingStationDevicesTools tool;

        public DockingStationDevicesController(IConfiguration iConfig, ILogger<DockingStationDevicesController> logger, IDockingStationDevicesTools tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ServiceFilter builds ToolRuningCheck through the service container, so without its
        /// registration requests to this action fail.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                // Run is called without await, so its return value goes to Ok as is, and anything
                // it throws lands in the catch below.
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Docking Station Devices");
                // Any exception becomes a 400 response carrying the exception message.
                return BadRequest(ex.Message);
            }
        }
    }
}
