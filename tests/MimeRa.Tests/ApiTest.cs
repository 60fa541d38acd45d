using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MimeRa.Tests
{
    /// <summary>
    /// Runs the real program (Program.Main through WebApplicationFactory) against a host
    /// description that each test writes into its own temporary folder.
    /// </summary>
    public abstract class ApiTest : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        private static readonly WebApplicationFactory<Program> factory = Start();

        protected readonly string HostFolder = Directory.CreateTempSubdirectory("mimera-host-").FullName;
        protected readonly string BatchId = Guid.NewGuid().ToString("N");

        protected ApiTest()
        {
            SetEnvironment("WINDOWS_HOST", HostFolder);
        }

        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int NativeSetEnv(string name, string value, int overwrite);

        /// <summary>
        /// Sets a variable for managed code and for the native stand-ins, which read the C
        /// environment.
        /// </summary>
        protected static void SetEnvironment(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            NativeSetEnv(name, value, 1);
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "MimeRa.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        private static WebApplicationFactory<Program> Start()
        {
            string bin = Path.Combine(RepoRoot, "stubs", "windows", "bin");
            SetEnvironment("WINDOWS_STUBS_BIN", bin);
            SetEnvironment("PROCESSOR_ARCHITECTURE", "AMD64");
            SetEnvironment("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return new WebApplicationFactory<Program>();
        }

        /// <summary>
        /// Writes one file of the host description.
        /// </summary>
        protected void Describe(string fileName, string json)
        {
            File.WriteAllText(Path.Combine(HostFolder, fileName), json);
        }

        protected HttpClient Client()
        {
            HttpClient client = factory.CreateClient();
            client.DefaultRequestHeaders.Add("batchId", BatchId);
            return client;
        }

        protected async Task<JsonElement> GetJson(string route)
        {
            HttpResponseMessage response = await Client().GetAsync(route);
            Assert.True(response.IsSuccessStatusCode, route + ": " + response.StatusCode + " " + await response.Content.ReadAsStringAsync());
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        /// <summary>
        /// Runs a tool route and returns the text of its result.
        /// </summary>
        protected async Task<string> Run(string route)
        {
            JsonElement json = await GetJson(route);
            return json.GetProperty("result").GetString();
        }

        public virtual void Dispose()
        {
            Directory.Delete(HostFolder, true);
        }
    }
}
