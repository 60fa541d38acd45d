using System;
using System.Management;
using System.IO;

namespace MimeRa
{
    class Tpm
    {
        public static void DisplayTPM()
        {
            Console.WriteLine(" Analyzing TPM Settings, please wait... ");

            // Appends to the shared results file; each section writes its own header.
            StreamWriter writer = File.AppendText(Program.sFileResults);

            writer.WriteLine("[TPM Info]");
            writer.WriteLine("----------");

            try
            {
                // This namespace exists only where TPM WMI support is installed; a failed query is
                // caught below.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftTpm", @"SELECT * FROM Win32_Tpm");

                // With no TPM instance, only the section header and a blank line are written.
                foreach (ManagementObject obj in searcher.Get())
                {
                    writer.WriteLine(" WMI Win32_Tpm instance");
                    writer.WriteLine(" ----------------------");
                    // A null property formats as empty text.
                    writer.WriteLine(" IsActivated_InitialValue: {0}", obj["IsActivated_InitialValue"]);
                    writer.WriteLine(" IsEnabled_InitialValue: {0}", obj["IsEnabled_InitialValue"]);
                    writer.WriteLine(" IsOwned_InitialValue: {0}", obj["IsOwned_InitialValue"]);
                    writer.WriteLine(" ManufacturerId: {0}", obj["ManufacturerId"]);
                    writer.WriteLine(" ManufacturerVersion: {0}", obj["ManufacturerVersion"]);
                    writer.WriteLine(" ManufacturerVersionInfo: {0}", obj["ManufacturerVersionInfo"]);
                    writer.WriteLine(" PhysicalPresenceVersionInfo: {0}", obj["PhysicalPresenceVersionInfo"]);
                    writer.WriteLine(" SpecVersion: {0}", obj["SpecVersion"]);
                }
            }
            catch (ManagementException ex)
            {
                // Only ManagementException is handled here; other exceptions propagate and leave
                // the writer open.
                writer.WriteLine("  TPM info from WMI is not available. Error: " + ex.Message);
            }

            writer.WriteLine();
            writer.Close();

        }
    }
}
