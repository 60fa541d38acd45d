/*
 * Serves GET /MemoryInformation: the batchId header is passed to an injected tool, its Run is
 * called, and the result is returned as 200; exceptions are logged and returned as 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class MemoryInformationController : ControllerBase
    {
        private readonly ILogger<MemoryInformationController> logger;
        private IConfiguration iConfig;
        private readonly IMemoryInformationTool tool;

        /// <summary>
        /// The injected memoryInformationTool parameter is kept in the tool field that Get uses.
        /// </summary>
        public MemoryInformationController(IConfiguration iConfig, ILogger<MemoryInformationController> logger, IMemoryInformationTool memoryInformationTool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            tool = memoryInformationTool;
        }

        /// <summary>
        /// ServiceFilter resolves ToolRuningCheck from the service container, so it has to be
        /// registered.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                // Without the header, batchId is left empty and still assigned before Run.
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                var toolResult = tool.Run();
                return Ok(toolResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Memory Information");
                // Any failure is logged and returned as 400 with the exception message in the body.
                return BadRequest(ex.Message); 
            }
        }
    }
}
