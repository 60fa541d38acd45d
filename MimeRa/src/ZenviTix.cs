/*
 * Extracts a fixed set of embedded files into the working directory and runs one of them with
 * "/getinfo", copying its output into the results file, then deletes the files. DisplayZenviTix
 * sets this order. It runs the tool and the cleanup only when setup reports that at least one
 * extraction succeeded. The static names serve both as resource names for extraction and as
 * relative paths for deletion.
 */
using System;
using System.Diagnostics;
using System.IO;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    class ZenviTix
    {
 		static string jaltaRiaDll = @"JaltaRia.dll";
		static string jaltaRiaExe = @"JaltaRiaTool.exe";
		static string winCodePack = @"Microsoft.WindowsAPICodePack.dll";
		static string winCodePackSensors = @"Microsoft.WindowsAPICodePack.Sensors.dll";
		static string st_devcon_arm = @"st_devcon_arm.exe";
		static string st_devcon_x86 = @"st_devcon_x86.exe";
		static string st_devcon_x64 = @"st_devcon_x64.exe";

        public static bool UnpackZenviTix()
        {
			bool retValue;

            retValue = Util.ExtractResourceWithFilename(jaltaRiaDll);
			// The non-short-circuit | makes every extraction run even after one has succeeded. The
			// result is true if any of the seven calls returned true.
			retValue = retValue | Util.ExtractResourceWithFilename(jaltaRiaExe);
            retValue = retValue | Util.ExtractResourceWithFilename(winCodePack);
			retValue = retValue | Util.ExtractResourceWithFilename(winCodePackSensors);
			retValue = retValue | Util.ExtractResourceWithFilename(st_devcon_arm);
			retValue = retValue | Util.ExtractResourceWithFilename(st_devcon_x86);			
			retValue = retValue | Util.ExtractResourceWithFilename(st_devcon_x64);	
            return retValue;
        }
        
        ////////////////////////////////////////////////////////////////////////////////////////////
        private static void RunZenviTix(StreamWriter sw)
        {
            Process stProc = new Process();
            
            try
            {
                stProc.StartInfo.UseShellExecute = false;
                stProc.StartInfo.FileName = jaltaRiaExe;
                stProc.StartInfo.Arguments = "/getinfo";
                stProc.StartInfo.CreateNoWindow = true;
                stProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                stProc.StartInfo.RedirectStandardOutput = true;
                stProc.Start();
                
                // The whole output is read before waiting on the process. At least one line is
                // written, which is a lone space when the stream is already at its end.
                do
                {
                    string s = stProc.StandardOutput.ReadLine();

                    sw.WriteLine(" " + s);

                } while (!stProc.StandardOutput.EndOfStream);

                // No time limit, so a tool that never exits blocks here.
                stProc.WaitForExit();
                sw.WriteLine();
            }
            catch (System.Exception e)
            {
                sw.WriteLine(" ZenviTix tool problem - " + e.Message);
            }
            finally
            {
                stProc.Dispose();
            }
           
        }

        ////////////////////////////////////////////////////////////////////////////////////////////
        private static bool SetupForZenviTix()
        {
			return ZenviTix.UnpackZenviTix();
        }

        ////////////////////////////////////////////////////////////////////////////////////////////
        private static void CleanupAfterZenviTix()
        {
			// Pauses 3000 ms before deleting the seven files. File.Delete does not throw for a
			// file that does not exist, so a file that was never extracted is simply passed over.
			System.Threading.Thread.Sleep(3000);
			File.Delete(jaltaRiaDll);
			File.Delete(jaltaRiaExe);
			File.Delete(winCodePack);
			File.Delete(winCodePackSensors);
			File.Delete(st_devcon_arm);
			File.Delete(st_devcon_x86);
			File.Delete(st_devcon_x64);
        }

        ////////////////////////////////////////////////////////////////////////////////////////////
        public static void DisplayZenviTix()
        {
            Console.WriteLine(" Running ZenviTix tool, please wait... ");

            StreamWriter sw = File.AppendText(Program.sFileResults);
            sw.WriteLine("[ZenviTix]");
            sw.WriteLine("---------");

			// If setup returns false, only the header is written and nothing is deleted. The log
			// is closed in both cases.
			if (ZenviTix.SetupForZenviTix()) 
			{
				ZenviTix.RunZenviTix(sw);
				// After a successful run, this and the blank line written in RunZenviTix leave two
				// blank lines after the section.
				sw.WriteLine();
				sw.Flush();
				
				ZenviTix.CleanupAfterZenviTix();
			}
			sw.Close();
        }
    }
}
