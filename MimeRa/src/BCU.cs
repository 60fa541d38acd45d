/*
 * Extracts an embedded configuration utility chosen by OS architecture, runs it with "/GetConfig
 * /Advanced", and appends its standard output under a section header to the shared results file
 * named by Program.sFileResults. The steps must run in order: extraction, then starting the
 * process by its bare file name, then deleting the file. Program.gsOSArchitecture picks the file
 * name. Program.sFileResults receives the section. Failures while running the tool are written
 * into the section rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    /// <summary>
    /// Provides helper methods and values for working with BCU.
    /// </summary>
    class Bcu
    {
        /// <summary>
        /// Runs the BCU.
        /// </summary>
        /// <returns>Always returns false</returns>
        public static bool RunBcu()
        {
            bool bFound = false;

            // The 32-bit name is the default, so any architecture value other than "64", including
            // an unset or unexpected one, runs the 32-bit utility.
            string sTargetbiosConfigUtilityFilename = "BiosConfigUtility.exe";
            if (Program.gsOSArchitecture == "32")
            {
                //32 bit Operating System
                sTargetbiosConfigUtilityFilename = "BiosConfigUtility.exe";
            }
            else if (Program.gsOSArchitecture == "64")
            {
                //64 bit Operating System
                sTargetbiosConfigUtilityFilename = "BiosConfigUtility64.exe";
            }

            //extract BCU
            UnpackBcu(sTargetbiosConfigUtilityFilename);
            
            Console.WriteLine(" Analyzing BIOS Config Utility, please wait... ");

            Process process = new Process();
            // File.AppendText creates the results file if it is missing. It keeps text from
            // earlier sections, and the finally block closes it on every path.
            StreamWriter writer = File.AppendText(Program.sFileResults);

            writer.WriteLine("[BiosConfigUtility]");
            writer.WriteLine("-------------------");

            try
            {
                // UseShellExecute must be false for RedirectStandardOutput to be allowed;
                // otherwise Start throws InvalidOperationException.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = sTargetbiosConfigUtilityFilename;
                process.StartInfo.Arguments = "/GetConfig /Advanced";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();

                // The do-while reads one line before testing EndOfStream. If the tool prints
                // nothing, ReadLine returns null and an empty line is written.
                do
                {
                    string sOutput = process.StandardOutput.ReadLine();
                    writer.WriteLine(sOutput);
                }
                while (!process.StandardOutput.EndOfStream);

                // WaitForExit comes after the output is drained, so the child is not left blocked
                // on a full output pipe while this process waits.
                process.WaitForExit();
                writer.WriteLine();
            }
            catch (Exception ex)
            {
                // A missing or failed executable, for example a Win32Exception from Start, ends up
                // here as a line in the section instead of stopping the run.
                writer.WriteLine(" Bcu problem - " + ex.Message);
            }
            finally
            {
                writer.Flush();
                writer.Close();
                process.Dispose();
            }

            //cleanup BCU tool
            File.Delete(sTargetbiosConfigUtilityFilename);
            
            return bFound;
        }

        /// <summary>
        /// Unpacks the BCU.exe that is emebbed within Util.exe
        /// </summary>
        /// <returns>Returns indication if this function completed successfully</returns>
        private static bool UnpackBcu(string biosConfigUtilityFilename)
        {
            // Returns the extraction result. RunBcu does not check it, so a failed extraction
            // shows up as the Start error logged in the catch block.
            return Util.ExtractResourceWithFilename(biosConfigUtilityFilename);
        }        
    }
}
