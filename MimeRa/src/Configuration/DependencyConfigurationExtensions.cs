/*
 * Registers the application's services with the dependency-injection container, mapping each tool
 * interface to its implementation. The archive, session helper, thermal-log service and tool
 * helpers are singletons, so every request and filter shares one instance and its state. The
 * tools, tool results and file uploader are transient, so each resolution builds a fresh object.
 * InjectDependency must run on the service collection before the provider is built, or resolving
 * these types fails.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Tools;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MimeRa.Configuration
{
    public static class DependencyConfigurationExtensions
    {
        public static void InjectDependency(this IServiceCollection services, IConfiguration configuration)
        {
            // A singleton keeps its state for the life of the container, and any transient handed
            // to it lives as long as that singleton.
            services.AddSingleton<IArchive, Archive>();
            // Registered by its own class rather than an interface, so consumers such as
            // ToolRuningCheck ask for ApplicationSessionHelper directly.
            services.AddSingleton<ApplicationSessionHelper>();
            services.AddTransient<ISaveLogTool, SaveLogTool>();
            services.AddTransient<ISystemSummaryTool, SystemSummaryTool>();
            services.AddTransient<IOperatingSystemTool, OperatingSystemTool>();
            services.AddTransient<IMemoryInformationTool, MemoryInformationTool>();
            services.AddTransient<ICPUInformationTool, CPUInformationTool>();
            services.AddTransient<IHPIATool, HPIATool>();
            services.AddTransient<IApplicationInformationTool, ApplicationInformationTool>();
            services.AddTransient<IBiosConfigurationUtilityTool, BiosConfigurationUtilityTool>();
            services.AddTransient<IHPComTool, HPComTool>();
     
            services.AddTransient<IDeviceTool, DeviceTool>();
            services.AddTransient<IROIScanTool, ROIScanTool>();
            services.AddTransient<IIntelOptaneTool, IntelOptaneTool>();
            services.AddTransient<IHPOSImageInfoTool, HPOSImageInfoTool>();
            services.AddTransient<IBrowserTool, BrowserTool>();
            services.AddTransient<IMSInfoTool, MSInfoTool>();
            services.AddTransient<IServicesTool, ServicesTool>();
            services.AddTransient<ICrashdumpTool, CrashdumpTool>();
            services.AddTransient<IEventLogParserTool, EventLogParserTool>();
            services.AddTransient<IMSPowershellTool, MSPowershellTool>();
            services.AddTransient<IMSQFETool, MSQFETool>();
            services.AddTransient<IAudioDeviceTool, AudioDeviceTool>();
            services.AddTransient<IStorageDeviceTool, StorageDeviceTool>();
            services.AddTransient<ISFCTool, SFCTool>();            
            services.AddTransient<IWinSatTool, WinSatTool>();
            services.AddTransient<IDisplayPanelInfoTool, DisplayPanelInfoTool>();
            services.AddTransient<INetworkTool, NetworkTool>();
            services.AddTransient<IIntelAMTTool, IntelAMTTool>();
            services.AddTransient<ISureStartTools, SureStartTools>();
          
            services.AddTransient<IDockingStationDevicesTools, DockingStationDevicesTools>();
            services.AddTransient<IUnifiedCommunicationsTool, UnifiedCommunicationsTool>();
            services.AddTransient<ISMBiosTool, SMBiosTool>();
            services.AddTransient<ISecurityInfoTool, SecurityInfoTool>();
            services.AddTransient<IPowerInfoTool, PowerInfoTool>();
           
            services.AddTransient<IFanInformationTool, FanInformationTool>();           
            services.AddTransient<ITimeTool, TimeTool>();
            services.AddTransient<ICollectLogFileTool, CollectLogFileTool>();
            // Transient, so each resolution of IToolResult yields a new object instead of one
            // shared across tools and requests.
            services.AddTransient<IToolResult, ToolResult>();
            services.AddTransient<IUploadFile, UploadFile>();
            services.AddTransient<IThermalLogTool, ThermalLogTool>();
            services.AddTransient<IFirmwareTool, FirmwareTool>();
            // Registered by concrete type as a singleton, so the ThermalLogService injected into
            // ToolRuningCheck is the same instance in every request, and its state carries across
            // them.
            services.AddSingleton<Systems.Service.ThermalLogService>();
            services.AddSingleton<IToolHelpers, ToolHelpers>();
            services.AddTransient<IUSBDetailsTool, USBDetailsTool>();


        }
    }
}
