/*
 * Finds powershell.exe through the PowerShell engine registry key and runs it through
 * Util.ExecuteProcess with output sent to the caller's writer. It can run either a script file
 * with fixed non-interactive arguments or a raw command line. PowershellPath assumes the key
 * exists, so callers check IsInstalled first.
 */
using System;
using System.IO;
using Microsoft.Win32;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    /// <summary>
    /// Provides helper methods for working with Powershell scripts.
    /// </summary>
    public class Powershell
    {        
        public static bool IsInstalled()
        {
            // A missing key means false. A missing "Install" value makes the int unbox throw. Any
            // nonzero value counts as installed.
            RegistryKey powershellKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1");
            if (powershellKey == null)
                return false;
            int installValue = (int)powershellKey.GetValue("Install");
            powershellKey.Close();
            return Convert.ToBoolean(installValue);
        }


        public static string PowershellPath()
        {
            RegistryKey powershellKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine");
            // If the PowerShellEngine key is missing, OpenSubKey returns null and this line throws
            // NullReferenceException.
            string appBase = (string)powershellKey.GetValue("ApplicationBase");
            powershellKey.Close();
            return Path.Combine(appBase, "powershell.exe");
        }        

        public static bool RunPowershell(string scriptPath, StreamWriter sw)
        {
            // The path is quoted so spaces survive. ByPass lets the script run whatever the
            // machine's execution policy is.
            string psArgs = string.Format("-InputFormat text -OutputFormat text -WindowStyle Hidden -NonInteractive -NoLogo -ExecutionPolicy ByPass -File \"{0}\"", scriptPath);

            return Util.ExecuteProcess(PowershellPath(), psArgs, sw);
        }

        public static bool RunPowershellCmd(string Commands, StreamWriter sw)
        {
            // Commands passes through unchanged as the raw argument string, so the caller must do
            // any quoting.
            string psArgs = string.Format("{0}", Commands);

            return Util.ExecuteProcess(PowershellPath(), psArgs, sw);
        }

        public static bool RunPowershellCmd(string Commands, TextWriter tw)
        {
            string psArgs = string.Format("{0}", Commands);

            return Util.ExecuteProcess(PowershellPath(), psArgs, tw);
        }        
    }
}
