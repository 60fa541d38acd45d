/*
 * Extracts and runs an inspection tool, reads the boot-record hex dumps it prints into byte lists
 * keyed by the number after "LBN", then checks each list for three fixed byte patterns at fixed
 * offsets. DetectDiskEncryption does the parsing and reporting. SearchForDiskEncryptionBytePattern
 * does one bounds-checked comparison per pattern. Any exception during extraction, execution or
 * parsing makes the result false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using MimeRa.Systems.Utils;

namespace MimeRa
{
    class DiskEncryption
    {
        /// <summary>
        /// Each offset is the index in a collected record at which the matching pattern must begin.
        /// </summary>
        static int CHECKPOINT_OFFSET = 90;
	static int SYMANTEC_OFFSET = 6;
	static int MCAFEE_OFFSET = 6;

	static byte[] CHECKPOINT_BYTE_PATTERN = new byte[]
		{0x50, 0x72, 0x6F, 0x74, 0x65, 0x63, 0x74};
	
	static byte[] SYMANTEC_BYTE_PATTERN = new byte[]
		{0x50, 0x43, 0x47, 0x4D};

	static byte[] MCAFEE_BYTE_PATTERN = new byte[]
		{0x53, 0x61, 0x66, 0x65, 0x42, 0x6F, 0x6F, 0x74};

        /// <summary>
        /// True when a collected boot record holds one of the patterns; diskEncryptionProvider
        /// then names its maker. Any failure returns false.
        /// </summary>
        public bool DetectDiskEncryption(out string diskEncryptionProvider)
        {
            // create output stream
            StringWriter output = new StringWriter();

            diskEncryptionProvider = "";
            Dictionary<int, List<byte>> bootRecordDictionary = new Dictionary<int, List<byte>>();

            try
            {
                // extract secinspect.exe
                Util.ExtractResourceWithFilename(@"secinspect.exe");

                // call secinspect.exe to list the encryption
                Util.ExecuteProcess("secinspect.exe", output);

                // The text gathered in output is scanned line by line. Each header line is
                // followed by its dump lines.
                string[] lines = output.ToString().Split(Environment.NewLine);

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();

                    // Desired line starts with "LBN"
                    if (line.StartsWith("LBN", StringComparison.InvariantCultureIgnoreCase)) {
                        // That line consists of 3 items separated by 2 spaces
                        string[] firstLine = line.Split(new char[] { ' ' });
                        if (firstLine.Length >= 3)
                        {
                            // A non-numeric second token throws here, and that ends the whole
                            // detection with false.
                            int LBNNumber = Convert.ToInt32(firstLine[1]);
                            List<byte> bootRecordBytes = null;

                            // A record number seen before is skipped, so only the first dump for
                            // each number is kept.
                            if (!bootRecordDictionary.ContainsKey(LBNNumber))
                            {
                                bootRecordBytes = new List<byte>();

                                bootRecordDictionary.Add(LBNNumber, bootRecordBytes);
                                // Skips the header line and the line after it. Dump lines are then
                                // read from header index + 2 through header index + 34, which is
                                // at most 33 lines.
                                i = i + 2;
                                for (int y = i; y <= (i + 32) && y < lines.Length; y++)
                                {
                                    string nextLine = lines[y];
                                    string[] nextLineTokens = nextLine.Split(new char[] { ' ', '-' });
                                    // Only lines with more than 18 tokens after splitting on
                                    // spaces and dashes count as dump lines. Tokens 3 to 18 are
                                    // read as 16 hex bytes, so "0A" gives 10. A record therefore
                                    // holds at most 33 × 16 = 528 bytes.
                                    if (nextLineTokens.Length > 18)
                                    {
                                        for (int j = 3; j < 19; j++)
                                        {
                                            bootRecordBytes.Add(Convert.ToByte(nextLineTokens[j], 16));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Within one record the patterns are tried in a fixed order and the first match
                // wins. A later matching record overwrites the name set by an earlier one, and a
                // record matching nothing leaves it unchanged.
                foreach (List<byte> bootRecordBytes in bootRecordDictionary.Values)
                {
                    if (SearchForDiskEncryptionBytePattern(CHECKPOINT_OFFSET, CHECKPOINT_BYTE_PATTERN, bootRecordBytes))
                    {
                        diskEncryptionProvider = "CheckPoint";
                    }
                    else if (SearchForDiskEncryptionBytePattern(SYMANTEC_OFFSET, SYMANTEC_BYTE_PATTERN, bootRecordBytes))
                    {
                        diskEncryptionProvider = "Symantec";
                    }
                    else if (SearchForDiskEncryptionBytePattern(MCAFEE_OFFSET, MCAFEE_BYTE_PATTERN, bootRecordBytes))
                    {
                        diskEncryptionProvider = "McAfee";
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return diskEncryptionProvider != "";
        }
        private bool SearchForDiskEncryptionBytePattern(int offset, byte[] pattern, List<byte> bootRecordBytes)
        {
            // A record too short for the pattern at its offset is no match. With offset 90 and a
            // 7-byte pattern, at least 97 bytes are needed, and bytes 90 to 96 are compared.
            if (bootRecordBytes.Count < (offset + pattern.Length))
            {
                return false;
            }

            if (bootRecordBytes.GetRange(offset, pattern.Length).SequenceEqual(pattern))
            {
                return true;
            }
            return false;
        }
    }
}
