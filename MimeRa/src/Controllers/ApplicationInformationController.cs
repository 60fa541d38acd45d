/*
 * Serves GET on the ApplicationInformation route. ASP.NET resolves the ToolRuningCheck filter from
 * the container and runs it first. The action then copies the batchId request header onto the
 * injected tool, runs the tool synchronously and returns its data as 200, or returns 400 with the
 * message when the tool throws.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;

namespace MimeRa.Controllers
{
    /// <summary>
    /// Api for Get Application Information
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class ApplicationInformationController : ControllerBase
    {
        private readonly ILogger<ApplicationInformationController> logger;
        private IConfiguration iConfig;
        private readonly IApplicationInformationTool tool;

        public ApplicationInformationController(IConfiguration iConfig, ILogger<ApplicationInformationController> logger, IApplicationInformationTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }


        /// <summary>
        /// Get Application Information
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public IActionResult Get()
        {
            try
            {
                // BatchId is set before Run so the run sees this request's value. An absent header
                // leaves batchId empty instead of throwing.
                Request.Headers.TryGetValue("batchId", out Microsoft.Extensions.Primitives.StringValues batchId);
                tool.BatchId = batchId;
                var toolData = tool.Run();
                return Ok(toolData);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Application Information");
                return BadRequest(ex.Message);
            }
        }
    }
}
