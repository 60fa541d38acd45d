/*
 * Serves GET /HPIA: on a thread-pool thread it reads the batchId header into an injected tool,
 * runs the tool and wraps the result in 200; the request awaits that work, and failures are logged
 * and returned as 400.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class HPIAController : ControllerBase
    {
        private readonly ILogger<HPIAController> logger;
        private IConfiguration iConfig;
        private readonly IHPIATool tool;

        public HPIAController(IConfiguration iConfig, ILogger<HPIAController> logger, IHPIATool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        /// <summary>
        /// ServiceFilter resolves ToolRuningCheck from dependency injection, so the filter must be
        /// registered.
        /// </summary>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public async Task<IActionResult> Get()
        {
            try
            {
               // Task.Run is reached through the generic type name; awaiting it rethrows any
               // exception from the delegate, so the catch below handles it.
               var result = await Task<OkObjectResult>.Run(() =>
                {
                    Request.Headers.TryGetValue("batchId", out var batchId);
                    tool.BatchId = batchId;
                    var toolResult = tool.Run();
                    return Ok(toolResult);
                });
               
                return result;

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get HPIA");
                // The exception is logged and its message returned as the body of a 400 response.
                return BadRequest(ex.Message);
            }
        }
    }
}
