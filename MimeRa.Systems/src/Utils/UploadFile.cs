/*
 * Uploads the zip archive that IArchive.GetZipArchivePath names for a batch, by SFTP, through the
 * SharePoint client object model, or by running an embedded helper executable. Each route returns
 * a (success, message) pair, turning exceptions caught in its try block into false plus the
 * exception message. The two SFTP methods run the same steps and accept the server only through
 * TrustKnownHostOnly. No method awaits anything, so each finishes its work synchronously before
 * its task is returned.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using Microsoft.SharePoint.Client;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using MimeRa.Systems.Abstraction;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Security;


namespace MimeRa.Systems.Utils
{
    public class UploadFile : IUploadFile
    {
		private readonly IArchive archive;
        private readonly ILogger<UploadFile> _logger;

        public UploadFile(IArchive archive,ILogger<UploadFile> logger)
        {
            this.archive = archive;
            _logger = logger;
        }

        /// <summary>
        /// Connection, host-key and file errors come back as (false, message), but a failure in
        /// GetZipArchivePath happens before the try and propagates to the caller.
        /// </summary>
        public async Task<(bool, string)> SFTPUpload(string username, string password, string batchId)
        {
            string sourceFilename = archive.GetZipArchivePath(batchId);

            using (SftpClient sftp = new SftpClient("sftp.upload.example",2222, username, password))
            {
                // Subscribed before Connect so the check runs during the handshake; when it leaves
                // CanTrust false, Connect throws and the catch reports it.
                sftp.HostKeyReceived += TrustKnownHostOnly;
                try
                {
                    sftp.Connect();

                    // FileMode.Open throws if the archive is missing. The remote path is only the
                    // file name, so it resolves against the login's starting directory on the
                    // server.
                    using var fileStream = new FileStream(sourceFilename, FileMode.Open);
                    sftp.UploadFile(fileStream, Path.GetFileName(sourceFilename));
                }
                catch (Exception e)
                {
                    return (false, e.Message);
                }
                finally
                {
                    sftp.Disconnect();
                }
            }
            return (true, "File Uploaded Successfully.");
        }

        /// <summary>
        /// Trusts the server only when the user's .ssh\known_hosts lists its key for the host, as
        /// "[host]:port" when the port is not 22, so credentials and logs go to no other server.
        /// </summary>
        private static void TrustKnownHostOnly(object sender, HostKeyEventArgs e)
        {
            ConnectionInfo server = ((BaseClient)sender).ConnectionInfo;
            // For example, host H on port 2222 must be listed as [H]:2222, the form OpenSSH
            // records for non-default ports.
            string host = server.Port == 22 ? server.Host : $"[{server.Host}]:{server.Port}";
            string knownHosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");
            // known_hosts stores the key blob as base64, so the received bytes are encoded the
            // same way for a literal string match.
            string key = Convert.ToBase64String(e.HostKey);
            // A line matches when its first field, split on commas, contains the host string
            // exactly and its third field equals the key. The key type field is not compared, and
            // hashed host entries never match. A missing file means no trust.
            e.CanTrust = System.IO.File.Exists(knownHosts) && System.IO.File.ReadLines(knownHosts)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Any(fields => fields.Length >= 3 && fields[0].Split(',').Contains(host) && fields[2] == key);
        }

        /// <summary>
        /// Adds a header asking the server not to answer with a forms-based sign-in; the catch
        /// rethrows unchanged.
        /// </summary>
        private static void clientContext_ExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            try
            {
                e.WebRequestExecutor.WebRequest.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// Adds the archive to a fixed document library folder with the client object model. Any
        /// exception, including a missing archive, is logged and returned as (false, message).
        /// </summary>
        public async Task<(bool, string)> SPUpload1(string userName, string password, string batchId)
        {
            try
            {
                string sourceFilename = archive.GetZipArchivePath(batchId);

                string siteUrl = "https://portal.example/";
                string folderUrl = "/Shared Documents/Detailed Logs Folder";
                using (var context = new ClientContext(siteUrl))
                {
                    Web web = context.Web;
                    context.Load(web,
                                w => w.Title);
                    // This first round trip loads only the web title, so an unreachable site or
                    // failed sign-in fails here before the file is read.
                    context.ExecuteQuery();


                    var folder = context.Web.GetFolderByServerRelativeUrl(folderUrl);
                    FileCreationInformation fI = new FileCreationInformation();
                    fI.Content = System.IO.File.ReadAllBytes(sourceFilename);
                    // Replaces a file of the same name already in the folder instead of failing.
                    fI.Overwrite = true;
                    var BatchFileName = Path.GetFileName(sourceFilename);
                    fI.Url = BatchFileName;
                    Microsoft.SharePoint.Client.File upload = folder.Files.Add(fI);
                    upload.ListItemAllFields.Update();
                    context.Load(upload);
                    // The file add and the list item update queued above are sent together in this
                    // second round trip.
                    context.ExecuteQuery();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Got error to upload file");
                return (false, e.Message);
            }
            return (true, "File Uploaded Successfully.");
        }

        /// <summary>
        /// Runs the embedded helper with the URL, user name, password and archive path, waits for
        /// it to exit, deletes the extracted executables, and maps the exit code to the result.
        /// </summary>
        public async Task<(bool, string)> SharePointUpload(string username, string password,string spURL,string batchId)
        {

            bool isFileUploadedOnSharePoint = false;
            
            try
            {
                string sourceFilename = archive.GetZipArchivePath(batchId);

                if (!Directory.Exists(dependencyPath))
                {
                    Directory.CreateDirectory(dependencyPath);
                }

                string manageEngineExePath = Path.Combine(dependencyPath, sSharePointExe);

                string manageEngineChromePath = Path.Combine(dependencyPath, "msedgedriver.exe");

                // Both executables are written into dependencyPath before the helper starts, so
                // the second one sits beside the helper in its working directory.
                Util.ExtractEmbeddedResource(string.Format("MimeRa.Systems.Utils.AutoUpload.{0}",sSharePointExe), manageEngineExePath);

                Util.ExtractEmbeddedResource("MimeRa.Systems.Utils.AutoUpload.msedgedriver.exe", manageEngineChromePath);

                using Process SharePointProcess = new Process();
                SharePointProcess.StartInfo.FileName = Path.Combine(dependencyPath, sSharePointExe);
                SharePointProcess.StartInfo.WorkingDirectory = dependencyPath;
                // ArgumentList passes each value as its own argument, quoting spaces as needed,
                // and a null becomes empty, so the helper still sees four arguments in this order.
                SharePointProcess.StartInfo.ArgumentList.Add(spURL ?? string.Empty);
                SharePointProcess.StartInfo.ArgumentList.Add(username ?? string.Empty);
                SharePointProcess.StartInfo.ArgumentList.Add(password ?? string.Empty);
                SharePointProcess.StartInfo.ArgumentList.Add(sourceFilename ?? string.Empty);
                SharePointProcess.StartInfo.UseShellExecute = false;
                SharePointProcess.StartInfo.CreateNoWindow = true;

                SharePointProcess.Start();

                // No timeout: this blocks the calling thread until the helper exits, however long
                // that takes.
                SharePointProcess.WaitForExit();

                // Clearing attributes first lets File.Delete remove a read-only copy; a failed
                // delete is only printed to the console and does not change the upload result.
                try
                {
                    if (System.IO.File.Exists(manageEngineExePath))
                    {
                        System.IO.File.SetAttributes(manageEngineExePath, FileAttributes.Normal);
                        System.IO.File.Delete(manageEngineExePath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                try
                {
                    if (System.IO.File.Exists(manageEngineChromePath))
                    {
                        System.IO.File.SetAttributes(manageEngineChromePath, FileAttributes.Normal);
                        System.IO.File.Delete(manageEngineChromePath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                // Only exit code -1 counts as failure here. The return below reports this flag to
                // the caller.
                if (SharePointProcess.ExitCode == -1)
                {
                    isFileUploadedOnSharePoint = false;
                }
                else
                {
                    isFileUploadedOnSharePoint = true;
                }

                

                return (isFileUploadedOnSharePoint, isFileUploadedOnSharePoint ? "File Uploaded Successfully." : "File Upload Failed.");




            }
            catch (Exception e)
            {
                _logger.LogError(e, "Got error to upload file");
                // Each assignment of the flag is followed directly by the return above, so it is
                // still false here. This path covers a missing archive, an exception during
                // extraction, or a helper that cannot start.
                return (isFileUploadedOnSharePoint, e.Message);
            }

        }


        /// <summary>
        /// Same SFTP steps as SFTPUpload, except that a failure is also written to the logger
        /// before (false, message) is returned.
        /// </summary>
        public async Task<(bool, string)> NetworkUpload(string username, string password,string batchId)
        {
            string sourceFilename = archive.GetZipArchivePath(batchId);
            using (SftpClient sftp = new SftpClient("sftp.upload.example",2222, username, password))
            {
                sftp.HostKeyReceived += TrustKnownHostOnly;
                try
                {
                    sftp.Connect();

                    using var fileStream = new FileStream(sourceFilename, FileMode.Open);
                    sftp.UploadFile(fileStream, Path.GetFileName(sourceFilename));
                }
                catch (Exception e)
                {
                    _logger.LogError(e,"UploadFile.NetworkUpload");
                    return (false, e.Message);
                }
                finally
                {
                    sftp.Disconnect();
                }
            }
            return (true, "File Uploaded Successfully.");
        }

        /// <summary>
        /// Folder under Util.ToolPath where the helper files are extracted and which serves as the
        /// helper's working directory.
        /// </summary>
        private static string dependencyPath = Path.Combine(Util.ToolPath, "AutoUpload");
        private static string sSharePointExe = "PythonHPSPI.exe";


















    }
}
