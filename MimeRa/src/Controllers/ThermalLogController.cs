/*
 * Starts and stops the thermal log service on POST /ThermalLog/start and POST /ThermalLog/stop.
 * Each call delegates to the one injected service instance and returns 200 OK with a fixed text.
 */
using MimeRa.Systems.Service;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class ThermalLogController : ControllerBase
    {
        private readonly ThermalLogService _thermalLogService;

        public ThermalLogController(ThermalLogService thermalLogService)
        {
            _thermalLogService = thermalLogService;
        }

        [HttpPost("start")]
        public IActionResult StartTask()
        {
            // Start takes no batch id. The batch is only attached at stop time, from that
            // request's header.
            _thermalLogService.StartTask();
            return Ok("Task started.");
        }

        [HttpPost("stop")]
        public IActionResult StopTask()
        {
            // The stopped sampler adds its files to the batch of this request.
            Request.Headers.TryGetValue("batchId", out var batchId);
            // Must be assigned before StopTask so the service knows the batch when it stops.
            _thermalLogService.BatchId = batchId;
            _thermalLogService.StopTask();
            return Ok("Task stopped.");
        }
    }
}
