/*
 * Downloads one URL to a local file with WebClient and sends the stored username and password as
 * network credentials. Callers set URL and FilePath through the constructor or the properties
 * before calling Run. Run makes up to four attempts, waiting three seconds between them. After the
 * last failure it only writes the exception message to the console, so the caller gets no
 * exception for a failed download.
 */
using System;
using System.Net;
using System.Threading;

namespace MimeRa.Systems.Utils
{
    public class WebDownloader
    {
        private int timeout;

        protected string url = string.Empty;
        protected string filePath = string.Empty;
        protected string username = "";
        protected string password = "";

        public WebDownloader()
        {
            timeout = 60000;
        }

        public WebDownloader(string url, string filepath, string username = "", string password = "")
        {
            this.url = url;
            this.filePath = filepath;
            this.username = username;
            this.password = password;
            timeout = 60000;
        }

        public string URL
        {
            get { return this.url; }
            set { this.url = value; }
        }

        public string FilePath
        {
            get { return this.filePath; }
            set { this.filePath = value; }
        }

        public string Username
        {
            get { return this.username; }
            set { this.username = value; }
        }

        public string Password
        {
            get { return this.password; }
            set { this.password = value; }
        }

        public void Run()
        {
            using (WebClient webDL = new WebClient())
            {
                webDL.Credentials = new NetworkCredential(username, password);
                // An invalid url throws here, outside the retry loop, so this error does reach the
                // caller.
                Uri uri = new Uri(url);
                // ServicePointManager is static, so this protocol choice applies to later
                // connections across the whole process, not just this download.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // i runs from 1 to 4, which gives four attempts in all.
                for (int i = 1; i < 5; i++)
                {
                    try
                    {
                        webDL.DownloadFile(uri, filePath);
                        break;
                    }
                    catch (Exception e)
                    {
                        // After attempts 1 to 3 the error is dropped and the download is retried
                        // after 3 seconds. On attempt 4 the message is printed and the loop ends.
                        if (i < 4)
                        {
                            Thread.Sleep(3000);
                            continue;
                        }
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }
    }
} 
