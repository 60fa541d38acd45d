/*
 * Ends the UI by killing processes: when browserName matches a literal, the first process of one
 * browser whose window title contains MimeRa; then, whatever browserName is, the first such
 * process of a second browser; then each MimeRaUI process. Each kill also ends the process's
 * children, a failure on one process is logged and the loop moves on, and the action otherwise
 * ends with a fixed 200 message whether or not anything was killed.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace MimeRa.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class ExitUIController : ControllerBase
    {
        private readonly ILogger<ExitUIController> logger;
        private IConfiguration iConfig;

        public ExitUIController(IConfiguration iConfig, ILogger<ExitUIController> logger)
        {
            this.iConfig = iConfig;
            this.logger = logger;
        }

        [HttpGet]
        public ActionResult Get(string browserName)
        {
            // The comparison is exact and case-sensitive; any other value, including null, skips
            // this first scan.
            if (browserName == "Google Chrome")
            {
                Process[] chromeInstances = Process.GetProcessesByName("chrome");

                foreach (Process chromeInstance in chromeInstances)
                {
                    try
                    {
                        // Only a process whose main window title contains "MimeRa" is killed.
                        if (chromeInstance.MainWindowTitle.Contains("MimeRa"))
                        {
                            // Kill(true) ends the whole process tree, and break stops the scan, so
                            // at most one matching process is killed here.
                            chromeInstance.Kill(true);
                            break;
                        }                       
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error occurred while killing chrome process");
                    }
                }
            }

            // This scan runs for every browserName value, not only the one checked above.
            Process[] edgeInstances = Process.GetProcessesByName("msedge");

            foreach (Process edgeInstance in edgeInstances)
            {
                try

                {
                    if (edgeInstance.MainWindowTitle.Contains("MimeRa"))
                    {
                        edgeInstance.Kill(true);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error occurred while killing msedge process");
                }
            }

            foreach (Process edgeInstance in edgeInstances) edgeInstance.Dispose();

            // Every MimeRaUI process is killed, without checking the window title.
            Process[] uiProcesses = Process.GetProcessesByName("MimeRaUI");

            foreach (Process uiProcess in uiProcesses)
            {
                try
                {
                    uiProcess.Kill(true);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error occurred while killing process");
                }
            }
            foreach (Process uiProcess in uiProcesses) uiProcess.Dispose();
            return Ok("Exit UI Controller is working.");
        }
    }

}
