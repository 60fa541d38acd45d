/*
 * Gathers hardware, operating-system, driver, application, power and BIOS details from WMI, the
 * registry, a native display-mode call and child processes, and writes them as bracketed text
 * sections into the results file named by Program.sFileResults. WmiComputerDescription opens that
 * file for appending and passes one StreamWriter through a fixed series of section writers, some
 * of which Program flags switch off; CheckForHPImage opens its own writer on the same file. The
 * methods share state through Program static fields: getOSVersion fills gsOperatingSystem and
 * gsOSArchitecture, which RunPowerCfg, GetApplicationDirs and GetApplicationInfo compare against,
 * and GetComputerDescription sets gsSystemId before GetVideoInfo reads it, so the section order
 * matters. The latest BIOS version comes from matching a derived BIOS family string against the
 * static BIOSWebVersions table, first through a web page scrape keyed by that row's IDs and then
 * through the table's own version column.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Management;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MimeRa
{
    /// <summary>
    /// Holds only static members, so every method works on process-wide state: the Program fields
    /// it reads or writes and the static BIOS table below.
    /// </summary>
    class Computer
    {
        #region Native Methods
        /// <summary>
        /// Special mode numbers that EnumDisplaySettings accepts in place of a zero-based mode
        /// index, asking for the active mode or the mode stored in the registry. GetDisplayModes
        /// passes plain counters starting at 0 instead.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const int ENUM_REGISTRY_SETTINGS = -2;

        /// <summary>
        /// Mirrors the Win32 DEVMODE layout field by field. Sequential layout copies the fields by
        /// position, so their order, types and sizes must not change, or every field after an edit
        /// would read the wrong bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEVMODE
        {
            /// <summary>
            /// Both string fields are fixed inline buffers of 32 characters. With the default ANSI
            /// character set of the DllImport below, each takes 32 bytes in the native struct.
            /// </summary>
            private const int CCHDEVICENAME = 32;
            private const int CCHFORMNAME = 32;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;
            public Int16 dmSpecVersion;
            public Int16 dmDriverVersion;
            public Int16 dmSize;
            public Int16 dmDriverExtra;
            public Int32 dmFields;
            /// <summary>
            /// In the native struct, position, orientation and fixed-output share a union with the
            /// printer fields. Only the display view is declared here, and it keeps the same total
            /// size.
            /// </summary>
            public Int32 dmPositionX;
            public Int32 dmPositionY;
            public Int16 dmDisplayOrientation;
            public Int32 dmDisplayFixedOutput;
            public Int16 dmColor;
            public Int16 dmDuplex;
            public Int16 dmYResolution;
            public Int16 dmTTOption;
            public Int16 dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;
            public Int16 dmLogPixels;
            /// <summary>
            /// Colour depth, width, height and refresh rate are the four fields that
            /// GetDisplayModes prints for each mode it accepts.
            /// </summary>
            public Int32 dmBitsPerPel;
            public Int32 dmPelsWidth;
            public Int32 dmPelsHeight;
            public Int32 dmDisplayFlags;
            public Int32 dmDisplayFrequency;
            public Int32 dmICMMethod;
            public Int32 dmICMIntent;
            public Int32 dmMediaType;
            public Int32 dmDitherType;
            public Int32 dmReserved1;
            public Int32 dmReserved2;
            public Int32 dmPanningWidth;
            public Int32 dmPanningHeight;
        };
        /// <summary>
        /// Returns false once modeNum passes the last mode a device supports, or when the device
        /// name does not exist. That false return is the only thing that ends the loops in
        /// GetDisplayModes.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);
        #endregion

        #region BIOS Web Lookup
        /// <summary>
        /// Each member's numeric value is a column index into BIOSWebVersions, from StreetName = 0
        /// to SwEnvOid = 5. Reordering members or columns shifts every lookup, so both must change
        /// together.
        /// </summary>
        private enum ComBT   // struct column order and BIOSWebVersions array order must match
        {
            StreetName,
            SysId,          // used by earlier images and HPQFLASH
            BiosVersion,
            ProdNameId,     // used by web BIOS lookup starting with Windows 7 image
            ProdSeriesId,   // - these are internal HP IDs
            SwEnvOid        // - these are internal HP IDs
        }

        /// <summary>
        /// Each row has six strings in ComBT order. Lookups scan from row 0 and stop at the first
        /// row whose SysId column equals "END", so the sentinel row must stay last. Matching is
        /// exact and case-sensitive, and the first match wins: "18E4" appears in several rows, and
        /// a search for it always lands on the first of them with version "02.69". "68AFU" and
        /// "68AFu" differ only by case and are therefore two distinct keys, which
        /// GetComputerDescription relies on.
        /// </summary>
        private static string[,] BIOSWebVersions = new string[,]
        {   // Use a Version String of "" only is if SysID and all the other fields are "".  This will
            // allow us to skip Web BIOS lookups for server, workstation and blade systems in the future.
            { "", "68",            "F.",    "",          "",        "" },   // force web site lookup with this entry for
                                             // SysID's we haven't seen before.  MUST be 1st entry in list.

            //Last Updated as of October 10, 2016.
            { "HP EliteDesk 800 G1 Tower Business PC", "18E4", "02.69", "5404560", "5404560", "4158"},
            { "HP EliteDesk 880 G1 Tower PC", "18E4", "02.57", "5399301", "5399301", "4158" },
            { "HP ProDesk 405 G1 Microtower PC", "2171", "01.00", "5448311", "5448311", "4157" },
            { "HP ProDesk 485 G1 Microtower PC", "2171", "80.06", "5448318", "5448318", "4057" },
            { "HP ProDesk 600 Desktop PC series", "18E7", "02.07", "5387437", "5387437", "4132" },
            { "HP ProDesk 600 G1 Tower PC", "18E7", "01.00", "5387440", "5387440", "4132" },
            { "HP ProDesk 600 G1 Small Form Factor PC", "18E7", "01.00", "5387449", "5387449", "4132" },
            { "HP ProOne 600 G1 All-in-One PC", "18E8", "02.69", "5387458", "5387458", "4158" },
            { "HP ProDesk 680 G1 Tower PC", "18E7", "01.00", "5399294", "5399294", "4158" },
            { "HP ProDesk 600 G1 Desktop Mini PC", "21D0", "02.25", "6829842", "6829842", "4157" },
            { "HP EliteDesk 800 Desktop PC series", "18E4", "02.69", "5387465", "5387465", "4158" },
            { "HP EliteDesk 800 G1 Tower PC", "18E4", "02.69", "5387468", "5387468", "4158" },
            { "HP EliteDesk 800 G1 Base Model Small Form Factor PC", "1998", "02.69", "5387481", "5387481", "4158" },
            { "HP EliteDesk 800 G1 Base Model Ultra-slim PC", "18E5", "02.69", "5387490", "5387490", "4158" },
            { "HP EliteOne 800 G1 All-in-One PC", "18E6", "02.57", "5387494", "5387494", "4157" },
            { "HP EliteDesk 800 G1 Desktop Mini PC", "1825", "02.25", "6595207", "6595207", "4158" },
            { "HP EliteOne 800 G1 21.5-inch Non-Touch All-in-One PC", "22AD", "02.69", "6893903", "6893903", "4158" },
            { "HP ProDesk 400 G1 Microtower PC", "198E", "02.48", "5389536", "5389536", "4158" },
            { "HP ProDesk 400 G1 Small Form Factor PC", "18E9", "02.48", "5389540", "5389540", "4158" },
            { "HP ProDesk 400 G1 Small Form Factor PC (ENERGY STAR)", "18E9", "02.48", "5389546", "5389546", "4158" },
            { "HP ProDesk 480 G1 Microtower PC", "198E", "02.48", "5448290", "5448290", "4158" },
            { "HP ProDesk 490 G1 Microtower PC", "18EB", "02.48", "5448297", "5448297", "4158" },
            { "HP ProDesk 498 G1 Microtower PC", "18EB", "02.48", "5448304", "5448304", "4158" },
            { "HP ProDesk 405 G1 Microtower PC", "2171", "02.00", "5448311", "5448311", "4157" },
            { "HP ProDesk 485 G1 Microtower PC", "2171", "02.00", "6559743", "6559743", "4157" },
            { "HP ProOne 400 G1 19.5-inch Non-Touch All-in-One PC", "18EA", "02.23", "5448325", "5448325", "4158" },
            { "HP ProOne 400 G1 21.5-inch Touch All-in-One PC", "2179", "02.23", "6663584", "6663584", "4158" },
            { "HP ProDesk 400 G2 Microtower PC", "198E", "02.48", "6893847", "6893847", "4158" },
            { "HP ProDesk 480 G2 Microtower PC", "198E", "02.48", "6893854", "6893854", "4158" },
            { "HP ProDesk 490 G2 Microtower PC", "21F5", "02.22", "6893861", "6893861", "4158" },
            { "HP ProDesk 498 G2 Microtower PC", "21F5", "02.22", "6893868", "6893868", "4158" },
            { "HP ProOne 400 G1 23-inch Non-Touch All-in-One PC", "2179", "02.23", "6950966", "6950966", "4158" },
            { "HP ProDesk 405 G2 Microtower PC", "2240", "02.23", "6950974", "6950974", "4158" },
            { "HP ProDesk 485 G2 Microtower PC", "2240", "02.23", "6950981", "6950981", "4158" },
            { "HP 200 Business Desktop PC series", "2B1A", "02.00", "6532102", "6532102", "4158" },
            { "HP 200 G1 Microtower PC", "2B1A", "02.00", "6532104", "6532104", "4158" },
            { "HP 202 G1 Microtower PC", "2B19", "02.00", "6532111", "6532111", "4158" },
            { "HP 205 G1 All-in-One PC", "2B07", "02.00", "6532119", "6532119", "4158" },
            { "HP 202 G2 Microtower PC", "2B1E", "02.00", "6761987", "6761987", "4158" },
            { "HP MP9 Digital Signage Player Model 9000", "1825", "02.24", "6885009", "6885009", "4059" },
            { "HP RP5 Retail System Model 5810", "2175", "02.29", "6950958", "6950958", "4157" },
            { "HP RP2 Retail System Model 2000", "2176", "02.13", "6967498", "6967498", "4157" },
            { "HP RP2 Retail System Model 2030", "2176", "02.13", "7101543", "7101543", "4157" },
            { "HP RP2 Retail System Model 2020", "2176", "02.13", "7307937", "7307937", "4157" },
            { "HP 402 G1 Small Form Factor PC", "0266", "04.06", "7089794", "7089794", "4059" },
            { "HP EliteDesk 705 G1 Small Form Factor PC", "2215", "02.22", "6893875", "6893875", "4157" },
            { "HP EliteDesk 705 G1 Microtower PC", "2215", "02.00", "6893882", "6893882", "4157" },
            { "HP EliteDesk 705 G1 Desktop Mini PC", "225E", "02.22", "6893889", "6893889", "4157" },
            { "HP EliteOne 705 G1 23-inch Non-Touch All-in-One PC", "225F", "02.00", "6953323", "6953323", "4157" },
            { "HP EliteDesk 700 G1 Microtower PC", "8027", "02.69", "7263074", "7263074", "4158" },
            { "HP EliteDesk 700 G1 Small Form Factor PC", "1998", "02.69", "7263126", "7263126", "4158" },
            { "HP bc1000 Blade PC", "08AC", "02.00", "403754", "403754", "1093" },
            { "HP BladeSystem bc1500 Blade PC series", "0A18", "02.00", "1152414", "1152414", "4158" },
            { "HP BladeSystem bc1500 Blade PC", "0A18", "02.00", "1152416", "1152416", "4158" },
            { "HP BladeSystem bc2000 Blade PC series", "0A84", "02.00", "3436005", "3436005", "4158" },
            { "HP BladeSystem bc2000 Blade PC", "0A84", "02.00", "3436008", "3436008", "4158" },
            { "HP BladeSystem bc2500 Blade PC series", "0A84", "02.00", "3436096", "3436096", "4158" },
            { "HP BladeSystem bc2500 Blade PC", "0A84", "02.00", "3436098", "3436098", "2097" },
            { "HP BladeSystem bc2200 Blade PC", "0A84", "02.00", "3882618", "3882618", "4060" },
            { "HP BladeSystem bc2200 Blade PC", "0A84", "02.00", "3882617", "3882617", "4060" },
            { "HP BladeSystem bc2800 Blade PC", "0A84", "02.00", "3882449", "3882449", "4060" },
            { "HP BladeSystem bc2800 Blade PC", "0A84", "02.00", "3882727", "3882727", "4060" },
            { "HP 520 Notebook PC", "30D5", "0F.07", "3375954", "3375954", "2096" },
            { "HP 530 Notebook PC", "30D5", "0F.07", "3375995", "3375995", "2096" },
            { "HP 540 Notebook PC", "3618", "0F.20", "3765001", "3765001", "2096" },
            { "HP 540 Notebook PC", "3620", "0F.20", "3765001", "3765001", "2096" },
            { "HP 550 Notebook PC", "3618", "0F.20", "3765010", "3765010", "2096" },
            { "HP 541 Notebook PC", "3618", "0F.20", "3834264", "3834264", "2094" },
            { "HP 541 Notebook PC", "3620", "0F.20", "3834264", "3834264", "2094" },
            { "HP Z800 Workstation series", "0AEC", "02.00", "3718644", "3718644", "4132" },
            { "HP Z800 Workstation", "0AEC", "02.00", "3718646", "3718646", "4132" },
            { "HP Z820 Workstation", "158B", "03.85", "5225043", "5225043", "2103" },
            { "HP Z840 Workstation", "2129", "02.26", "6978844", "6978844", "4158" },
            { "HP Z600 Workstation series", "0AE8", "02.00", "3718662", "3718662", "2103" },
            { "HP Z600 Workstation", "0B54", "3.57", "3912020", "3912020", "4059" },
            { "HP Z620 Workstation", "158A", "02.00", "5225039", "5225039", "4158" },
            { "HP Z640 Workstation", "212A", "02.26", "6978837", "6978837", "4158" },
            { "HP Z400 Workstation series", "0AE4", "02.00", "3718667", "3718667", "4158" },
            { "HP Z400 Workstation", "0B4C", "02.00", "3718669", "3718669", "4158" },
            { "HP Z420 Workstation", "1589", "02.00", "5225035", "5225035", "4158" },
            { "HP Z440 Workstation", "212B", "02.26", "6978830", "6978830", "4158" },
            { "HP ProLiant xw2x220c Blade Workstation", "079D", "02.00", "3822248", "3822248", "4158" },
            { "HP ProLiant xw2x220c Blade Workstation", "079D", "02.00", "3822250", "3822250", "4158" },
            { "HP Z200 Workstation series", "0B40", "02.00", "4100567", "4100567", "4158" },
            { "HP Z200 Small Form Factor Workstation", "0B48", "02.00", "4132644", "4132644", "4158" },
            { "HP Z210 Small Form Factor Workstation", "1588", "02.00", "5053192", "5053192", "4158" },
            { "HP Z210 Convertible Minitower Workstation", "1587", "02.00", "5053201", "5053201", "4158" },
            { "HP Z220 Small Form Factor Workstation", "1791", "02.00", "5260569", "5260569", "4158" },
            { "HP Z220 Convertible Minitower Workstation", "1790", "02.00", "5260576", "5260576", "4158" },
            { "HP Z230 Small Form Factor Workstation", "1906", "02.00", "5367814", "5367814", "4158" },
            { "HP Z230 Tower Workstation", "1905", "02.00", "5367826", "5367826", "4158" },
            { "HP Z1 Workstation series", "3561", "02.00", "5230509", "5230509", "4158" },
            { "HP Z1 Workstation", "3561", "02.00", "5230512", "5230512", "4158" },
            { "HP Z1 G2 Workstation", "192F", "02.00", "5394629", "5394629", "4158" },
            { "HP Elitebook 1040 G3", "N83", "01.14",  "8654821", "8654821", "4158" },
            { "HP Probook 11 EE G1", "N71", "01.06",  "7521953", "7521953", "4158" },
            { "HP Pro Tablet 608 G1", "N70", "01.13",  "7484084", "7484084", "4158" },
            { "HP EliteBook 725 G3 Notebook PC", "N73", "01.16", "7815276", "7815276", "4158" },
            { "HP EliteBook 745 G3 Notebook PC", "N73", "01.16", "7815281", "7815281", "4158" },
            { "ZBook 17 G2 Mobile Workstation", "M70", "01.15", "6978822", "6978822", "4158" },
            { "ZBook 15 G2 Mobile Workstation", "M70", "01.15", "6978815", "6978815", "4158" },
            { "Folio 9480m", "M85", "01.36", "7089928", "7089928", "4158" },
            { "HP Elitebook Folio 1040 G2", "M76", "01.06", "7393378", "7393378", "4158" },
            { "HP Elitebook Folio 1020 G1", "M77", "01.10", "7527886", "7527886", "4158" },
            { "HP Elitebook 840/850 G2", "M71", "01.16", "7343203", "7343203", "4158" },
            { "HP Pro x2 612 G1 Tablet", "M83", "01.36", "7268918", "7268918", "4158" },
            { "HP Elitebook 725 G2 Tablet", "M83", "01.36", "7146322", "7146322", "4158" },
            { "HP 1011 G1", "M72", "01.10", "", "", "4158" },
            { "HP Elitebook 810 G3", "M86", "01.07", "7429242", "7429242", "4158" },
            { "HP Elitebook 455 G2", "M75", "01.41", "6943836", "6943836", "4158" },
            { "HP Elitebook 445 G2", "M75", "01.41", "6943820", "6943820", "4158" },
            { "HP Elitebook 470 G2", "M74", "01.41", "6943843", "6943843", "4158" },
            { "HP Elitebook 450 G2", "M74", "01.41", "6943827", "6943827", "4158" },
            { "HP Elitebook 440 G2", "M74", "01.41", "6943811", "6943811", "4158" },
            { "HP Elitebook 430 G2", "M74", "01.41", "6943803", "6943803", "4158" },
            { "HP Elitebook 820/720 G2", "M71", "01.16", "6943803", "6943803", "4158" },
            { "HP Elitebook 755 G2", "M84", "01.42", "7146329", "7146329", "4158" },
            { "HP Elitebook 745 G2", "M84", "01.42", "7146325", "7146325", "4158" },
            { "ZBook15", "L70", "01.35", "5428369", "5428369", "4158" },
            { "ZBook14", "L71", "01.37", "5428311", "5428311", "4158" },
            { "Probook 645 G1", "L72", "01.41", "5405150", "5405150", "4060" },
            { "ProBook 430 G1", "L73", "01.40", "5379212", "5379212", "4158" },
            { "ProBook 470 G1", "L74", "01.40", "5405158", "5405158", "4158" },
            { "Elitebook 840 G1", "L77", "01.37", "5405363", "5405363", "4158" },
            { "Probook 650 G1", "L78", "01.34", "5405403", "5405403", "4158" },
            { "Elitebook Folio 1040 G1", "L83", "01.34", "5405387", "5405387", "4158" },
            { "ElitePad 1000 G2", "L84", "01.39", "6629139", "6629139", "4158" },
            { "mt41", "L85", "01.20", "5394648", "5394648", "4089" },
            { "Elitebook Revolve 810 G2 Tablet", "L86", "01.35", "6617054", "6617054", "4158" },
            { "PB 440 G1", "68IRF", "01.40", "5405174", "5405174", "4158" },
            { "PB 455 G1", "68CPE", "F.64", "5359416", "5359416", "4158" },
            { "8770w", "68IAV", "F.63", "5257503", "5257503", "4158" },
            { "9470m", "68IBD", "F.63", "5275307", "5275307", "4158" },
            { "8470p", "68ICF", "F.65", "5212842", "5212842", "4158" },
            { "2170p", "68IMT", "F.63", "5245429", "5245427", "4158" },
            { "810 G1", "68IOD", "F.64", "5298040", "5298038", "4158" },
            { "4545s", "68CPD", "F.64", "5229464", "5229461", "4158" },
            { "4340s", "68IRR", "F.61", "5229482", "52294800", "4158" },
            { "2570p", "68ISB", "F.64", "5257523", "5259393", "4158" },
            { "6475b", "68TTU", "F.65", "5212933", "5212932", "4158" },
            { "ElitePad 900", "68CUA", "F.54", "5328403", "5328403", "4157" },
            { "8760w", "68SAD", "F.62", "5071181", "5071181", "4158" },
            { "8460p", "68SCE", "F.63", "5056943", "5056942", "4158" },
            { "8560p", "68SCF", "F.63", "5056950", "5056949", "4158" },
            { "5330m", "68SFF", "F.62", "5071214", "5071212", "4158" },
            { "6360b", "68SCF", "F.63", "5045583", "5045581", "4158" },
            { "4230s", "68SRR", "F.61", "5045211", "5045209", "4158" },
            { "HP435", "357A", "F.48", "5086592", "5086592", "4132" },
            { "2760p", "68SOU", "F.62", "5071192", "5071192", "4158" },
            { "HP630", "3673", "F.39", "5086604", "5086604", "4059" },
            { "4535s", "68CPC", "F.60", "5098226", "5098225", "4158" },
            { "2560p", "68SSU", "F.50", "5071202", "5071202", "4158" },
            { "6465b", "68LTU", "F.63", "5079415", "5079414", "4158" },
            { "HP635", "357A", "F.48", "5086540", "5086540", "4060" },
            { "8560w", "68SVD", "F.50", "5071172", "5071172", "4158" },
            { "8740w", "68CAD", "F.60", "4138088", "4138088", "4060" },
            { "8440p", "68CCU", "F.60", "4095873", "4095873", "4060" },
            { "6450b", "68CDE", "F.60", "4173766", "4173766", "4060" },
            { "5220m", "68AFU", "F.61", "4173567", "4173567", "4060" },
            { "5320m", "68AFu", "F.61", "4222535", "4222535", "4060" },
            { "4320s", "68AHH", "F.61", "4145372", "4145372", "4059" },
            { "2740p", "68COU", "F.60", "4145452", "4145452", "4060" },
            { "4525s", "68CPK", "F.62", "4173616", "4173616", "4059" },
            { "2540p", "68CSU", "F.60", "4138625", "4138625", "4060" },
            { "6455b", "68DTM", "F.60", "4174168", "4174254", "4060" },
            { "8540p", "68CVD", "F.60", "4097219", "4096175", "4060" },
            { "4520s", "68AZZ", "F.61", "4145199", "4145199", "4059" },
            { "8730w", "68PAD", "F.20", "3784204", "3784202", "4060" },
            { "6930p",  "68PCU", "F.20", "3740643", "3740643", "4060" },
            { "6930p", "68PCD", "F.20", "3740643", "3740643", "4060" },
            { "6730b", "68PDD", "F.20", "3687780", "3687777", "4060" },
            { "2730p", "68POU", "F.20", "3784561", "3784558", "4060" },
            { "2530p", "68PSU", "F.22", "3782253", "3782222", "4060" },
            { "8530p", "68PDV", "F.20", "3782359", "3782310", "4060" },
            { "5310m", "68PFU", "F.20", "4021357", "4021356", "4060" },
            { "4310s", "68PHT", "F.0F", "3974410", "3974409", "4060" },
            { "4710s", "68PZI", "F.20", "3935158", "3935157", "4060" },
            { "6730s", "68PZD", "F.20", "3687787", "3687787", "4060" },
            { "6530s",  "68PSU", "F.22", "3687647", "3687644", "4060" },
            { "6910p",  "68MCD", "F.19", "3357378", "3357377", "2103" },
            { "6910p", "68MCU", "F.19", "3357378", "3357377", "2103" },
            { "6710b", "68DDU", "F.20", "3356622", "3356620", "2103" },
            { "6715b", "68YTT", "F.20", "3356624", "3368540", "2103" },
            { "2710p", "68MOU", "F.20", "3355645", "3355644", "2103" },
            { "2510p", "68MSP", "F.30", "3355634", "3355633", "2103" },
            { "8510w", "68MVD", "F.20", "3355681", "3369263", "2103" },
            { "6820s", "68MDU", "F.0D", "3442857", "3442856", "2096" },
            { "6510b", "68DDU", "F.20", "3355661", "3355650", "2103" },
            { "2230s", "68PHU", "F.20", "3764980", "3764980", "4060" },
            { "2210b", "68MSU", "F.20", "3463692", "3463691", "2096" },
            { "Cpq510", "68PVD", "F.20", "3957665", "3957665", "4060" },
            { "HP 540", "68MVU", "F.20", "3765005", "3765005", "2096" },
            
            // Last Row MUST be like this...
            { "", "END", "", "", "", "" }			// Fill in the green columns only.  No need to fill in tan columns.
        };

        /// <summary>
        /// Appended to the output line only when the version shown came from the table.
        /// GetComputerDescription tells that case apart by the version string being five characters
        /// or fewer.
        /// </summary>
        private static string BiosAsOfDate = "from table as of October 10, 2016";
        #endregion

        /// <summary>
        /// Reads PROCESSOR_ARCHITECTURE from the current process environment. It returns 32 only
        /// when that variable is unset, empty, or begins with "x86" in any letter case. Any other
        /// value, such as "AMD64" or "ARM64", gives 64. A 32-bit process on 64-bit Windows sees
        /// "x86" here and so reports 32.
        /// </summary>
        public static int OSArchitecture
        {
            get
            {
                string platform_str = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                // The overload with a length of 3 and ignoreCase true compares only the first
                // three characters, so "X86" and "x86" both count as 32-bit.
                if (!String.IsNullOrEmpty(platform_str) &&
                    String.Compare(platform_str, 0, "x86", 0, 3, true) != 0)
                {
                    return 64;
                }
                else
                {
                    return 32;
                }
            }
        }

        /// <summary>
        /// Maps Environment.OSVersion to the short names stored in Program.gsOperatingSystem, which
        /// other methods compare against literal strings such as "Win8". Versions that match no
        /// case leave gsOperatingSystem with whatever value it already had, for example major 10,
        /// or 6.3 and later minors.
        /// </summary>
        public static void getOSVersion()
        {
            //Get Operating System information.
            OperatingSystem os = Environment.OSVersion;
            //Get version information about the os.
            Version vs = os.Version;
            // Win32Windows is the pre-NT family. There the minor number alone picks the name: 0,
            // 10 or 90.
            if (os.Platform == PlatformID.Win32Windows)
            {
                //This is a pre-NT version of Windows
                switch (vs.Minor)
                {
                    case 0:
                        Program.gsOperatingSystem = "95";
                        break;
                    case 10:
                        // Within minor version 10, only build 2222 is named 98SE; every other
                        // build is named 98.
                        if (vs.Build == 2222)
                            Program.gsOperatingSystem = "98SE";
                        else
                            Program.gsOperatingSystem = "98";
                        break;
                    case 90:
                        Program.gsOperatingSystem = "Me";
                        break;
                    default:
                        break;
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                // On the NT family the major number picks the branch, and for major 5 and 6 the
                // minor number refines it.
                switch (vs.Major)
                {
                    case 3:
                        Program.gsOperatingSystem = "NT 3.51";
                        break;
                    case 4:
                        Program.gsOperatingSystem = "NT 4.0";
                        break;
                    case 5:
                        if (vs.Minor == 0)
                            Program.gsOperatingSystem = "Win2k";
                        else
                            Program.gsOperatingSystem = "WinXP";

                        // Set for both 2000 and XP. GetOsVerInfo and GetOsInfo read this flag and
                        // then print a fixed "32-bit" instead of reading the WMI OSArchitecture
                        // property.
                        Program.bIsWinXP = true;
                        break;
                    case 6:
                        // Minors 0, 1 and 2 map to Vista, Win7 and Win8. Any higher minor leaves
                        // the name unchanged.
                        if (vs.Minor == 0)
                            Program.gsOperatingSystem = "Vista";
                        else if (vs.Minor == 1)
                            Program.gsOperatingSystem = "Win7";
                        else if (vs.Minor == 2)
                            Program.gsOperatingSystem = "Win8";

                        break;
                    default:
                        break;
                }

                // Stored as the text "32" or "64". GetApplicationDirs and GetApplicationInfo
                // compare it to the literal "64". It is set only in the NT branch.
                Program.gsOSArchitecture = OSArchitecture.ToString();
            }

            // The service pack text is copied only when it is non-empty and the OS name is not the
            // empty string.
            if (Program.gsOperatingSystem != "" && os.ServicePack != "")
                Program.sServicePack = os.ServicePack;
        }

        /// <summary>
        /// Returns the Version value under the Internet Explorer key in HKLM. When the value or the
        /// key is missing, it returns a readable message instead, so callers can always print the
        /// result. A value stored as a non-string type would make the cast throw, which
        /// GetOsVerInfo and GetOsInfo catch.
        /// </summary>
        public static string GetIEVersion()
        {
            string AppVer = "";
            string rootKeyName = @"SOFTWARE\Microsoft\Internet Explorer";

            // OpenSubKey opens the key read-only and returns null rather than throwing when the
            // key is absent, which is what the null check below handles.
            RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(rootKeyName);
            if (rootKey != null)
            {
                string str = (string)rootKey.GetValue("Version", "IE Version not found.");
                AppVer = str;
                rootKey.Close();
            }
            else
            {
                AppVer = "HKLM\\SOFTWARE\\Microsoft\\Internet Explorer key not found";
            }

            return AppVer;
        }

        /// <summary>
        /// Lists display modes for the device names of display 1 and display 2 by calling
        /// EnumDisplaySettings with mode indexes 0, 1, 2 and so on until it returns false. Only
        /// modes reporting at least 50 Hz are printed. For example, a 1920 by 1080, 32-bit, 60 Hz
        /// mode prints as "  Width:1920 Height:1080 Color Bits:32 Frequency:60", with width and
        /// height right-aligned in four characters.
        /// </summary>
        private static void GetDisplayModes(StreamWriter sw)
        {
            // One struct is reused for both displays. Each successful call overwrites every field,
            // so nothing carries over between modes.
            DEVMODE vDevMode = new DEVMODE();
            int i = 0;

            sw.WriteLine(" Display 1");
            sw.WriteLine(" ---------");
            try
            {
                // When the first display name does not exist, the first call returns false and the
                // section shows only its header.
                while (EnumDisplaySettings(@"\\.\DISPLAY1", i, ref vDevMode))
                {
                    // Modes reporting a frequency below 50, including 0 or 1, are skipped but
                    // still counted, so the index keeps advancing through them.
                    if (vDevMode.dmDisplayFrequency >= 50)
                        sw.WriteLine("  Width:{0,4} Height:{1,4} Color Bits:{2,2} Frequency:{3,2}", vDevMode.dmPelsWidth, vDevMode.dmPelsHeight, vDevMode.dmBitsPerPel, vDevMode.dmDisplayFrequency);

                    i++;
                }

            }
            catch
            {
                // A marshaling exception ends this display's loop. The second display is still
                // enumerated below.
                sw.WriteLine("  Problem with one of the display video modes.");
            }

            sw.Flush();
            sw.WriteLine("");

            // A separate counter that restarts at 0, because mode indexes are per device.
            int j = 0;

            sw.WriteLine(" Display 2");
            sw.WriteLine(" ---------");
            try
            {
                while (EnumDisplaySettings(@"\\.\DISPLAY2", j, ref vDevMode))
                {
                    if (vDevMode.dmDisplayFrequency >= 50)
                        sw.WriteLine("  Width:{0,4} Height:{1,4} Color Bits:{2,2} Frequency:{3,2}", vDevMode.dmPelsWidth, vDevMode.dmPelsHeight, vDevMode.dmBitsPerPel, vDevMode.dmDisplayFrequency);

                    j++;
                }

            }
            catch
            {
                sw.WriteLine("  Problem with one of the display video modes.");
            }
            sw.Flush();
        }

        /// <summary>
        /// This reads the product's download index page and scrapes the newest BIOS version from
        /// it. It returns null when either ID is empty, when no version pattern matches, or when
        /// any request or parse step throws. The first "F." hit is tried before the "System BIOS"
        /// search, which only runs when that hit gives no version.
        /// </summary>
        private static string GetWebBIOSString(string sProdNameId, string sProdSeriesId, string sSwEnvOid)
        {
            string sBiosVersion = null;
            if (String.IsNullOrEmpty(sProdNameId) || String.IsNullOrEmpty(sProdSeriesId))
            {
                return sBiosVersion;
            }
            
            try
            {
                // Both branches format the same query string from sProdNameId and sSwEnvOid.
                // sProdSeriesId only takes part in the early empty check above.
                HttpWebRequest resq = null;
                // validate if a full information which includes Environment os is available for query
                if (String.IsNullOrEmpty(sSwEnvOid))
                {
                    resq = (HttpWebRequest)WebRequest.Create(string.Format("http://h20565.www2.hp.com/hpsc/swd/public/readIndex?sp4ts.oid={0}&swLangOid=8&swEnvOid={1}", sProdNameId, sSwEnvOid));
                }
                else
                {
                    resq = (HttpWebRequest)WebRequest.Create(string.Format("http://h20565.www2.hp.com/hpsc/swd/public/readIndex?sp4ts.oid={0}&swLangOid=8&swEnvOid={1}", sProdNameId, sSwEnvOid));
                }

                resq.Method = "GET";
                // GetResponse blocks until the server answers. A non-success status or a network
                // failure throws a WebException, which the catch below turns into a null result.
                WebResponse response = resq.GetResponse();
                // The whole page is read into memory as UTF-8 text before any searching starts.
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string sWebSourceString = reader.ReadToEnd();
                reader.Close();
                response.Close();

                // check "current version" search in the FTP site
                int iStartOfPdlListSearch = sWebSourceString.IndexOf("F.");
                string sTempBiosString = null;
                if (iStartOfPdlListSearch >= 0)
                {
                    sTempBiosString = sWebSourceString.Substring(iStartOfPdlListSearch, 4);
                    // Only the first character after "F." must be a digit, so "F.6x" would still
                    // be accepted, while "F.Qs" is rejected and the System BIOS search runs.
                    if (sTempBiosString[2] >= '0' && sTempBiosString[2] <= '9')
                    {
                        sBiosVersion = sTempBiosString;
                    }
                }
                if (sBiosVersion == null)
                {
                    // The fallback search is anchored at the first "System BIOS" on the page.
                    // Every candidate version must appear after this point and within 750
                    // characters of it.
                    int iBIOSversionsSearchSystemBIOS = sWebSourceString.IndexOf("System BIOS");
                    if (iBIOSversionsSearchSystemBIOS >= 0)
                    {
                        // Tries the prefixes "01." through "09." in order, each searched from the
                        // anchor. A later hit overwrites an earlier one, so the highest matching
                        // leading digit wins, not the hit nearest the anchor. For example, with
                        // "01.00" and "02.69" both in range, "02.69" is returned.
                        for (int iVersionNumberSearch = 1; iVersionNumberSearch <= 9; iVersionNumberSearch++)
                        {
                            string versionSearchString = String.Format("0{0}.", iVersionNumberSearch);
                            int iBIOSversionsSearchVer;
                            // IsVersionStringFound searches the rest of the page, so the distance
                            // test is what keeps hits from far below the anchor, such as in
                            // another section, out of the result.
                            if (IsVersionStringFound(sWebSourceString, versionSearchString, iBIOSversionsSearchSystemBIOS, out iBIOSversionsSearchVer)
                                && iBIOSversionsSearchSystemBIOS >= 0 && iBIOSversionsSearchVer >= 0
                                && iBIOSversionsSearchVer > iBIOSversionsSearchSystemBIOS
                                && (iBIOSversionsSearchVer - iBIOSversionsSearchSystemBIOS) < 750)
                            {
                                // Takes five characters like "02.69" and accepts them only when
                                // the two characters after the dot are digits. A candidate too
                                // close to the end of the page makes Substring throw, and the
                                // method returns null.
                                sTempBiosString = sWebSourceString.Substring(iBIOSversionsSearchVer, 5);
                                if (sTempBiosString[3] >= '0' && sTempBiosString[3] <= '9' && sTempBiosString[4] >= '0' && sTempBiosString[4] <= '9')
                                {
                                    sBiosVersion = sTempBiosString;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported only on the console, and the result stays null, so the
                // caller falls back to the table.
                Console.WriteLine("  GetWebBIOSStr - catch error = " + ex.Message);
                return sBiosVersion;
            }

            return sBiosVersion;
        }

        /// <summary>
        /// Searches sWebSource from iSearchSystemBIOS onward. It returns true with the hit's index
        /// in the out parameter, or false with -1 when there is no hit. A start index past the end
        /// of the string throws ArgumentOutOfRangeException.
        /// </summary>
        private static bool IsVersionStringFound(string sWebSource, string versionSearchString, int iSearchSystemBIOS,
            out int iSearchBiosVerIndex)
        {
            iSearchBiosVerIndex = 0;
            bool fVersionStringFound = false;
            iSearchBiosVerIndex = sWebSource.IndexOf(versionSearchString, iSearchSystemBIOS);
            if (iSearchBiosVerIndex != -1)
            {
                return true;
            }
            return fVersionStringFound;
        }

        /// <summary>
        /// Returns "" without any request unless IsNetworkAvailable finds an active interface.
        /// Otherwise it finds the first table row whose SysId equals sBIOSFamily and scrapes with
        /// that row's three IDs. It stops at that first row even when the scrape fails, so later
        /// rows with the same SysId are never tried.
        /// </summary>
        private static string GetWebBIOSVersion(string sBIOSFamily)
        {
            string sNewBiosVersion = "";
            bool bNetworkPresent = IsNetworkAvailable();

            if (bNetworkPresent)
            {
                for (int i = 0; BIOSWebVersions[i, (int)ComBT.SysId] != "END"; i++)
                {
                    if (BIOSWebVersions[i, (int)ComBT.SysId] == sBIOSFamily)
                    {
                        sNewBiosVersion = GetWebBIOSString(
                            BIOSWebVersions[i, (int)ComBT.ProdNameId],
                            BIOSWebVersions[i, (int)ComBT.ProdSeriesId],
                            BIOSWebVersions[i, (int)ComBT.SwEnvOid]
                            );

                        if (string.IsNullOrEmpty(sNewBiosVersion))
                            break;

                        // The suffix makes web results longer than five characters. For example,
                        // "F.64" becomes "F.64 (web)", which GetComputerDescription uses to choose
                        // its "on the web" wording.
                        sNewBiosVersion += " (web)";
                        break;
                    }
                }
            }

            return sNewBiosVersion;
        }

        /// <summary>
        /// Returns the web result when there is one. Otherwise it returns the BiosVersion column of
        /// the first row whose SysId equals sBIOSFamily, or "" when no row matches. For example,
        /// offline with family "L77", the result is "01.37".
        /// </summary>
        private static string DisplayCurrentBIOSVersion(string sBIOSFamily)
        {
            string sVersion = "";
            string sWebVersion = GetWebBIOSVersion(sBIOSFamily);
            if (!String.IsNullOrEmpty(sWebVersion))
                return sWebVersion;

            // Column 1 is the same SysId column that ComBT.SysId names, so this scan visits the
            // same rows in the same order as the web lookup.
            for (int i = 0; BIOSWebVersions[i, 1] != "END"; i++)
            {
                if (BIOSWebVersions[i, 1] == sBIOSFamily)
                {
                    sVersion = BIOSWebVersions[i, (int)ComBT.BiosVersion];
                    break;
                }
            }

            return sVersion;
        }

        /// <summary>
        /// Runs PowerCfg.exe several times with different switches, reusing one Process object and
        /// resetting its StartInfo before each run. Every run echoes its standard output into the
        /// report, each line prefixed with a space. A failure in one run writes a short message and
        /// moves on to the next run.
        /// </summary>
        private static void RunPowerCfg(StreamWriter sw)
        {
            Process nProcess = new Process();
            try
            {
                nProcess.StartInfo.UseShellExecute = false;

                // The path is built from the SystemRoot environment variable. If that variable
                // were missing, the string would start at "\System32", relative to the current
                // drive's root.
                nProcess.StartInfo.FileName = Environment.GetEnvironmentVariable("SystemRoot") + @"\System32\PowerCfg.exe";
                nProcess.StartInfo.Arguments = "/A";
                nProcess.StartInfo.CreateNoWindow = true;
                nProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Redirecting output needs UseShellExecute false. The loop below reads all output
                // before WaitForExit, which keeps the child from blocking on a full pipe.
                nProcess.StartInfo.RedirectStandardOutput = true;

                nProcess.Start();

                sw.WriteLine(" PowerCfg.exe -List Available Sleep States");
                // A do/while reads one line before the first end-of-stream check. For a process
                // with no output, ReadLine returns null and a line holding a single space is
                // written.
                do
                {
                    string Shline = nProcess.StandardOutput.ReadLine();
                    sw.WriteLine(" " + Shline);
                }
                while (!nProcess.StandardOutput.EndOfStream);

                nProcess.WaitForExit();
                sw.WriteLine("");
            }
            catch (Exception)
            {
                sw.WriteLine(" PowerCfg.exe /A problem");
            }

            try
            {
                nProcess.StartInfo.UseShellExecute = false;

                nProcess.StartInfo.FileName = Environment.GetEnvironmentVariable("SystemRoot") + @"\System32\PowerCfg.exe";
                // A sleep study over ten days, as the header line written below says, applies only
                // to machines that support connected standby. Other machines just echo PowerCfg's
                // own reply.
                nProcess.StartInfo.Arguments = "/Sleepstudy /DURATION 10";
                nProcess.StartInfo.CreateNoWindow = true;
                nProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                nProcess.StartInfo.RedirectStandardOutput = true;

                nProcess.Start();

                sw.WriteLine(" PowerCfg.exe Sleepstudy duration for 10 days only applicable for machines that support connected standby.");

                do
                {
                    string Shline = nProcess.StandardOutput.ReadLine();
                    sw.WriteLine(" " + Shline);
                }
                while (!nProcess.StandardOutput.EndOfStream);

                nProcess.WaitForExit();
                sw.WriteLine("");

            }
            catch (Exception)
            {
                sw.WriteLine(" PowerCfg.exe /Sleepstudy problem");
            }

            // list power schemes:
            try
            {
                nProcess.StartInfo.UseShellExecute = false;

                nProcess.StartInfo.FileName = Environment.GetEnvironmentVariable("SystemRoot") + @"\System32\PowerCfg.exe";
                // Lists the power schemes, marking the active one.
                nProcess.StartInfo.Arguments = "-L";
                nProcess.StartInfo.CreateNoWindow = true;
                nProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                nProcess.StartInfo.RedirectStandardOutput = true;

                nProcess.Start();

                do
                {
                    string Shline = nProcess.StandardOutput.ReadLine();
                    sw.WriteLine(" " + Shline);
                }
                while (!nProcess.StandardOutput.EndOfStream);

                nProcess.WaitForExit();
                sw.WriteLine("");
            }
            catch (Exception)
            {
                sw.WriteLine(" PowerCfg.exe -L problem");
            }

            // detect power state query:
            try
            {
                nProcess.StartInfo.UseShellExecute = false;

                nProcess.StartInfo.FileName = Environment.GetEnvironmentVariable("SystemRoot") + @"\System32\PowerCfg.exe";
                // Queries the active scheme's settings. No blank line is written after this
                // output, unlike the runs above.
                nProcess.StartInfo.Arguments = "-Qh";
                nProcess.StartInfo.CreateNoWindow = true;
                nProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                nProcess.StartInfo.RedirectStandardOutput = true;

                nProcess.Start();

                do
                {
                    string Shline = nProcess.StandardOutput.ReadLine();
                    sw.WriteLine(" " + Shline);
                }
                while (!nProcess.StandardOutput.EndOfStream);

                nProcess.WaitForExit();
            }
            catch (Exception)
            {
                sw.WriteLine(" PowerCfg.exe -Q problem");
            }

            // detect energy parameters:
            try
            {
                nProcess.StartInfo.UseShellExecute = false;

                nProcess.StartInfo.FileName = Environment.GetEnvironmentVariable("SystemRoot") + @"\System32\PowerCfg.exe";
                // Only the console output of the energy run is captured here. Any report file
                // PowerCfg writes is not copied into sw.
                nProcess.StartInfo.Arguments = "-ENERGY";
                nProcess.StartInfo.CreateNoWindow = true;
                nProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                nProcess.StartInfo.RedirectStandardOutput = true;

                nProcess.Start();

                do
                {
                    string Shline = nProcess.StandardOutput.ReadLine();
                    sw.WriteLine(" " + Shline);
                }
                while (!nProcess.StandardOutput.EndOfStream);

                nProcess.WaitForExit();
            }
            catch (Exception)
            {
                sw.WriteLine(" PowerCfg.exe -Q problem");
            }

            // The battery report runs only when getOSVersion has set the name to exactly "Win8",
            // that is, version 6.2.
            if (Program.gsOperatingSystem == "Win8")
            {
                try
                {
                    nProcess.StartInfo.UseShellExecute = false;

                    nProcess.StartInfo.FileName = Environment.GetEnvironmentVariable("SystemRoot") + @"\System32\PowerCfg.exe";
                    nProcess.StartInfo.Arguments = "-BATTERYREPORT";
                    nProcess.StartInfo.CreateNoWindow = true;
                    nProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    nProcess.StartInfo.RedirectStandardOutput = true;

                    nProcess.Start();

                    do
                    {
                        string Shline = nProcess.StandardOutput.ReadLine();
                        sw.WriteLine(" " + Shline);
                    }
                    while (!nProcess.StandardOutput.EndOfStream);

                    nProcess.WaitForExit();
                    
                }
                catch (Exception)
                {
                    sw.WriteLine(" PowerCfg.exe -Q problem");
                }
            }
        }

        /// <summary>
        /// Writes every value under the Control\Power key of HKLM as "name: value", between header
        /// and note lines. A multi-string value would print as its array type name, because
        /// ToString is applied to the raw object.
        /// </summary>
        public static void RunAOACCheck(StreamWriter sw)
        {
            Console.WriteLine(" Checking for Always On Always Connected... ");
            sw.WriteLine("");
            sw.WriteLine("[AlwaysOnAlwaysConnected]");
            sw.WriteLine("----------------------------------------------------------------------------------------------------------");
            sw.Flush();

            // Opened read-only. When the key is absent, a single not-found line replaces the value
            // list, and the closing note is still written.
            RegistryKey key1 = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Power");
            if (key1 == null)
            {                        
                sw.WriteLine(@"AOAC \HKLM\System\CurrentControlSet\Control\Power\CsEnabled Key not found.");

            }
            else
            {
                foreach (string ValueName in key1.GetValueNames())
                    sw.WriteLine("{0}: {1}", ValueName, key1.GetValue(ValueName).ToString());

                key1.Close();
            }

            sw.WriteLine("");
            sw.WriteLine("Note: If CsEnabled=1 AlwaysOn AlwaysConnected is Enabled.  If key missing, or set to 0 disabled.");
            sw.WriteLine("----------------------------------------------------------------------------------------------------------");
            sw.WriteLine("");
            sw.Flush();
        }

        /// <summary>
        /// Picks a WinSAT mode from Win32_Battery.BatteryStatus and runs WinSAT.exe. Status 1
        /// selects "prepop -v", and any other non-null status selects "formal -v". With no battery
        /// instance, as on a desktop, the mode stays empty and defaults to formal. Any exception
        /// ends the method silently, so the scores section may show old results or none.
        /// </summary>
        public static void RunWinSAT()
        {
            // WinSAT is can only be run in one of two modes if your computer is a supported platform:
            try
            {
                ManagementObjectSearcher manageObjSearcher = new ManagementObjectSearcher("root\\CIMV2",
                "SELECT BatteryStatus FROM Win32_Battery");

                string winSatParam = string.Empty;
                // With several battery instances, each one overwrites winSatParam, so the last
                // battery's status decides. Within one instance, the break stops at the first
                // non-null property, which is the only one selected.
                foreach (ManagementObject managementObjectCollection in manageObjSearcher.Get())
                {
                    try
                    {
                        foreach (PropertyData prop in managementObjectCollection.Properties)
                        {
                            if (prop.Value != null)
                            {
                                // Convert.ToInt32 parses the value's text. A non-numeric value
                                // throws, and the inner catch then returns before WinSAT runs.
                                int batteryIsOnline = Convert.ToInt32(prop.Value.ToString());
                                if (batteryIsOnline == 1)
                                {
                                    // battery is not online, run the less demanding prepop -v formal benchmark:
                                    winSatParam = "prepop -v";
                                    break;
                                }
                                else
                                {
                                    // battery is working, run the fully formal -v benchmark:
                                    winSatParam = "formal -v";
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // WMI may not be working on this system...
                        return;
                    }
                }

                // power state was not determined:  default to formal benchmark 
                if (winSatParam.Equals(string.Empty))
                {
                    Console.WriteLine("Failed to query battery status from WMI.  Assuming we are on a desktop product on AC power.");
                    winSatParam = "formal -v";
                }

                // now we can execute WinSAT:
                StringWriter dumpFile = new StringWriter();
                String winSatExe = Environment.GetEnvironmentVariable("SystemRoot") + @"\System32\WinSAT.exe";
                Util.ExecuteProcess(winSatExe, winSatParam, dumpFile);
            }
            catch (Exception)
            {
                // WMI or WinSAT may not be working on this system...
            }
        }

        /// <summary>
        /// Prints eight properties for each Win32_WinSAT instance. There is no try block here: a
        /// null property makes ToString throw, and the exception reaches WmiComputerDescription,
        /// whose using statement then closes the results file.
        /// </summary>
        private static void GetWinSATScores(StreamWriter sw)
        {
            sw.WriteLine("[WinSAT Performance Scores]");
            sw.WriteLine("---------------------------");

            ManagementClass mgmtClass = new ManagementClass("Win32_WinSAT");
            ManagementObjectCollection moc = mgmtClass.GetInstances();
            foreach (ManagementObject mgmtObj in moc)
            {
                sw.WriteLine(" CPUScore: " + mgmtObj.Properties["CPUScore"].Value.ToString());
                sw.WriteLine(" D3DScore: " + mgmtObj.Properties["D3DScore"].Value.ToString());
                sw.WriteLine(" DiskScore: " + mgmtObj.Properties["DiskScore"].Value.ToString());
                sw.WriteLine(" GraphicsScore: " + mgmtObj.Properties["GraphicsScore"].Value.ToString());
                sw.WriteLine(" MemoryScore: " + mgmtObj.Properties["MemoryScore"].Value.ToString());
                sw.WriteLine(" TimeTaken: " + mgmtObj.Properties["TimeTaken"].Value.ToString());
                sw.WriteLine(" WinSATAssemmentState: " + mgmtObj.Properties["WinSATAssessmentState"].Value.ToString());
                sw.WriteLine(" Windows Overall Base Score: " + mgmtObj.Properties["WinSPRLevel"].Value.ToString());
                sw.Flush();
            }

            // The collection and class are disposed only when every instance printed without
            // throwing.
            moc.Dispose();
            mgmtClass.Dispose();
        }

        /// <summary>
        /// Returns the Product property of Win32_BaseBoard. With several instances the last one
        /// wins, and with none the result is "". GetComputerDescription uses it both as the
        /// SystemID and as a fallback BIOS family.
        /// </summary>
        private static string GetSysId()
        {
            string sSysId = "";

            ManagementClass mgmtClassBB = new ManagementClass("Win32_BaseBoard");
            ManagementObjectCollection mocBB = mgmtClassBB.GetInstances();
            foreach (ManagementObject mgmtObjBB in mocBB)
            {
                sSysId = mgmtObjBB.Properties["Product"].Value.ToString();              // SysId
            }

            mocBB.Dispose();
            mgmtClassBB.Dispose();

            return sSysId;
        }

        /// <summary>
        /// Writes manufacturer, model, serial number, SystemID, the installed BIOS version and the
        /// latest known BIOS version. It also stores the SystemID in Program.gsSystemId, which
        /// GetVideoInfo reads later. Only the BIOS part is inside a try, so a failing baseboard or
        /// product query propagates to the caller.
        /// </summary>
        private static void GetComputerDescription(StreamWriter sw)
        {
            string sSysId = "";

            sw.WriteLine("[Computer Description]");
            sw.WriteLine("----------------------");

            ManagementClass mgmtClassBB = new ManagementClass("Win32_BaseBoard");
            ManagementObjectCollection mocBB = mgmtClassBB.GetInstances();
            foreach (ManagementObject mgmtObjBB in mocBB)
            {
                sw.WriteLine(" Manufacturer: " + mgmtObjBB.Properties["Manufacturer"].Value.ToString());
            }

            mocBB.Dispose();
            mgmtClassBB.Dispose();

            ManagementClass mgmtClassCS = new ManagementClass("Win32_ComputerSystemProduct");
            ManagementObjectCollection mocCS = mgmtClassCS.GetInstances();
            foreach (ManagementObject mgmtObjCS in mocCS)
            {
                sw.WriteLine(" Model: " + mgmtObjCS.Properties["Name"].Value.ToString());
                mgmtObjCS.Dispose();
            }
            mocCS.Dispose();
            mgmtClassCS.Dispose();

            // A second query of the same class, this time for IdentifyingNumber, so the serial
            // number lines follow all the model lines.
            ManagementClass mgmtClassCP = new ManagementClass("Win32_ComputerSystemProduct");
            ManagementObjectCollection mocCP = mgmtClassCP.GetInstances();
            foreach (ManagementObject mgmtObjCP in mocCP)
            {
                sw.WriteLine(" Serial Number: " + mgmtObjCP.Properties["IdentifyingNumber"].Value.ToString());
            }

            mocCP.Dispose();
            mgmtClassCP.Dispose();

            sSysId = GetSysId();
            // Must be set before GetVideoInfo runs, because its consumer lookup keys on this
            // value. WmiComputerDescription calls this method before GetVideoInfo.
            Program.gsSystemId = sSysId;
            sw.WriteLine(" SystemID: " + sSysId);

            // retrieve the BIOS version for the most accurate result
            ManagementClass mgmtClass = new ManagementClass("Win32_BIOS");
            try
            {
                ManagementObjectCollection moc = mgmtClass.GetInstances();
                byte bDigit;

                // info on each BIOS instance
                foreach (ManagementObject mgmtObj in moc)
                {
                    sw.WriteLine(" BIOS Version: " + mgmtObj.Properties["SMBIOSBIOSVersion"].Value.ToString());

                    // check control strings of the SMBIOSBIOSVersion result
                    string sBiosVer = mgmtObj.Properties["SMBIOSBIOSVersion"].Value.ToString();
                    string sBiosFamily;
                    // Derives the family key from SMBIOSBIOSVersion. A version of ten or more
                    // characters starting with "68" gives its first five characters, for example
                    // "68ICF Ver. F.65" gives "68ICF". One starting with "L" and two digits gives
                    // three characters, for example "L77 Ver. 01.37" gives "L77". Anything else,
                    // including table keys such as "M70", falls back to the baseboard product,
                    // such as "18E4".
                    if (sBiosVer.Length >= 10 && sBiosVer.Substring(0, 2) == "68")
                    {
                        sBiosFamily = sBiosVer.Substring(0, 5);
                    }
                    else if (sBiosVer.Length >= 10 && sBiosVer.Substring(0, 1) == "L"
                            && byte.TryParse(sBiosVer.Substring(1, 1), NumberStyles.Integer, null, out bDigit)
                            && byte.TryParse(sBiosVer.Substring(2, 1), NumberStyles.Integer, null, out bDigit))
                    {
                        sBiosFamily = sBiosVer.Substring(0, 3);
                    }
                    else
                    {
                        sBiosFamily = GetSysId();
                    }

                    // need to distinguish the BIOS in the 5220m/5320m once for proper identification
                    // these two machines by default have the same BIOS Control Strings of '68AFU'
                    if (sBiosFamily.Equals("68AFU"))
                    {
                        string sComputerSystemModel = "";
                        ManagementClass mgmtClassCSmodel = new ManagementClass("Win32_ComputerSystem");
                        ManagementObjectCollection mocCSmodel = mgmtClassCSmodel.GetInstances();
                        foreach (ManagementObject mgmtObjCSmodel in mocCSmodel)
                        {
                            sComputerSystemModel = mgmtObjCSmodel.Properties["Model"].Value.ToString();
                        }

                        // define new BIOS Control String for 5320m notebooks
                        if (sComputerSystemModel.Equals("HP ProBook 5320m"))
                        {
                            sBiosFamily = "68AFu";
                        }
                    }

                    // display latest BIOS version on the web
                    string sBIOSver = DisplayCurrentBIOSVersion(sBiosFamily);
                    if (!String.IsNullOrEmpty(sBIOSver))
                    {
                        if (sBIOSver.Length <= 5)
                            sw.WriteLine(" Latest BIOS version is version " + sBIOSver + ", " + BiosAsOfDate );
                        else
                            sw.WriteLine(" Latest BIOS version on the web is version " + sBIOSver);
                    }
                    else
                    {
                        // Only when neither source knows the family is the consumer lookup tried.
                        // A hit sets Program.gbIsConsumer, which GetVideoInfo checks later.
                        string sPartNumber = "";
                        if (ConsumerNB.FindConsumerSysId(Program.gsSystemId, ref sPartNumber))
                        {
                            Program.gbIsConsumer = true;
                            sw.WriteLine(" Latest BIOS version on the web is " + ConsumerNB.FormatBiosVer(sPartNumber));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure in the BIOS part, including a null SMBIOSBIOSVersion or a failed web
                // step that escaped its own catch, ends in this single line.
                sw.WriteLine(" Latest BIOS Version not found");
            }
        }

        /// <summary>
        /// Writes one name and description pair per Win32_Processor instance. The last instance's
        /// name stays in Program.gsCpuName. There is no try block, so a null property propagates to
        /// the caller.
        /// </summary>
        private static void GetCpuInfo(StreamWriter sw)
        {
            sw.WriteLine("");
            sw.WriteLine("[CPU Info]");
            sw.WriteLine("----------");
                                                                
            ManagementClass mgmtClass = new ManagementClass("Win32_Processor");
            ManagementObjectCollection moc = mgmtClass.GetInstances();

            foreach (ManagementObject mgmtObj in moc)
            {
                string Name = mgmtObj.Properties["Name"].Value.ToString();
                Program.gsCpuName = Name;
                sw.WriteLine(" CPU Name: " + Name);                                                                     // CPU Name
                sw.WriteLine(" CPU Version: " + mgmtObj.Properties["Description"].Value.ToString());                    // CPU Description
            }

            moc.Dispose();
            mgmtClass.Dispose();
        }

        /// <summary>
        /// Prints TotalPhysicalMemory as WMI gives it, a raw byte count without unit conversion.
        /// Any WMI failure prints "???" instead.
        /// </summary>
        private static void GetMemoryInfo(StreamWriter sw)
        {
            sw.WriteLine("");
            sw.WriteLine("[Memory Info]");
            sw.WriteLine("-------------");

            try
            {
                ManagementClass mgmtClass = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = mgmtClass.GetInstances();

                foreach (ManagementObject mgmtObj in moc)
                {
                    sw.WriteLine(" Total Physical Memory: " + mgmtObj.Properties["TotalPhysicalMemory"].Value.ToString());            // Physical Memory Amount
                }

                moc.Dispose();
                mgmtClass.Dispose();
            }
            catch (Exception)
            {
                sw.WriteLine(" Total Physical Memory: ???");
            }
        }

        /// <summary>
        /// Writes one block per Win32_Battery instance, with each property printed as its value or
        /// "???" when null. On a machine without a battery, only the section header appears.
        /// </summary>
        public static void GetBatteryInfo(StreamWriter sw)
        {
            sw.WriteLine("");
            sw.WriteLine("[Battery Info]");
            sw.WriteLine("--------------");

            try
            {
                ManagementClass mgmtClass = new ManagementClass("Win32_Battery");
                ManagementObjectCollection moc = mgmtClass.GetInstances();

                foreach (ManagementObject mgmtObj in moc)
                {
                    sw.WriteLine("-----------------------");
                    sw.WriteLine("Win32_Battery instance");
                    sw.WriteLine("-----------------------");
                    if (mgmtObj.Properties["Availability"].Value != null)
                    {
                        sw.WriteLine("Availability: " + mgmtObj.Properties["Availability"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("Availability: ???");
                    }
                    if (mgmtObj.Properties["BatteryRechargeTime"].Value != null)
                    {
                        sw.WriteLine("BatteryRechargeTime: " + mgmtObj.Properties["BatteryRechargeTime"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("BatteryRechargeTime: ???");
                    }
                    if (mgmtObj.Properties["BatteryStatus"].Value != null)
                    {
                        sw.WriteLine("BatteryStatus: " + mgmtObj.Properties["BatteryStatus"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("BatteryStatus: ???");
                    }
                    if (mgmtObj.Properties["Caption"].Value != null)
                    {
                        sw.WriteLine("Caption: " + mgmtObj.Properties["Caption"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("Caption: ???");
                    }
                    if (mgmtObj.Properties["Chemistry"].Value != null)
                    {
                        sw.WriteLine("Chemistry: " + mgmtObj.Properties["Chemistry"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("Chemistry: ???");
                    }
                    if (mgmtObj.Properties["ConfigManagerErrorCode"].Value != null)
                    {
                        sw.WriteLine("ConfigManagerErrorCode: " + mgmtObj.Properties["ConfigManagerErrorCode"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("ConfigManagerErrorCode: ???");
                    }
                    if (mgmtObj.Properties["ConfigManagerUserConfig"].Value != null)
                    {
                        sw.WriteLine("ConfigManagerUserConfig: " + mgmtObj.Properties["ConfigManagerUserConfig"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("ConfigManagerUserConfig: ???");
                    }
                    if (mgmtObj.Properties["CreationClassName"].Value != null)
                    {
                        sw.WriteLine("CreationClassName: " + mgmtObj.Properties["CreationClassName"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("CreationClassName: ???");
                    }
                    if (mgmtObj.Properties["Description"].Value != null)
                    {
                        sw.WriteLine("Description: " + mgmtObj.Properties["Description"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("Description: ???");
                    }
                    if (mgmtObj.Properties["DesignCapacity"].Value != null)
                    {
                        sw.WriteLine("DesignCapacity: " + mgmtObj.Properties["DesignCapacity"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("DesignCapacity: ???");
                    }
                    if (mgmtObj.Properties["DesignVoltage"].Value != null)
                    {
                        sw.WriteLine("DesignVoltage: " + mgmtObj.Properties["DesignVoltage"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("DesignVoltage: ???");
                    }
                    if (mgmtObj.Properties["DeviceID"].Value != null)
                    {
                        sw.WriteLine("DeviceID: " + mgmtObj.Properties["DeviceID"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("DeviceID: ???");
                    }
                    if (mgmtObj.Properties["ErrorCleared"].Value != null)
                    {
                        sw.WriteLine("ErrorCleared: " + mgmtObj.Properties["ErrorCleared"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("ErrorCleared: ???");
                    }
                    if (mgmtObj.Properties["ErrorDescription"].Value != null)
                    {
                        sw.WriteLine("ErrorDescription: " + mgmtObj.Properties["ErrorDescription"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("ErrorDescription: ???");
                    }
                    if (mgmtObj.Properties["EstimatedChargeRemaining"].Value != null)
                    {
                        sw.WriteLine("EstimatedChargeRemaining: " + mgmtObj.Properties["EstimatedChargeRemaining"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("EstimatedChargeRemaining: ???");
                    }
                    if (mgmtObj.Properties["EstimatedRunTime"].Value != null)
                    {
                        sw.WriteLine("EstimatedRunTime: " + mgmtObj.Properties["EstimatedRunTime"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("EstimatedRunTime: ???");
                    }
                    if (mgmtObj.Properties["ExpectedBatteryLife"].Value != null)
                    {
                        sw.WriteLine("ExpectedBatteryLife: " + mgmtObj.Properties["ExpectedBatteryLife"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("ExpectedBatteryLife: ???");
                    }
                    if (mgmtObj.Properties["ExpectedLife"].Value != null)
                    {
                        sw.WriteLine("ExpectedLife: " + mgmtObj.Properties["ExpectedLife"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("ExpectedLife: ???");
                    }
                    if (mgmtObj.Properties["FullChargeCapacity"].Value != null)
                    {
                        sw.WriteLine("FullChargeCapacity: " + mgmtObj.Properties["FullChargeCapacity"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("FullChargeCapacity: ???");
                    }
                    if (mgmtObj.Properties["InstallDate"].Value != null)
                    {
                        sw.WriteLine("InstallDate: " + mgmtObj.Properties["InstallDate"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("InstallDate: ???");
                    }
                    if (mgmtObj.Properties["LastErrorCode"].Value != null)
                    {
                        sw.WriteLine("LastErrorCode: " + mgmtObj.Properties["LastErrorCode"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("LastErrorCode: ???");
                    }
                    if (mgmtObj.Properties["MaxRechargeTime"].Value != null)
                    {
                        sw.WriteLine("MaxRechargeTime: " + mgmtObj.Properties["MaxRechargeTime"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("MaxRechargeTime: ???");
                    }
                    if (mgmtObj.Properties["Name"].Value != null)
                    {
                        sw.WriteLine("Name: " + mgmtObj.Properties["Name"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("Name: ???");
                    }                    
                    if (mgmtObj.Properties["PNPDeviceID"].Value != null)
                    {
                        sw.WriteLine("PNPDeviceID: " + mgmtObj.Properties["PNPDeviceID"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine("PNPDeviceID: ???");
                    }
                    // PowerManagementCapabilities is an array of ushort. It is joined with commas
                    // and the trailing comma is trimmed, so {1, 3} prints as "1,3". When the
                    // property is null, no line is written for it at all.
                    if (mgmtObj.Properties["PowerManagementCapabilities"].Value != null)
                    {
                        // We need to pull out the array of ushort values and display them individually.
                        ushort[] ownershipArray = (ushort[])mgmtObj["PowerManagementCapabilities"];
                        StringBuilder ownershipCsv = new StringBuilder();
                        foreach (ushort owner in ownershipArray)
                        {
                            ownershipCsv.Append(string.Format("{0},", owner));
                        }
                        sw.WriteLine("PowerManagementCapabilities: {0}", ownershipCsv.ToString().TrimEnd(','));
                    }
                }
            }
            catch (Exception)
            {
                sw.WriteLine(" An error occurred while querying for WMI Battery data.");
            }
        }        

        /// <summary>
        /// Writes one block per Win32_PhysicalMemory instance. Position, speed, capacity and
        /// locator are not null-checked. A null there throws, and the catch appends "DIMM Info:
        /// ???" after the DIMMs already written.
        /// </summary>
        private static void GetDimmInfo(StreamWriter sw)
        {
            sw.WriteLine("");
            sw.WriteLine("[DIMM Info]");
            sw.WriteLine("-----------");

            try
            {
                ManagementClass mgmtClass = new ManagementClass("Win32_PhysicalMemory");
                ManagementObjectCollection moc = mgmtClass.GetInstances();

                foreach (ManagementObject mgmtObj in moc)
                {
                    sw.WriteLine(" Position: " + mgmtObj.Properties["PositionInRow"].Value.ToString());
                    if (mgmtObj.Properties["Manufacturer"].Value != null)
                    {
                        sw.WriteLine(" Manufacturer: " + mgmtObj.Properties["Manufacturer"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine(" Manufacturer: ???");
                    }
                    if (mgmtObj.Properties["PartNumber"].Value != null)
                    {
                        sw.WriteLine(" Part number: " + mgmtObj.Properties["PartNumber"].Value.ToString());
                        string sBP = null;
                        // The part number is trimmed before the lookup, because WMI values are
                        // often padded with spaces. sBP stays null when Memory finds no match, and
                        // then no extra line is written.
                        Memory.FindMemoryPartNum(mgmtObj.Properties["PartNumber"].Value.ToString().Trim(), ref sBP);
                        if (sBP != null)
                        {
                            sw.WriteLine(" " + Memory.FormatPT(sBP));
                        }
                    }
                    else
                    { 
                        sw.WriteLine(" Part number: ???");
                    }
                    if (mgmtObj.Properties["SerialNumber"].Value != null)
                    {
                        sw.WriteLine(" Serial number: " + mgmtObj.Properties["SerialNumber"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine(" Serial number: ???");
                    }
                    sw.WriteLine(" Speed: " + mgmtObj.Properties["Speed"].Value.ToString());
                    sw.WriteLine(" Capacity: " + mgmtObj.Properties["Capacity"].Value.ToString());
                    sw.WriteLine(" Location: " + mgmtObj.Properties["DeviceLocator"].Value.ToString());
                }

                moc.Dispose();
                mgmtClass.Dispose();
            }
            catch (Exception)
            {
                sw.WriteLine(" DIMM Info: ???");
            }
        }

        /// <summary>
        /// Collects Win32_PnPEntity devices into a SortedList keyed by DeviceID, so the output is
        /// sorted by ID and each ID appears once. If the query fails partway, the devices gathered
        /// so far are still printed after the error note.
        /// </summary>
        private static void GetPnpInfo(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing Plug and Play devices, please wait... ");
            sw.WriteLine("");
            sw.WriteLine("[PnP Device Info]");
            sw.WriteLine("-----------------");

            // Create new Sorted List object
            SortedList PnP = new SortedList();

            try
            {
                // Needs XP or higher
                ManagementClass mgmtClassPNP = new ManagementClass("Win32_PnPEntity");
                ManagementObjectCollection mocPNP = mgmtClassPNP.GetInstances();

                //Add items to list.
                foreach (ManagementObject mgmtObjPNP in mocPNP)
                {
                    string sDeviceId = "";

                    // A device without a DeviceID gets the key "". Only the first such device is
                    // kept, because later ones fail the duplicate check.
                    if (mgmtObjPNP.Properties["DeviceID"].Value != null)
                        sDeviceId = mgmtObjPNP.Properties["DeviceID"].Value.ToString();

                    // no duplicates
                    if (!PnP.ContainsKey(sDeviceId) &&
                        !sDeviceId.Contains("ROOT\\") && // throw out some useless CIMV2 devices like "ROOT\LEGACY_BTHPORT\0000"
                        !sDeviceId.Contains("STORAGE\\VOLUMESNAPSHOT")   // throw out any member of STORAGE\VOLUMESNAPSHOT
                        )
                    {
                        if (mgmtObjPNP.Properties["Name"].Value != null)
                        {
                            PnP.Add(sDeviceId, mgmtObjPNP.Properties["Name"].Value.ToString()); // First name is ID, second is name
                        }
                        else
                        {
                            PnP.Add(sDeviceId, "???"); // First name is ID, second is name
                        }
                    }
                }

                mocPNP.Dispose();
                mgmtClassPNP.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                sw.WriteLine("PnP Info problem, some PnP nodes may not appear.");
                sw.WriteLine("");
            }

            sw.WriteLine("                            PnP Device ID                                                 Name");
            sw.WriteLine("----------------------------------------------------------------------      -----------------------------");
    
            //Print Output.
            for (int at = 0; at < PnP.Count; at++)
            {
                // The ID is left-aligned in 70 characters so the names line up under the header. A
                // longer ID just pushes its name to the right.
                sw.WriteLine(" {0,-70:S} ,    {1}", PnP.GetKey(at), PnP.GetByIndex(at));
            }

            sw.Flush();
            PnP.Clear(); // Clear the hashtable
        }

        /// <summary>
        /// Writes the caption, RAM and driver version of each video controller, the video BIOS
        /// string from the registry, and any consumer web driver versions. Program.giVideoCount is
        /// set from the instance count. Video.CheckAti runs after the try block, so it runs even
        /// when an earlier step fails.
        /// </summary>
        private static void GetVideoInfo(StreamWriter sw)
        {
            sw.WriteLine("");
            sw.WriteLine("[Video Info]");
            sw.WriteLine("------------");

            try
            {
                ManagementClass mgmtClass = new ManagementClass("Win32_VideoController");
                ManagementObjectCollection moc = mgmtClass.GetInstances();

                Program.giVideoCount = moc.Count;

                foreach (ManagementObject mgmtObj in moc)
                {
                    // Caption and DriverVersion are not null-checked. A null there throws, the
                    // catch prints "Video Info: ???", and the registry and web steps are skipped.
                    sw.WriteLine(" Video Controller: " + mgmtObj.Properties["Caption"].Value.ToString());       // Info on the video cards
                    if (mgmtObj.Properties["AdapterRAM"].Value != null)
                    {
                        sw.WriteLine(" Adapter RAM: " + mgmtObj.Properties["AdapterRAM"].Value.ToString());         // Video RAM Amount
                    }
                    sw.WriteLine(" Driver Version: " + mgmtObj.Properties["DriverVersion"].Value.ToString());   // Video Driver Version
                }

                moc.Dispose();
                mgmtClass.Dispose();

                //
                // Read Registry for Video Bios version
                //
                string sRegBiosKey = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E968-E325-11CE-BFC1-08002BE10318}\0000\";
                // Only instance 0000 under the display class key is read, so only one adapter's
                // video BIOS string is reported even when several controllers are listed.
                string sRegBiosValue = @"HardWareInformation.BiosString";

                // When the key is missing, OpenSubKey returns null and the GetValue call below
                // throws. The catch then completes the half-written " Video Bios Version: " line
                // with the failure text.
                RegistryKey rkBiosKey = Registry.LocalMachine.OpenSubKey(sRegBiosKey);

                // check if the key is found
                sw.Write(" Video Bios Version: ");
                // The null test comes before GetValueKind, which would throw for a missing value.
                // A value that is not a string prints "???" rather than a binary dump.
                if (rkBiosKey.GetValue(sRegBiosValue) == null)
                {
                    // Registry value is not found
                    sw.WriteLine("???");
                } 
                else if (rkBiosKey.GetValueKind(sRegBiosValue).Equals(RegistryValueKind.String))
                {
                    // display the value from the registry as a string
                    string sValue = (string)rkBiosKey.GetValue(sRegBiosValue, "???");
                    sw.WriteLine(sValue);
                }
                else
                {
                    // not a string - name and/or value type mismatch
                    sw.WriteLine("???");
                }

                // close key
                rkBiosKey.Close();

                // Web Query
                string sPartNumber = "";
                // Depends on Program.gsSystemId, which GetComputerDescription must already have
                // set. FormatVideoVer fills up to sixteen slots, and only the non-null ones are
                // printed.
                if (ConsumerNB.FindConsumerSysId(Program.gsSystemId, ref sPartNumber))
                {
                    Program.gbIsConsumer = true;

                    string[] sVerInfo = new string[16];
                    ConsumerNB.FormatVideoVer(sPartNumber, ref sVerInfo);
                    for (int i = 0; i < sVerInfo.Length; i++)
                    {
                        if (sVerInfo[i] != null)
                        {
                            sw.WriteLine(" Latest video driver on the web is " + sVerInfo[i] );
                        }
                    }
                }

                // The driver-site line is written either for a consumer machine whose product
                // number has at least seven characters, or when the SystemID equals one of the two
                // literals, which are the SysIds of two notebook rows in the table.
                if ((Program.gbIsConsumer && Program.gsProductNumber.Length >= 7) || (Program.gsSystemId == "3673" || Program.gsSystemId == "357A"))
                {
                    sw.WriteLine();
                    sw.WriteLine(" The latest drivers for your system can be found at the following website:");
                    sw.WriteLine(" http://h10025.www1.hp.com/ewfrf/wc/pfinder?cc=us&dlc=en&docname=c01443317&lc=en&swlinkmsg=100&tool=&query=" + Program.gsProductNumber.ToUpper());
                } 
            }
            catch (Exception)
            {
                sw.WriteLine(" Video Info: ???");
            }

            Video.CheckAti(sw);
        }

        /// <summary>
        /// Reads BIOS setup entries from a vendor-specific WMI namespace and prints them ordered by
        /// their Sequence number. Any failure, for example on a machine without that namespace,
        /// produces the single not-available line.
        /// </summary>
        private static void GetF10BiosInfo(StreamWriter sw)
        {
            sw.WriteLine("");
            sw.WriteLine("[F10 BIOS Settings]");
            sw.WriteLine("-------------------");

            // Create new Sorted List object
            SortedList BIOSSet = new SortedList();

            try
            {
                // Query BIOS for current settings to be applied.  Name & Value pairs sperated by comma.
                ConnectionOptions oConn = new ConnectionOptions();
                ManagementScope oMs = new ManagementScope(@"\\.\root\HP\InstrumentedBIOS", oConn);
                oMs.Connect();

                //Query system for BIOS settings
                ObjectQuery oQuery = new ObjectQuery("SELECT * FROM HP_BIOSEnumeration");

                //Execute the query
                ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
                ManagementObjectCollection oReturnCollection = oSearcher.Get();

                string sDispInUi, sSequence, sName, sCurValue, sSequenceName;
                //Display the BIOS settings values.
                foreach (ManagementObject oReturn in oReturnCollection)
                {
                    sDispInUi = oReturn.Properties["DisplayInUI"].Value.ToString();
                    // Only entries whose DisplayInUI is exactly "1" or "0" are considered. Any
                    // other value skips the entry before its other properties are read.
                    if (sDispInUi == "1" || sDispInUi == "0")               // some Sure Start setting are in the BIOS and not available to the OS
                    { 
                        sSequence = oReturn.Properties["Sequence"].Value.ToString();
                        sName = oReturn.Properties["Name"].Value.ToString();
                        sCurValue = oReturn.Properties["CurrentValue"].Value.ToString();
                        // Entries with sequence "0" or "9999", a name or value of a single space,
                        // or a sequence already present are skipped. The first entry with a given
                        // sequence wins.
                        if (!sSequence.Equals("0") && sName != null && 
                            sCurValue != null && !sName.Equals(" ") && !sCurValue.Equals(" ") && !sSequence.Equals("9999") &&
                            !BIOSSet.ContainsKey(String.Format("{0:D3}", oReturn.Properties["Sequence"].Value)))
                        {
                            // The {0:D3} format pads the numeric Sequence to three digits, for
                            // example 7 becomes "007", so the string order of the SortedList
                            // matches numeric order below 1000. A sequence of 1234 would sort
                            // before "200".
                            sSequenceName = String.Format("{0:D3}", oReturn.Properties["Sequence"].Value);
                            BIOSSet.Add(sSequenceName, sName + ", \t" + sCurValue); // First name is Sequence, second is Name + Current Value
                        }
                    }
                }

                oReturnCollection.Dispose();

                sw.WriteLine("Sequence # Name, Current Setting");
                sw.WriteLine("---------- ---------------------");
                //Print Output.
                for (int at = 0; at < BIOSSet.Count; at++)
                {
                    sw.WriteLine("  {0} ,    {1}", BIOSSet.GetKey(at), BIOSSet.GetByIndex(at));
                }
            }
            catch (Exception)
            {
                sw.WriteLine("F10 BIOS Info: not available");
            }
        }

        /// <summary>
        /// Writes one block per Win32_OperatingSystem instance: name, version, service pack,
        /// locale, install date, architecture, Internet Explorer version and marker file. GetOsInfo
        /// writes the same lines and then adds the license, error-reporting, timeout-detection and
        /// crash-dump sections.
        /// </summary>
        public static void GetOsVerInfo(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing Operating System Version, please wait... ");
            sw.WriteLine("");
            sw.WriteLine("[Operating System Version Info]");
            sw.WriteLine("-------------------------------");

            try
            {
                ManagementClass mgmtClass = new ManagementClass("Win32_OperatingSystem");
                ManagementObjectCollection moc = mgmtClass.GetInstances();

                foreach (ManagementObject mgmtObj in moc)
                {
                    sw.WriteLine(" OS Name: " + mgmtObj.Properties["Caption"].Value.ToString());
                    // A caption containing "XP" sets Program.bIsWinXP, which the architecture
                    // choice a few steps below reads.
                    if (mgmtObj.Properties["Caption"].Value.ToString().IndexOf(@"XP") != -1)
                    {
                        Program.bIsWinXP = true;
                    }
                    sw.WriteLine(" OS Version: " + mgmtObj.Properties["Version"].Value.ToString());
                    // The service pack is printed as major.minor, for example "1.0", straight from
                    // the two WMI numbers.
                    sw.WriteLine(" Service Pack: " + mgmtObj.Properties["ServicePackMajorVersion"].Value.ToString() + "." + mgmtObj.Properties["ServicePackMinorVersion"].Value.ToString());                        

                    // The WMI Locale value is printed with a "0x" prefix and followed by the
                    // current thread's culture name and display name. The thread culture can
                    // differ from the OS locale.
                    sw.WriteLine(" Locale: 0x" + mgmtObj.Properties["Locale"].Value.ToString() + " - " + CultureInfo.CurrentCulture.Name + " - " + CultureInfo.CurrentCulture.DisplayName);
                    // InstallDate is printed in WMI's raw datetime text form, without conversion.
                    sw.WriteLine(" Install Date: " + mgmtObj.Properties["InstallDate"].Value.ToString());
                    // When the XP flag is set, a fixed "32-bit" is printed and the WMI
                    // OSArchitecture property is not read.
                    if (!Program.bIsWinXP)
                    {
                        sw.WriteLine(" OS Architecture: " + mgmtObj.Properties["OSArchitecture"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine(" OS Architecture: 32-bit");
                    }
                    sw.WriteLine(" Internet Explorer Version: " + GetIEVersion());
                    sw.WriteLine(" Marker File: " + Crashdump.GetMarkerFile());
                }

                moc.Dispose();
                mgmtClass.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                sw.WriteLine(" OS Ver Info: ???");
            }
        }

        private static void GetOsInfo(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing Operating System, please wait... ");
            sw.WriteLine("");
            sw.WriteLine("[Operating System Info]");
            sw.WriteLine("-----------------------");

            try
            {
                ManagementClass mgmtClass = new ManagementClass("Win32_OperatingSystem");
                ManagementObjectCollection moc = mgmtClass.GetInstances();

                foreach (ManagementObject mgmtObj in moc)
                {
                    sw.WriteLine(" OS Name: " + mgmtObj.Properties["Caption"].Value.ToString());
                    if (mgmtObj.Properties["Caption"].Value.ToString().IndexOf(@"XP") != -1)
                    {
                        Program.bIsWinXP = true;
                    }
                    sw.WriteLine(" OS Version: " + mgmtObj.Properties["Version"].Value.ToString());
                    sw.WriteLine(" Service Pack: " + mgmtObj.Properties["ServicePackMajorVersion"].Value.ToString() + "." + mgmtObj.Properties["ServicePackMinorVersion"].Value.ToString());			
                    sw.WriteLine(" Locale: 0x" + mgmtObj.Properties["Locale"].Value.ToString() + " - " + CultureInfo.CurrentCulture.Name + " - " + CultureInfo.CurrentCulture.DisplayName);
                    sw.WriteLine(" Install Date: " + mgmtObj.Properties["InstallDate"].Value.ToString());
                    if (!Program.bIsWinXP)
                    {
                        sw.WriteLine(" OS Architecture: " + mgmtObj.Properties["OSArchitecture"].Value.ToString());
                    }
                    else
                    {
                        sw.WriteLine(" OS Architecture: 32-bit");
                    }
                    sw.WriteLine(" Internet Explorer Version: " + GetIEVersion());
                    sw.WriteLine(" Marker File: " + Crashdump.GetMarkerFile());

                    // The license section is written only when Program.bSlMgr is set. The three
                    // crash-related sections that follow are always written, once per OS instance.
                    if (Program.bSlMgr)
                        OSLicense.DisplayOSLicense(sw);

                    Crashdump.GetWerSettings(sw);
                    Crashdump.GetTdrSettings(sw);
                    Crashdump.DisplayCrashdumps(sw);
                }

                moc.Dispose();
                mgmtClass.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                sw.WriteLine(" OS Info: ???");
            }
        }

        /// <summary>
        /// PowerCfg runs and the connected-standby registry dump are both skipped when
        /// Program.bNoPowerCfg is set. The section header is written in either case.
        /// </summary>
        private static void GetPowerMgmtInfo(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing Power Management Settings, please wait... ");
            sw.WriteLine("");
            sw.WriteLine("[Power Management Info]");
            sw.WriteLine("-----------------------");

            if (Program.bNoPowerCfg == false)
            {
                RunPowerCfg(sw);
                RunAOACCheck(sw);
            }
        }

        /// <summary>
        /// RunWinSAT blocks until the benchmark finishes, so the scores read next reflect the new
        /// run whenever it succeeded.
        /// </summary>
        private static void GetWinSATInfo(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing WinSAT Performance, please wait... ");
            sw.WriteLine("");
            sw.WriteLine("[WinSAT Info]");
            sw.WriteLine("-----------------------");

            RunWinSAT();

            sw.Flush();
            GetWinSATScores(sw);

            sw.Flush();
        }

        private static void GetVideoModes(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing Video Modes, please wait... ");
            sw.WriteLine("");
            sw.WriteLine("[Video Modes]");
            sw.WriteLine("-------------");

            GetDisplayModes(sw);
        }

        /// <summary>
        /// Accepts only a non-empty string made entirely of letters. For example, "RemoteSigned"
        /// passes, while "Remote Signed", an empty capture, or text holding a semicolon or line
        /// break fails. GetAvailableQFEs checks the captured policy with it before placing that
        /// text in a Set-ExecutionPolicy command.
        /// </summary>
        private static bool IsExecutionPolicyName(string sPolicy)
        {
            if (String.IsNullOrEmpty(sPolicy))
                return false;

            foreach (char c in sPolicy)
            {
                if (!Char.IsLetter(c))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs several PowerShell steps in a fixed order. It records the execution policies,
        /// captures the current policy, sets RemoteSigned, runs the speculation-control module,
        /// dumps two registry areas, runs the QFE script, restores the captured policy and deletes
        /// the extracted files. An exception anywhere skips every later step, including the restore
        /// and the deletions.
        /// </summary>
        public static void GetAvailableQFEs(StreamWriter sw)
        {
            StringWriter exePolicy = new StringWriter();
            sw.WriteLine("");

            try
            {
                // A missing PowerShell is only reported on the console. The later commands are
                // still attempted and report their own failures.
                if (!Powershell.IsInstalled())
                {
                    Console.WriteLine(" Powershell is not installed.");
                }

                Console.WriteLine(" Checking current ExecutionPolicy Settings.");

                sw.WriteLine("[ExecutionPolicy Settings]");
                sw.WriteLine("--------------------------");
                if (!Powershell.RunPowershellCmd("Get-ExecutionPolicy -l", sw))
                {
                    Console.WriteLine(" Error running Powershell.");
                }

                sw.WriteLine("");
                // This output goes to a StringWriter instead of the report, so that the policy
                // name can be reused for the restore step.
                if (!Powershell.RunPowershellCmd("Get-ExecutionPolicy", exePolicy))
                {
                    Console.WriteLine(" Error running Powershell.");
                }

                // Switched to RemoteSigned before the extracted module and script are run. The
                // policy captured above is put back near the end.
                if (!Powershell.RunPowershellCmd(@"Set-ExecutionPolicy RemoteSigned", sw))
                {
                    Console.WriteLine(" Error running Powershell to Set-ExecutionPolicy settings to RemoteSigned.");
                }

                Console.WriteLine(" Get Speculation Control Settings please wait... ");
                sw.WriteLine("");
                sw.WriteLine("[Get Speculation Control Settings]");
                sw.WriteLine("----------------------------------");
                sw.WriteLine("For help correcting errors below please refer to HP Security Bulletin at the link below.");
                sw.WriteLine(@"https://support.hp.com/us-en/document/c05869091");

                // The module files are written beside the executing assembly and are deleted again
                // once the speculation-control output has been collected.
                string sSpeculationControlPsd1 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SpeculationControl.psd1");
                Util.ExtractEmbeddedResource(@"MimeRa.Powershell.SpeculationControl.psd1", sSpeculationControlPsd1);

                string sSpeculationControlPsm1 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SpeculationControl.psm1");
                Util.ExtractEmbeddedResource(@"MimeRa.Powershell.SpeculationControl.psm1", sSpeculationControlPsm1);

                if (!Powershell.RunPowershellCmd(@"-command ""Import-Module .\SpeculationControl.psd1; Get-SpeculationControlSettings""", sw))
                {
                    Console.WriteLine(" Error running Powershell for Get-SpeculationControlSettings.");
                }

                sw.WriteLine("");

                Console.WriteLine(" Checking FeatureSettingsOverride Keys... ");
                sw.WriteLine("");
                sw.WriteLine("[FeatureSettingsOverrideKeys]");
                sw.WriteLine("----------------------------------------------------------------------------------------------------------");
                sw.WriteLine(@"HKLM\System\CurrentControlSet\Control\Session Manager\Memory Management");
                sw.Flush();
                RegistryKey key1 = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager\Memory Management");
                if (key1 == null)
                {
                    sw.WriteLine(@"FeatureSettingsOverride \HKLM\System\CurrentControlSet\Control\Session Manager\Memory Management\FeatureSettingsOverride Key not found.");
                   
                }
                else
                {
                    // Of all the values under the Memory Management key, only the two override
                    // names are printed. When neither exists, only the note lines follow.
                    foreach (string ValueName in key1.GetValueNames())
                    {
                        if (ValueName == "FeatureSettingsOverride" || ValueName == "FeatureSettingsOverrideMask")
                            sw.WriteLine("{0}: {1}", ValueName, key1.GetValue(ValueName).ToString());
                    }

                    key1.Close();
                }

                sw.WriteLine(@"Note:  If FeatureSettingsOverride keys or FeatureSettingsOverrideMask keys are found they will be shown above this line.");
                sw.WriteLine(@"Refer to the below two MS articles for more details on the proper use of these keys.");
                sw.WriteLine(@"https://support.microsoft.com/en-us/help/4072699/january-3-2018-windows-security-updates-and-antivirus-software.");
                sw.WriteLine(@"https://support.microsoft.com/en-us/help/4073119/protect-against-speculative-execution-side-channel-vulnerabilities-in");
                sw.WriteLine("");

                if (File.Exists(sSpeculationControlPsd1))
                {
                    File.Delete(sSpeculationControlPsd1);
                }

                if (File.Exists(sSpeculationControlPsm1))
                {
                    File.Delete(sSpeculationControlPsm1);
                }

                sw.Flush();

                sw.WriteLine("");
                sw.WriteLine("[AntivirusCompatibleKeyCheck]");
                sw.WriteLine("----------------------------------------------------------------------------------------------------------");
                sw.WriteLine(@"HKLM\Software\Microsoft\Windows\CurrentVersion\QualityCompat");
                sw.Flush();

                RegistryKey key2 = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\QualityCompat");
                if (key2 == null)
                {
                    sw.WriteLine(@"Antivirus Compatibility Check QualityCompat Key not found.");
                }
                else
                {
                    // Every value under QualityCompat is printed, whatever its name.
                    foreach (string ValueName in key2.GetValueNames())
                        sw.WriteLine("{0}: {1}", ValueName, key2.GetValue(ValueName).ToString());

                    key2.Close();
                }

                sw.WriteLine(@"Note:  Most Antivirus vendors like McAfee and Symantec have already implemented support so this key should be found in the registry.");
                sw.WriteLine(@"       If we don't find this key, it is an indicator that most likely that we have an older version of AV or their vendor has not configured this yet.");
                sw.WriteLine(@"https://kc.mcafee.com/corporate/index?page=content&id=KB90167");
                sw.WriteLine(@"https://support.symantec.com/en_US/article.INFO4797.html");
                sw.WriteLine("");
                sw.Flush();

                Console.WriteLine(" Finding Missing Microsoft updates or QFEs, please wait... ");
                sw.WriteLine("");
                sw.WriteLine("[Missing Microsoft QFEs]");
                sw.WriteLine("-------------------");

                // The QFE script is extracted beside the assembly as well. It is deleted only
                // after the policy restore below has run.
                string sQfePowershellFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FindAvailableQFEs.ps1");
                Util.ExtractEmbeddedResource(@"MimeRa.Powershell.FindAvailableQFEs.ps1", sQfePowershellFile);

                if (!Powershell.RunPowershell(sQfePowershellFile, sw))
                {
                    Console.WriteLine(" Error running Powershell.");
                }

                // Trimming removes the line break that PowerShell output ends with. Without it,
                // the letters-only check would always fail.
                string sPolicy = exePolicy.ToString().Trim();
                if (!IsExecutionPolicyName(sPolicy) ||
                    !Powershell.RunPowershellCmd(string.Format("Set-ExecutionPolicy {0}", sPolicy), sw))
                {
                    Console.WriteLine(" Error running Powershell.");
                }

                if (File.Exists(sQfePowershellFile))
                {
                    File.Delete(sQfePowershellFile);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Downloads a knowledge-base page and returns the text between the second and third double
        /// quotes after the first "Search.Title" marker. For example, from Search.Title"
        /// content="Some update" it returns "Some update". When the marker is absent, the search
        /// from -1 throws and the method returns " not found", with a leading space.
        /// </summary>
        private static string GetQfeTitle(string sKbNumber)
        {
            string sQfeTitle = null;
            try
            {
                HttpWebRequest resq = (HttpWebRequest)WebRequest.Create("http://support.microsoft.com/kb/" + sKbNumber);
                resq.Method = "GET";
                WebResponse response = resq.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string sWebSourceString = reader.ReadToEnd();
                reader.Close();
                response.Close();

                int iTitleOffset = sWebSourceString.IndexOf("Search.Title");
                int quote1 = sWebSourceString.IndexOf('\"', iTitleOffset);
                int quote2 = sWebSourceString.IndexOf('\"', quote1 + 1);
                int quote3 = sWebSourceString.IndexOf('\"', quote2 + 1);

                sQfeTitle = sWebSourceString.Substring(quote2 + 1, quote3 - quote2 - 1);


            }
            catch
            {
                return " not found";
            }

            return sQfeTitle;
        }

        /// <summary>
        /// Echoes the output of "wmic qfe", the installed-update list, into the report through
        /// Util.ExecuteProcess.
        /// </summary>
        private static void GetQfeInfo(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing Installed QFEs, please wait... ");
            sw.WriteLine("");
            sw.WriteLine("[MS QFEs Installed]");
            sw.WriteLine("--------------");

            Util.ExecuteProcess("wmic.exe", "qfe", sw, true );
            sw.WriteLine("");
            sw.Flush();
        }

        /// <summary>
        /// Returns two spaces per indent level, so an indent of 3 gives six spaces and 0 gives "".
        /// </summary>
        private static string AddIndent(int indent)
        {
            string s = "";
            for (int i = 0; i < indent; i++)
            {
                s += "  ";
            }

            return s;
        }

        /// <summary>
        /// Lists a directory tree below path. It prints each file whose name ends in one of
        /// ExeExts, compared case-insensitively, and quotes every subfolder name. level is the
        /// remaining depth: a subfolder is entered only while level is above 1. Any exception
        /// silently ends this folder's listing, skipping its remaining files and subfolders.
        /// </summary>
        private static void ListDirectory(string path, int level, int indent, StreamWriter sw)
        {
            string[] ExeExts = { ".bat", ".cmd", ".com", ".dll", ".exe", ".jar", ".js", ".jse", ".jsx", ".msi", ".reg", 
                ".rgs", ".sys", ".vb", ".vbe", ".vbs", ".vbscript", ".ws", ".wsf"};
            string fileDescStr = null;
            try
            {
                // Reparse points such as junctions and symbolic links are not entered, which keeps
                // links that point back up the tree from recursing.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    return;

                DirectoryInfo di = new DirectoryInfo(path);

                foreach (FileInfo fi in di.GetFiles())
                {
                    // The break after the first matching extension prints each file once. For
                    // example, "x.jse" ends with ".jse" but not ".js" and so matches exactly one
                    // entry.
                    foreach (string ext in ExeExts)
                    {
                        if (fi.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                        {
                            FileVersionInfo vi = FileVersionInfo.GetVersionInfo(path + "\\" + fi.Name);
                            bool bIsExeTrusted = AuthenticodeTools.IsTrusted(path + "\\" + fi.Name);
                            string compProductStr = "";
                            if (vi.CompanyName != null)
                            {
                                compProductStr = vi.CompanyName;
                            }
                            else if (vi.LegalCopyright != null)
                            {
                                compProductStr = vi.LegalCopyright;
                            }
                            // Braces are replaced because these strings are concatenated into the
                            // composite format string below, where a "{" would be parsed as a
                            // placeholder and throw a FormatException.
                            compProductStr = compProductStr.Replace("{", " ").Replace("}", " ");

                            fileDescStr = vi.FileDescription;

                            if (fileDescStr != null)
                            {
                                string sFDCopy = vi.FileDescription.Replace("{", " ");
                                fileDescStr = sFDCopy.Replace("}", " ");
                            }

                            // Columns: name left-aligned in 32 characters, last write time
                            // right-aligned in 22, and size right-aligned in 12 with group
                            // separators, for example 1234567 as "1,234,567" under an English
                            // culture. The trust result from AuthenticodeTools ends the line.
                            sw.WriteLine("  " + AddIndent(indent) + "{0,-32} \t {1,22} {2,12} \t " + compProductStr + ((fileDescStr != null) ? " - " + fileDescStr : "") + " \t " + ((bIsExeTrusted) ? "Trusted" : "NOT Trusted"),
                                                fi.Name, 
                                                fi.LastWriteTime,
                                                string.Format("{0:N0}", fi.Length));

                            break;
                        }
                    }

                }

                foreach (DirectoryInfo subDir in di.GetDirectories())
                {
                    sw.WriteLine("  " + AddIndent(indent) + "\"" + subDir.Name + "\"");

                    if (level > 1)
                    {
                        // Each level down passes level - 1 and indent + 1. With the starting level
                        // of 10, folders nine levels below the root are listed by name but not
                        // opened.
                        ListDirectory(path + "\\" + subDir.Name, level - 1, indent + 1, sw);
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// The roots are fixed paths on drive C. The x86 tree is listed only when gsOSArchitecture
        /// holds "64", as getOSVersion sets it.
        /// </summary>
        private static void GetApplicationDirs(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing Application Directories, please wait... ");

            sw.WriteLine("[Application Directories & Executables]");
            sw.WriteLine("---------------------------------------");

            sw.WriteLine("  \"c:\\Program Files\"");
            sw.WriteLine("  ------------------");
            ListDirectory(@"c:\Program Files", 10, 1, sw);
            sw.WriteLine("");

            if (Program.gsOSArchitecture == "64")
            {
                sw.WriteLine("  \"c:\\Program Files (x86)\"");
                sw.WriteLine("  ------------------------");
                ListDirectory(@"c:\Program Files (x86)", 10, 1, sw);
                sw.WriteLine("");
            }
        }

        /// <summary>
        /// Builds one SortedList keyed by application name from three sources in order:
        /// Win32_Product, the native Uninstall key and, on 64-bit systems, the Wow6432Node
        /// Uninstall key. Because duplicates are skipped, the first source that lists a name
        /// decides its columns. The count line reports the number of unique names, and the rows
        /// print in sorted order.
        /// </summary>
        private static void GetApplicationInfo(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing Installed Applications, please wait... ");
            sw.WriteLine("");
            sw.WriteLine("[Application Info]");
            sw.WriteLine("------------------");

            // Create new Sorted List object
            SortedList Apps = new SortedList();

            try
            {
                ManagementClass mgmtClassWP = new ManagementClass("Win32_Product");

                ManagementObjectCollection mocWP = mgmtClassWP.GetInstances();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                sw.WriteLine("");
            }

            try
            {
                ManagementClass mgmtClassApp = new ManagementClass("Win32_Product");
                ManagementObjectCollection mocApp = mgmtClassApp.GetInstances();

                //Add items to list.
                foreach (ManagementObject mgmtObjApp in mocApp)
                {
                    string sDescription = null, sVersion = null, sInstallDate = null;
                    string sInstallDateCopy = " ";
                    string InstallInfo = " ";
                    // Products without a Description are skipped, because the description is the
                    // list key.
                    if (mgmtObjApp.Properties["Description"].Value != null)
                    {
                        sDescription = mgmtObjApp.Properties["Description"].Value.ToString();   // App description

                        if (mgmtObjApp.Properties["Version"].Value != null)
                        {
                            // The version is left-padded to 15 characters so the following columns
                            // line up. A missing version gets a run of spaces instead.
                            sVersion = String.Format("{0,-15:S}", mgmtObjApp.Properties["Version"].Value.ToString());      // App version
                        }
                        else
                            sVersion = "              ";

                        if (mgmtObjApp.Properties["HelpLink"].Value != null)
                        {
                            InstallInfo = mgmtObjApp.Properties["HelpLink"].Value.ToString();
                        }
                        // When both are present, HelpTelephone overwrites HelpLink, so the help
                        // column shows at most one of them.
                        if (mgmtObjApp.Properties["HelpTelephone"].Value != null)
                        {
                            InstallInfo = mgmtObjApp.Properties["HelpTelephone"].Value.ToString();
                        }

                        if (mgmtObjApp.Properties["InstallDate"].Value != null)
                        {
                            sInstallDate = mgmtObjApp.Properties["InstallDate"].Value.ToString();   // App install date
                        }
                        else
                            sInstallDate = "        ";


                        // no duplicates
                        if (!Apps.ContainsKey(sDescription))
                        {
                            Apps.Add(sDescription, sVersion + ", \t" + sInstallDate + ", \t" + InstallInfo + " " + sInstallDateCopy); // First name is Description, second is Version & InstallDate
                        }
                    }
                }

                mocApp.Dispose();
                mgmtClassApp.Dispose();                
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                sw.WriteLine("Application Info problem, some applications may not appear.");
                sw.WriteLine("");
            }

            //Reading the registry to find installed programs
            // - this will catch non MSI applications that are installed in x86 mode on x86 computers
            // - applications installed from .msi database files before Vista & Windows 2000 (not included in WMI Win32_Product either)
            try
            {
                string rootKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(rootKeyName);
                if (rootKey != null)
                {
                    foreach (string appType in rootKey.GetSubKeyNames())
                    {
                        // Subkeys whose names begin with "{" are skipped, and so are entries
                        // without a DisplayName.
                        if (!appType.StartsWith("{"))
                        {
                            RegistryKey appKey = rootKey.OpenSubKey(appType);
                            string appname = (string)appKey.GetValue("DisplayName", null);
                            if (appname != null)
                            {
                                // The casts expect string values. A DWORD DisplayVersion, for
                                // example, throws, and the empty catch ends the scan of the whole
                                // hive, keeping the entries added so far.
                                string appversion = (string)appKey.GetValue("DisplayVersion", "            ");
                                string sAppVer2 = String.Format("{0,-15:S}", appversion);
                                string appinstall = (string)appKey.GetValue("InstallDate", "        ");
                                string appPublisher = (string)appKey.GetValue("Publisher", "        ");

                                // no duplicates
                                if (!Apps.ContainsKey(appname))
                                {
                                    Apps.Add(appname, sAppVer2 + ", \t" + appinstall + ", \t" + appPublisher);
                                }
                            }
                            appKey.Close();
                        }
                    }
                    rootKey.Close();
                }
            }
            catch
            {
            }

            // - this will catch any 32-bit MSI applications that are installed on 64-bit computers
            // - applications installed from .msi database files before Vista & Windows 2000 (not included in WMI Win32_Product either)
            try
            {
                // The 32-bit view of the Uninstall key is read only when gsOSArchitecture is "64".
                if (Program.gsOSArchitecture == "64")
                {
                    string rootKeyName = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                    RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(rootKeyName);
                    if (rootKey != null)
                    {
                        foreach (string appType in rootKey.GetSubKeyNames())
                        {
                            if (!appType.StartsWith("{"))
                            {
                                RegistryKey appKey = rootKey.OpenSubKey(appType);
                                string appname = (string)appKey.GetValue("DisplayName", null);
                                if (appname != null)
                                {
                                    string appversion = (string)appKey.GetValue("DisplayVersion", "            ");
                                    string sAppVer2 = String.Format("{0,-15:S}", appversion);
                                    string appinstall = (string)appKey.GetValue("InstallDate", "        ");
                                    string appPublisher = (string)appKey.GetValue("Publisher", "        ");

                                    // no duplicates
                                    if (!Apps.ContainsKey(appname))
                                    {
                                        Apps.Add(appname, sAppVer2 + ", \t" + appinstall + ", \t" + appPublisher);
                                    }
                                }
                                appKey.Close();
                            }
                        }
                        rootKey.Close();
                    }
                }
            }
            catch
            {
            }

            sw.WriteLine(" " + Apps.Count.ToString() + " Apps Installed");
            sw.WriteLine("");
            sw.WriteLine("                   Description                                            Version          Install Date             Help Info");
            sw.WriteLine("-------------------------------------------------                     ---------------     --------------       --------------------");

            //Print Output.
            for (int at = 0; at < Apps.Count; at++)
            {
                sw.WriteLine("  {0,-65:S} ,    {1}", Apps.GetKey(at), Apps.GetByIndex(at));
            }

            sw.WriteLine("");
            sw.Flush();
            Apps.Clear(); // Clear the hashtable
        }

        /// <summary>
        /// Returns the creation time of %SystemRoot%\inf\&lt;sInfFile&gt; as eight-digit
        /// year-month-day text, or " " when the file is missing or any step throws.
        /// </summary>
        private static string GetInfDate(string sInfFile)
        {
            string sRetVal = " ";
            try
            {
                string sInfPath = Environment.GetEnvironmentVariable("SystemRoot") + @"\inf\" + sInfFile;
                if (File.Exists(sInfPath))
                    sRetVal = File.GetCreationTime(sInfPath).ToString("yyyyMMdd");
            }
            catch
            {
            }

            return sRetVal;
        }

        /// <summary>
        /// Writes the chipset section from Network first, then a sorted list of
        /// Win32_PnPSignedDriver entries keyed by Description. A driver with a version and a date
        /// gets version, date and OEM inf date. One with a version and no date gets only the
        /// version, and one without a version gets an empty value. Entries without a Description
        /// are skipped, and the first entry per description wins.
        /// </summary>
        private static void GetDriverInfo(StreamWriter sw)
        {
            Network.GetIntelChipsetVersion(sw);

            Console.WriteLine(" Analyzing Installed Device Drivers, please wait... ");
            sw.WriteLine("");
            sw.WriteLine("[Drivers Info]");
            sw.WriteLine("--------------");
            sw.Flush();

            // Create new Sorted List object
            SortedList Drivers = new SortedList();

            try
            {
                // Needs XP or higher
                ManagementClass mgmtClassPNP = new ManagementClass("Win32_PnPSignedDriver");
                ManagementObjectCollection mocPNP = mgmtClassPNP.GetInstances();

                //Add items to list.
                foreach (ManagementObject mgmtObjPNP in mocPNP)
                {
                    if (mgmtObjPNP.Properties["Description"].Value != null)
                    {
                        if (mgmtObjPNP.Properties["DriverVersion"].Value != null)       // Windows XP can have a null value here
                        {
                            string InfName = mgmtObjPNP.Properties["InfName"].Value.ToString();         // Driver Name
                            string OemInfDate = " ";
                            // Only inf names containing "oem" in any letter case get a file date.
                            // The others keep " " in the install-date column.
                            if (InfName.ToLower().Contains("oem"))
                            {
                                OemInfDate = GetInfDate(InfName);
                            }
                            string sSigInfered = String.Format("{0,-20:S}", mgmtObjPNP.Properties["DriverVersion"].Value.ToString());    // Driver Version
                            if (mgmtObjPNP.Properties["DriverDate"].Value != null)
                            {
                                // DriverDate is a 25-character WMI datetime. Removing 11
                                // characters from index 14 keeps the first 14 digits, the date and
                                // time, and drops the fraction and the UTC offset. A shorter value
                                // makes Remove throw, and the catch prints "Driver Info: ???" and
                                // the list gathered so far.
                                string InfDate = mgmtObjPNP.Properties["DriverDate"].Value.ToString().Remove(14,11);    // Driver Date

                                // no duplicates
                                if (!Drivers.ContainsKey(mgmtObjPNP.Properties["Description"].Value.ToString()))
                                {
                                    Drivers.Add(mgmtObjPNP.Properties["Description"].Value.ToString(), sSigInfered + ", \t" + InfDate + ", \t" + OemInfDate); // Description, Version, InstallDate
                                }
                            }
                            else if (!Drivers.ContainsKey(mgmtObjPNP.Properties["Description"].Value.ToString()))
                            {
                                Drivers.Add(mgmtObjPNP.Properties["Description"].Value.ToString(), sSigInfered);
                            }

                        // This will pick up most repackaged drivers
                        }
                        else if (!Drivers.ContainsKey(mgmtObjPNP.Properties["Description"].Value.ToString()))
                        {
                            Drivers.Add(mgmtObjPNP.Properties["Description"].Value.ToString(), "");
                        }
                    }
                }

                mocPNP.Dispose();
                mgmtClassPNP.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                sw.WriteLine("Driver Info: ???");
            }
            sw.WriteLine("                   Driver Name                             Driver Version            Driver Date              Install Date     ");
            sw.WriteLine("-------------------------------------------------      ----------------------   ----------------------   ----------------------");
            //Print Output.
            for (int at = 0; at < Drivers.Count; at++)
            {
                sw.WriteLine("  {0,-50:S} ,    {1}", Drivers.GetKey(at), Drivers.GetByIndex(at));
            }

            sw.Flush();
            sw.WriteLine("");
            sw.Flush();
        }

        /// <summary>
        /// Runs the sections in a fixed order on one writer. GetComputerDescription must precede
        /// GetVideoInfo because it sets gsSystemId. The application list, power, WinSAT, video
        /// modes, update and directory sections run only when bSkipSlow is false, and some of them
        /// also depend on their own flags.
        /// </summary>
        public static void WmiComputerDescription()
        {
            Console.WriteLine(" Analyzing Computer Description, please wait... ");
            // Every section appends to the same results file, and the file is closed after
            // EnumBCD, or when a section throws without its own catch.
            using StreamWriter sw = File.AppendText(Program.sFileResults);

            if (Program.bSkipSlow == false)
            {
                GetApplicationInfo(sw);
            }
            GetPnpInfo(sw);
            GetDriverInfo(sw);
            WmiDeviceProblems(sw);
            GetComputerDescription(sw);
            GetCpuInfo(sw);
            GetMemoryInfo(sw);
            GetDimmInfo(sw);
            GetBatteryInfo(sw);
            GetVideoInfo(sw);
            GetOsInfo(sw);

            if (Program.bSkipSlow == false)
            {
                GetPowerMgmtInfo(sw);
                if (Program.bNoWinSAT == false)
                {
                    GetWinSATInfo(sw);
                }
                GetVideoModes(sw);
                if (Program.bNoWU == false)
                {
                    GetAvailableQFEs(sw);
                }
                GetQfeInfo(sw);

                if (Program.bAppDir == true && Program.bSkipSlow == false)
                {
                    GetApplicationDirs(sw);
                    sw.Flush();
                }
            }

            EnumBCD(sw);
            sw.Flush();
        }

        /// <summary>
        /// Maps a ConfigManagerErrorCode from 1 to 52 to its constant name and a short text, each
        /// starting with " - " so it can follow the number directly. For example, 28 gives "28 -
        /// CM_PROB_FAILED_INSTALL - install failed". Any other code returns a single space.
        /// </summary>
        private static string GetDeviceProblemString(int iDeviceProblem)
        {
            string sProblemDesc = null;
            switch (iDeviceProblem)
            {
                case 1:
                    sProblemDesc = " - CM_PROB_NOT_CONFIGURED - no config for device";
                    break;
                case 2:
                    sProblemDesc = " - CM_PROB_DEVLOADER_FAILED - service load failed";
                    break;
                case 3:
                    sProblemDesc = " - CM_PROB_OUT_OF_MEMORY - out of memory";
                    break;
                case 4:
                    sProblemDesc = " - CM_PROB_ENTRY_IS_WRONG_TYPE";
                    break;
                case 5:
                    sProblemDesc = " - CM_PROB_LACKED_ARBITRATOR";
                    break;
                case 6:
                    sProblemDesc = " - CM_PROB_BOOT_CONFIG_CONFLICT - boot config conflict";
                    break;
                case 7:
                    sProblemDesc = " - CM_PROB_FAILED_FILTER";
                    break;
                case 8:
                    sProblemDesc = " - CM_PROB_DEVLOADER_NOT_FOUND - Devloader not found";
                    break;
                case 9:
                    sProblemDesc = " - CM_PROB_INVALID_DATA - Invalid ID";
                    break;
                case 10:
                    sProblemDesc = " - CM_PROB_FAILED_START";
                    break;
                case 11:
                    sProblemDesc = " - CM_PROB_LIAR";
                    break;
                case 12:
                    sProblemDesc = " - CM_PROB_NORMAL_CONFLICT - config conflict";
                    break;
                case 13:
                    sProblemDesc = " - CM_PROB_NOT_VERIFIED";
                    break;
                case 14:
                    sProblemDesc = " - CM_PROB_NEED_RESTART - requires restart";
                    break;
                case 15:
                    sProblemDesc = " - CM_PROB_REENUMERATION";
                    break;
                case 16:
                    sProblemDesc = " - CM_PROB_PARTIAL_LOG_CONF";
                    break;
                case 17:
                    sProblemDesc = " - CM_PROB_UNKNOWN_RESOURCE - unknown res type";
                    break;
                case 18:
                    sProblemDesc = " - CM_PROB_REINSTALL";
                    break;
                case 19:
                    sProblemDesc = " - CM_PROB_REGISTRY";
                    break;
                case 20:
                    sProblemDesc = " - CM_PROB_VXDLDR - WINDOWS 95 ONLY";
                    break;
                case 21:
                    sProblemDesc = " - CM_PROB_WILL_BE_REMOVED - devinst will remove";
                    break;
                case 22:
                    sProblemDesc = " - CM_PROB_DISABLED - devinst is disabled";
                    break;
                case 23:
                    sProblemDesc = " - CM_PROB_DEVLOADER_NOT_READY - Devloader not ready";
                    break;
                case 24:
                    sProblemDesc = " - CM_PROB_DEVICE_NOT_THERE - device doesn't exist";
                    break;
                case 25:
                    sProblemDesc = " - CM_PROB_MOVED";
                    break;
                case 26:
                    sProblemDesc = " - CM_PROB_TOO_EARLY";
                    break;
                case 27:
                    sProblemDesc = " - CM_PROB_NO_VALID_LOG_CONF - no valid log config";
                    break;
                case 28:
                    sProblemDesc = " - CM_PROB_FAILED_INSTALL - install failed";
                    break;
                case 29:
                    sProblemDesc = " - CM_PROB_HARDWARE_DISABLED - device disabled";
                    break;
                case 30:
                    sProblemDesc = " - CM_PROB_CANT_SHARE_IRQ - can't share IRQ";
                    break;
                case 31:
                    sProblemDesc = " - CM_PROB_FAILED_ADD - driver failed add";
                    break;
                case 32:
                    sProblemDesc = " - CM_PROB_DISABLED_SERVICE - service's Start = 4";
                    break;
                case 33:
                    sProblemDesc = " - CM_PROB_TRANSLATION_FAILED - resource translation failed";
                    break;
                case 34:
                    sProblemDesc = " - CM_PROB_NO_SOFTCONFIG - no soft config";
                    break;
                case 35:
                    sProblemDesc = " - CM_PROB_BIOS_TABLE - device missing in BIOS table";
                    break;
                case 36:
                    sProblemDesc = " - CM_PROB_IRQ_TRANSLATION_FAILED - IRQ translator failed";
                    break;
                case 37:
                    sProblemDesc = " - CM_PROB_FAILED_DRIVER_ENTRY - DriverEntry() failed.";
                    break;
                case 38:
                    sProblemDesc = " - CM_PROB_DRIVER_FAILED_PRIOR_UNLOAD - Driver should have unloaded.";
                    break;
                case 39:
                    sProblemDesc = " - CM_PROB_DRIVER_FAILED_LOAD - Driver load unsuccessful.";
                    break;
                case 40:
                    sProblemDesc = " - CM_PROB_DRIVER_SERVICE_KEY_INVALID - Error accessing driver's service key";
                    break;
                case 41:
                    sProblemDesc = " - CM_PROB_LEGACY_SERVICE_NO_DEVICES - Loaded legacy service created no devices";
                    break;
                case 42:
                    sProblemDesc = " - CM_PROB_DUPLICATE_DEVICE - Two devices were discovered with the same name";
                    break;
                case 43:
                    sProblemDesc = " - CM_PROB_FAILED_POST_START - The drivers set the device state to failed";
                    break;
                case 44:
                    sProblemDesc = " - CM_PROB_HALTED - This device was failed post start via usermode";
                    break;
                case 45:
                    sProblemDesc = " - CM_PROB_PHANTOM - The devinst currently exists only in the registry";
                    break;
                case 46:
                    sProblemDesc = " - CM_PROB_SYSTEM_SHUTDOWN - The system is shutting down";
                    break;
                case 47:
                    sProblemDesc = " - CM_PROB_HELD_FOR_EJECT - The device is offline awaiting removal";
                    break;
                case 48:
                    sProblemDesc = " - CM_PROB_DRIVER_BLOCKED - One or more drivers is blocked from loading";
                    break;
                case 49:
                    sProblemDesc = " - CM_PROB_REGISTRY_TOO_LARGE - System hive has grown too large";
                    break;
                case 50:
                    sProblemDesc = " - CM_PROB_SETPROPERTIES_FAILED - Failed to apply one or more registry properties";
                    break;
                case 51:
                    sProblemDesc = " - CM_PROB_WAITING_ON_DEPENDENCY - device did not start because it has a dependency on another device that has not started";
                    break;
                case 52:
                    sProblemDesc = " - CM_PROB_UNSIGNED_DRIVER - driver is not digitally signed";
                    break;
                default:
                    sProblemDesc = " ";
                    break;
            }

            return sProblemDesc;
        }

        /// <summary>
        /// Lists Win32_PnPEntity devices whose Availability is 11 or 12, or whose
        /// ConfigManagerErrorCode is not 0, and writes " None" when nothing is found. A device that
        /// meets both tests is listed and counted twice. One with an error code but neither a
        /// Caption nor a DeviceID is neither listed nor counted.
        /// </summary>
        public static void WmiDeviceProblems(StreamWriter sw)
        {
            Console.WriteLine(" Analyzing Device Driver Problems, please wait... ");
            sw.WriteLine("[Device Driver Problems]");
            sw.WriteLine("------------------------");
            sw.Flush();

            ManagementClass mgmtClass = new ManagementClass("Win32_PnPEntity");
            ManagementObjectCollection moc = mgmtClass.GetInstances();

            int iProblemCount = 0;
            foreach (ManagementObject mgmtObj in moc)
            {
                if (mgmtObj.Properties["Availability"].Value != null)
                {
                    // Availability 11 means the device is not installed and 12 means an install
                    // error.
                    if (mgmtObj.Properties["Availability"].Value.ToString() == "11" ||
                        mgmtObj.Properties["Availability"].Value.ToString() == "12")
                    {
                        iProblemCount++;
                        sw.WriteLine(" Device: " + mgmtObj.Properties["Caption"].Value.ToString() + " -- Problem: " +
                           mgmtObj.Properties["Availability"].Value.ToString() +
                           (mgmtObj.Properties["Availability"].Value.ToString() == "11" ? " - Not Installed" : " - Install Error"));
                        sw.Flush();
                    }
                }
                if (mgmtObj.Properties["ConfigManagerErrorCode"].Value != null)
                {
                    if (mgmtObj.Properties["ConfigManagerErrorCode"].Value.ToString() != "0")
                    {
                        if (mgmtObj.Properties["Caption"].Value != null)
                        {
                            iProblemCount++;
                            sw.WriteLine(" Device: " + mgmtObj.Properties["Caption"].Value.ToString() + " -- Problem: " +
                                    mgmtObj.Properties["ConfigManagerErrorCode"].Value.ToString() +
                                   GetDeviceProblemString(Convert.ToInt16(mgmtObj.Properties["ConfigManagerErrorCode"].Value)));
                            sw.Flush();
                        }
                        else if (mgmtObj.Properties["DeviceID"].Value != null)
                        {
                            iProblemCount++;
                            sw.WriteLine(" Device: " + mgmtObj.Properties["DeviceID"].Value.ToString() + " -- Problem: " +
                                mgmtObj.Properties["ConfigManagerErrorCode"].Value.ToString() +
                                GetDeviceProblemString(Convert.ToInt16(mgmtObj.Properties["ConfigManagerErrorCode"].Value)));
                            sw.Flush();
                        }
                    }
                }
            }

            if (iProblemCount == 0)
                sw.WriteLine(" None");

            sw.WriteLine("");
            sw.Flush();
        }

        /// <summary>
        /// Appends the output of "bcdedit /enum all" after the section header. It is the last
        /// section WmiComputerDescription writes.
        /// </summary>
        public static void EnumBCD(StreamWriter sw)
        {
            sw.WriteLine("[BCD]");
            sw.WriteLine("----------");

            Util.ExecuteProcess("bcdedit.exe", "/enum all", sw);
        }

        /// <summary>
        /// Copies the marker file from C:\SYSTEM.SAV, or from D:\SYSTEM.SAV when C: has none, into
        /// its own section, each line prefixed with a space. The C: copy wins when both exist, and
        /// when neither exists a single "Not an HP OS Image" line is written. This method opens and
        /// closes its own appending writer, so it must not run while another writer holds the file
        /// open.
        /// </summary>
        public static void CheckForHPImage()
        {
            Console.WriteLine(" Checking for HP Image, please wait... ");
            StreamWriter sw = File.AppendText(Program.sFileResults);
            sw.WriteLine("[HP OS Image Information]");
            sw.WriteLine("-------------------------");
            sw.Flush();
            string sFilePath = null;

            // Look for C: and D: SYSTEM.SAV Backup folders
            string FindImageStr = @"C:\SYSTEM.SAV\info.bom";
            FileInfo fiFindImage = new FileInfo(FindImageStr);
            if (fiFindImage.Exists)
            {
                sFilePath = FindImageStr;
            }
            else
            {
                FindImageStr = @"D:\SYSTEM.SAV\info.bom";
                FileInfo fiFindImage2 = new FileInfo(FindImageStr);
                if (fiFindImage2.Exists)
                {
                    sFilePath = FindImageStr;
                }
            }

            if (!String.IsNullOrEmpty(sFilePath))
            {
                StreamReader HPInfo = new StreamReader(sFilePath);
                
                string line;
                while ((line = HPInfo.ReadLine()) != null)
                {
                    sw.WriteLine(" " + line);
                }
                HPInfo.Close();
            }
            else
            {
                sw.WriteLine(" Not an HP OS Image");
            }

            sw.WriteLine("");
            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Scores how much a string looks like a serial number, where a higher score is more
        /// likely. Empty strings and strings of 15 or more characters score 0. Otherwise, a length
        /// of 10 or 11 adds 500, each ASCII letter or digit adds 10, any digit adds 100, and any
        /// uppercase letter in the original text adds 100. For example, "ABC1234567" scores 500 +
        /// 100 + 100 + 100 = 800, while "To be filled" scores 100 + 100 = 200.
        /// </summary>
        static private int VerifySerialNumber(string sString)
        {
            int retVal = 0;
            char[] asciiNums = {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9'};
            char[] asciiChars = {'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z'};
            if (sString.Length == 0)    // empty
            {
                retVal = 0;
            }
            else if (sString.Length >= 15)  // too big
            {
                retVal = 0;
            }
            else
            {
                if (sString.Length == 10 || sString.Length == 11)   // HP serial number lenghts
                {
                    retVal += 500;
                }

                // parse the string
                char[] charSerNo = sString.ToUpper().ToCharArray();

                for (int ndx = 0; ndx < sString.Length; ndx++)
                {
                    // Letters are counted after uppercasing, so lowercase letters still earn 10
                    // each.
                    if((charSerNo[ndx] >= 'A' && charSerNo[ndx] <= 'Z') ||
                        (charSerNo[ndx] >= '0' && charSerNo[ndx] <= '9'))
                    {
                        retVal += 10;
                    }
                }

                // see any ASCII numbers
                if (sString.IndexOfAny(asciiNums) != -1)     
                {
                    retVal += 100;
                }

                // see any ASCII uppercase characters
                if (sString.IndexOfAny(asciiChars) != -1)     
                {
                    retVal += 100;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads the baseboard SerialNumber and the product IdentifyingNumber, substitutes " " for
        /// an empty value or a failed query, scores both with VerifySerialNumber and returns the
        /// higher-scoring one. On a tie, including both scoring 0, the baseboard value is returned.
        /// </summary>
        public static string GetSystemSerialNumber()
        {
            string sNormalizedSerNo = "";
            string SerNo1 = "";
            string SerNo2 = "";

            try
            {
                ManagementObjectSearcher moSerialNbr1 = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");

                ManagementObjectCollection mocSerNo1 = moSerialNbr1.Get();
                foreach (ManagementObject mgmtSerNo1 in mocSerNo1)
                {
                    foreach (PropertyData property in mgmtSerNo1.Properties)
                    {
                        if (property.Name == "SerialNumber")
                        {
                            // With several baseboard instances the last one is kept. A value that
                            // is not a string would make the cast throw, and the catch then uses "
                            // ".
                            SerNo1 = (string)property.Value;
                            if (String.IsNullOrEmpty(SerNo1))
                                SerNo1 = " ";
                        }
                    }
                }
            }
            catch (Exception)
            {
                SerNo1 = " ";
            }

            try
            {
                ManagementObjectSearcher moSerialNbr2 = new ManagementObjectSearcher("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
 
                ManagementObjectCollection mocSerNo2 = moSerialNbr2.Get();
                foreach (ManagementObject mgmtSerNo2 in mocSerNo2)
                {
                    foreach (PropertyData property in mgmtSerNo2.Properties)
                    {
                        if (property.Name == "IdentifyingNumber")
                        {
                            SerNo2 = (string)property.Value;
                            if (String.IsNullOrEmpty(SerNo2))
                                SerNo2 = " ";
                        }
                    }
                }
            }
            catch (Exception)
            {
                SerNo2 = " ";
            }

            int iSerNo1 = VerifySerialNumber(SerNo1);
            int iSerNo2 = VerifySerialNumber(SerNo2);

            if (iSerNo1 >= iSerNo2)
                sNormalizedSerNo = SerNo1;
            else
                sNormalizedSerNo = SerNo2;

            return sNormalizedSerNo;
        }

        /// <summary>
        /// Returns the SystemSKU value from the BIOS description key in HKLM. When the value or the
        /// key is missing, it returns a readable message instead, so the result is never null while
        /// the value is a string.
        /// </summary>
        public static string GetProductNumber()
        {
            string sAppVer = "";
            string rootKeyName = @"HARDWARE\DESCRIPTION\System\BIOS";

            RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(rootKeyName);
            if (rootKey != null)
            {
                string str = (string)rootKey.GetValue("SystemSKU", "Product ID (SKU) not found.");
                sAppVer = str;
                rootKey.Close();
            }
            else
            {
                sAppVer = "HKLM\\HARDWARE\\DESCRIPTION\\System\\BIOS key not found";
            }

            return sAppVer;
        }

        /// <summary>
        /// Returns the Win32_ComputerSystem Model. When the model contains the literal checked
        /// below, it also sets Program.gbIsConsumer, which later decides the consumer BIOS and
        /// driver output.
        /// </summary>
        public static string GetProductName()
        {
            string sComputerModel = "";
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem");

            ManagementObjectCollection mobjCollection = moSearcher.Get();
            foreach (ManagementObject mgmtObject in mobjCollection)
            {
                foreach (PropertyData property in mgmtObject.Properties)
                {
                    if (property.Name == "Model")
                    {
                        if (property.Value.ToString().Contains("HP Pavilion"))
                        {
                            Program.gbIsConsumer = true; // for checking web BIOS
                        }
                        sComputerModel = (string)property.Value;
                    }
                }
            }

            return sComputerModel;
        }

        /// <summary>
        /// Returns the Win32_ComputerSystem Name, and runs a second query for Caption only when the
        /// Name is empty.
        /// </summary>
        public static string GetComputerName()
        {
            string sComputerName = "";
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("SELECT Name FROM Win32_ComputerSystem");
            ManagementObjectCollection mobjCollection = moSearcher.Get();
            foreach (ManagementObject mgmtObject in mobjCollection)
            {
                foreach (PropertyData property in mgmtObject.Properties)
                {
                    if (property.Name == "Name")
                    {
                        sComputerName = (string)property.Value;
                    }
                }
            }

            // fallback if Name is missing
            if (sComputerName.Length == 0)
            {
                moSearcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_ComputerSystem");
                mobjCollection = moSearcher.Get();
                foreach (ManagementObject mgmtObject in mobjCollection)
                {
                    foreach (PropertyData property in mgmtObject.Properties)
                    {
                        if (property.Name == "Caption")
                        {
                            sComputerName = (string)property.Value;
                        }
                    }
                }
            }

            return sComputerName;
        }

        /// <summary>
        /// Returns true when any interface other than loopback or tunnel reports an operational
        /// status of Up. It does not check that a remote site can be reached, so the web lookups
        /// can still fail and fall back to the table.
        /// </summary>
        public static bool IsNetworkAvailable()
        {
            bool isOnline = false;
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface n in nics)
            {
                // only grab the active interfaces
                if (n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                    n.OperationalStatus == OperationalStatus.Up)
                {
                    isOnline = true;
                }
            }
            return isOnline;
        }
    }
}
