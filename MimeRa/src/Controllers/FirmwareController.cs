/*
 * Serves GET /Firmware: the batchId header is copied to an injected tool, its Run is called, and
 * the result is returned as 200; exceptions are logged and returned as 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class FirmwareController : ControllerBase
    {
        private readonly ILogger<FirmwareController> logger;
        private IConfiguration iConfig;
        private readonly IFirmwareTool tool;

        public FirmwareController(IConfiguration iConfig, ILogger<FirmwareController> logger, IFirmwareTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ToolRuningCheck is resolved through dependency injection by ServiceFilter and has to be
        /// registered as a service.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                // Run is called without await; its result is passed to Ok as is and formatted by
                // the framework.
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Firmware Information");
                // Errors are reported as 400 with the exception message in the body.
                return BadRequest(ex.Message); 
            }
        }
    }
}
