/*
 * Builds and starts the web host that serves the API controllers. Configured command-line settings
 * then choose between two modes. In unattended mode the program calls its own API through
 * ToolServices on the port it listens on, then stops. Otherwise it serves requests until shut
 * down. The static fields are process-wide facts that other classes read and set while a run is in
 * progress.
 */
using MimeRa.Configuration;
using MimeRa.Log;
using MimeRa.Systems.Utils;
using MimeRa.Utils;
using Swashbuckle.AspNetCore.SwaggerGen;


namespace MimeRa
{
    class Program
    {
        /// <summary>
        /// The results file and the facts that the older console classes at the root of this
        /// project write and read.
        /// </summary>
        public static string sFileResults = Path.Combine(AppContext.BaseDirectory, "Results.txt");
        public static string gsOperatingSystem = string.Empty;
        public static string gsOSArchitecture = Environment.Is64BitOperatingSystem ? "64" : "32";
        public static bool bIsWinXP = false;
        public static bool bUltraSlimDocDetected = false;
        public static bool isKitKat = false;
        public static bool isBadWorkstation = false;
        public static bool bEEP = false;
        /// <summary>
        /// This is a property, not a stored field, so the config setting is read again on every
        /// access.
        /// </summary>
        public static bool bLeaveRWE => Util.GetBoolConfigSetting("LEAVERWE");

        static void Main(string[] args)
        {

            var builder = WebApplication.CreateBuilder(args);

            builder.Services.AddCors();

            builder.Services.AddSingleton<MimeRa.Systems.Abstraction.IZipTaskQueue, ZipTaskQueue>();
            builder.Services.AddSingleton<ZipWorker>();
            // The hosted service is resolved from the ZipWorker singleton, so the background
            // worker and any class that injects ZipWorker share one instance.
            builder.Services.AddHostedService<ZipWorker>(
                provider => provider.GetRequiredService<ZipWorker>()
            );

            builder.Services.AddControllers();
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();
            builder.Services.AddScoped<MimeRa.Controllers.ToolRuningCheck>();

            builder.Services.InjectDependency(builder.Configuration);

            string logLevelString = builder.Configuration["Logging:LogLevel:Default"];
            // Enum.TryParse here is case-sensitive and also accepts numbers. "Warning" and "3"
            // both give Warning. A missing setting or "warning" falls back to Information.
            LogLevel minLogLevel = Enum.TryParse(logLevelString, out LogLevel level) ? level : LogLevel.Information;

            // Clearing first means IDLoggerProvider is the only log output.
            builder.Logging.ClearProviders();
            builder.Logging.AddProvider(new IDLoggerProvider(minLogLevel));

            // For WinExe compile platform only, get all paramters defined in command line. To get default value if passed parameter not in rule 
            CommandLineConfiguration.SetCommandLineConfiguration(args);

            var app = builder.Build();

            if (app.Environment.IsDevelopment())
            {
                app.UseSwagger();
                app.UseSwaggerUI();
            }
            app.UseCors(builder =>
            {
                builder.AllowAnyOrigin()
                       .AllowAnyMethod()
                       .AllowAnyHeader();
            });

            app.UseHttpsRedirection();

            app.UseAuthorization();

            app.MapControllers();

            if (Util.GetBoolConfigSetting("NOUI"))
            {
                // Unattended run: ToolServices drives this program's own API, then the program ends.
                app.Start();
                // Start returns once the server is listening, so its first URL is available.
                // ToolServices is then pointed at that URL's port on the same process.
                var toolServices = new ToolServices(new Uri(app.Urls.First()).Port);
                // The tools run and results are saved only when this free-space check returns
                // true. The following steps run in order, and each blocks until it finishes.
                if (toolServices.GetDriveFreeSpace().Result)
                {
                    string batchId = toolServices.GetBatchId();
                    toolServices.RunTools(batchId, args).Wait();
                    toolServices.SaveAdvanceSetting(batchId, Util.GetBoolConfigSetting("YESAGREE"), false).Wait();
                    toolServices.SaveResult(batchId).Wait();
                }
                app.StopAsync().Wait();
            }
            else
            {
                // Run blocks until the host shuts down.
                app.Run();
            }
        }
    }
}
