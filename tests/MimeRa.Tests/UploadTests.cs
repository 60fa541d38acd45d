/*
 * Tests for log upload, which save a batch through /SaveResult and then send it with /UploadLog to
 * an SFTP server. Upload depends on save having written the zip first. The zip's name is built
 * from the serial number given in the constructor and the batch id. The tests compare the stored
 * file byte for byte, and check the failure messages for a host key mismatch and for a wrong
 * password.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Renci.SshNet;

namespace MimeRa.Tests
{
    /// <summary>
    /// POST /UploadLog without UploadType "SharePoint" puts the batch's zip on the SFTP server
    /// sftp.upload.example:2222, here the local one that stubs/sftp/setup.sh starts (user mimera,
    /// password mimera-upload).
    /// </summary>
    public class UploadTests : ApiTest
    {
        private const string User = "mimera";
        private const string Password = "mimera-upload";

        public UploadTests()
        {
            // The IdentifyingNumber is the serial number that appears inside ZipName.
            Describe("wmi.json", """
                { "root\\cimv2": { "Win32_ComputerSystemProduct": [ { "IdentifyingNumber": "5CG6123XYZ" } ] } }
                """);
        }

        /// <summary>
        /// For example, batch id 42 gives "IDR_5CG6123XYZ_42.zip".
        /// </summary>
        private string ZipName => "IDR_5CG6123XYZ_" + BatchId + ".zip";

        /// <summary>
        /// Saves the batch, which writes its zip, and uploads it; gives the zip's path and the
        /// upload's answer.
        /// </summary>
        private async Task<(string, JsonElement)> SaveAndUpload(string password)
        {
            HttpResponseMessage saved = await Client().PostAsync("/SaveResult", null);
            Assert.True(saved.IsSuccessStatusCode);
            // The first entry of logFilePaths is taken as the zip that the upload sends.
            string zip = (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("logFilePaths")[0].GetString();
            HttpResponseMessage response = await Client().PostAsJsonAsync("/UploadLog", new { userId = User, password = password });
            Assert.True(response.IsSuccessStatusCode);
            return (zip, await response.Content.ReadFromJsonAsync<JsonElement>());
        }

        [Fact]
        public async Task UploadPutsTheBatchZipOnTheSftpServer()
        {
            (string zip, JsonElement result) = await SaveAndUpload(Password);

            // The server's message is passed as the assertion text, so a failed upload shows its
            // reason.
            Assert.True(result.GetProperty("status").GetBoolean(), result.GetProperty("message").GetString());
            Assert.Equal(ZipName, Path.GetFileName(zip));
            using SftpClient sftp = new SftpClient("sftp.upload.example", 2222, User, Password);
            sftp.Connect();
            try
            {
                using MemoryStream uploaded = new MemoryStream();
                // The file is fetched by bare name from the login's starting directory, where the
                // upload is expected to place it.
                sftp.DownloadFile(ZipName, uploaded);
                Assert.Equal(File.ReadAllBytes(zip), uploaded.ToArray());
            }
            finally
            {
                // Deleting in finally removes the uploaded file even when the byte comparison
                // fails, so a later run starts without it.
                sftp.DeleteFile(ZipName);
            }
        }

        [Fact]
        public async Task UploadToAServerWhoseKeyIsNotTheKnownOneIsRefused()
        {
            // The current HOME is kept so that the finally block can restore it for later tests.
            string home = Environment.GetEnvironmentVariable("HOME");
            Directory.CreateDirectory(Path.Combine(HostFolder, ".ssh"));
            // The entry uses the bracketed "[host]:port" form for a non-default port, and the key
            // it holds is meant not to match the server's.
            File.WriteAllText(Path.Combine(HostFolder, ".ssh", "known_hosts"),
                "[sftp.upload.example]:2222 ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIJEx+3D5Rh+fVQxS2TdeuJ2lEBtcVl0j/w0NmGDEOeSb\n");
            // With HOME set to HostFolder, the home directory contains the .ssh/known_hosts
            // written above.
            SetEnvironment("HOME", HostFolder);
            try
            {
                (string zip, JsonElement result) = await SaveAndUpload(Password);

                Assert.False(result.GetProperty("status").GetBoolean());
                Assert.Equal("Host key could not be verified.", result.GetProperty("message").GetString());
            }
            finally
            {
                SetEnvironment("HOME", home);
            }
        }

        [Fact]
        public async Task UploadWithAWrongPasswordReportsFailure()
        {
            (string zip, JsonElement result) = await SaveAndUpload("not-the-password");

            Assert.False(result.GetProperty("status").GetBoolean());
            // The wrong password is expected to produce a reply with status false carrying this
            // exact message, not a failed HTTP request.
            Assert.Equal("Permission denied (password).", result.GetProperty("message").GetString());
        }
    }
}
