/*
 * Sends numbered commands to a firmware interface in the local machine's root\wmi namespace and
 * reports the result code and any returned bytes. ExecuteMethod fills a hpqBDataIn object with the
 * command, its type, a fixed four-byte signature and the input bytes. It then picks one of five
 * method variants from the size of the caller's output buffer, invokes that variant on the first
 * hpqBIntM instance, and copies data back only when the call returns 0 with the PASS signature.
 * The static tables give a display name to each command type, PvtCommands groups those tables
 * under the Cmd values, and GetErrorCode turns a result code into text from ErrorCodes.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NAudio.CoreAudioApi;
using Renci.SshNet;
using Microsoft.SharePoint.Client;
using MimeRa.Systems.Abstraction;

using Microsoft.Extensions.Hosting;
using Microsoft.Win32.TaskScheduler;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Data.SqlClient;

using System.Management;

namespace MimeRa.Systems.Utils
{
    public class PrivateWMI
    {

        /// <summary>
        /// Returns the ErrorCodes entry whose index equals the code, so 0x05 yields "05h: Invalid
        /// data size". Codes 0x34 (the table length, 52) through 0xFFFF get the fixed invalid-code
        /// message instead.
        /// </summary>
        public static string GetErrorCode(UInt32 Code)
        {
            if (((UInt16)Code) >= ErrorCodes.Length)
            {
                return ("Invalid Private WMI error code");
            }
            else
            {
                return (ErrorCodes[Code]);
            }
        }

        /// <summary>
        /// Overload for callers that do not need the signature text; it forwards to the full
        /// ExecuteMethod and discards OutSig.
        /// </summary>
        public uint ExecuteMethod(uint Command, uint CmdType, Byte[] InData, ref Byte[] OutData)
        {
            string lData = null;
            return ExecuteMethod(Command, CmdType, InData, ref OutData, out lData);

        }

        /// <summary>
        /// Runs one firmware command and returns its result code. That is the instance's
        /// rwReturnCode (0 means success), the ManagementException error code when the WMI call
        /// itself fails, or 0xFFFFFFFF when no instance answers. OutData is first read only for its
        /// length, which chooses the method variant. On success the caller's array is replaced by
        /// the returned Data. OutSig receives the returned signature bytes as ASCII text.
        /// </summary>
        public UInt32 ExecuteMethod(UInt32 Command, UInt32 CmdType, Byte[] InData, ref Byte[] OutData, out string OutSig)
        {
            // Starts as four zero bytes, so when no instance answers OutSig becomes four NUL
            // characters.
            Byte[] outsig = new Byte[4];
            // Returned unchanged when GetInstances yields nothing and the loop body never runs.
            UInt32 rc = 0xFFFFFFFF;
            string WmiDisplay;
            // The variant follows the requested output size: length 0 uses hpqBIOSInt0, 1–4
            // hpqBIOSInt4, 5–128 hpqBIOSInt128, 129–1024 hpqBIOSInt1024, and anything larger
            // hpqBIOSInt4096. For example, a 100-byte buffer selects hpqBIOSInt128. This check
            // sits before the try, so a null OutData throws NullReferenceException straight to the
            // caller.
            if (OutData.Length == 0)
            {
                WmiDisplay = "hpqBIOSInt0";
            }
            else if (OutData.Length <= 4)
            {
                WmiDisplay = "hpqBIOSInt4";
            }
            else if (OutData.Length <= 128)
            {
                WmiDisplay = "hpqBIOSInt128";
            }
            else if (OutData.Length <= 1024)
            {
                WmiDisplay = "hpqBIOSInt1024";
            }
            else
            {
                WmiDisplay = "hpqBIOSInt4096";
            }

            // Assigned before the try so the out parameter is set even when a ManagementException
            // ends the call early.
            OutSig = "";

            // Only ManagementException becomes a return code; any other failure, including a null
            // InData, is rethrown below as a new Exception.
            try
            {

                // create the method parameters class
                using ManagementClass iMgt = new ManagementClass(WMINameSpace,
                                                           "hpqBIntM",
                                                           new ObjectGetOptions(null,
                                                                                TimeSpan.MaxValue,
                                                                                true));

                using ManagementClass iData = new ManagementClass(WMINameSpace,
                                                            "hpqBDataIn",
                                                            null);

                // Size is taken from the same InData array that is sent, so the declared length
                // always matches the bytes passed in.
                iData["Command"] = Command;
                iData["CommandType"] = CmdType;
                iData["Sign"] = InSignature;
                iData["Size"] = InData.Length;
                iData["hpqBData"] = InData;

                // Parameters are fetched for the same variant name that is invoked below, so their
                // shape matches the size bucket chosen above.
                ManagementBaseObject inParams = iMgt.GetMethodParameters(WmiDisplay);

                inParams["InData"] = iData;
                // now we can execute the method
                using ManagementObjectCollection instances = iMgt.GetInstances();
                // Only the first instance is used, because both the success path and the inner
                // catch break out after one call.
                foreach (ManagementBaseObject instance in instances)
                {
                    using ManagementBaseObject current = instance;
                    // The returned OutData property holds a nested object whose Sign, rwReturnCode
                    // and Data fields are read next.
                    ManagementBaseObject outParams = 
                        ((ManagementObject)instance).InvokeMethod(WmiDisplay,inParams,null).GetPropertyValue("OutData") as ManagementBaseObject;

                    outsig = (byte[])outParams["Sign"];
                    rc = (uint)outParams["rwReturnCode"];

                    // BitConverter.ToUInt32 throws when Sign has fewer than four bytes. The catch
                    // then ends the loop, leaving OutData as the caller's buffer while rc keeps
                    // the returned code.
                    try
                    {
                        // Data is taken only when output was requested, the firmware returned 0,
                        // and the four Sign bytes equal PassSignature. Those bytes are read as one
                        // UInt32 in machine byte order, which on little-endian hardware is the
                        // byte sequence P, A, S, S.
                        if ((OutData.Length > 0) && (rc == 0) &&
                            ((BitConverter.ToUInt32(outsig, 0) == PassSignature)))
                        {
                            // The returned array replaces the caller's buffer rather than being
                            // copied into it, so its length can differ from the size used to pick
                            // the variant.
                            OutData = (Byte[])outParams["Data"];
                        }
                        break;
                    }
                    catch
                    {
                        break;
                    }

                }
                // The signature is decoded whatever the result code, so a failed call still
                // reports the signature the firmware sent; bytes above 0x7F become '?'.
                ASCIIEncoding enc = new ASCIIEncoding();
                OutSig = enc.GetString(outsig);
            }
            catch (ManagementException WmiError)
            {
                // WMI-level failures return the ManagementStatus value as the result code instead
                // of throwing, for example 0x80041002 for NotFound.
                rc = (uint)(WmiError.ErrorCode);
            }
            catch (Exception e)
            {
                // Only the original message is kept, along with the command and type in decimal,
                // so Cmd.Security appears as 131072.
                throw (new Exception("PrivateWMI ExecuteMethod system error '" + e.Message +
                                      "' occurred, command = " + Command.ToString() +
                                      " type = " + CmdType.ToString()));
            }
            return (rc);
        }

		/// <summary>
		/// Values passed as the Command argument of ExecuteMethod; the matching type tables below
		/// supply the CmdType. ECRAM is the only member with no entry in PvtCommands.
		/// </summary>
		public enum Cmd : UInt32
        {
            Read = 0x00000001, Write = 0x00000002, Security = 0x00020000,
            Flash = 0x00020001, Computrace = 0x00020002,
            PMCManagement = 0x00020003, SMCManagement = 0x00020004,
            ECRAM = 0x00020011,
        }

        /// <summary>
        /// The "." host means the local machine; the hpqBIntM and hpqBDataIn classes are looked up
        /// here.
        /// </summary>
        private const string WMINameSpace = @"\\.\root\wmi";
        private const UInt32 PassSignature = 0x53534150; /* 'PASS' */

        /// <summary>
        /// Sent as the Sign property of every request built by ExecuteMethod.
        /// </summary>
        private static readonly Byte[] InSignature = { (byte)'S', (byte)'E', (byte)'C', (byte)'U' };

        /* WMI fan error command details */
        public static readonly int
            FanErrorIndex = 52;
        /// <summary>
        /// FanErrorIndex (52) and PanelStateIndex (54) are positions in PvtReadTypes, not command
        /// type values. Entry 52 is type 41h and entry 54 is type 3Eh. Reordering the tail of
        /// PvtReadTypes breaks these indexes.
        /// </summary>
        public static readonly UInt32
            FanErrorCommandType = 0x41, /* Read Log */
            FanStatusGetType = 0x28;    /* Thermal Diag Get */

        /* display device state WMI details */
        public static readonly int
            PanelStateIndex = 54;
        public static readonly UInt32
            PanelStateCommandType = 0x3E; /* Privacy panel get*/

        /// <summary>
        /// Types 00h–33h sit in PvtReadTypes at the index equal to their value, for example 0x28 at
        /// index 40 and 0x33 at index 51. 0x3F has no entry there at all, so it has no table name
        /// to look up.
        /// </summary>
        public static readonly UInt32 
            BrightnessCommandType = 0x3F;




        /* ECAC/Power (Adapters) WMI command details */
        public static readonly UInt32
            ECACPowerCommandType = 0x45;

        /// <summary>
        /// Used directly by read entry 0, and by write entry 0 through PvtReadTypes[0].name. Write
        /// entries 0–51 copy read names by index, so renaming a read entry also renames its write
        /// entry. Write index 52 holds the 43h entry that sits at read index 53, so indexes above
        /// 51 do not line up between the two tables.
        /// </summary>
        public const String NoCmdType00 = "00: Not Implemented";

        /* PrivateWMI ecram command type */
        public static readonly UInt32 ECRAMCommandType = 0x00;

        /* Read command types */
        public static readonly PvtCmdType[] PvtReadTypes = {
            new PvtCmdType(NoCmdType00,0,0),
            new PvtCmdType("01: Attached Display Devices",0,4),
            new PvtCmdType("02: HDD Temperature Trip Points",0,4),
            new PvtCmdType("03: Ambient Light Sensor",0,4),
            new PvtCmdType("04: Dock Status",0,4),
            new PvtCmdType("05: Wireless Status",0,4),
            new PvtCmdType("06: Brightness Control",0,0),
            new PvtCmdType("07: Battery Information",1,128),
            new PvtCmdType("08: Bezel Button/Hotkey Table",0,128),
            new PvtCmdType("09: KBC Hotkey Scancode",0,4),
            new PvtCmdType("0A: KBC Hotkey Function",0,4),
            new PvtCmdType("0B: MCE Remote Control",0,4),
            new PvtCmdType("0C: KBC Last Bezel Button",0,4),
            new PvtCmdType("0D: Feature Reporting",0,128),
            new PvtCmdType("0E: Wireless Device IDs",0,128),
            new PvtCmdType("0F: Smart Adapter Status",0,4),
            new PvtCmdType("10: Warranty Start Date",0,128),
            new PvtCmdType("11: VPRO Status",0,4),
            new PvtCmdType("12: Blu-ray Support",0,4),
            new PvtCmdType("13: Beanbag Status",0,4),
            new PvtCmdType("14: WWAN Protection Feature Status",0,4),
            new PvtCmdType("15: Image Unbundling Flag",0,4),
            new PvtCmdType("16: LV 3 Cell Battery Status",0,4),
			new PvtCmdType("17: LED Status for Video Playback",0,4),
            new PvtCmdType("18: System Configuration Information",0,128),
            new PvtCmdType("19: WWAN Temp. Monitoring Trip Points",0,4),
			new PvtCmdType("1A: XPE MediaSmart Reboot Action",0,4),
			new PvtCmdType("1B: Wireless Device Info",0,128),
			new PvtCmdType("1C: PMC Calibration Data",0,128),
			new PvtCmdType("1D: Diagnostic Launch",0,4),
			new PvtCmdType("1E: BIOS Update Status",0,4),
			new PvtCmdType("1F: Battery Charge Control",0,4),
			new PvtCmdType("20: Panel Brightness Tables",0,128),
			new PvtCmdType("21: Current Panel Brightness",4,4),
			new PvtCmdType("22: QL/QW/F2 Policy",0,4),
			new PvtCmdType("23: Preinstall Information",0,4),
			new PvtCmdType("24: ODD Power Status",0,4),
			new PvtCmdType("25: PMC Calibration Data From KBC",0,128),
			new PvtCmdType("26: Rotation Orientation Support",0,4),
			new PvtCmdType("27: Device Firmware Update",0,4),
			new PvtCmdType("28: Thermal Diagnostic Command",4,128),
			new PvtCmdType("29: Factory Control Command",0,128),
			new PvtCmdType("2A: Post Code Error Status",0,4),
			new PvtCmdType("2B: Battery Charge Control Override",0,4),
			new PvtCmdType("2C: Thermal Control State",0,4),
			new PvtCmdType("2D: VT (Virtualization) State",0,4),
			new PvtCmdType("2E: HP_TOOLS Partition Size",0,4),
			new PvtCmdType("2F: PCID Status",0,128),
			new PvtCmdType("30: Not Implemented",0,0),
			new PvtCmdType("31: Not Implemented",0,0),
			new PvtCmdType("32: Lock Switch Status",0,4),
			new PvtCmdType("33: Digital eStar Status",0,4),
			new PvtCmdType("41: 90B Fan Error Logs",4,1024),
			new PvtCmdType("43: AMP Calibration",1,4),
			new PvtCmdType("3E: Get Privacy Panel State",0,4)
        };

        /* Write command types */
        public static readonly PvtCmdType[] PvtWriteTypes = {
            new PvtCmdType(PvtReadTypes[0].name,0,0),
            new PvtCmdType(PvtReadTypes[1].name,4,0),
            new PvtCmdType(PvtReadTypes[2].name,4,0),
            new PvtCmdType(PvtReadTypes[3].name,4,0),
            new PvtCmdType(PvtReadTypes[4].name,0,0),
            new PvtCmdType(PvtReadTypes[5].name,4,0),
            new PvtCmdType(PvtReadTypes[6].name,4,0),
            new PvtCmdType(PvtReadTypes[7].name,0,0),
            new PvtCmdType(PvtReadTypes[8].name,0,0),
            new PvtCmdType(PvtReadTypes[9].name,4,0),
            new PvtCmdType(PvtReadTypes[10].name,4,4),
            new PvtCmdType(PvtReadTypes[11].name,12,0),
            new PvtCmdType(PvtReadTypes[12].name,0,0),
            new PvtCmdType(PvtReadTypes[13].name,0,0),
            new PvtCmdType(PvtReadTypes[14].name,0,0),
            new PvtCmdType(PvtReadTypes[15].name,0,0),
            new PvtCmdType(PvtReadTypes[16].name,128,0),
            new PvtCmdType(PvtReadTypes[17].name,0,0),
            new PvtCmdType(PvtReadTypes[18].name,0,0),
            new PvtCmdType(PvtReadTypes[19].name,4,0),
            new PvtCmdType(PvtReadTypes[20].name,4,0),
            new PvtCmdType(PvtReadTypes[21].name,4,0),
            new PvtCmdType(PvtReadTypes[22].name,0,0),
            new PvtCmdType(PvtReadTypes[23].name,4,0),
            new PvtCmdType(PvtReadTypes[24].name,128,0),
            new PvtCmdType(PvtReadTypes[25].name,4,0),
            new PvtCmdType(PvtReadTypes[26].name,4,0),
            new PvtCmdType(PvtReadTypes[27].name,4,0),
            new PvtCmdType(PvtReadTypes[28].name,0,0),
            new PvtCmdType(PvtReadTypes[29].name,4,0),
            new PvtCmdType(PvtReadTypes[30].name,4,0),
            new PvtCmdType(PvtReadTypes[31].name,4,0),
            new PvtCmdType(PvtReadTypes[32].name,0,0),
            new PvtCmdType(PvtReadTypes[33].name,4,0),
            new PvtCmdType(PvtReadTypes[34].name,4,0),
            new PvtCmdType(PvtReadTypes[35].name,2,0),
            new PvtCmdType(PvtReadTypes[36].name,4,0),
            new PvtCmdType(PvtReadTypes[37].name,0,0),
            new PvtCmdType(PvtReadTypes[38].name,0,0),
            new PvtCmdType(PvtReadTypes[39].name,4,0),
            new PvtCmdType(PvtReadTypes[40].name,128,0),
            new PvtCmdType(PvtReadTypes[41].name,128,0),
            new PvtCmdType(PvtReadTypes[42].name,4,0),
            new PvtCmdType(PvtReadTypes[43].name,4,0),
            new PvtCmdType(PvtReadTypes[44].name,4,0),
            new PvtCmdType(PvtReadTypes[45].name,128,0),
            new PvtCmdType(PvtReadTypes[46].name, 0,0),
            new PvtCmdType(PvtReadTypes[47].name,128,0),
            new PvtCmdType(PvtReadTypes[48].name,0,0),
            new PvtCmdType(PvtReadTypes[49].name,0,0),
            new PvtCmdType(PvtReadTypes[50].name,4,0),
            new PvtCmdType(PvtReadTypes[51].name,4,0),
            new PvtCmdType("43: AMP Calibration",1,0)
        };

        /* Security command types */
        public static readonly PvtCmdType[] PvtSecurityTypes = {
            new PvtCmdType("00: Not Implemented",0,0),   /* 00h = Not Implemented */
            new PvtCmdType("01: Get Secure I/F Schemes Supported",0,4),
            new PvtCmdType("02: Get Security BIOS WMI Version",0,4),
            new PvtCmdType("03: Get BIOS Security Support/Capability",0,4),
            new PvtCmdType("04: Not Implemented",0,0),   /* 04h = Not Implemented */
            new PvtCmdType("05: Get BIOS Security Status",6,4),
            new PvtCmdType("06: Not Implemented",0,0),   /* 06h = Not Implemented */
            new PvtCmdType("07: Set BIOS Pre-boot Authentication Data",1024,0),
            new PvtCmdType("08: Verify BIOS Pre-boot Authentication Data",1024,0),
            new PvtCmdType("09: Manage Pre-boot ProtectTools User",1024,0),
            new PvtCmdType("0A: Verify Pre-boot ProtectTools User",128,4),
            new PvtCmdType("0B: Set JavaCard Data",22,0),
            new PvtCmdType("0C: Start PT-BIOS Secure Session",0,128),
            new PvtCmdType("0D: End PT-BIOS Secure Session",64,0),
            new PvtCmdType("0E: Start Update of Keys",64,128),
            new PvtCmdType("0F: Complete Update of Keys",64,0),
            new PvtCmdType("10: Reset to K1/K2 Keys with Current Keys",64,0),
            new PvtCmdType("11: Get System Policy",0,128),
            new PvtCmdType("12: Set System Policy",66,0),
            new PvtCmdType("13: Get Authentication Status of BIOS Domain",0,1024),
            new PvtCmdType("14: Get Pre-boot ProtectTools Users List",0,4096),
            new PvtCmdType("15: Not Implemented",0,0),   /* 15h = Not Implemented */
            new PvtCmdType("16: Set/Change User/Token Credentials",1024,0),
            new PvtCmdType("17: Get Token Policy for All Users",0,128),
            new PvtCmdType("18: Set Token Policy",128,0),
            new PvtCmdType("19: Get Password Policy",0,128),
            new PvtCmdType("1A: Verify/Validate Windows Password",1024,0),
            new PvtCmdType("1B: Get List of Keyboard Layouts Supported",0,1024),
            new PvtCmdType("1C: Get IXVEVO SpareKey Features",0,4),
            new PvtCmdType("1D: Set IXVEVO SpareKey Features",68,0),
            new PvtCmdType("1E: Get Auth.Next System Capabilities",0,128),
            new PvtCmdType("1F: Reset to K1/K2 Keys with Physical Presence",0,0),
            new PvtCmdType("20: Force End a PT-BIOS Secure Session",64,0),
            new PvtCmdType("21: Manage Pre-boot ProtectTools User",1024,0),
            new PvtCmdType("22: Get Per-User Token Policy",128,128),
            new PvtCmdType("23: Clear System Policy",0,0),
        };
        /* Flash command types */
        public static readonly PvtCmdType[] PvtFlashTypes = {
            new PvtCmdType("00: Read Flash-in-Progress Bit",0,4),
            new PvtCmdType("01: Set Flash-in-Progress Bit",0,0),
            new PvtCmdType("02: Clear Flash-in-Progress Bit",0,0),
            new PvtCmdType("03: Query System Flash ROM",128,128),
            new PvtCmdType("04: Read System Flash ROM",128,4096),
            new PvtCmdType("05: Write System Flash ROM",4096,0),
            new PvtCmdType("06: Query System Flash ucode",128,128)
        };
        /* Computrace command types */
        public static readonly PvtCmdType[] PvtComputraceTypes = {
            new PvtCmdType("00: Not Implemented",0,0),
            new PvtCmdType("01: Get Theft Recovery Status",0,4),
            new PvtCmdType("02: Activate Theft Recovery",4,0),
            new PvtCmdType("03: Deactivate Theft Recovery",4,0)
        };
        /* PMC command types */
        public static readonly PvtCmdType[] PvtPMCTypes = {
            new PvtCmdType("00: PMC Capabilities",0,128),
            new PvtCmdType("01: Get PMC Data",0,128),
            new PvtCmdType("02: Set PMC Configuration",8,0)
        };
        /* SMC command types */
        public static readonly PvtCmdType[] PvtSMCTypes = {
            new PvtCmdType("00: SMC File Version",0,4),
            new PvtCmdType("01: SMC Capabilities",0,128),
            new PvtCmdType("02: Get Key Usage State",0,128),
            new PvtCmdType("03: Get SMC Log",4,128)
        };

        /// <summary>
        /// Links each Cmd value with its display name and type table. In the Security, Flash,
        /// Computrace, PMC and SMC tables, the entry at position n is type n. Across every table
        /// the last constructor number is only ever 0, 4, 128, 1024 or 4096, the same sizes
        /// ExecuteMethod maps to its hpqBIOSInt variants.
        /// </summary>
        public static readonly PvtCommand[] PvtCommands = {
             new PvtCommand((uint)Cmd.Read,"Read",PvtReadTypes),
             new PvtCommand((uint)Cmd.Write,"Write",PvtWriteTypes),
             new PvtCommand((uint)Cmd.Security,"Security",PvtSecurityTypes),
             new PvtCommand((uint)Cmd.Flash,"Flash",PvtFlashTypes),
             new PvtCommand((uint)Cmd.Computrace,"Computrace",PvtComputraceTypes),
             new PvtCommand((uint)Cmd.PMCManagement,"PMC Management",PvtPMCTypes),
             new PvtCommand((uint)Cmd.SMCManagement,"SMC Management",PvtSMCTypes),
        };

        /// <summary>
        /// Indexed directly by result code, so each position must hold the text for that code. The
        /// "Unkown error" entries keep later codes in place, such as 20h at index 32, and the table
        /// ends at 33h with 52 entries.
        /// </summary>
        public static readonly string[] ErrorCodes =
        {
            "00h: Command completed successfully",         /* 0x00 */
            "01h: Data pending",
            "02h: Invalid signature",
            "03h: Invalid command value",
            "04h: Invalid command type",
            "05h: Invalid data size",
            "06h: Invalid command parameter",
            "07h: Secure/encrypted command required",

            "08h: No secure session established",
            "09h: Secure session already established",
            "0Ah: Secure session failed",
            "0Bh: Other permission/authentication failed",
            "0Ch: Invalid username ",
            "0Dh: Hardware error",
            "0Eh: Invalid administrator password",
            "0Fh: Invalid number of bytes to read/write from/to flash",

            "10h: Invalid offset for flash read/write",    /* 0x10 */
            "11h: Invalid flash interface version",
            "12h: Invalid flash checksum",
            "13h: Flash already in progress",
            "14h: Flash-in-progress not set",
            "15h: Unkown error",
            "16h: Unkown error",
            "17h: Unkown error",

            "18h: Unkown error",
            "19h: Unkown error",
            "1Ah: Unkown error",
            "1Bh: Unkown error",
            "1Ch: Generic/other error",
            "1Dh: Unkown error",
            "1Eh: Unkown error",
            "1Fh: Unkown error",

            "20h: Theft recovery key already activated",   /* 0x20 */
            "21h: Invalid theft recovery key",
            "22h: Retry count exceeded",
            "23h: Theft recovery key does not match",
            "24h: User name already exists",
            "25h: User(s) not present",
            "26h: Auth.Next System policy not set",
            "27h: BIOS Domain not enabled",

            "28h: BIOS Admin password does not meet password policy requirements",
            "29h: Windows user password cannot be verified at BIOS domain",
            "2Ah: Unkown error",
            "2Bh: Unkown error",
            "2Ch: Unkown error",
            "2Dh: Unkown error",
            "2Eh: Unkown error",
            "2Fh: Unkown error",

            "30h: Auth.Next Token policy not set",         /* 0x30 */
            "31h: IXVEVO SpareKey override policy not set",
            "32h: User count exceeded",
            "33h: Keyboard layout supplied is not supported by the BIOS"
        };


    }

}
