/*
 * Serves GET on the APIVersion route and returns the running assembly's version string inside a
 * ToolResult.
 */
using MimeRa.Systems.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;
namespace MimeRa.Controllers
{
    /// <summary>
    /// Api for Get API version
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class APIVersionController : ControllerBase
    {
        public APIVersionController()
        {
        }
        [HttpGet]
        public IActionResult Get()
        {
            string versionInfo = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            return Ok(new ToolResult { Result = versionInfo });
        }
    }
}
