/*
 * Serves GET on the BiosConfiguration route, guarded by the ToolRuningCheck service filter. The
 * action tags the injected tool with the request's batchId header, runs it inside Task.Run and
 * returns its result as 200. On failure it logs the exception and returns 400 with the exception
 * message.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.AspNetCore.Mvc;

namespace MimeRa.Controllers
{
    /// <summary>
    ///  Api for Get bios configuration utility
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class BiosConfigurationController : ControllerBase
    {
        private readonly ILogger<BiosConfigurationController> logger;
        private IConfiguration iConfig;
        private readonly IBiosConfigurationUtilityTool tool;

        public BiosConfigurationController(IConfiguration iConfig, ILogger<BiosConfigurationController> logger, IBiosConfigurationUtilityTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }


        /// <summary>
        ///  Get BIOS configuration information
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public async Task<IActionResult> Get()
        {
            try
            {
                var retVal = await Task.Run(() =>
                {
                    // Reading the request inside the lambda works because the action awaits the
                    // task, so the request is still in progress when the lambda runs. A missing
                    // header leaves batchId empty.
                    Request.Headers.TryGetValue("batchId", out Microsoft.Extensions.Primitives.StringValues batchId);
                    tool.BatchId = batchId;
                    var toolData = tool.Run();
                    return Ok(toolData);
                });

                return retVal;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get BIOS Configuration Utility");
                return BadRequest(ex.Message);
            }
        }
    }
}
