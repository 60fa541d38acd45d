/*
 * Unpacks an embedded tool set into a directory tree beside the executable and runs one tool from
 * it twice, first with "SIM_Detect" and then with "RSSI_Check". Both outputs are appended under
 * headed sections to the shared results file. Run drives the sequence: Unpack must finish before
 * the tool starts, and Cleanup runs only after the log is closed and the process object is
 * disposed. Errors while unpacking or running go into the results file. Errors during cleanup go
 * to the console, since the log is closed by then.
 */
using System;
using System.Diagnostics;
using System.IO;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    public class LT4211Test
    {
        public static void Run()
        {
            Console.WriteLine(" Running LT4211Test tool, please wait... ");

            // The results file is opened for appending before anything else, so any failure below
            // can still be written to it.
            StreamWriter sw = File.AppendText(Program.sFileResults);
            Process p = null;

            try
            {
                // If unpacking throws, the problem line is logged before any section header has
                // been written, so it appears without one.
                LT4211Test.Unpack();

                p = new Process();

                p.StartInfo.UseShellExecute = false;
                // Must match the path where Unpack writes the executable: the nested tool
                // directory under the LT4211Test directory beside the program.
                p.StartInfo.FileName = System.IO.Path.Combine(System.IO.Path.Combine(Util.GetExePath(), "LT4211Test\\HP_M_Tool_Acadia"), @"HP M_Tool.exe");
                p.StartInfo.Arguments = "SIM_Detect";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();

                sw.WriteLine("[LT4211Test]");
                sw.WriteLine("------------");
                sw.WriteLine(" SIM_Detect");
                sw.WriteLine("------------");
                // Output is read to its end before waiting, so the tool never stalls on a full
                // output pipe. The loop reads before testing EndOfStream, so at least one line is
                // written. If the stream is already at its end, ReadLine returns null and only the
                // leading space is written.
                do
                {
                    string s = p.StandardOutput.ReadLine();

                    sw.WriteLine(" " + s);

                } while (!p.StandardOutput.EndOfStream);

                // Waits at most 15000 ms (15 seconds). If the tool is still running after that,
                // the code goes on regardless.
                p.WaitForExit(15000);

                // The same Process object is restarted with new arguments. All other StartInfo
                // settings carry over from the first run.
                p.StartInfo.Arguments = "RSSI_Check";
                p.Start();
               
                sw.WriteLine("------------");
                sw.WriteLine(" RSSI_Check");
                sw.WriteLine("------------");
                do
                {
                    string s = p.StandardOutput.ReadLine();

                    sw.WriteLine(" " + s);

                } while (!p.StandardOutput.EndOfStream);

                p.WaitForExit(15000);

                sw.WriteLine();
                sw.Flush();
            }
            catch (System.Exception e)
            {
                // The log is still open here; it is closed below.
                sw.WriteLine(" LT4211Test tool problem - " + e.Message);
            }
            finally
            {
                sw.Close();
                if (p != null)
                {
                    p.Dispose();
                }
            }

            // Cleanup has its own try block. A failure there, such as GetFiles throwing for a
            // missing subdirectory, is reported on the console without touching the closed log.
            try
            {
                LT4211Test.Cleanup();
            }
            catch (System.Exception e)
            {
                Console.WriteLine(" LT4211Test cleanup problem - " + e.Message);
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////
        private static void Unpack()
        {
			// Each directory is created only when missing, and each resource goes to a fixed path.
			// The top directory holds shared files, and the two win8 subdirectories each receive a
			// copy of the same library.
			string lt4211TestDirectory = Path.Combine(Util.GetExePath(), "LT4211Test");
			string hpMToolAcadiaDirectory;
			string win8TestDirectory;

			if (!Directory.Exists(lt4211TestDirectory)) 
			{
				Directory.CreateDirectory(lt4211TestDirectory);
			}
            
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.config.ini", Path.Combine(lt4211TestDirectory, "config.ini"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.config_RCTO.ini", Path.Combine(lt4211TestDirectory, "config_RCTO.ini"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.MbimSupport.dll", Path.Combine(lt4211TestDirectory, "MbimSupport.dll"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.mtool.exe", Path.Combine(lt4211TestDirectory, "mtool.exe"));

      hpMToolAcadiaDirectory = Path.Combine(lt4211TestDirectory, "HP_M_Tool_Acadia");

			if (!Directory.Exists(hpMToolAcadiaDirectory)) 
			{
				Directory.CreateDirectory(hpMToolAcadiaDirectory);
			}

			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.Configure data.ini", Path.Combine(hpMToolAcadiaDirectory, "Configure data.ini"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.HP M_Tool.exe", Path.Combine(hpMToolAcadiaDirectory, "HP M_Tool.exe"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.mfc110.dll", Path.Combine(hpMToolAcadiaDirectory, "mfc110.dll"));
            Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.mfc110u.dll", Path.Combine(hpMToolAcadiaDirectory, "mfc110u.dll"));
            Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.mfcm110.dll", Path.Combine(hpMToolAcadiaDirectory, "mfcm110.dll"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.mfcm110u.dll", Path.Combine(hpMToolAcadiaDirectory, "mfcm110u.dll"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.msvcp110.dll", Path.Combine(hpMToolAcadiaDirectory, "msvcp110.dll"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.msvcr110.dll", Path.Combine(hpMToolAcadiaDirectory, "msvcr110.dll"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.OfficeConfigure data.ini", Path.Combine(hpMToolAcadiaDirectory, "OfficeConfigure data.ini"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.RSSI.bat", Path.Combine(hpMToolAcadiaDirectory, "RSSI.bat"));
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.vccorlib110.dll", Path.Combine(hpMToolAcadiaDirectory, "vccorlib110.dll"));

			string win8Directory = Path.Combine(lt4211TestDirectory, "win8");

			if (!Directory.Exists(win8Directory)) 
			{
				Directory.CreateDirectory(win8Directory);
			}

			// The same embedded resource is written here and again into the win8 directory nested
			// under the tool directory.
			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.win8.GobiConnectionMgmt.dll", Path.Combine(win8Directory, "GobiConnectionMgmt.dll"));

			win8TestDirectory = Path.Combine(hpMToolAcadiaDirectory, "win8");

			if (!Directory.Exists(win8TestDirectory)) 
			{
				Directory.CreateDirectory(win8TestDirectory);
			}

			Util.ExtractEmbeddedResource("MimeRa.LT4211Test.HP_M_Tool_Acadia.win8.GobiConnectionMgmt.dll", Path.Combine(win8TestDirectory, "GobiConnectionMgmt.dll"));
        }

        ////////////////////////////////////////////////////////////////////////////////////////////
        private static void Cleanup()
        {
			// Deletes the files in each of the four directories Unpack fills, then removes the
			// whole tree with a recursive delete. The recursive delete also takes any further
			// files or subdirectories found there.
			String lt4211TestDirectory = Path.Combine(Util.GetExePath(), "LT4211Test");
			string[] lt4211TestDirectory_filePaths = Directory.GetFiles(lt4211TestDirectory);
			string[] hpMToolAcadiaDirectory_filePaths;
			string[] win8Directory_filePaths;
			string[] win8TestDirectory_filePaths;

			foreach (string filePath in lt4211TestDirectory_filePaths) 
			{
				File.Delete(filePath);
			}

			hpMToolAcadiaDirectory_filePaths = Directory.GetFiles (Path.Combine(lt4211TestDirectory, "HP_M_Tool_Acadia"));

			foreach (string filePath in hpMToolAcadiaDirectory_filePaths) 
			{
				File.Delete(filePath);
			}

			win8Directory_filePaths = Directory.GetFiles (Path.Combine(lt4211TestDirectory, "win8"));

			foreach (string filePath in win8Directory_filePaths) 
			{
				File.Delete(filePath);
			}

			win8TestDirectory_filePaths = Directory.GetFiles (Path.Combine(Path.Combine(lt4211TestDirectory, "HP_M_Tool_Acadia"), "win8"));

			foreach (string filePath in win8TestDirectory_filePaths) 
			{
				File.Delete(filePath);
			}

			Directory.Delete (lt4211TestDirectory, true);
    	}        
    }
}
