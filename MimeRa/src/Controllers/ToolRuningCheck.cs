/*
 * Action filter that lets only one request run each tool controller at a time, using the
 * controller name as the tool key. Before the action it marks the tool running under a shared lock
 * and starts thermal logging, or it answers at once with a busy message. After the action it
 * clears the mark, stamps the tool result with icon, header and elapsed time, and passes it to
 * ApplicationSessionHelper with the request's batchId. Errors in either step are logged and not
 * thrown.
 */
using MimeRa.Helpers;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;

namespace MimeRa.Controllers
{

    public class ToolRuningCheck : IActionFilter
    {
        private readonly IConfiguration configuration;
        private readonly ILogger<ToolRuningCheck> logger;
        private readonly ApplicationSessionHelper applicationSessionHelper;
        private readonly Systems.Service.ThermalLogService _thermalLogService;
        /// <summary>
        /// Static, so every instance of the filter takes the same lock, whichever request created
        /// it.
        /// </summary>
        private static readonly object toolStatusLock = new object();

        private static bool TryMarkToolRunning(string toolName)
        {
            lock (toolStatusLock)
            {
                if (ToolsHelper.GetToolRuningStatus(toolName))
                {
                    return false;
                }
                ToolsHelper.SetToolRuningStatus(toolName, true);
                return true;
            }
        }

        public ToolRuningCheck(ILogger<ToolRuningCheck> logger, IConfiguration configuration, ApplicationSessionHelper applicationSessionHelper, Systems.Service.ThermalLogService thermalLogService)
        {
            this.logger = logger;
            this.configuration = configuration;
            this.applicationSessionHelper = applicationSessionHelper;
            _thermalLogService = thermalLogService;
        }
        public void OnActionExecuted(ActionExecutedContext context)
        {
            try
            {
                // Tools are keyed by controller name, so two actions on one controller count as
                // the same tool.
                string toolName = ((ControllerActionDescriptor)context.ActionDescriptor).ControllerName;
                DateTime beginTime = ToolsHelper.GetToolStartTime(toolName);
                // The flag is cleared before the result is read, so a result that throws below
                // still frees the tool. A request rejected as busy never gets here, because
                // ASP.NET Core skips a filter's OnActionExecuted once its OnActionExecuting sets a
                // result.
                ToolsHelper.SetToolRuningStatus(toolName, false);
                DateTime endTime = DateTime.Now;
                // If the batchId header is missing, batchid is an empty StringValues, and it is
                // still passed on.
                context.HttpContext.Request.Headers.TryGetValue("batchId", out var batchid);
                // A result that is not an ObjectResult throws InvalidCastException, and a null
                // result throws at obj!.Value. Both are caught and logged, so no result is saved.
                ObjectResult? obj = (ObjectResult?)context.Result;
                if (obj!.Value != null)
                {
                    var toolResults = (IToolResult?)obj.Value;

                    if (toolResults != null)
                    {
                        (string icon, string header) = ToolsHelper.GetToolHeader(toolName);
                        toolResults.Icon = icon;
                        toolResults.Header = header;
                        // Seconds are shown with up to two decimals: 12.345 s gives "12.35", 12.5
                        // s gives "12.5" and 12 s gives "12".
                        toolResults.CompletionTime = string.Format("{0} time required: {1}s",
                            toolResults.Header,
                            DateTime.Now.Subtract(beginTime).TotalSeconds.ToString("0.##"));
                        applicationSessionHelper.setToolResult(batchid, toolResults, beginTime);
                    }
                }

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "ToolRuningCheck.OnActionExecuted()");

            }
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            try
            {
                string toolName = ((ControllerActionDescriptor)context.ActionDescriptor).ControllerName;
                // Checking the flag and then setting it happen together under one lock, so only
                // one of two requests arriving together can pass the check.
                if (TryMarkToolRunning(toolName))
                {
                    // Thermal logging is shared by every tool; StartTask starts it only when no
                    // sampler runs, whether a tool or POST /ThermalLog/start started it.
                    _thermalLogService.StartTask();
                }
                else
                {
                    // The busy reply still has status 200, so a client must read Message to learn
                    // the tool did not run. Setting Result keeps the action from running.
                    var value = new { code = 200, Message = "We found tool is runing. Please try after some time." };
                    var result = new OkObjectResult(value) { StatusCode = StatusCodes.Status200OK };
                    context.Result = result;
                }

            }
            catch (Exception ex)
            {
                // Any exception is only logged, so the action still runs.
                logger.LogError(ex, "ToolRuningCheck.OnActionExecuting()");
            }
        }
    }
}
