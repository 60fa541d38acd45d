/*
 * Answers GET /ROIScan. The action passes the request's batchId header to the injected scan tool,
 * runs the scan and returns its result as 200 OK. The ToolRuningCheck service filter is applied
 * before the action runs. A failing scan is logged and answered with 400 and the exception
 * message.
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
    public class ROIScanController : ControllerBase
    {
        private readonly ILogger<ROIScanController> logger;
        private IConfiguration iConfig;
        private readonly IROIScanTool tool;

        public ROIScanController(IConfiguration iConfig, ILogger<ROIScanController> logger, IROIScanTool rOIScanTool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            tool = rOIScanTool;
        }


        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchId);
                tool.BatchId = batchId;
                // Run is called synchronously on the request thread, so the response is only sent
                // once the whole scan has returned.
                IToolResult result = tool.Run();                
                return Ok(result);
            }
            catch (Exception exe)
            {
                logger.LogError(exe, "Get -Robust Office Inventory Scan");
                return BadRequest(exe.Message);
            }
        }
    }
}
