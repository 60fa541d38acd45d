/*
 * Handles GET /Time. The action puts the request's batchId header on the time tool, runs it and
 * returns its IToolResult as 200 OK, after the ToolRuningCheck service filter has run. Failures
 * are logged and returned as 400 with the exception message.
 */
using MimeRa.Helpers;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Service;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class TimeController : ControllerBase
    {
        private readonly ILogger<TimeController> logger;
        private IConfiguration iConfig;

        private readonly ITimeTool tool;

        public TimeController(IConfiguration iConfig, ILogger<TimeController> logger, ITimeTool tool)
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
                // Run takes no arguments, so the batch id has to be set on the tool before it. A
                // missing header passes an empty value.
                tool.BatchId = batchId;
                IToolResult result = tool.Run();                
                return Ok(result);
            }
            catch (Exception exe)
            {
                logger.LogError(exe, "Get Time Service");
                return BadRequest(exe.Message);
            }
        }
    }
}
