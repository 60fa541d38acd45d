/*
 * Exposes GET /OperatingSystem. The action hands the request's batchId header to the
 * operating-system tool, runs the tool and returns its result as 200 OK. Each request first passes
 * the ToolRuningCheck service filter. A thrown exception is logged and answered with 400 holding
 * the exception's message.
 */
using MimeRa.Helpers;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Service;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class OperatingSystemController : ControllerBase
    {
        private readonly ILogger<OperatingSystemController> logger;
        private readonly IConfiguration iConfig;
        private readonly IOperatingSystemTool tool;

        public OperatingSystemController(IConfiguration iConfig, ILogger<OperatingSystemController> logger, IOperatingSystemTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public ActionResult Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchId);
                // The tool carries the batch id as state, so it has to be set before Run is
                // called; an absent header gives an empty value rather than an error.
                tool.BatchId = batchId;
                IToolResult result = tool.Run();
                return Ok(result);
            }
            catch (Exception exe)
            {
                logger.LogError(exe, "Get Operating System Information");
                return BadRequest(exe.Message);
            }
        }
    }
}
