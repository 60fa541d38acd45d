/*
 * Handles GET /PowerInfo. The action sets the request's batchId header on the power-info tool,
 * runs it and returns the resulting IToolResult with 200 OK, after the ToolRuningCheck service
 * filter has run. Any exception is logged under "Get Power Info" and returned as 400 with its
 * message text.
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
    public class PowerInfoController : ControllerBase
    {
        private readonly ILogger<PowerInfoController> logger;
        private IConfiguration iConfig;

        private readonly IPowerInfoTool tool;

        public PowerInfoController(IConfiguration iConfig, ILogger<PowerInfoController> logger,  IPowerInfoTool tool)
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
                Request.Headers.TryGetValue("batchId", out var batchId);
                // Run takes no arguments, so the batch id only reaches the tool through this
                // property, and it must be assigned first.
                tool.BatchId = batchId;
                IToolResult result = tool.Run();
                return Ok(result);
            }
            catch (Exception exe)
            {
                logger.LogError(exe, "Get Power Info");
                return BadRequest(exe.Message);
            }
        }
    }
}
