/*
 * Reads the local machine registry to tell whether Windows PowerShell is installed and where
 * powershell.exe lives. It checks the PowerShell\1 key first and falls back to PowerShell\3.
 */
using Microsoft.Win32;
using System;

namespace MimeRa.Systems.Common
{
    internal class MSPowershellHelper
    {
        /// <summary>
        /// Shared static flag, neither read nor written by the methods of this class.
        /// </summary>
        internal static bool bCMSLLAtest = false;
        /// <summary>
        /// Only when Install is absent under PowerShell\1 is PowerShell\3 tried. Any nonzero value
        /// gives true; for example "1" becomes 1 and returns true. Missing keys give 0 and false. A
        /// non-numeric value throws in Convert, is printed to the console, and leaves 0, so the
        /// result is false.
        /// </summary>
        internal static bool IsInstalled()
        {
            int InstallState = 0;
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1");
            try
            {
                object temp = registryKey?.GetValue("Install");
                if (temp != null)
                {
                    InstallState = Convert.ToInt32(temp.ToString());
                }
                else
                {
                    // The first key is closed before it is reassigned, so the finally block closes
                    // the second key.
                    registryKey?.Close();
                    registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\3");
                    temp = registryKey?.GetValue("Install");
                    if (temp != null)
                    {
                        InstallState = Convert.ToInt32(temp.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            finally
            { registryKey?.Close(); }
            return Convert.ToBoolean(InstallState);
        }

        /// <summary>
        /// If neither engine key exists, value stays empty and the result is the bare name
        /// "powershell.exe". Otherwise ApplicationBase is joined with the file name, for example a
        /// base of D becomes D\powershell.exe.
        /// </summary>
        internal static string PowershellPath()
        {
            string value = string.Empty;
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine");
            if (registryKey == null)
            {
                registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine");
            }
            if (registryKey != null)
            {
                value = (string)registryKey.GetValue("ApplicationBase");
                registryKey.Close();
            }

            return System.IO.Path.Combine(value, "powershell.exe");
        }

        /// <summary>
        /// Checks only the PowerShell\3 key and ignores PowerShell\1.
        /// </summary>
        internal static bool IsPS3Installed()
        {
            int InstallState = 0;

            RegistryKey oProcessorKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\3");
            if (oProcessorKey != null)
            {
                // The cast expects Install to be stored as a DWORD; a key without that value gives
                // 0.
                InstallState = (int)oProcessorKey.GetValue("Install", 0);
                oProcessorKey.Close();
            }

            return Convert.ToBoolean(InstallState);
        }
    }
}
