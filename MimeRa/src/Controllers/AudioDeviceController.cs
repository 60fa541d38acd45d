/*
 * Serves GET on the AudioDevice route behind the ToolRuningCheck service filter. It runs the
 * injected audio tool on a thread-pool thread and returns its data as 200. Any exception,
 * including one thrown inside the offloaded work, is logged and turned into a 400 that carries the
 * message.
 */
using Microsoft.AspNetCore.Mvc;
using MimeRa.Systems.Abstraction;

namespace MimeRa.Controllers
{
    /// <summary>
    ///  Api for Get Audio Device Information
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class AudioDeviceController : ControllerBase
    {
        private readonly ILogger<AudioDeviceController> logger;
        private IConfiguration iConfig;
        private readonly IAudioDeviceTool tool;

        public AudioDeviceController(IConfiguration iConfig, ILogger<AudioDeviceController> logger, IAudioDeviceTool tool)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
        }


        /// <summary>
        ///  Get audio device information
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ServiceFilter(typeof(ToolRuningCheck))]
        public async Task<IActionResult> Get()
        {
            try
            {
                // Task.Run moves the blocking tool call off the request thread. Awaiting it
                // rethrows any failure from inside the lambda at this point, so the catch below
                // still handles it.
                var retVal = await Task.Run(() =>
                {
                    Request.Headers.TryGetValue("batchId", out Microsoft.Extensions.Primitives.StringValues batchId);
                    tool.BatchId = batchId;
                    var toolData = tool.Run();
                    return Ok(  toolData);
                });

                return retVal;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Get Audio Devices Information");
                return BadRequest(ex.Message);
            }
        }
    }
}
