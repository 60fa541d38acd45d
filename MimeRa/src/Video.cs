using System;

namespace MimeRa
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Management;

    class Video
    {
        /// <summary>
        /// Writes the file version of atidemgx.dll from System32. Returns false, with no log line,
        /// when the file is absent.
        /// </summary>
        static bool CheckAtidemgxDll(StreamWriter sw)
        {
            bool isAtidemgxFound = false;

            // if not on system32 then need to look for it in syswow64, however Int etl will do the job locating for properly 64bit image
            String AtidemgxPath = Environment.GetEnvironmentVariable("SystemRoot") + "\\System32\\atidemgx.dll";

            // check if the file atidemgx.dll exists at the location specified above
            if (File.Exists(AtidemgxPath))
            {
                // adding this log-entry so that we can see that this function is executed from the commandline.
                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(AtidemgxPath);
                // FileVersion is null when the DLL has no version resource, and ToString then
                // throws.
                String myFileVersion = myFileVersionInfo.FileVersion.ToString();
                sw.WriteLine();
                sw.WriteLine(" ATIDEMGX.dll version = " + myFileVersion);
                isAtidemgxFound = true;
            }

            return isAtidemgxFound; //isAtidemgxFound = true if file exists;  isAtidemgxFound = false if atidemgx.d.
        }
        
        
        /// <summary>
        /// Presence of atidemgx.dll is used to tell the correct ATI driver from a wrong one that
        /// lacks it.
        /// </summary>
        public static bool CheckAti(StreamWriter sw)
        {
           bool ati;
            ati = false;

            // atidemx.dll must be checked first because some image builds are being built using a wrong driver
            // the wrong driver doesn't have the file atidemx.dll so with atidemgx is possible to verify this, hopefully
            // the next folks at build won't use this OE, hopefully
            // This problem was found with Chapman8ST

            // check if driver atidemgx.dll exists - 
            ati = CheckAtidemgxDll(sw);

            return ati;
        }
    }
}
