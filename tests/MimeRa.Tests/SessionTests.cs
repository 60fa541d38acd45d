using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using MimeRa.Systems.Utils;

namespace MimeRa.Tests
{
    public class SessionTests : ApiTest
    {
        [Fact]
        public async Task ApiVersionAnswersTheAssemblyVersion()
        {
            string version = (await GetJson("/APIVersion")).GetProperty("result").GetString();
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), version);
        }

        [Fact]
        public async Task AdvanceSettingStoresSwitchesAndCollectionType()
        {
            var setting = new { advanceSetting = "skiphpcheck,DC", collectionType = "Recommended", userNotes = "fan noise", licenseChecked = true };
            HttpResponseMessage response = await Client().PostAsJsonAsync("/AdvanceSetting", setting);
            try
            {
                Assert.True(response.IsSuccessStatusCode);
                Assert.True(Util.GetBoolConfigSetting("SKIPHPCHECK"));
                Assert.True(Util.GetBoolConfigSetting("DC"));
                Assert.Equal("Recommended", Util.GetStringConfigSetting("COLLECTION_TYPE"));
                Assert.Equal("fan noise", Util.GetStringConfigSetting("UserNotes"));
            }
            finally
            {
                Util.SetBoolConfigSetting("SKIPHPCHECK", false);
                Util.SetBoolConfigSetting("DC", false);
            }
        }

        [Fact]
        public async Task DriveFreeSpaceCountsTheDescribedMinidumps()
        {
            string dumps = Directory.CreateDirectory(Path.Combine(HostFolder, "Minidump")).FullName;
            File.WriteAllBytes(Path.Combine(dumps, "one.dmp"), new byte[4 * 1024 * 1024]);
            Describe("registry.json", JsonSerializer.Serialize(new Dictionary<string, object>
            {
                [@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl"] = new Dictionary<string, object> { ["MinidumpDir"] = dumps }
            }));

            JsonElement json = await GetJson("/AdvanceSetting/GetDriveFreeSpace");

            Assert.True(json.GetProperty("freeSpace").GetDouble() > 0);
            Assert.True(json.GetProperty("zipFilesTotalSize").GetDouble() > 0);
        }
    }
}
