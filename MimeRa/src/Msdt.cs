/*
 * Extracts an embedded executable chosen by its resource name, runs it in a visible window until
 * it exits, then deletes it. A start-time header is written to the results file first. DisplayMsdt
 * fixes that order, and sMsdtFileName carries the chosen file name between the methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    class Msdt
    {
        /// <summary>
        /// Stays empty if no resource matches. Process.Start then throws in RunMsdt, and the
        /// message is logged.
        /// </summary>
        static string sMsdtFileName = "";

        public static bool UnpackMsdt()
        {
            bool bRet = false;
			Assembly assembly = Assembly.GetExecutingAssembly();
			string[] resString = assembly.GetManifestResourceNames();

			foreach (String res in resString) 
            {
				// Every matching resource is extracted, but only the last one's name is kept for
				// running and deleting. That name is the resource name with its first 11
				// characters removed.
				if (res.EndsWith(".Run.exe") && res.Contains("SDP.")) 
                {					
					String s = res;

					sMsdtFileName = s.Remove(0,11);
					Util.ExtractEmbeddedResource(res, sMsdtFileName);
				}
			}
			// Returns true whenever the loop completes, whether or not anything matched.
			bRet = true; // assume good
            return bRet;
        }
        
        ////////////////////////////////////////////////////////////////////////////////////////////
        private static void RunMsdt(StreamWriter sw)
        {
            Process msdtProc = new Process();
            
            try
            {
                msdtProc.StartInfo.UseShellExecute = false;
                msdtProc.StartInfo.FileName = sMsdtFileName;
                msdtProc.StartInfo.Arguments = "";
                msdtProc.StartInfo.CreateNoWindow = false;
                msdtProc.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                msdtProc.StartInfo.RedirectStandardOutput = false;
                msdtProc.Start();

                // Waits with no time limit for the tool to close.
                msdtProc.WaitForExit();
            }
            catch (System.Exception e)
            {
                sw.WriteLine(" Msdt problem - " + e.Message);
            }
            finally
            {
                msdtProc.Dispose();
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////
        private static void SetupForMsdt()
        {
            UnpackMsdt();
        }

        ////////////////////////////////////////////////////////////////////////////////////////////
        private static void CleanupAfterMsdt()
        {
					// With an empty file name, the combined path is the assembly directory itself.
					// File.Exists reports false for a directory, so nothing is deleted.
					string of = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), sMsdtFileName);

         if (File.Exists(of))
            {
                File.Delete(of);
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////
        public static void DisplayMsdt()
        {
            Console.WriteLine(" Running MSDT Utility, please wait... ");

		StreamWriter sw = File.AppendText(Program.sFileResults);
            
		    sw.WriteLine("[MSDT]");
		    sw.WriteLine("------");
		    DateTime dt = DateTime.Now;
		    // Flushed before the tool starts, so the header and start time are already on disk
		    // while the tool runs.
		    sw.WriteLine(" MSDT start time = {0:F}", dt);
		    sw.Flush();
            SetupForMsdt();
            RunMsdt(sw);
            CleanupAfterMsdt();
            sw.WriteLine();
            sw.Flush();
            sw.Close();
        }
    }
}
