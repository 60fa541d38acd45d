/*
 * Writes three sections into Log in a fixed order: TPM properties from the WMI Win32_Tpm class,
 * the disk-encryption provider, and the BitLocker RequireAdditionalAuthenticationAtStartup policy
 * flag. Run then copies the Log text and the subheaders into the tool result. The order of the
 * calls in Run sets the order of the sections in the output.
 */
using System;
using System.Management;
using System.IO;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Tools;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    /// <summary>
    /// Reports the TPM, the disk encryption and the BitLocker startup policy.
    /// </summary>
    public class SecurityInfoTool : BaseTool, ISecurityInfoTool
    {
        public string BatchId { get; set; }

        public SecurityInfoTool(IToolResult toolResult) : base("Security", toolResult)
        {
        }

        public override IToolResult Run()
        {
            AddSubheading("[TPM Info]");
            DisplayTPM();
            AddSubheading("[Disk Encryption]");
            // DisplayTPM writes its own heading, but this section's heading is written here in
            // Run.
            Log.WriteLine("[Disk Encryption]");
            // A true result prints the provider name returned through the out parameter. A false
            // result prints the no-encryption line.
            Log.WriteLine(new DiskEncryption().DetectDiskEncryption(out string provider) ? " Provider: " + provider : " No disk encryption detected");
            // Log is handed to the helper and its boolean result is printed with the policy name.
            Log.WriteLine(" BitLocker policy RequireAdditionalAuthenticationAtStartup: {0}", Util.IsBitLockerPolicyEnabled(Log));
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = subheaders;
            return toolResult;
        }

        public void DisplayTPM()
        {
            Console.WriteLine(" Analyzing TPM Settings, please wait... ");

            TextWriter writer = Log;

            writer.WriteLine("[TPM Info]");
            writer.WriteLine("----------");

            try
            {
                // Each Win32_Tpm instance gets its own block. If there is no instance, only the
                // header lines appear.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftTpm", @"SELECT * FROM Win32_Tpm");

                foreach (ManagementObject obj in searcher.Get())
                {
                    writer.WriteLine(" WMI Win32_Tpm instance");
                    writer.WriteLine(" ----------------------");
                    // Reading a property the class does not have throws ManagementException, which
                    // the catch turns into the error line.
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
                // Only ManagementException is handled here; other exceptions propagate.
                writer.WriteLine("  TPM info from WMI is not available. Error: " + ex.Message);
            }

            // The blank line separates the TPM section from the disk-encryption section that Run
            // writes next.
            writer.WriteLine();

        }
    }
}
