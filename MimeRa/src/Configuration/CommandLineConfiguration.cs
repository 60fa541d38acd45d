/*
 * Turns command-line arguments into configuration entries. An argument with a colon becomes an
 * AppSettings key and value. NONE or NOD sets the NONE flag, and any other word sets a flag named
 * by its upper-cased text through Util. AdditionalCommands gives names and help text for some of
 * these switches.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using ConfigurationManager = System.Configuration.ConfigurationManager;

namespace MimeRa.Configuration
{
    public static class CommandLineConfiguration
    {
        public static void SetCommandLineConfiguration(string [] args)
        {

            foreach (var arg in args)
            {
                if (!string.IsNullOrEmpty(arg))
                {                  
                   string key = arg.ToUpper();
                    // Only the first colon splits: "collection_type:Full:x" stores "Full:x" under
                    // COLLECTION_TYPE, and the value keeps its case. The value may also be empty,
                    // as for "dc:".
                    if (arg.Contains(':'))
                    {

                        var index = arg.IndexOf(':');
                        try
                        {
                            string AppSettingskey = arg.Substring(0, index);
                            string appSettingsValue = arg.Substring(index + 1, arg.Length - index - 1);
                            // If this assignment fails, the message is written to the console and
                            // the loop moves on to the next argument.
                            ConfigurationManager.AppSettings[AppSettingskey.ToUpper()] = appSettingsValue;
                        }
                        catch (Exception ex)
                        {
                           Console.WriteLine( ex.Message);
                        }
                        
                    }
                    else if (key == "NONE" || key == "NOD")
                    {
                        Systems.Utils.Util.SetBoolConfigSetting("NONE",true);
                    }
                    else
                    {
                        Systems.Utils.Util.SetBoolConfigSetting(key, true);        
                    }


                                   
                }
            }
        }

        /// <summary>
        /// The property builds a new dictionary on each read, so a caller that changes it affects
        /// no other caller.
        /// </summary>
        public static IDictionary<string, string> AdditionalCommands =>
            new Dictionary<string, string>()
            {
                { "NOUI", "Run MimeRa silently" },
                { "NONE","Disable all tools with default=ON" },
                { "YESAGREE", "Agree to MimeRa license agreement" },
                { "SKIPCLEANUP", "Leave all files on exit" },
                { "DC", "Collect dump files" },
                { "LEAVERWE", "Leave RWE binaries" },
                { "PANTHER", "Collect files in Windows Panther directory" }
            };

     
    }
}
