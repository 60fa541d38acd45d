/*
 * Serves GET on the Browser route behind the ToolRuningCheck service filter. It runs the injected
 * browser tool synchronously on the request thread with the caller's batchId header and returns
 * its output as 200, or 400 with the exception message on failure.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;

namespace MimeRa.Controllers
{
    /// <summary>
    /// Api for Get Web Browser Information
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class BrowserController : ControllerBase
    {
        private readonly ILogger<BrowserController> logger;
        private IConfiguration iConfig;
        private readonly IBrowserTool tool;

        public BrowserController(IConfiguration iConfig, ILogger<BrowserController> logger, IBrowserTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }


        /// <summary>
        ///  Get Web Browser Information
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public ActionResult Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out Microsoft.Extensions.Primitives.StringValues batchId);
                tool.BatchId = batchId;
                // Unlike the controllers that use Task.Run, this one runs the tool on the request
                // thread, so the request waits for the whole run.
                var toolData = tool.Run();
                return Ok(toolData);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Web Browser Information");
                return BadRequest(ex.Message);
            }
        }
    }
}
