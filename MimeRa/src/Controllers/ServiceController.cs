/*
 * Exposes a GET endpoint that runs the injected services tool for the batch named in the request's
 * batchId header and returns the tool's result. Any exception is logged and returned as a 400 with
 * its message.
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
    public class ServiceController : ControllerBase
    {
        private readonly ILogger<ServiceController> logger;
        private IConfiguration iConfig;
        private readonly IServicesTool tool;

        public ServiceController(IConfiguration iConfig, ILogger<ServiceController> logger, IServicesTool tool)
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
                // A request without the header leaves batchId as an empty StringValues, so the
                // tool still runs with no batch id.
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                // BatchId has to be set before Run is called, because Run is called with no
                // arguments.
                IToolResult result = tool.Run();                
                return Ok(result);
            }
            catch (Exception exe)
            {
                // The full exception goes to the log, but the caller gets only its message.
                logger.LogError(exe, "Get Services Info");
                return BadRequest(exe.Message);
            }
        }
    }
}
