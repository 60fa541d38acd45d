/*
 * Saves the collected results for one batch on POST /SaveResult. The batch id comes from the
 * request header or, when that is empty, from the session helper. The thermal log service is then
 * stopped under that same batch id, and after that the save-log tool runs. The tool's result text
 * is logged and returned as 200 OK. Exceptions give 400 with their message.
 */
using MimeRa.Helpers;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Service;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class SaveResultController : ControllerBase
    {
        private readonly ILogger<SaveResultController> logger;
        private IConfiguration iConfig;
        private readonly ISaveLogTool tool;
        private readonly ThermalLogService _thermalLogService;
        private readonly ApplicationSessionHelper applicationSessionHelper;

        public SaveResultController(IConfiguration iConfig, ILogger<SaveResultController> logger, ISaveLogTool  tool, ThermalLogService thermalLogService, ApplicationSessionHelper applicationSessionHelper)
        {
            this.iConfig = iConfig;
            this.logger = logger;
            this.tool = tool;
            _thermalLogService = thermalLogService;
            this.applicationSessionHelper = applicationSessionHelper;
        }

        /// <summary>
        /// Bound to HTTP POST despite the method name. Unlike the tool controllers, it has no
        /// ToolRuningCheck filter.
        /// </summary>
        [HttpPost]
        public ActionResult Get()
        {
            try
            {
                Request.Headers.TryGetValue("batchId", out var batchIds);
                // Convert.ToString turns a missing header into an empty string, so the
                // IsNullOrEmpty check below also covers an absent header.
                string batchId = Convert.ToString(batchIds);
                if (string.IsNullOrEmpty(batchId))
                {
                    // Fallback when the client sends no batchId: whatever GetBatchIds returns is
                    // used as the batch for both the save tool and the thermal service.
                    batchId = applicationSessionHelper.GetBatchIds();
                    logger.LogInformation("BatchId is not provided in the request header, using the latest BatchId: {BatchId}", batchId);
                }
                tool.BatchId = batchId; 
                ////To stop the thermal log service if it is running
                _thermalLogService.BatchId = batchId;
                // Stopping the thermal sampler before tool.Run means its output is finished before
                // the save runs. The BatchId set just above tells the service which batch the
                // stopped sampler belongs to.
                _thermalLogService.StopTask();
                IToolResult result = tool.Run();
                logger.LogInformation(result.Result);
                return Ok(result);
            }
            catch (Exception exe)
            {
                logger.LogError(exe, "Got Error to Save Log file.");
                return BadRequest(exe.Message);
            }

        }
    }
}
