/*
 * Reads the raw firmware table through the WMI class in root\WMI and writes it into the tool's Log
 * as a hex dump with offsets and an ASCII column. Run then copies the Log text and subheaders into
 * the tool result. The dump queries WMI twice: once for the size, which decides whether anything
 * is dumped, and once for the data. It closes Log when it finishes, so Run reads Log.ToString()
 * after the writer is closed. Query failures in the helpers become a size of 0, which skips the
 * hex section and leaves only the header and size line.
 */
using System;
using System.Management;
using System.IO;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Tools;

namespace MimeRa
{
    /// <summary>
    /// Dumps the raw firmware table returned by the WMI MSSmBios_RawSMBiosTables class into the
    /// tool's result.
    /// </summary>
    public class SMBiosTool : BaseTool, ISMBiosTool
    {
        public string BatchId { get; set; }

        public SMBiosTool(IToolResult toolResult) : base("SMBIOS", toolResult)
        {
        }

        public override IToolResult Run()
        {
            AddSubheading("[MSSmBios_RawSMBiosTables Dump]");
            WmiSMBIOSDump();
            // Log has already been closed by WmiSMBIOSDump at this point.
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = subheaders;
            return toolResult;
        }

        /// <summary>
        /// Get the SMBIOS Table Size
        /// </summary>
        /// <returns>size of the SMBIOS table, 0 if not available</returns>
        static Int32 GetSMBIOSSize()
        {
            Int32 iSMBiosSize = 0;

            try
            {
                //Query WMI for System Firmware SMBIOS Table
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSSmBios_RawSMBiosTables");

                // If several instances come back, the last one's Size wins. No instance leaves 0,
                // and a null Size also converts to 0.
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    iSMBiosSize = Convert.ToInt32(queryObj["Size"]);
                }

            }
            catch (Exception)
            {
                // Any failure is reported as size 0, which WmiSMBIOSDump treats as "no table".
                iSMBiosSize = 0;
            }

            return iSMBiosSize;
        }

        /// <summary>
        /// Get the size and the raw data of the SMBIOS table from WMI.
        /// </summary>
        /// <param name="iSMBiosSize">receives the table size, 0 if no data was found</param>
        /// <param name="arrSMBIOSData">receives the raw table data</param>
        static void GetSMBIOSTable(ref Int32 iSMBiosSize, ref Byte[] arrSMBIOSData)
        {
            try
            {
                //Query WMI for System Firmware SMBIOS Table
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSSmBios_RawSMBiosTables");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // A null SMBiosData forces the size to 0 so the caller skips the dump.
                    // Otherwise the caller's array reference is replaced by the WMI array, not
                    // filled in.
                    iSMBiosSize = Convert.ToInt32(queryObj["Size"]);

                    if (queryObj["SMBiosData"] == null)
                        iSMBiosSize = 0;
                    else
                        arrSMBIOSData = (Byte[])queryObj["SMBiosData"];
                }

            }
            catch (Exception)
            {
                iSMBiosSize = 0;
            }
        }

        /// <summary>
        /// Dump the SMBIOS table and format it to a stream writer
        /// </summary>
        public void WmiSMBIOSDump()
        {
            Int32 iTotalBytes = 0;

            // writer is the same object as Log, so the Close at the end closes Log.
            TextWriter writer = Log;

            Console.WriteLine(" Dumping SMBIOS Table, please wait...");

            try
            {
                writer.WriteLine("[MSSmBios_RawSMBiosTables Dump]");
                writer.WriteLine("-------------------------------");

                //Get the size of the SMBIOS table
                iTotalBytes = GetSMBIOSSize();

                // Print SMBIOS table size
                writer.WriteLine("SMBIOS Table Size = {0:X4}h", iTotalBytes);

                if (iTotalBytes > 0)
                {
                    Byte[] bSMBIOSData = new Byte[iTotalBytes];
                    Int32 iReadBytes = 0;

                    //The the SMBIOS table
                    GetSMBIOSTable(ref iReadBytes, ref bSMBIOSData);

                    // foreach walks the array returned by WMI. The final partial-row test compares
                    // against iTotalBytes from the first query.
                    if (iReadBytes > 0)
                    {
                        // iNumberOfBytes is the offset of the current row, i is the column from 0
                        // to 15, and cRowText holds the row's characters for the ASCII column.
                        Int32 iNumberOfBytes = 0;
                        Int32 i = 0;
                        Char[] cRowText = new Char[16];

                        foreach (Byte bSMBIOSDataByte in bSMBIOSData)
                        {
                            if (i == 0)
                            {
                                // Each row starts with its offset in hex; the third row begins "
                                // 0020 ".
                                writer.Write(" {0:X4} ", iNumberOfBytes);
                            }

                            writer.Write("{0:X2}", bSMBIOSDataByte);

                            cRowText[i] = (Char)bSMBIOSDataByte;

                            i++;

                            // After the eighth byte, a dash instead of a space splits the row into
                            // two groups of eight.
                            if (i == 8)
                            {
                                writer.Write("-");
                            }
                            else
                            {
                                writer.Write(" ");
                            }

                            // After a full row, the ASCII column is written with bytes below 0x20
                            // shown as '.'. The offset then advances by 16, and cRowText is reset
                            // to spaces so a later partial row shows blanks.
                            if (i == 16)
                            {
                                writer.Write(" ");

                                for (Int32 k = 0; k < 16; k++)
                                {
                                    if (cRowText[k] < 0x20)
                                    {
                                        writer.Write(".");
                                    }
                                    else
                                    {
                                        writer.Write(cRowText[k]);
                                    }
                                }

                                writer.WriteLine();
                                writer.Flush();

                                i = 0;
                                iNumberOfBytes += 16;

                                for (Int32 k = 0; k < 16; k++)
                                {
                                    cRowText[k] = ' ';
                                }
                            }

                            // Ends a short last row. With a 37-byte table, two full rows give
                            // offset 32 and i is 5, so 11 three-space pads keep the ASCII column
                            // aligned. The i != 0 test stops a duplicate ASCII line when the size
                            // is a multiple of 16, because the full-row branch has already reset i
                            // to 0.
                            if (iNumberOfBytes + i == iTotalBytes && i != 0)
                            {
                                for (Int32 k = i; k < 16; k++)
                                {
                                    writer.Write("   ");
                                }

                                writer.Write(" ");

                                for (Int32 k = 0; k < 16; k++)
                                {
                                    if (cRowText[k] < 0x20)
                                    {
                                        writer.Write(".");
                                    }
                                    else
                                    {
                                        writer.Write(cRowText[k]);
                                    }
                                }

                                writer.WriteLine();
                                writer.Flush();
                            }
                        }
                    }
                }
            }
            catch (ManagementException ex)
            {
                // Only ManagementException is caught here. The helpers already swallow their own
                // query errors, and writer errors propagate.
                writer.WriteLine("An error occurred while querying for SMBIOS WMI data: " + ex.Message);
            }

            writer.WriteLine();
            writer.Flush();
            writer.Close();
        }

    }//End of class
}
