/*
 * Drives the external SDM tool. It locates the tool through registry keys, installs it with
 * msiexec from an embedded setup or an extracted softpaq, runs it in hidden report mode, and turns
 * the CSV report it leaves into sections appended to Program.sFileResults. Run removes any old
 * report first and switches the tool to HTTP when an FTP size query fails. Its RunResult tells the
 * caller whether a newer tool was downloaded, whether the report CSV is missing, or whether the
 * run succeeded. The summary methods share GetSDMResultsPath and classify each report line by its
 * first five characters. SummarizeSDMError reads the tool's log instead and maps status and error
 * lines to small return codes.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;
using System.Management;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Net;
using System.Configuration; //added to access the config file info
using System.Linq;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    class Sdm
    {
        /// <summary>
        /// Exit code that SSMExtract and msiexec must return for a step to count as successful.
        /// </summary>
        static int ERROR_SUCCESS = 0;
        public static Version CURRENT_SDM_VERSION = new Version("4.3.23.0");
        /// <summary>
        /// Outcome of Run: Exception is 0 and the remaining values follow as 1, 2 and 3.
        /// </summary>
        public enum RunResult
        {
            Exception = 0,
            NewVersionDownloaded,
            NoCSV,
            Success
        };

        /// <summary>
        /// First are deleted any files of a previous execution of SDM, because if any of these files are shown deleted for sure was due to an error
        /// </summary>
        public static void DeleteExistFiles()
        {
            // Run tests these same two paths after the tool exits, so leftovers from an earlier
            // run would make it report NewVersionDownloaded or Success for that old run.
            string strErroSDMCsv = @"C:\ProgramData\HP\HP SoftPaq Download Manager\SoftPaqReport.csv";
            string strRogueSDMFile = @"C:\ProgramData\HP\HP SoftPaq Download Manager\sp35546.exe";

            if (File.Exists(strErroSDMCsv) == true)
            {                
                   File.Delete(strErroSDMCsv);
            }

            if (File.Exists(strRogueSDMFile) == true)
            {                
                File.Delete(strRogueSDMFile);
            }
        }



        /// <summary>
        /// Tries four HKLM key paths in order, native and Wow6432Node under each of two company key
        /// names, and uses the first that opens. Its MainExe value becomes exePath. Returns true
        /// only when that file exists: exePath stays empty when no key opens and keeps the registry
        /// value when the file is missing. A missing MainExe value gives null, which File.Exists
        /// treats as absent. Exceptions are printed and give false.
        /// </summary>
        public static bool IsSDMInstalled(out string exePath)
        {
            exePath = string.Empty;

            try
            {
                string keyRootPath = @"SOFTWARE\Hewlett-Packard Company\HP SoftPaq Download Manager";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(keyRootPath);
                if (key == null)
                {
                    keyRootPath = @"SOFTWARE\Wow6432Node\Hewlett-Packard Company\HP SoftPaq Download Manager";
                    key = Registry.LocalMachine.OpenSubKey(keyRootPath);
                    if (key == null)
                    {
                        keyRootPath = @"SOFTWARE\HP Company\HP SoftPaq Download Manager";
                        key = Registry.LocalMachine.OpenSubKey(keyRootPath);
                        if (key == null)
                        {
                            keyRootPath = @"SOFTWARE\Wow6432Node\HP Company\HP SoftPaq Download Manager";
                            key = Registry.LocalMachine.OpenSubKey(keyRootPath);

                            if (key == null)
                            {
                                Console.WriteLine("SDM install key not found. SDM is not currently installed.");

                                return false;
                            }
                        }
                    }
                }

                exePath = (string)key.GetValue("MainExe");
                key.Close();

                if (File.Exists(exePath))
                {
                    return true;
                }
                else
                {
                    Console.WriteLine("SDM exe not found at \"{0}\".", exePath);
                }

                return false;
            }
            catch (Exception exc)
            {
                Console.WriteLine("Exception checking for SDM installation. Msg:{0}", exc.Message);

                return false;
            }
        }

        public static bool UnpackSetup()
        {
            // Passes through Util's result; DeleteSetup later removes a setup.msi from the working
            // directory.
            return Util.ExtractResourceWithFilename("setup.msi");
        }

        /// <summary>
        /// Extracts the embedded SSMExtract.exe and uses it to unpack the softpaq at sDstFolder
        /// into C:\swsetup\sp35546. It then installs the setup.msi found there. That softpaq path
        /// is the same file whose presence makes Run return NewVersionDownloaded. Returns true only
        /// when the extractor exits with 0 and Install succeeds; the finally cleanup runs on every
        /// path.
        /// </summary>
        public static bool ExtractAndRunSoftpaq()
        {

            string sDstFolder = @"C:\ProgramData\HP\HP SoftPaq Download Manager\sp35546.exe";

            if (Util.ExtractResourceWithFilename("SSMExtract.exe") == false)
                return false;

            // Process will force an exit of our application when OutPut redirection is set, so now we are using the 
            // Extract tool to extract the MSI into our desired folder

            Process process = new Process();
            try
            {
                if (!Directory.Exists(@"C:\swsetup\sp35546"))
                {
                    Directory.CreateDirectory(@"C:\swsetup\sp35546");
                }

                process.StartInfo.FileName = "SSMExtract.exe";
                // Produces: /e /l C:\swsetup\sp35546 "<softpaq path>"; the quotes keep the
                // space-containing ProgramData path as one argument.
                process.StartInfo.Arguments = string.Format(@"/e /l C:\swsetup\sp35546 ""{0}""", sDstFolder);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;

                Console.WriteLine(" Extracting SDM Softpaq... ");
                process.Start();
                process.WaitForExit();
                if (process.ExitCode != Sdm.ERROR_SUCCESS)
                {
                    Console.WriteLine(" Error extracting softpaq. SSMExtract return code {0}", process.ExitCode);
                    return false;
                }
                if (!Sdm.Install(@"C:\swsetup\sp35546\setup.msi"))
                {
                    Console.WriteLine(" Error running softpaq. sp35546.exe return code {0}", process.ExitCode);
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                Console.WriteLine("Exception extracting and running SoftPaq. Msg:{0}", exc.Message);
            }
            finally
            {
                // cleanup the extracted files
                if (File.Exists("SSMExtract.exe"))
                    File.Delete("SSMExtract.exe");
                if (File.Exists(@"C:\swsetup\sp35546\setup.msi"))
                    File.Delete(@"C:\swsetup\sp35546\setup.msi");
                // Folders are removed only when sp35546 has no files and swsetup has no
                // subdirectories, so content not created here is kept. Deleting sp35546 first lets
                // swsetup become empty in the same pass.
                if (Directory.Exists(@"C:\swsetup\sp35546") && Directory.GetFiles(@"C:\swsetup\sp35546").Length == 0)
                    Directory.Delete(@"C:\swsetup\sp35546");
                if (Directory.Exists(@"C:\swsetup") && Directory.GetDirectories(@"C:\swsetup").Length == 0)
                    Directory.Delete(@"C:\swsetup");
            }

            // Reached only after a caught exception, because the failure paths and the success
            // path all return inside the try.
            return false;
        }

        public static bool Install(string msiFileName)
        {
            Process process = new Process();
            try
            {
                process.StartInfo.FileName = @"msiexec.exe";
                process.StartInfo.Arguments = string.Format("/i \"{0}\" /qn", msiFileName);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;

                Console.WriteLine(" Installing HP Softpaq Download Manager, please wait... ");
                process.Start();
                process.WaitForExit();
                if (process.ExitCode != Sdm.ERROR_SUCCESS)
                {
                    Console.WriteLine(" Error running msiexec.exe to install SDM. msiexec.exe return code {0}", process.ExitCode);
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                Console.WriteLine("Exception installing SDM. Msg:{0}", exc.Message);
            }

            return false;
        }

        public static bool Uninstall(string installPath)
        {
            string uninstallString = string.Empty;
            if (Sdm.FindUninstallString(installPath, out uninstallString) == false)
                return false;

            return false;
        }

        /// <summary>
        /// Scans the uninstall subkeys under HKLM, native view first and then Wow6432Node. It looks
        /// for an InstallLocation equal to installLocation, ignoring case, and the first match's
        /// UninstallString is returned with true. Subkeys without a string InstallLocation compare
        /// against null and never match. A null installLocation throws inside the try and ends as
        /// false.
        /// </summary>
        private static bool FindUninstallString(string installLocation, out string uninstallString)
        {
            uninstallString = string.Empty;

            try
            {
                // First check 64-bit keys.
                string keyRootPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(keyRootPath);
                if (key != null)
                {
                    string[] productKeys = key.GetSubKeyNames();
                    foreach (string productKeyName in productKeys)
                    {
                        using RegistryKey productKey = key.OpenSubKey(productKeyName);
                        if (productKey != null)
                        {
                            string prodLocation = productKey.GetValue("InstallLocation") as string;

                            if (installLocation.Equals(prodLocation, StringComparison.InvariantCultureIgnoreCase))
                            {
                                uninstallString = productKey.GetValue("UninstallString") as string;
                                key.Close();
                                return true;
                            }
                        }
                    }
                    key.Close();
                }

                keyRootPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                key = Registry.LocalMachine.OpenSubKey(keyRootPath);
                if (key != null)
                {
                    string[] productKeys = key.GetSubKeyNames();
                    foreach (string productKeyName in productKeys)
                    {
                        using RegistryKey productKey = key.OpenSubKey(productKeyName);
                        if (productKey != null)
                        {
                            string prodLocation = productKey.GetValue("InstallLocation") as string;

                            if (installLocation.Equals(prodLocation, StringComparison.InvariantCultureIgnoreCase))
                            {
                                uninstallString = productKey.GetValue("UninstallString") as string;
                                key.Close();
                                return true;
                            }
                        }
                    }
                    key.Close();
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(" Error finding uninstall string. Msg:{0}", exc.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs msiexec /x with the product code quietly and waits; true only for exit code 0.
        /// </summary>
        private static bool UninstallProduct(string productCode)
        {
            Process process = new Process();
            try
            {
                process.StartInfo.FileName = @"msiexec.exe";
                process.StartInfo.Arguments = string.Format("/x {0} /qn", productCode);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;

                Console.WriteLine(" Uninstalling HP Softpaq Download Manager, please wait... ");
                process.Start();
                process.WaitForExit();
                if (process.ExitCode != Sdm.ERROR_SUCCESS)
                {
                    Console.WriteLine(" Error running msiexec.exe to uninstall SDM. msiexec.exe return code {0}", process.ExitCode);
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                Console.WriteLine("Exception installing SDM. Msg:{0}", exc.Message);
            }

            return false;
        }

        /// <summary>
        /// Starts the executable at installationLocation with /AUTOREPORT /RUNHIDDEN and waits for
        /// it. The outcome is then judged only by files left in ProgramData: the downloaded softpaq
        /// takes precedence as NewVersionDownloaded, then SoftPaqReport.csv gives Success, and
        /// otherwise NoCSV. Any exception, including one from starting or waiting on the process,
        /// gives RunResult.Exception.
        /// </summary>
        public static RunResult Run(string installationLocation)
        {
            Console.WriteLine(" Analyzing Installed SoftPaqs, please wait... ");
            // Removing the previous InstalledStatus.csv keeps SummarizeSDMResults and
            // CopySDMResults from reading a stale report. When none exists, GetSDMResultsPath
            // returns null and File.Exists(null) is false, so nothing is deleted.
            Sdm.DeleteSDMResults();
            Process process = new Process();
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = installationLocation;
                
                // if FTP site is not reachable, then run with the parameter to FORCEHTTP
                if (Sdm.IsFTPAvailable() == false)
                    process.StartInfo.Arguments = "/AUTOREPORT /RUNHIDDEN /FORCEHTTP";
                else
                    process.StartInfo.Arguments = "/AUTOREPORT /RUNHIDDEN";
                // if report as EEP then add the /EEP parameter
                if(Program.bEEP==true)
                {
                    // In EEP mode the cached ProductCatalog.xml is removed before the tool runs.
                    Sdm.DeleteSDMCatalog();
                    process.StartInfo.Arguments += " /eep /username:EEP_USERNAME_PLACEHOLDER /password:EEP_PASSWORD_PLACEHOLDER ";
                }

                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // WaitForInputIdle throws if the started program has no message loop, and the
                // catch below then turns that into RunResult.Exception.
                process.WaitForInputIdle();
                process.WaitForExit();
                
                // added this to work OK on late replies from SDM on March 26th 2015
                if (File.Exists(@"C:\ProgramData\HP\HP SoftPaq Download Manager\sp35546.exe") == true)
                {
                    return RunResult.NewVersionDownloaded;
                }
                else
                {
                    if (File.Exists(@"C:\ProgramData\HP\HP SoftPaq Download Manager\SoftPaqReport.csv") == false)
                    {
                        // SyncTool couldn't find a newer version to download
                        return RunResult.NoCSV;
                    }
                    else // returning success !!!
                    {
                        return RunResult.Success;
                    }
                   
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Exception running SDM. Msg:{0}", exc.Message);

                return RunResult.Exception;
            }
        }

        /// <summary>
        /// Deletes setup.msi and SSMExtract.exe from the working directory when present. It reaches
        /// true after both checks; a failing delete throws instead of returning false.
        /// </summary>
        public static bool DeleteSetup()
        {
            bool bDelete = false;

            // Clean up - is setup exists, delete it
            if (File.Exists(@"setup.msi") == true)
                File.Delete(@"setup.msi");

            // Clean up if SSMExtract exists, delete it
            if (File.Exists(@"SSMExtract.exe") == true)
                File.Delete(@"SSMExtract.exe");

            bDelete = true;
            return bDelete;
        }
        
        // test ftp connectivity
        public static bool IsFTPAvailable()
        {
            // Sends an anonymous FTP SIZE request for the softpaq with no proxy and a 10-second
            // timeout. Any response means true, and any exception means false.
            bool bFTP = false;
            // make sure FTP site is reachable before allowing a force HTTP option.
            string uri = "ftp://ftp.hp.com//pub//caps-softpaq//";
            string fileName = "sp35546.exe";
            WebRequest wr = FtpWebRequest.Create(new Uri(uri + fileName));
            wr.Credentials = new NetworkCredential("anonymous", "diagnostics@mail.example");
            ((FtpWebRequest)wr).Method = WebRequestMethods.Ftp.GetFileSize;
            wr.Proxy = null;

            FtpWebResponse ftpResp = null;
            wr.Timeout = 10000;

            try
            {
                ftpResp = (FtpWebResponse)wr.GetResponse();
                ftpResp.Close();
                bFTP = true;
            }
            catch (WebException)
            {
            }
            catch (Exception)
            {
            }

            return bFTP;
        }


        /// <summary>
        /// Takes the parent of HOMEPATH, so HOMEDRIVE "C:" with HOMEPATH "\Users\name" gives
        /// "C:\Users". It then reads the tool's log from "All Users\Application Data\..." if
        /// present, otherwise from "All Users\...". Returns 1 when neither log exists or no line
        /// matches. Otherwise the last matching line decides: 2 when the model is not matched, 3
        /// when a newer tool is available, 4 for a remote server error, and 5 for the 530
        /// not-logged-in error.
        /// </summary>
        public static int SummarizeSDMError()
        {
            // output the highlights of the SDM summary
            int iSummaryRc = 1;
            string strPath = null;
            String strHomeDrive = Environment.GetEnvironmentVariable("HOMEDRIVE");
            String strHomePath = Environment.GetEnvironmentVariable("HOMEPATH");
            int iFilter = strHomePath.LastIndexOf("\\");
            strHomePath = strHomePath.Substring(0, iFilter);
            String strPublicLog = strHomeDrive + strHomePath + "\\All Users\\HP\\HP Softpaq Download Manager\\SoftpaqDownloadManager.log";

            String strWin8Home = Environment.GetEnvironmentVariable("HOMEPATH");
            int iFilter8 = strWin8Home.LastIndexOf("\\");
            strWin8Home = strWin8Home.Substring(0, iFilter8);

            String strWin8Log = strHomeDrive + strWin8Home + "\\All Users\\Application Data\\HP\\HP Softpaq Download Manager\\SoftpaqDownloadManager.log";

            if (File.Exists(strWin8Log))
            {
                strPath = strWin8Log;
            }
            else if (File.Exists(strPublicLog))
            {
                strPath = strPublicLog;
            }
            else
            {
                iSummaryRc = 1;
                return iSummaryRc;
            }

            StreamReader file = new StreamReader(strPath);
            string strLine;
            int iIndex;
            while ((strLine = file.ReadLine()) != null)
            {
                // The tests use ">= 1" and "> 0", so a marker counts only after the start of the
                // line; a line beginning with "Status:" is ignored.
                iIndex = strLine.IndexOf("Status:");
                if (iIndex >= 1)
                {
                    iIndex = strLine.IndexOf("Status: This specific model could not be matched");
                    if (iIndex > 0)
                    {
                        iSummaryRc = 2;
                    }

                    iIndex = strLine.IndexOf("Status: Newer tool available on the web");
                    if (iIndex > 0)
                    {
                        iSummaryRc = 3;
                    }
                }

                iIndex = strLine.IndexOf("Error:");
                if (iIndex > 0)
                {
                    iIndex = strLine.IndexOf("System.Net.WebException: The remote server returned an error:");
                    if (iIndex > 0)
                    {
                        iSummaryRc = 4;
                    }
                    //System.Net.WebException: The remote server returned an error: (530) Not logged in.

                    iIndex = strLine.IndexOf("System.Net.WebException: The remote server returned an error: (530) Not logged in");
                    if (iIndex > 0)
                    {
                        iSummaryRc = 5;
                    }
                }

            }
            file.Close();
            return iSummaryRc;
        }

        /// <summary>
        /// Inserts "SP" right after the last comma, so "a,b,12345" becomes "a,b,SP12345". A line
        /// with no comma gets "SP" at the start, because LastIndexOf returns -1 and the index
        /// becomes 0.
        /// </summary>
        static void AddSpToSoftpaq(ref string sLine)
        {
            int iIndex = sLine.LastIndexOf(",") + 1;
            sLine = sLine.Insert(iIndex, "SP");
        }

        /// <summary>
        /// Returns true, meaning the summary drops the line, when it mentions any term in the first
        /// list. Any term in the second list overrides that and keeps it; for example, a line with
        /// both "Utility - Tools" and "BIOS Update" is kept.
        /// </summary>
        static bool FilterSummaryLine(string sLine)
        {
            bool bFilter = false;

            // filter list that is used to verify if the OS is valid
            if (sLine.Contains("ProtectTools") || sLine.Contains("Software - Multimedia") || sLine.Contains("Software - Solutions")
                  || sLine.Contains("Utility - Tools") || sLine.Contains("McAfee") || sLine.Contains("Roxio")
                   )
            {
                bFilter = true;
            }

            // Excepciones -> exclusion list to override the previous retrieved OSs
            if (sLine.Contains("Driver") || sLine.Contains("Intel") || sLine.Contains("NVIDIA") || sLine.Contains("AMD") 
                || sLine.Contains("3D DriveGuard") || sLine.Contains("HP Power") || sLine.Contains("HP Software Framework")
                || sLine.Contains("System BIOS") || sLine.Contains("BIOS Update") || sLine.Contains("Critical")
                ||sLine.Contains("HP Wireless Assistant"))
                
            {
                bFilter = false; //override the OS in the Filter list
            }
            return bFilter;
        }

        private static void DeleteSDMResults()
        {
            string sSummaryFilePath = Sdm.GetSDMResultsPath();

            if ((File.Exists(sSummaryFilePath)) == true)
            {
                File.Delete(sSummaryFilePath);
            }
        }

        /// <summary>
        /// Returns false without writing when GetSDMResultsPath finds no report or the report is
        /// empty. Otherwise it appends a [Summary] section and returns true. Status lines are
        /// copied with a separator. Download, manual, newer and not-installed lines get "SP" added
        /// unless FilterSummaryLine drops them, and every other kind of line is omitted.
        /// </summary>
        public static bool SummarizeSDMResults()
        {            
            bool bWriteLine = false;
            string sSummaryFilePath = Sdm.GetSDMResultsPath();
            if (File.Exists(sSummaryFilePath))
            {
                FileInfo fi = new FileInfo(sSummaryFilePath);
                if (fi.Length == 0)
                    return bWriteLine;
            }
            else
                return bWriteLine;
            

            String sFile = Program.sFileResults;
            StreamWriter file = File.AppendText(sFile);

            file.WriteLine("[Summary]");
            file.WriteLine("---------");
            file.WriteLine("Update to the following newer versions of the following deliverables:");
            file.WriteLine("---------------------------------------------------------------------");            

            StreamReader fileSDM = new StreamReader(sSummaryFilePath);
            string strLineSDM;
            String prefixCompareActual = null;
            String prefixComparePrevious = null;
            while ((strLineSDM = fileSDM.ReadLine()) != null)
            {
                // Lines are classified by their first five characters, so a line beginning
                // "Status" gives "Statu".
                prefixCompareActual = strLineSDM.Substring(0, 5);

                if (prefixCompareActual != prefixComparePrevious)
                {
                    // A blank line is written only when the kind changes to Newer, Not i or Manua;
                    // a change to Downl or Statu adds no gap.
                    if (prefixCompareActual == "Newer" || prefixCompareActual == "Not i" || prefixCompareActual == "Manua")
                    {
                        file.WriteLine("");
                    }
                }

                switch (prefixCompareActual)
                {
                    case "Statu":
                        file.WriteLine(strLineSDM);
                        file.WriteLine("-----------------------------------------------------------------------");
                        break;
                    case "Downl":
                    case "Manua":
                    case "Newer":
                    case "Not i":
                        if (FilterSummaryLine(strLineSDM) == false)
                        {
                            AddSpToSoftpaq(ref strLineSDM);  // Adding SP to INstalledStatus.
                            file.WriteLine(strLineSDM);
                        }
                        break;
                }
                prefixComparePrevious = prefixCompareActual;
            }
            fileSDM.Close();
            bWriteLine = true;
            file.WriteLine("");
            file.WriteLine("End of Summary");
            file.WriteLine("");

            file.Flush();
            file.Close();
            
            return bWriteLine;
        }

        /// <summary>
        /// Prefers InstalledStatus.csv in %TEMP% and falls back to
        /// %USERPROFILE%\AppData\Local\Temp. Returns null when neither exists, which each caller
        /// must handle.
        /// </summary>
        private static string GetSDMResultsPath()
        {
            string sUserProfile;
            string sSummaryFilePath;
            string sResultsFilePath;
            string sCSVFile = null;
            string sTmpPath;

            sUserProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            sSummaryFilePath = sUserProfile + "\\AppData\\Local\\Temp\\" + "InstalledStatus.csv";


            // looks the temp folder to access on Windows 8 
            sTmpPath = Environment.GetEnvironmentVariable("TEMP");
            sResultsFilePath = sTmpPath + "\\" + "InstalledStatus.csv";
            if (File.Exists(sResultsFilePath))
            {
                sCSVFile = sResultsFilePath;
            }
            else
            {
                if (File.Exists(sSummaryFilePath))
                {
                    sCSVFile = sSummaryFilePath;
                }
            }


            return sCSVFile;
        }

        /// <summary>
        /// Prefers ProductCatalog.xml under %ALLUSERSPROFILE%\Application Data and falls back to
        /// %HOMEDRIVE%\Users\All Users. Returns null when neither exists, and DeleteSDMCatalog then
        /// deletes nothing.
        /// </summary>
        private static string GetSDMCatalogPath()
        {
            string sHomeDrive;
            string sUserProfile;
            string sCatalogFilePath;
            string sAppDataCatalogPath;
            string sCatalogFile = null;
            string sRelativePathWin8ToCatalog = @"\HP\HP SoftPaq Download Manager\ProductCatalog.xml";

            sHomeDrive = Environment.GetEnvironmentVariable("HOMEDRIVE");
            sCatalogFilePath = sHomeDrive + @"\Users\All Users" + sRelativePathWin8ToCatalog;

            // looks the Application Data for Catalog
            sUserProfile = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
            sAppDataCatalogPath = sUserProfile + @"\Application Data" + sRelativePathWin8ToCatalog;
            if (File.Exists(sAppDataCatalogPath))
            {
                sCatalogFile = sAppDataCatalogPath;
            }
            else
            {
                if (File.Exists(sCatalogFilePath))
                {
                    sCatalogFile = sCatalogFilePath;
                }
            }
            return sCatalogFile;
        }

        private static void DeleteSDMCatalog()
        {
            string sCatalogFilePath = Sdm.GetSDMCatalogPath();

            if ((File.Exists(sCatalogFilePath)) == true)
            {
                File.Delete(sCatalogFilePath);
            }
        }

        /// <summary>
        /// Copies the whole report. Returns false when GetSDMResultsPath finds no report.
        /// </summary>
        public static bool CopySDMResults()
        {
            // Unlike SummarizeSDMResults, every line is copied unfiltered under a [SoftPaq
            // Information] header. "SP" is inserted in all lines except those starting with
            // "Statu".
            bool bWriteLine = false;
            string sSummaryFilePath = Sdm.GetSDMResultsPath();
            if (sSummaryFilePath == null)
                return bWriteLine;
            FileInfo fi = new FileInfo(sSummaryFilePath);
            if (fi.Length == 0)
                return bWriteLine;

            String sFile = Program.sFileResults;
            StreamWriter file = File.AppendText(sFile);
            file.WriteLine("[SoftPaq Information]");
            file.WriteLine("---------------------");

            StreamReader fileSDM = new StreamReader(sSummaryFilePath);
            string strLineSDM;
            String prefixCompareActual = null;
            String prefixComparePrevious = null;
            while ((strLineSDM = fileSDM.ReadLine()) != null)
            {
                prefixCompareActual = strLineSDM.Substring(0, 5);

                // prefixComparePrevious starts null, so the first line is always preceded by a
                // blank line, as is every later change of five-character prefix.
                if (prefixCompareActual != prefixComparePrevious)
                {
                    file.WriteLine("");
                }
                if (prefixCompareActual.Equals("Statu") == false)
                    Sdm.AddSpToSoftpaq(ref strLineSDM);
                file.WriteLine(strLineSDM);
                if (prefixCompareActual.Equals("Statu") == true)
                {
                    file.WriteLine("-----------------------------------------------------------------------");
                }
                prefixComparePrevious = prefixCompareActual;
            }

            fileSDM.Close();
            bWriteLine = true;

            file.WriteLine("");
            file.WriteLine("");
            file.Flush();
            file.Close();

            return bWriteLine;
        }
    }
}
