/*
 * Downloads a replacement executable and a readme that carries the latest version number over
 * HTTPS, with up to three attempts each. The fields username, password and filePath come from the
 * WebDownloader base, and the static fields hold the remote addresses and local file names.
 * downloadIDR saves the executable as NEWMimeRa.exe under filePath and forwards progress through
 * ProgEvent. getWebVersionDigits saves the readme to a temporary file, reads the version after the
 * "Latest Version" marker, splits it into integers and deletes the file. Both methods set the
 * process-wide ServicePointManager.SecurityProtocol to TLS 1.2 or 1.3 before connecting.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using MimeRa.Utils;
using MimeRa.Systems.Utils;

namespace MimeRa.Utils
{
    public class IdrDownloader : WebDownloader
    {
        /// <summary>
        /// Raised from ProgressChanged with the WebClient as sender, so subscribers receive the raw
        /// progress arguments of the executable download.
        /// </summary>
        public event DownloadProgressChangedEventHandler ProgEvent;

        public static string HTTP_EXE_URL = "https://downloads.vendor.example/pub/idr/MimeRa5/MimeRa.exe";
        public static string HTTP_README_URL = "https://downloads.vendor.example/pub/idr/MimeRa5/ReadMe.txt";
        public static string TARGET_FILE = "MimeRa.exe";

        public static string VERSION_MAJOR = "MimeRa_5";
        public static string VERSION_EXTENSION = ".zip";
        public static string README_NAME = "ReadMeTEMP.txt";
        public static string NEW_EXE_NAME = "NEWMimeRa.exe";
        /// <summary>
        /// Static, so it is shared by all instances. Each getWebVersionDigits call resets it to
        /// empty and fills it only when the marker line is found.
        /// </summary>
        public static string versionString = "";

        private string newIdrVersion = string.Empty;
        private static int MAX_ATTEMPTS = 3;

        /// <summary>
        /// The default credentials are passed through the base class and later handed to the
        /// WebClient by downloadIDR.
        /// </summary>
        public IdrDownloader(string url, string filepath, string username = "anonymous", string password = "MimeRa@vendor.example")
            : base(url, filepath, username, password)
        { }

        #region Download New IdrExe from FTP

        /// <summary>
        /// Downloads new Idr.exe from FTP Website to user-specified location
        /// </summary>
        /// <returns>Entire file path to newly downloaded Idr.exe</returns>
        public string downloadIDR()
        {
            var client   = new WebClient();
            var progress = new DownloadProgressChangedEventHandler(ProgressChanged);
            client.DownloadProgressChanged += progress;
            client.Credentials      = new NetworkCredential(username, password);
            var uri                 = new Uri(HTTP_EXE_URL);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            string resourceFilePath = Path.Combine(filePath, NEW_EXE_NAME);

            // A faulted download makes Wait throw, which leads to a three-second pause and another
            // attempt; after the last attempt the message is printed. On a timeout the transfer is
            // cancelled and awaited, with its cancellation swallowed, and the next attempt starts
            // without pausing.
            for (int attempt = 1; attempt <= MAX_ATTEMPTS; attempt++)
            {
                try
                {
                    var download = TryDownload(client, uri, resourceFilePath);
                    // Waits up to ten minutes (600,000 ms). Success needs both a completed task
                    // and the file on disk.
                    if (download.Wait(600_000) &&
                        File.Exists(resourceFilePath))
                    {
                        client.DownloadProgressChanged -= progress;
                        return resourceFilePath;
                    }
                    if (!download.IsCompleted)
                    {
                        client.CancelAsync();
                        try { download.Wait(); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    if (attempt < MAX_ATTEMPTS) { Thread.Sleep(3000); continue; }
                    Console.WriteLine(ex.Message);
                }
            }

            // An empty string tells the caller that no attempt produced the file.
            try { client.DownloadProgressChanged -= progress; } catch { }
            return string.Empty;
        }

        /// <summary>
        /// Exposes the download as a Task that downloadIDR can block on with a timeout.
        /// ConfigureAwait(false) keeps the continuation off any captured context, so that blocking
        /// Wait cannot deadlock on it.
        /// </summary>
        private async System.Threading.Tasks.Task TryDownload(WebClient client, Uri uri, string resourceFilePath)
        {
            await client.DownloadFileTaskAsync(uri, resourceFilePath).ConfigureAwait(false);
        }
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (ProgEvent != null)
            {
                ProgEvent(sender, e);
            }
        }

        /// <summary>
        /// Fetches the latest ReadMe from the FTP Server, extracts the latest version number from it, and returns said version number as an int array
        ///   Each element of the returned int array contains a seperate segement of the version number (between the decimals)
        /// </summary>
        public int[] getWebVersionDigits()
        {
            // Returns null when the readme cannot be downloaded after three attempts, when a
            // version segment is not an integer, or when reading throws. A successful download
            // breaks out of the retry loop at once.
            var  client       = new WebClient();
            var  fileUri      = new Uri(HTTP_README_URL);
            string tempFilepath = Path.Combine(filePath, README_NAME);

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            for (int attempt = 1; attempt <= MAX_ATTEMPTS; attempt++)
            {
                try { client.DownloadFile(fileUri, tempFilepath); break; }
                catch (Exception ex)
                {
                    if (attempt < MAX_ATTEMPTS) { Thread.Sleep(3000); continue; }
                    Console.WriteLine(string.Format("Failed to download ReadMe.txt from {0}. Exception displayed below:\n", HTTP_README_URL));
                    Console.WriteLine(ex.Message);
                    Console.WriteLine();
                    return null;
                }
            }

            StreamReader reader = null;
            try
            {
                versionString    = "";
                reader           = new StreamReader(tempFilepath);
                string       line;
                int          maxLines = 100;
                // Searches only the first 100 lines. On the line containing "Latest Version" the
                // text is split on single spaces and the token after "Version" is taken; for
                // "Latest Version 5.2.1" that is "5.2.1".
                for (int lines = 0; lines < maxLines; lines++)
                {
                    line = reader.ReadLine();
                    if (line.Contains("Latest Version"))
                    {
                        string[] tokens = line.Split(' ');
                        for (int i = 0; i < tokens.Length; i++)
                        {
                            if (tokens[i] == "Version")
                            {
                                versionString = tokens[i + 1];
                                break;
                            }
                        }
                        break;
                    }
                }

                // "5.2.1" becomes {5, 2, 1}. If versionString stayed empty, Split yields one empty
                // token, TryParse fails and null is returned.
                string[] versionStringTokens = versionString.Split('.');
                int[] versions = new int[versionStringTokens.Length];
                for (int i = 0; i < versionStringTokens.Length; i++)
                {
                    int temp;
                    if (int.TryParse(versionStringTokens[i], out temp))
                    {
                        versions[i] = temp;
                    }
                    else
                    {
                        Console.WriteLine("Unable to parse web version digits. Update not completed.");
                        return null;
                    }
                }
                return versions;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
            finally
            {
                // Runs on every exit from the try block, including the returns inside it, so the
                // reader is closed before deletion starts. The delete is tried up to five times
                // with no pause between tries, and each failure is printed.
                if (reader != null)
                {
                    reader.Close();
                }

                //Delete ReadmeTemp.txt file if exists in directory
                int     count    = 0;
                string  tempFile = tempFilepath;
                while (true)
                {
                    try
                    {
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Couldn't delete ReadMeTEMP.txt -- See exception message below:\n");
                        Console.WriteLine(ex.Message);
                        if (++count < 5)
                        {
                            continue;
                        }
                        break;
                    }
                }
            }
        }
        #endregion
    }
}
