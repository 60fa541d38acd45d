using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace IXVEVO.SDS.Foundation
{
    /// <summary>
    /// Reads the raw SMBIOS table that Windows publishes through WMI and walks its structures: each
    /// one is a formatted area (type, length, handle, fields) followed by its strings, ended by a
    /// double zero.
    /// </summary>
    public class SMBIOSdata
    {
        private byte[] RawData;

        public bool GetRawData()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT SMBiosData FROM MSSmBios_RawSMBiosTables");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    Array Data = queryObj["SMBiosData"] as Array;
                    if (Data == null)
                    {
                        continue;
                    }
                    RawData = new byte[Data.Length];
                    for (int i = 0; i < Data.Length; i++)
                    {
                        RawData[i] = Convert.ToByte(Data.GetValue(i));
                    }
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// The strings of every structure of this type, joined with spaces.
        /// </summary>
        public bool GetTableStrings(byte TableType, ref string TableStrings)
        {
            List<string> Found = new List<string>();
            bool TableFound = false;
            foreach (List<string> Strings in StringsOfType(TableType))
            {
                TableFound = true;
                Found.AddRange(Strings);
            }
            TableStrings = string.Join(" ", Found);
            return TableFound;
        }

        /// <summary>
        /// String number Field (0-based) of the first structure of this type.
        /// </summary>
        public bool GetTableFieldNameStrings(byte TableType, int Field, ref string FieldString)
        {
            foreach (List<string> Strings in StringsOfType(TableType))
            {
                if (Field < Strings.Count)
                {
                    FieldString = Strings[Field];
                    return true;
                }
                return false;
            }
            return false;
        }

        private IEnumerable<List<string>> StringsOfType(byte TableType)
        {
            int Offset = 0;
            while (RawData != null && Offset + 4 <= RawData.Length)
            {
                byte Type = RawData[Offset];
                int Length = RawData[Offset + 1];
                int Position = Offset + Length;
                List<string> Strings = new List<string>();
                // The string set ends with an empty string, i.e. two zero bytes in a row.
                while (Position < RawData.Length && RawData[Position] != 0)
                {
                    int End = Array.IndexOf(RawData, (byte)0, Position);
                    if (End < 0)
                    {
                        End = RawData.Length;
                    }
                    Strings.Add(Encoding.ASCII.GetString(RawData, Position, End - Position));
                    Position = End + 1;
                }
                if (Strings.Count == 0)
                {
                    Position++;
                }
                if (Type == TableType)
                {
                    yield return Strings;
                }
                // Type 127 is the end-of-table structure.
                if (Type == 127)
                {
                    yield break;
                }
                Offset = Position + 1;
            }
        }
    }
}

namespace IXVEVO.SDS.BHM
{
    public enum PROCESSOR_MANUFACTURER
    {
        PROCESSOR_UNKNOWN,
        PROCESSOR_INTEL,
        PROCESSOR_AMD,
        PROCESSOR_QUALCOMM,
        PROCESSOR_NVIDIA,
    }
}
