// Stand-in for the Windows service manager (System.ServiceProcess): answers from services.json
// of the host description named by WINDOWS_HOST; Start and Stop change a service's status for
// the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    /// <summary>
    /// A described service. A name that is not described gives InvalidOperationException when
    /// its status is read, as on Windows.
    /// </summary>
    public class ServiceController : IDisposable
    {
        private static readonly Dictionary<string, ServiceControllerStatus> Changed =
            new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public string DisplayName => (string)Host.Get(Service(), "DisplayName") ?? ServiceName;

        public ServiceControllerStatus Status
        {
            get
            {
                JToken service = Service();
                lock (Changed)
                {
                    return Changed.TryGetValue(ServiceName, out ServiceControllerStatus status) ? status
                        : (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)Host.Get(service, "Status") ?? "Stopped", true);
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            return ((Host.Load("services.json") as JArray) ?? new JArray())
                .Select(s => new ServiceController((string)Host.Get(s, "ServiceName"))).ToArray();
        }

        /// <summary>
        /// Starts a stopped service; InvalidOperationException when it already runs.
        /// </summary>
        public void Start()
        {
            Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running, "An instance of the service is already running.");
        }

        /// <summary>
        /// Stops a running service; InvalidOperationException when it is not running.
        /// </summary>
        public void Stop()
        {
            Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped, "The service has not been started.");
        }

        public void Dispose()
        {
        }

        private void Change(ServiceControllerStatus from, ServiceControllerStatus to, string refusal)
        {
            lock (Changed)
            {
                if (Status != from)
                {
                    throw new InvalidOperationException("Cannot change the state of service " + ServiceName + ": " + refusal);
                }
                Changed[ServiceName] = to;
            }
        }

        private JToken Service()
        {
            JToken service = ((Host.Load("services.json") as JArray) ?? new JArray())
                .FirstOrDefault(s => string.Equals((string)Host.Get(s, "ServiceName"), ServiceName, StringComparison.OrdinalIgnoreCase));
            if (service == null)
            {
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            }
            return service;
        }
    }
}
