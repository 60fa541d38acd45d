/*
 * On GET /TerminateSession, calls Environment.Exit(0), which ends the whole hosting process with
 * exit code 0 while the request is still being handled. After that, no endpoint in this process
 * serves further requests.
 */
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
    public class TerminateSessionController : ControllerBase
    {
        private readonly ILogger<TerminateSessionController> logger;
        private IConfiguration iConfig;
        private readonly ISaveLogTool tool;

        public TerminateSessionController(IConfiguration iConfig, ILogger<TerminateSessionController> logger, ISaveLogTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }

        [HttpGet]
        public ActionResult Get()
        {
            try
            {
                // Environment.Exit does not return normally, so everything after it depends on the
                // process shutting down.
                Environment.Exit(0);
                return Ok();
            }
            catch (Exception exe)
            {
                logger.LogError(exe, "Save Log Files.");
                return BadRequest(exe.Message);
            }
        }
    }
}
