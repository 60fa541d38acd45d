/*
 * Serves GET /USBDetails asynchronously. Reading the batchId header, setting it on the USB tool
 * and running the tool all happen inside Task.Run, on a thread-pool thread. The request thread
 * awaits the resulting 200 OK response. The ToolRuningCheck filter runs first, and any exception
 * is logged and answered with 400.
 */
using MimeRa.Helpers;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Service;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class USBDetailsController : ControllerBase
    {
        private readonly ILogger<USBDetailsController> logger;
        private IConfiguration iConfig;

        private readonly IUSBDetailsTool tool;

        public USBDetailsController(IConfiguration iConfig, ILogger<USBDetailsController> logger, IUSBDetailsTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }


        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public async Task<IActionResult> Get()
        {
            try
            {
                // An exception thrown inside the lambda is rethrown by await, so the catch below
                // still handles failures of tool.Run. The header read and the BatchId assignment
                // keep their order within the lambda.
                var response = await Task.Run(() =>
                {
                    Request.Headers.TryGetValue("batchId", out var batchId);
                    tool.BatchId = batchId;
                    var result = tool.Run();
                    return Ok(result);
                });
                return response;
            }
            catch (Exception exe)
            {
                logger.LogError(exe, "Get Universal Serial Bus Details");
                return BadRequest(exe.Message);
            }
        }
    }
}
