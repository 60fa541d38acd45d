/*
 * Writes a text report of each monitor that WMI lists to the tool's Log, then hands that text back
 * as the tool result. Run adds the subheading and calls WmiEdidMonitor, which enumerates
 * WmiMonitorID instances from the root\wmi namespace, prints their identity fields and passes each
 * instance's PNP path to DumpEDID. DumpEDID reads that device's raw EDID bytes from the registry
 * and decodes the 128-byte base block field by field into the same writer. WmiEdidMonitor closes
 * the Log when it finishes, and Run reads Log only after that call returns.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Management;
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Tools;

namespace MimeRa
{
    public class DisplayPanelInfoTool : BaseTool, IDisplayPanelInfoTool
    {
        public string BatchId { get; set; }

        public DisplayPanelInfoTool(IToolResult toolResult) : base("DISPLAY", toolResult)
        {
        }

        /// <summary>
        /// The EDID section is written to Log before Log.ToString() is copied into the result; on
        /// Windows XP that section is absent because WmiEdidMonitor returns at once.
        /// </summary>
        public override IToolResult Run()
        {
            AddSubheading("[EDID Display Data]");
            WmiEdidMonitor();
            toolResult.Result = Log.ToString();
            toolResult.SubHeaders = subheaders;
            return toolResult;
        }

        // Dump the EDID Display keyName information 
        // sw = the tool's Log
        // sPNP = system PNP string, e.g. MONITOR\MEI3300\{4d36e96e-e325-11ce-bfc1-08002be10318}\0010
        private static void DumpEDID(TextWriter sw, string sPNP)
        {
            // Reads the EDID value under HKLM\SYSTEM\CurrentControlSet\Enum\<sPNP>\Device
            // Parameters and decodes only its first 128 bytes; if either key cannot be opened, the
            // problem goes to the console, not the log, and the section holds just this heading.
            sw.WriteLine(" [EDID Info]");
            sw.WriteLine(" -----------");
            sw.Flush();

            // Find the subkey in the registry
            string keyName = @"SYSTEM\CurrentControlSet\Enum\" + sPNP; 
            using RegistryKey rkEnum = Registry.LocalMachine.OpenSubKey(keyName);
            if (rkEnum != null)
            {
                // Find 'Device Parameters'
                using RegistryKey rkEDID = rkEnum.OpenSubKey("Device Parameters");
                if (rkEDID != null)
                {
                    // Get the raw data
                    byte[] EDID = (byte[])rkEDID.GetValue("EDID");

                    // Display raw EDID data as ASCII and hex

                    sw.WriteLine("  Raw EDID:");

                    // The dump has 8 rows of 16 bytes, each prefixed by its offset (00, 10 … 70),
                    // with a dash between the two 8-byte halves.
                    int i;
                    for (i=0; i<128; i+=16)
                    {
                        sw.Write("   {0,1:X2}-", i);
                        sw.Write(" {0,1:X2} {1,1:X2} {2,1:X2} {3,1:X2}", EDID[i], EDID[i+1], EDID[i+2], EDID[i+3]);
                        sw.Write(" {0,1:X2} {1,1:X2} {2,1:X2} {3,1:X2}-", EDID[i+4], EDID[i+5], EDID[i+6], EDID[i+7]);
                        sw.Write("{0,1:X2} {1,1:X2} {2,1:X2} {3,1:X2}", EDID[i+8], EDID[i+9], EDID[i+10], EDID[i+11]);
                        sw.Write(" {0,1:X2} {1,1:X2} {2,1:X2} {3,1:X2} ", EDID[i+12], EDID[i+13], EDID[i+14], EDID[i+15]);

                        int j;
                        for (j=0; j<16; j++)
                        {
                            // Only printable ASCII 32–126 is shown as a character and any other
                            // byte becomes '.', so control bytes cannot break the row layout; a
                            // dash again splits the halves after the eighth character.
                            if ((EDID[i+j] >= 32) && (EDID[i+j] <= 126))
                            {
                                string ch = null;
                                ch += (char) EDID[i+j];
                                sw.Write("{0}", ch);
                            }
                            else
                            {
                                sw.Write(".");
                            }
                            if (j == 7)
                            {
                                sw.Write("-");
                            }
                        }
                        sw.WriteLine();
                        sw.Flush();
                    }

                    sw.WriteLine("  Header: {0,1:X2} {1,1:X2} {2,1:X2} {3,1:X2} {4,1:X2} {5,1:X2} {6,1:X2} {7,1:X2}", 
                        EDID[0], EDID[1], EDID[2], EDID[3], EDID[4], EDID[5], EDID[6], EDID[7]);

                    // Bytes 8–9 pack three 5-bit letters where 1 means 'A', hence the +64.
                    // Example: 0x05 0x8C gives 0x05>>2=1 'A', ((0x05&3)<<3)+(0x8C>>5)=8+4=12 'L',
                    // and 0x8C&31=12 'L', so "ALL".
                    string MfctID = null;
                    MfctID += (char) ((EDID[8]>>2) + 64);
                    MfctID += (char) (((EDID[8]&3)<<3) + (EDID[9]>>5) + 64);
                    MfctID += (char) ((EDID[9]&31) + 64);

                    sw.WriteLine("  Manufacturer ID: " + MfctID);

                    // The product code is stored low byte first, so byte 11 is printed before byte
                    // 10 to read as one hex number; the serial number below reverses bytes 15..12
                    // the same way.
                    sw.WriteLine("  Product ID: {0,1:X2}{1,1:X2}", EDID[11], EDID[10]);

                    sw.WriteLine("  Serial Number: {0,1:X2}{1,1:X2}{2,1:X2}{3,1:X2}", EDID[15], EDID[14], EDID[13], EDID[12]);

                    sw.WriteLine("  Week of Manufacture: {0}", EDID[16]);

                    // The year byte counts from 1990, e.g. 30 prints 2020.
                    sw.WriteLine("  Year of Manufacture: {0}", EDID[17] + 1990);

                    sw.WriteLine("  EDID Version: {0}.{1}", EDID[18], EDID[19]);

                    sw.WriteLine("  Video Input Definition: {0,1:X2}h  (80 = digital)", EDID[20]);

                    sw.WriteLine("  Max Horz Image Size: {0}cm", EDID[21]);

                    sw.WriteLine("  Max Vert Image Size: {0}cm", EDID[22]);

                    sw.WriteLine("  Display Gamma: {0}", EDID[23]);

                    // Bits 7–5 and 2–0 are flags, each appended when set; bits 4–3 (mask 0x18)
                    // select the color type, and the value 0x18 adds no text.
                    sw.Write("  Power Mgmt Features: {0,1:X2}h", EDID[24]);
                    if ((EDID[24] & 0x80) != 0) {sw.Write(", Standby");}
                    if ((EDID[24] & 0x40) != 0) {sw.Write(", Suspend");}
                    if ((EDID[24] & 0x20) != 0) {sw.Write(", Active-off/Low power");}
                    byte b = (byte) (EDID[24] & 0x18);
                    if (b == 0x00) {sw.Write(", Monochrome");}
                    else if (b == 0x08) {sw.Write(", RGB color");}
                    else if (b == 0x10) {sw.Write(", non RGB multicolor");}
                    if ((EDID[24] & 0x04) != 0) {sw.Write(", Standard color space");}
                    if ((EDID[24] & 0x02) != 0) {sw.Write(", Preferred timing mode");}
                    if ((EDID[24] & 0x01) != 0) {sw.Write(", Default GTF supported");}
                    sw.WriteLine();

                    sw.WriteLine("  Chromaticity Coordinates:");
                    // Each coordinate is a 10-bit value: the high 8 bits come from bytes 27–34 and
                    // the low 2 bits from a bit pair in byte 25 (red, green) or 26 (blue, white).
                    // Example: EDID[27]=0xA0 and bits 7–6 of EDID[25] equal to 2 give 160*4+2=642
                    // for Red X.
                    int coord = ((EDID[25]>>6) & 0x3); 
                    int iTemp = coord + (EDID[27] << 2);
                    sw.WriteLine("   Red X: {0}", iTemp);
                    coord = ((EDID[25]>>4) & 0x3); 
                    iTemp = coord + (EDID[28] << 2);
                    sw.WriteLine("   Red Y: {0}", iTemp);
                    coord = ((EDID[25]>>2) & 0x3); 
                    iTemp = coord + (EDID[29] << 2);
                    sw.WriteLine("   Green X: {0}", iTemp);
                    coord = (EDID[25] & 0x3); 
                    iTemp = coord + (EDID[30] << 2);
                    sw.WriteLine("   Green Y: {0}", iTemp);
                    coord = ((EDID[26]>>6) & 0x3); 
                    iTemp = coord + (EDID[31] << 2);
                    sw.WriteLine("   Blue X: {0}", iTemp);
                    coord = ((EDID[26]>>4) & 0x3); 
                    iTemp = coord + (EDID[32] << 2);
                    sw.WriteLine("   Blue Y: {0}", iTemp);
                    coord = ((EDID[26]>>2) & 0x3); 
                    iTemp = coord + (EDID[33] << 2);
                    sw.WriteLine("   White X: {0}", iTemp);
                    coord = (EDID[26] & 0x3); 
                    iTemp = coord + (EDID[34] << 2);
                    sw.WriteLine("   White Y: {0}", iTemp);
    
                    sw.WriteLine("  Established Timing I: {0,1:X2}h", EDID[35]);

                    sw.WriteLine("  Established Timing II: {0,1:X2}h", EDID[36]);

                    sw.WriteLine("  Manufacturer's Reserved Timing: {0,1:X2}h", EDID[37]);

                    sw.WriteLine("  Standard Timing Identification:");
                    // Eight 2-byte standard timing entries at bytes 38–53, numbered 1..8 by
                    // (i-36)/2. Horizontal resolution is byte*8+248, e.g. 0x81 (129) gives
                    // 1032+248=1280; vertical rate is the low 6 bits of the second byte plus 60,
                    // and its top 2 bits pick the aspect.
                    for (i=38; i<54; i+=2)
                    {
                        sw.Write("   #{0}: Raw = {1,1:X2}h {2,1:X2}h, Horz Res = {3}, Vert Freq = {4}, Aspect = ", 
                            (i-36)/2, EDID[i], EDID[i+1], EDID[i]*8+248, (EDID[i+1] & 0x3f) + 60);
                        int TempAspect;
                        TempAspect = (EDID[i+1]>>6) & 0x3; 
                        if (TempAspect == 0x0) { sw.Write("16:10"); }
                        if (TempAspect == 0x1) { sw.Write("4:3"); }
                        if (TempAspect == 0x2) { sw.Write("5:4"); }
                        if (TempAspect == 0x3) { sw.Write("16:9"); }
                        sw.WriteLine();
                    }

                    sw.WriteLine("  Descriptor Block:");
                    // Four 18-byte descriptors start at offsets 54, 72, 90 and 108, numbered 1..4
                    // by (i-36)/18. A nonzero little-endian pixel clock in 10 kHz units marks a
                    // detailed timing, e.g. bytes 0x02 0x3A give 14850, printed as 148500kHz; zero
                    // marks a display descriptor named by its tag byte at i+3.
                    for (i=54; i<126; i+=18)
                    {
                        sw.WriteLine("   #{0}: Pixel Clock {1}0kHz", (i-36)/18, EDID[i+1]*256+EDID[i]);
                        if (EDID[i+1]*256+EDID[i] != 0)
                        {
                            // Active and blanking counts are 12-bit: the low 8 bits sit in their
                            // own byte and the high 4 bits in a nibble of byte i+4 (horizontal) or
                            // i+7 (vertical). Example: EDID[i+2]=0x80 and EDID[i+4]=0x70 give
                            // 7*256+128=1920 active pixels.
                            sw.WriteLine("    Horz Active pixels = {0}", ((EDID[i+4]>>4) & 0xf)*256 + EDID[i+2]);
                            sw.WriteLine("    Horz Blanking pixels = {0}", ((EDID[i+4]) & 0xf)*256 + EDID[i+3]);

                            sw.WriteLine("    Vert Active lines = {0}", ((EDID[i+7]>>4) & 0xf)*256 + EDID[i+5]);
                            sw.WriteLine("    Vert Blanking lines = {0}", ((EDID[i+7]) & 0xf)*256 + EDID[i+6]);

                            // Sync offsets and widths each take 2 high bits from byte i+11; the
                            // vertical ones get only a 4-bit low part from a nibble of byte i+10,
                            // so their high bits are scaled by 16 instead of 256.
                            sw.WriteLine("    Horz Sync Offset pixels = {0}", ((EDID[i+11]>>6) & 0x3)*256 + EDID[i+8]);
                            sw.WriteLine("    Horz Sync Pulse Width pixels = {0}", ((EDID[i+11]>>4) & 0x3)*256 + EDID[i+9]);
                            sw.WriteLine("    Vert Sync Offset lines = {0}", ((EDID[i+11]>>2) & 0x3)*16 + ((EDID[i+10]>>4) & 0xf));
                            sw.WriteLine("    Vert Sync Pulse Width lines = {0}", ((EDID[i+11]) & 0x3)*16 + ((EDID[i+10]) & 0xf));

                            // Image sizes are 12-bit millimetre values, with the high nibbles
                            // taken from byte i+14.
                            sw.WriteLine("    Horz Image Size = {0}mm", ((EDID[i+14]>>4) & 0xf)*256 + EDID[i+12]);
                            sw.WriteLine("    Vert Image Size = {0}mm", ((EDID[i+14]) & 0xf)*256 + EDID[i+13]);

                            sw.WriteLine("    Horz Border pixels = {0}", EDID[i+15]);

                            sw.WriteLine("    Vert Border lines = {0}", EDID[i+16]);

                            sw.WriteLine("    Interlace and Sync = {0,1:X2}h", EDID[i+17]);
                        }
                        else
                        {
                            sw.WriteLine("    Block Type = {0,1:X2}h", EDID[i+3]);

                            // Only the tags listed here are decoded; any other tag prints just the
                            // Block Type line, since the switch has no default.
                            switch (EDID[i+3])
                            {
                                case 0xff:  // Serial Number
                                {
                                    // The 13 payload bytes i+5..i+17 are cast straight to
                                    // characters, so any terminator or padding bytes in the field
                                    // appear in the output as they are, unlike in the filtered raw
                                    // dump.
                                    sw.WriteLine("     Monitor Serial Number = {0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}{11}{12}", 
                                        (char)EDID[i+5],(char)EDID[i+6],(char)EDID[i+7],(char)EDID[i+8],(char)EDID[i+9],(char)EDID[i+10],(char)EDID[i+11],(char)EDID[i+12],
							            (char)EDID[i+13],(char)EDID[i+14],(char)EDID[i+15],(char)EDID[i+16],(char)EDID[i+17]);
                                    break;
                                }
                                case 0xfe:  // ASCII String
                                {
                                    sw.Write("     ASCII String = ");
                                    sw.WriteLine("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}{11}{12}", 
                                        (char)EDID[i+5],(char)EDID[i+6],(char)EDID[i+7],(char)EDID[i+8],(char)EDID[i+9],(char)EDID[i+10],(char)EDID[i+11],
                                        (char)EDID[i+12],(char)EDID[i+13],(char)EDID[i+14],(char)EDID[i+15],(char)EDID[i+16],(char)EDID[i+17]);
                                    break;
                                }
                                case 0xfd:  // Range Limits
                                {
                                    sw.WriteLine("     Min Vert Freq = {0}Hz", EDID[i+5]);
                                    sw.WriteLine("     Max Vert Freq = {0}Hz", EDID[i+6]);
                                    sw.WriteLine("     Min Horz Freq = {0}kHz", EDID[i+7]);
                                    sw.WriteLine("     Max Horz Freq = {0}kHz", EDID[i+8]);
                                    // The pixel clock byte counts in 10 MHz steps, e.g. 15 prints
                                    // 150MHz.
                                    sw.WriteLine("     Pixel clock   = {0}MHz", EDID[i+9]*10);
                                    sw.WriteLine("     Secondary GTF Toggle = {0,1:X2}{1,1:X2}h, if 000A use above values, if 0200 use below values",
                                        EDID[i+10], EDID[i+11]);
                                    sw.WriteLine("     Staring Horz Freq = {0}kHz", EDID[i+12]*2);
                                    sw.WriteLine("     C = {0}", EDID[i+13]/2);
                                    sw.WriteLine("     M = {0}", EDID[i+15]*256 + EDID[i+14]);
                                    sw.WriteLine("     K = {0}", EDID[i+16]);
                                    sw.WriteLine("     J = {0}", EDID[i+17]/2);
                                    break;
                                }
                                case 0xfc:  // Monitor Name
                                {
                                    sw.Write("     Monitor Name = ");
                                    sw.WriteLine("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}{11}{12}", 
                                        (char)EDID[i+5],(char)EDID[i+6],(char)EDID[i+7],(char)EDID[i+8],(char)EDID[i+9],(char)EDID[i+10],(char)EDID[i+11],
                                        (char)EDID[i+12],(char)EDID[i+13],(char)EDID[i+14],(char)EDID[i+15],(char)EDID[i+16],(char)EDID[i+17]);
                                    break;
                                }
                                case 0xfb:  // additional white point data block
                                {
                                    sw.WriteLine("     White Index 0 = {0}", EDID[i+5]);
                                    sw.WriteLine("     White Index X = {0}", EDID[i+7]*4 + ((EDID[i+6]>>2) & 0x3));
                                    sw.WriteLine("     White Index Y = {0}", EDID[i+8]*4 + ((EDID[i+6]) & 0x3));
                                    sw.WriteLine("     Gamma         = {0}", EDID[i+9]/100 + 1);
                                    sw.WriteLine("     White Index 1 = {0}", EDID[i+10]);
                                    sw.WriteLine("     White Index X = {0}", EDID[i+12]*4 + ((EDID[i+11]>>2) & 0x3));
                                    sw.WriteLine("     White Index Y = {0}", EDID[i+13]*4 + ((EDID[i+11]) & 0x3));
                                    sw.WriteLine("     Gamma         = {0}", EDID[i+14]/100 + 1);
                                    break;
                                }
                                case 0xfa:  // additional standard timing data block
                                {
                                    // Six extra standard timings at i+5..i+16, decoded as in the
                                    // main table and numbered 1..6 by (j-i-3)/2.
                                    for (int j=i+5; j<i+17; j+=2)
                                    {
                                        sw.Write("   #{0}: Raw = {1,1:X2}h {2,1:X2}h, Horz Res = {3}, Vert Freq = {4}, Aspect = ", 
                                            (j-i-3)/2, EDID[j], EDID[j+1], EDID[j]*8+248, (EDID[j+1] & 0x3f) + 60);
                                        int TempAspect2;
                                        TempAspect2 = (EDID[j+1]>>6) & 0x3; 
                                        if (TempAspect2 == 0x0) { sw.Write("16:10"); }
                                        if (TempAspect2 == 0x1) { sw.Write("4:3"); }
                                        if (TempAspect2 == 0x2) { sw.Write("5:4"); }
                                        if (TempAspect2 == 0x3) { sw.Write("16:9"); }
                                        sw.WriteLine();
                                    }
                                    break;
                                }
                                case 0x0f:  // reserved bytes for display manufacturer
                                {
                                    sw.Write("     Manufacturer Specific = ");
                                    sw.WriteLine("{0,1:X2} {1,1:X2} {2,1:X2} {3,1:X2} {4,1:X2} {5,1:X2} {6,1:X2} {7,1:X2} {8,1:X2} {9,1:X2} {10,1:X2} {11,1:X2} {12,1:X2}", 
                                        EDID[i+5],EDID[i+6],EDID[i+7],EDID[i+8],EDID[i+9],EDID[i+10],EDID[i+11],EDID[i+12],
							            EDID[i+13],EDID[i+14],EDID[i+15],EDID[i+16],EDID[i+17]);
                                    break;
                                }
                            }
                        }
                    }

                    // Only the 128-byte base block is dumped; this count tells how many extension
                    // blocks follow it, and those are not read here.
                    sw.WriteLine("  Number of optional EDID Extension Blocks: {0}", EDID[126]);

                    sw.WriteLine("  Checksum: {0,1:X2}h", EDID[127]);
                }
                else
                {
                    Console.WriteLine("  Problem Opening keyName: " + keyName + "\\Device Parameters");
                }
            }
            else
            {
                Console.WriteLine("  Problem Opening keyName: " + keyName);
            }
        }

        // Using WMI get the attached monitor settings
        public void WmiEdidMonitor()
        {
            // Returns before writing, so no EDID section is written on XP.
            if (Program.bIsWinXP)
                return;        // Not supported by Windows XP!

            // Everything goes to the tool's Log, which this method closes at its end.
            Console.WriteLine(" Analyzing EDID Display data, please wait... ");

            TextWriter sw = Log;
            sw.WriteLine("[EDID Display Data]");
            sw.WriteLine("-------------------");
            sw.Flush();

            try
            {
                using ManagementClass mc = new ManagementClass(@"\\.\root\wmi", "WmiMonitorID", null);
                using ManagementObjectCollection moc = mc.GetInstances();
                // Numbers the per-display headings from 1 in WMI enumeration order.
                int DisplayNumber = 1;

                // Each ManagementObject is disposed after its display is written, besides the
                // collection and class disposed when the try block ends.
                foreach (ManagementObject mo in moc)
                using (mo)
                {
                    sw.WriteLine(" [Display {0}]", DisplayNumber++);
                    sw.WriteLine(" -----------");

                    // WMI gives these ID fields as ushort arrays with one character code per
                    // element; each is cast to char and concatenated, and a null field is skipped
                    // so its line is left out.
                    if (mo["ManufacturerName"] != null)
                    {
                        string Manufacturer = null;
                        ushort[] ManufacturerName = (ushort[]) mo["ManufacturerName"];
                        foreach (ushort Code in ManufacturerName)
                        {
                            Manufacturer += (char) Code;
                        }
                        sw.WriteLine(" Manufacturer = " + Manufacturer);
                    }
                    if (mo["ProductCodeID"] != null)
                    {
                        string ProductCode = null;
                        ushort[] ProductCodeID = (ushort[]) mo["ProductCodeID"];
                        foreach (ushort Code in ProductCodeID)
                        {
                            ProductCode += (char) Code;
                        }
                        sw.WriteLine(" Product Code = " + ProductCode);
                    }

                    string pnpString = null;
                    string pnpSoftwareID = null;

                    pnpString = (string) mo.Properties["InstanceName"].Value;
                    // Drops the last two characters of InstanceName, e.g. a trailing "_0", leaving
                    // the device instance path that DumpEDID appends to the registry Enum key; a
                    // null or shorter value throws and ends the loop through the catch below.
                    pnpSoftwareID = pnpString.Remove(pnpString.Length - 2);

                    sw.WriteLine(" PNP ID = {0}", pnpSoftwareID);
                                        
                    sw.WriteLine(" Year of Manufacture = {0}", mo.Properties["YearOfManufacture"].Value);
                    sw.WriteLine(" Week of Manufacture = {0}", mo.Properties["WeekOfManufacture"].Value);

                    if (mo["SerialNumberID"] != null)
                    {
                        string SerialNumber = null;
                        ushort[] SerialNumberID = (ushort[]) mo["SerialNumberID"];
                        foreach (ushort Code in SerialNumberID)
                        {
                            SerialNumber += (char) Code;
                        }
                        sw.WriteLine(" Serial Number = " + SerialNumber);
                    }

                    sw.Flush();

                    // Dump EDID as hex
                    DumpEDID(sw, pnpSoftwareID);

                    sw.WriteLine("");
                }
            }
#pragma warning disable 0168
            catch (Exception ex)
            {
                // Any exception, including one raised inside DumpEDID, stops the remaining
                // displays and leaves this note after whatever was already written.
                sw.WriteLine(" EDID display data is incomplete\r\n");
            }
#pragma warning restore 0168

            // This follows the catch, so the Log is flushed and closed after a failure too.
            sw.Flush();
            sw.Close();
        }


    }
}
