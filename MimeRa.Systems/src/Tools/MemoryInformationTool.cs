/*
 * Builds a memory report for the machine in one StringWriter, whose text becomes the tool result.
 * A PowerShell table of operating-system memory counters comes first, then one block per physical
 * memory array and one per memory module, each read from WMI. Numeric WMI codes are turned into
 * names through static lookup arrays and an enum, and sizes are scaled down to GB. Most converters
 * return the raw string when a code cannot be parsed or indexed. Any exception that reaches the
 * outer catch is swallowed, so the result keeps whatever was written before the failure.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Common;
using MimeRa.Systems.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Builds the memory report directly from WMI and PowerShell. It does not derive from BaseTool,
    /// so it has no extracted files and no Log.
    /// </summary>
    public class MemoryInformationTool : IMemoryInformationTool
    {
        /// <summary>
        /// The caller's result object is filled in and handed back by Run, and each call overwrites
        /// its Result.
        /// </summary>
        private readonly IToolResult toolResult;

        public string BatchId { get; set; }

        public MemoryInformationTool(IToolResult toolResult)
        {
            this.toolResult = toolResult;
        }


        /// <summary>
        /// Runs the Memory Information tool.
        /// </summary>
        /// <returns></returns>
        public IToolResult Run()
        {
            // The same writer is given to the process runner and the WMI query helper, so their
            // output shows up in the report in the same order as the calls.
            StringWriter sw = new StringWriter();
            try
            {
                // Starts the report with a blank line.
                sw.WriteLine("");

                // Sizes arrive in KB, so dividing by 1KB gives MB. For example, 16777216 KB
                // becomes "16384.00" after truncation and two-decimal formatting.
                string PShell_Cmd = "Get-Ciminstance Win32_OperatingSystem | Select-Object @{ label='TotalVirtualMemory'; " +
                    "expression={([math]::Truncate($_.TotalVirtualMemorySize/1KB)).ToString('F2')} } ," +
                    " \t@{  label='Free_VirtualMemory';  expression={([math]::Truncate($_.FreeVirtualMemory/1KB)).ToString('F2')} } ," +
                    "         @{  label='TotalVisibleMemory';  expression={([math]::Truncate($_.TotalVisibleMemorySize/1KB)).ToString('F2')} } ," +
                    "    @{  label='Free_VisibleMemory';  expression={([math]::Truncate($_.FreePhysicalMemory/1KB)).ToString('F2')} } ," +
                    "        @{  label='Free_InPagingFiles';  expression={([math]::Truncate($_.FreeSpaceInPagingFiles/1KB)).ToString('F2')} }" +
                    "      | Format-Table ";

                // The PowerShell table is written to sw ahead of the array and module sections.
                Util.ExecuteProcess(MSPowershellHelper.PowershellPath(), PShell_Cmd, sw, true);


                // retrieve memory arrays file from the SMBIOS BIOS table
                IDictionary<string, IDictionary<string, string>> memoryArrays = Util.QueryWMITable_GenerateKey(sw, "root\\CIMV2", "SELECT Description,Location,MaxCapacity,MemoryDevices,"
                + "MemoryErrorCorrection,Use FROM Win32_PhysicalMemoryArray");

                // Arrays are numbered from 0 in the order the dictionary yields them; the
                // generated keys themselves are never printed.
                int iArrayCount = 0;

                sw.WriteLine();
                // The count is printed before the loop, so a machine with no arrays gets "Memory
                // Arrays:0" and no Array blocks.
                sw.WriteLine("Memory Arrays:" + memoryArrays.Count);
                sw.WriteLine();
                foreach (var memoryArray in memoryArrays)
                {
                    IDictionary<string, string> memoryArrayInfo = memoryArray.Value;

                    sw.WriteLine("Array {0}:", iArrayCount);
                    // Array fields are indexed directly, so a missing column throws and drops the
                    // rest of the report to the outer catch.
                    sw.WriteLine(string.Format("Description       = {0}", memoryArrayInfo["Description"]));
                    // The location code goes through the lookup table, so "3" prints as "System
                    // board or motherboard".
                    sw.WriteLine(string.Format("Location          = {0}", ConvertMemoryLocation(memoryArrayInfo["Location"])));
                    // A zero or unparsable MaxCapacity starts a PowerShell process from inside
                    // this loop, once for each such array.
                    sw.WriteLine(string.Format("MaxCapacity       = {0} GB", ConvertMemoryArraySize(memoryArrayInfo["MaxCapacity"])));
                    sw.WriteLine(string.Format("Number of Devices = {0}", memoryArrayInfo["MemoryDevices"]));
                    // For example "3" prints as "None" and "6" prints as "Multi-bit ECC".
                    sw.WriteLine(string.Format("Error Correction  = {0}", ConvertMemoryErrorCorrection(memoryArrayInfo["MemoryErrorCorrection"])));
                    // For example "3" prints as "System memory".
                    sw.WriteLine(string.Format("Use               = {0}", ConvertMemoryUse(memoryArrayInfo["Use"])));
                    sw.WriteLine();
                    iArrayCount++;
                }



                // retrieve memory module file from the SMBIOS BIOS table
                IDictionary<string, IDictionary<string, string>> memoryModules = Util.QueryWMITable_GenerateKey
                    (sw, "root\\CIMV2", "SELECT BankLabel,Capacity,ConfiguredClockSpeed,Speed,ConfiguredVoltage,DataWidth,Description,DeviceLocator,FormFactor,Manufacturer,"
                + "PartNumber,SerialNumber,SMBIOSMemoryType,TotalWidth,TypeDetail FROM Win32_PhysicalMemory");

                sw.WriteLine("Memory Modules:");
                sw.WriteLine();

                // Modules are numbered from 0 on their own counter, separate from the arrays.
                int iModuleCount = 0;
                foreach (var memoryModuleTable in memoryModules)
                {
                    IDictionary<string, string> memoryModule = memoryModuleTable.Value;

                    sw.WriteLine("Module {0}:", iModuleCount);

                    // strResult is not reset before BankLabel, but it is always empty at that
                    // point because it is initialized just above for each module.
                    string strResult = string.Empty;
                    // Unlike the array fields, each module field is read inside its own try, so a
                    // missing key leaves the value empty and the rest of the block still prints.
                    try
                    {
                        strResult = memoryModule["BankLabel"];
                    }
                    catch
                    {
                    }
                    sw.WriteLine(string.Format("Bank                   = {0}", strResult));
                    try
                    {
                        strResult = memoryModule["Capacity"];
                    }
                    catch
                    {
                        // Resetting to empty stops the previous field's value from being printed
                        // under this label.
                        strResult = string.Empty;
                    }
                    // Capacity is in bytes, shown as GB.
                    sw.WriteLine(string.Format("Capacity               = {0} GB", ConvertMemoryModuleSize(strResult)));
                    try
                    {
                        strResult = memoryModule["ConfiguredClockSpeed"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    sw.WriteLine(string.Format("Configured Clock Speed = {0} MHz", strResult));
                    try
                    {
                        strResult = memoryModule["Speed"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    sw.WriteLine(string.Format("Speed                  = {0} MHz", strResult));
                    try
                    {
                        strResult = memoryModule["ConfiguredVoltage"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    // ConfiguredVoltage is printed as returned, with "mv" added after it and no
                    // scaling.
                    sw.WriteLine(string.Format("Voltage                = {0} mv", strResult));
                    try
                    {
                        strResult = memoryModule["DataWidth"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    sw.WriteLine(string.Format("Data Width             = {0} bits", strResult));
                    try
                    {
                        strResult = memoryModule["TotalWidth"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    sw.WriteLine(string.Format("Total Width            = {0} bits", strResult));
                    try
                    {
                        strResult = memoryModule["Description"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    sw.WriteLine(string.Format("Description            = {0}", strResult));
                    try
                    {
                        strResult = memoryModule["DeviceLocator"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    sw.WriteLine(string.Format("Location               = {0}", strResult));
                    try
                    {
                        strResult = memoryModule["FormFactor"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    // Form factor codes index the table from 0, so "8" prints as "DIMM" and "12"
                    // as "SODIMM".
                    sw.WriteLine(string.Format("Form Factor            = {0}", ConvertFormFactor(strResult)));
                    try
                    {
                        strResult = memoryModule["SMBIOSMemoryType"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    // The SMBIOS code is shown as its enum name, so "26" (0x1A) prints as "DDR4"
                    // and "34" (0x22) as "DDR5".
                    sw.WriteLine(string.Format("Memory Type            = {0}", ConvertMemoryType(strResult)));
                    try
                    {
                        strResult = memoryModule["TypeDetail"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    // TypeDetail is printed as the raw number, with nothing decoded.
                    sw.WriteLine(string.Format("Type Detail            = {0}", strResult));
                    try
                    {
                        strResult = memoryModule["Manufacturer"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    sw.WriteLine(string.Format("Manufacturer           = {0}", strResult));
                    try
                    {
                        strResult = memoryModule["PartNumber"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    sw.WriteLine(string.Format("Part Number            = {0}", strResult));
                    try
                    {
                        strResult = memoryModule["SerialNumber"];
                    }
                    catch
                    {
                        strResult = string.Empty;
                    }
                    sw.WriteLine(string.Format("Serial Number          = {0}", strResult));
                    sw.WriteLine();
                    iModuleCount++;
                }
            }
            catch (Exception)
            {

            }
            // This line also runs after a swallowed exception, so a partial report is still
            // returned.
            toolResult.Result = sw.ToString();
            return toolResult;
        }

        /// <summary>
        /// Indexed by the numeric WMI code. An out-of-range or non-numeric code throws, and the raw
        /// value is shown instead.
        /// </summary>
        static string[] MemoryLocation =
    {
        "Reserved",
        "Other",
        "Unknown",
        "System board or motherboard",
        "ISA add-on card",
        "EISA add-on card",
        "PCI add-on card",
        "MCA add-on card",
        "PCMCIA add-on card",
        "Proprietary add-on card",
        "NuBus",
        "PC-98/C20 add-on card",
        "PC-98/C24 add-on card",
        "PC-98/E add-on card",
        "PC-98/Local bus add-on card"
    };


        /// <summary>
        /// Indexed by the error-correction code 0 to 7; any other code is shown raw.
        /// </summary>
        static string[] MemoryErrorCorrection =
    {
        "Reserved",
        "Other",
        "Unknown",
        "None",
        "Parity",
        "Single-bit ECC",
        "Multi-bit ECC",
        "CRC"
    };


        /// <summary>
        /// Indexed by the use code 0 to 7; any other code is shown raw.
        /// </summary>
        static string[] MemoryUse =
    {
        "Reserved",
        "Other",
        "Unknown",
        "System memory",
        "Video memory",
        "Flash memory",
        "Non-volatile RAM",
        "Cache memory"
    };


        /// <summary>
        /// Explicit values follow the SMBIOS type codes. Reserved codes 0x15-0x17 have no member, and Enum.ToString prints
        /// any undefined number as digits.
        /// </summary>
        enum MemoryType
        {
            Other = 0x01,
            Unknown = 0x02,
            DRAM = 0x03,
            EDRAM = 0x04,
            VRAM = 0x05,
            SRAM = 0x06,
            RAM = 0x07,
            ROM = 0x08,
            Flash = 0x09,
            EEPROM = 0x0A,
            FEPROM = 0x0B,
            EPROM = 0x0C,
            CDRAM = 0x0D,
            _3DRAM = 0x0E,
            SDRAM = 0x0F,
            SGRAM = 0x10,
            RDRAM = 0x11,
            DDR = 0x12,
            DDR2 = 0x13,
            DDR2_FB_DIMM = 0x14,
            /// <summary>
            /// Numbering jumps from 0x14 to 0x18 here, so a type of 24 prints as "DDR3" while 21
            /// prints as "21".
            /// </summary>
            DDR3 = 0x18,
            FBD2 = 0x19,
            DDR4 = 0x1A,
            LPDDR = 0x1B,
            LPDDR2 = 0x1C,
            LPDDR3 = 0x1D,
            LPDDR4 = 0x1E,
            Logical_non_volatile_device = 0x1F,
            HBM = 0x20,
            HBM2 = 0x21,
            DDR5 = 0x22,
            LPDDR5 = 0x23
        }

        /// <summary>
        /// Index 0 is "Unknown", and codes above 23 fall back to the raw string.
        /// </summary>
        static string[] FormFactor =
    {
        "Unknown",
        "OTHER",
        "SIP",
        "DIP",
        "ZIP",
        "SOJ",
        "Proprietary",
        "SIMM",
        "DIMM",
        "TSOP",
        "PGA",
        "RIMM",
        "SODIMM",
        "SRIMM",
        "SMD",
        "SSMP",
        "QFP",
        "TQFP",
        "SOIC",
        "LCC",
        "PLCC",
        "BGA",
        "FPBGA",
        "LGA"
    };

        /// <summary>
        /// Falls back to the raw string for a null, non-numeric or out-of-range code.
        /// </summary>
        private string ConvertMemoryLocation(string sourceString)
        {
            try
            {
                // Convert.ToInt32 returns 0 for a null string, so a null code maps to "Reserved".
                // An empty string throws FormatException and is returned unchanged.
                return MemoryLocation[Convert.ToInt32(sourceString)];
            }
            catch
            {
            }
            // Reached when parsing or indexing threw.
            return sourceString;
        }


        private string ConvertMemoryUse(string sourceString)
        {
            try
            {
                // Same pattern as ConvertMemoryLocation, using the MemoryUse table.
                return MemoryUse[Convert.ToInt32(sourceString)];
            }
            catch
            {
            }
            return sourceString;
        }

        private string ConvertMemoryErrorCorrection(string sourceString)
        {
            try
            {
                // Same pattern as ConvertMemoryLocation, using the MemoryErrorCorrection table.
                return MemoryErrorCorrection[Convert.ToInt32(sourceString)];
            }
            catch
            {
            }
            return sourceString;
        }

        /// <summary>
        /// MaxCapacity is in KB, so dividing twice gives GB. For example, 33554432 KB becomes "32".
        /// A zero, missing or unparsable value instead reports the sum of module capacities via
        /// PowerShell.
        /// </summary>
        private string ConvertMemoryArraySize(string sourceString)
        {
            try
            {
                // dResult stays 0 when the parse fails, so a missing value and a real zero both
                // take the PowerShell route below.
                double dResult = 0.0;
                try
                {
                    dResult = Convert.ToDouble(sourceString);
                }
                catch
                {
                }
                if (dResult <= 0.0)
                {
                    // system takes the sum of all memory modules
                    StringWriter tw_tmp = new StringWriter();
                    string PShell_Cmd = "(Get-CimInstance Win32_PhysicalMemory | Measure-Object -Property capacity -Sum).sum /1gb";
                    // PowerShell divides the summed module capacity by 1GB, so two 8 GB modules
                    // give 16.
                    Util.ExecuteProcess(MSPowershellHelper.PowershellPath(), PShell_Cmd, tw_tmp, true);
                    // The PowerShell text is returned trimmed but without the "0.##" formatting,
                    // so its decimal form can differ from the other branch.
                    return tw_tmp.ToString().Trim();
                }
                // "0.##" drops trailing zeros, so 1572864 KB gives "1.5" and 33554432 KB gives
                // "32".
                return (Convert.ToDouble(sourceString) / 1024.0 / 1024.0).ToString("0.##");
            }
            catch
            {
            }
            // Reached when the conversion throws, for example if the PowerShell process cannot be
            // started.
            return sourceString;
        }

        /// <summary>
        /// Capacity is in bytes. For example, 8589934592 becomes "8". An empty or unparsable value
        /// is returned unchanged.
        /// </summary>
        private string ConvertMemoryModuleSize(string sourceString)
        {
            try
            {
                // Three divisions by 1024 turn bytes into GB, so 1610612736 gives "1.5".
                double d = Convert.ToDouble(sourceString) / 1024.0 / 1024.0 / 1024.0;
                return d.ToString("0.##");
            }
            catch
            {
            }
            return sourceString;
        }

        private string ConvertFormFactor(string sourceString)
        {
            try
            {
                // Same pattern as ConvertMemoryLocation, using the FormFactor table.
                return FormFactor[Convert.ToInt32(sourceString)];
            }
            catch
            {
            }
            return sourceString;
        }

        /// <summary>
        /// Returns "Unknown" when parsing fails. Underscores become spaces, so _3DRAM prints as "
        /// 3DRAM".
        /// </summary>
        private string ConvertMemoryType(string sourceString)
        {
            // Kept when parsing throws, so an empty or non-numeric code prints "Unknown" instead
            // of the raw value.
            string sResult = "Unknown";
            try
            {
                // Casting any int to the enum succeeds, so a numeric code with no member is
                // printed as its decimal digits and does not throw.
                sResult = ((MemoryType)Convert.ToInt32(sourceString)).ToString().Replace('_', ' ');
            }
            catch
            {
            }

            return sResult;
        }
    }
}
