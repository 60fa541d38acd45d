using System;
using System.IO;
using System.Management;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    /// <summary>
    /// Looks up consumer notebook system ids and their BIOS and video driver data.
    /// </summary>
    class ConsumerNB
    {
        #region Private Variables

        //temporary name for Combined 2009 - 2011 file for testing
        private static string sConsumerDataFileName = "Combined2009-2011.csv";

        /// <summary>
        /// Column positions within one comma-separated line of the consumer data file.
        /// </summary>
        private enum ConsData
        {
            SysIds      = 0,
            StreetName  = 1,
            VideoData   = 2,
            BiosData    = 3
        }

        #endregion //Private Variables

        /// <summary>
        /// Extracts the consumer data file from the embedded resources
        /// </summary>
        /// <returns>indication if the extraction succeeded</returns>
        private static bool UnpackConsumerData()
        {
            return Util.ExtractResourceWithFilename(sConsumerDataFileName);
        }

        /// <summary>
        /// Deletes the extracted consumer data file
        /// </summary>
        private static void CleanupConsumerData()
        {
            File.Delete(sConsumerDataFileName);
        }

        /// <summary>
        /// Searches the consumer data file for a line whose system ids contain sSysId
        /// </summary>
        /// <param name="sSysId">system id to look for</param>
        /// <param name="sResultsString">receives the matching line</param>
        /// <returns>true if a matching line was found</returns>
        public static bool FindConsumerSysId(string sSysId, ref string sResultsString)
        {
            bool isFound = false;
            string lineText = "";

            // The file is extracted on every call and deleted before returning, so callers never
            // keep it open.
            UnpackConsumerData();            

            StreamReader sr = new StreamReader(sConsumerDataFileName);

            while ((lineText = sr.ReadLine()) != null)
            {
                string[] subText = lineText.Split(',');

                // Substring match with the first match winning: a short id can match a line
                // listing a longer id, and an empty id matches the first line.
                if (subText[(int)ConsData.SysIds].Contains(sSysId))
                {
                    isFound = true;
                    sResultsString = lineText;
                    break;
                }
            }

            sr.Close();

            CleanupConsumerData();

            return isFound;
        }        

        /// <summary>
        /// Computes and returns a SP range based on the provided SPNumber
        /// </summary>
        /// <param name="sSoftpaqNumber">SP Number used for the range</param>
        /// <returns>sRangeString - a softpaq range based on the SP Number</returns>
        public static string ComputeSPRange(string sSoftpaqNumber)
        {
            String sRangeString = "";
            String tempSPString = sSoftpaqNumber.Trim();
            int iSPNumber, iValue, iLowRange, iHighRange;

            // Removes any leading mix of 's' and 'p', case-insensitively, before the number is
            // parsed.
            tempSPString = (tempSPString.ToLower()).TrimStart('s', 'p');
            iSPNumber = Convert.ToInt32(tempSPString);
            // Softpaqs are grouped in blocks of 500 within each thousand. For example, 54321 gives
            // sp54001-54500 and 54700 gives sp54501-55000.
            iValue = iSPNumber % 1000;
            if (iValue == 0)
                iValue = 1000;
            iLowRange = iSPNumber - iValue;
            if (iValue >= 501)
            {
                iLowRange = iLowRange + 501;
                iHighRange = iLowRange + 499;
            }
            else
            {
                iLowRange = iLowRange + 1;
                iHighRange = iLowRange + 499;
            }

            sRangeString = "sp" + Convert.ToString(iLowRange) + "-" + Convert.ToString(iHighRange);

            return sRangeString;
        }

        /// <summary>
        /// Formats the BIOS Version
        /// </summary>
        /// <param name="sResultsString">line of the consumer data file</param>
        /// <returns>BIOS version with its softpaq and download link</returns>
        public static string FormatBiosVer(string sResultsString)
        {
            String sBiosVer = "";
            string[] sArray;
            string[] sArray2;

            sArray = sResultsString.Split(',');
            // The BIOS column is "softpaq;version". It needs at least four columns and a ';', or
            // indexing throws.
            sArray2 = sArray[(int)ConsData.BiosData].Split(';');

            // For example, "sp12345;F.10" becomes "F.10 in sp12345", linked under the
            // sp12001-12500 folder.
            sBiosVer = sArray2[1] + " in " + sArray2[0] + " - Link: ftp://ftp.vendor.example/pub/softpaq/" + ComputeSPRange(sArray2[0]) + "/" + sArray2[0] + ".exe";

            return sBiosVer;
        }

        /// <summary>
        /// Collects the video drivers matching the current operating system and architecture
        /// and formats them with their softpaq and download link
        /// </summary>
        /// <param name="sResultsString">line of the consumer data file</param>
        /// <param name="sVideoDrivers">receives the formatted video drivers</param>
        public static void FormatVideoVer(string sResultsString, ref string[] sVideoDrivers)
        {
            string[] sArray1;
            string[] sArray2;
            int counter = 0;

            sArray1 = sResultsString.Split(',');
            // Video entries in the column are separated by ']'; each entry's leading " [" is
            // trimmed later.
            sArray2 = sArray1[(int)ConsData.VideoData].Split(']');

            for (int i = 0; i < sArray2.Length; i++)
            {
                // An unrecognized OS keeps this placeholder, so no entry matches.
                string szOS = "notfound";

                if (Program.gsOperatingSystem == "Win7")
                {
                    szOS = "Windows 7";
                }
                else if (Program.gsOperatingSystem == "Vista")
                {
                    szOS = "Vista";
                }
                else if (Program.gsOperatingSystem == "WinXP")
                {
                    szOS = "XP";
                }

                if (sArray2[i].Contains(szOS))
                {
                    // Architectures other than "32" and "64" match nothing.
                    if (Program.gsOSArchitecture == "32")
                    {
                        if (sArray2[i].Contains("32-bit"))
                        {
                            // The caller must size sVideoDrivers for every match, or this index
                            // throws.
                            sVideoDrivers[counter] = sArray2[i];
                            counter++;
                        }
                    }
                    else if (Program.gsOSArchitecture == "64")
                    {
                        if (sArray2[i].Contains("64-bit"))
                        {
                            sVideoDrivers[counter] = sArray2[i];
                            counter++;
                        }
                    }
                }
            }//End of outer FOR

            // Every non-null slot is reformatted, including any the caller filled before the call.
            for (int j = 0; j < sVideoDrivers.Length; j++)
            {
                if (sVideoDrivers[j] != null)
                {                   
                    sVideoDrivers[j] = sVideoDrivers[j].TrimStart(new char[] { ' ', '[' });
                    // Split into at most three parts: softpaq, one word, then the rest with its
                    // spaces intact.
                    string[] substrings = sVideoDrivers[j].Split(new char[] { ' ' }, 3);
                    sVideoDrivers[j] = substrings[2] + " in " + substrings[0] + " - Link: ftp://ftp.vendor.example/pub/softpaq/" + ComputeSPRange(substrings[0]) + "/" + substrings[0] + ".exe";
                }
            }
        }

    }//End of Class
}
