using MimeRa.Systems.Abstraction;
using System.ServiceProcess;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Lists the services of the PC with their display name and status, from the service manager.
    /// </summary>
    public class ServicesTool : BaseTool, IServicesTool
    {
        public string BatchId { get; set; }
        public ServicesTool(IToolResult toolResult) : base("Services", toolResult) { }

        public override IToolResult Run()
        {
            try
            {
                AddSubheading("[Services Info]");
                Log.WriteLine("[Services Info]");
                Log.WriteLine("{0,-40} {1,-16} {2}", "Name", "Status", "Display Name");
                foreach (ServiceController service in ServiceController.GetServices().OrderBy(s => s.ServiceName))
                {
                    Log.WriteLine("{0,-40} {1,-16} {2}", service.ServiceName, service.Status, service.DisplayName);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error in Services. Error Details:" + ex.ToString());
            }
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = subheaders;
            return toolResult;
        }
    }
}
