/*
 * Writes the operating system's licensing details into a caller-supplied report stream by running
 * the Windows slmgr.vbs script under cscript twice: once plainly with /dlv and once with /dlv all.
 * Each run's console output is copied line by line into the stream. A failure to start or read the
 * script is written into the stream as a message and is not thrown.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Configuration; //added to access the config file info

namespace MimeRa
{
    class OSLicense
    {
        private static void RunSlMgr(StreamWriter sw, string sParm)
        {
            Process process = new Process();

            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "cscript.exe";
                // Builds " <SystemRoot>\System32\slmgr.VBS /dlv <sParm>"; an empty sParm only
                // leaves a trailing space, which gives the plain /dlv report.
                process.StartInfo.Arguments = " " + Environment.GetEnvironmentVariable("SystemRoot") + "\\System32\\slmgr.VBS" + " " + "/dlv" + " " + sParm;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();

                // Each line is prefixed with a space so it sits indented under the section header
                // written by DisplayOSLicense.
                do
                {
                    string output = process.StandardOutput.ReadLine();
                    sw.WriteLine(" " + output);
                }
                while (process.StandardOutput.EndOfStream == false);
                // All output is drained before waiting, so the child cannot block on a full
                // redirected pipe while this thread waits for it to exit.
                process.WaitForExit();
            }
            catch (Exception e)
            {
                sw.WriteLine(" SlMgr.vbs - " + e.Message);
            }
            finally
            {
                process.Dispose();
            }
        }

        public static void DisplayOSLicense(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing Operating System License, please wait... ");
            sw.WriteLine("");
            sw.WriteLine("[OS License - dlv]");
            sw.WriteLine("------------------");
            RunSlMgr(sw, "");

            // Flushing after the first run puts that section on disk before the second script
            // starts.
            sw.Flush();
            sw.WriteLine("[OS License - dlv all]");
            sw.WriteLine("----------------------");
            RunSlMgr(sw, "all");

            sw.Flush();

        }
    }
}
