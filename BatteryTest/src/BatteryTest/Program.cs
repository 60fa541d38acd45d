/*
 * Holds the startup state and low-level helpers of a battery test program: parsed command-line
 * switches, charge-test thresholds, native entry points for battery decoding and test logic, and
 * reflection-based wrappers around a CASL object. ParseCommandLineOptions fills the flags and
 * thresholds from the arguments and from one registry value. Log output goes through DebugPrint
 * and WriteDebugLogs, and both are gated by the static DebugMode. Every CASL query goes through
 * one of three wrappers that invoke a stored MethodInfo on CASL_ClassObject and turn exceptions
 * into enReturnCode values, so those fields must be set before GetCASLVersionInfo,
 * GetSmartAdapterStatus or GetBatteryInfo run. In test mode, AC status, battery count and battery
 * data come from fields instead of the system.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Xml;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using static BatteryTest.Program;
using System.Reflection.Emit;
using System.IO.Ports;
using PrimeCs.Security;
namespace BatteryTest
{
    partial class Program
    {
        /// <summary>
        /// When true, GetACPowerStatus, GetSupportedBatteryCount and GetBatteryInfo answer from
        /// TestACStatus, a fixed count and TestBatteryXmlData instead of querying the machine.
        /// </summary>
        bool TestMode;
        bool DumpXML;
        /// <summary>
        /// Sub-test flags set by ParseCommandLineOptions; several can be true at once, and
        /// StateTest is forced on when none of ChargeTest, ACAdapterTest or CalibrationTest was
        /// given.
        /// </summary>
        bool ChargeTest;
        bool StateTest;
        bool ACAdapterTest;
        bool CalibrationTest;
        bool PowerSourceTest;
        ChargeControlSupport ChargeControlSupported;
        uint SystemBatterySupport;
        string XMLDirectory;
        /// <summary>
        /// Set once a write to the debug log throws; from then on WriteDebugLogs returns at once,
        /// so a log path that cannot be opened is not retried for every message.
        /// </summary>
        bool AccessDenied;
        string TestInputFile;
        bool TestACStatus;
        ChargeControlSupport TestChargeControl;
        ChargeTestStates CurrentState;
        HP_SMBIOS_FAMILY HPBiosFamily;
        /// <summary>
        /// Zero-based index taken from -batteryindex=; Convert.ToByte throws for non-digits or
        /// values outside 0 to 255, and that exception leaves ParseCommandLineOptions.
        /// </summary>
        byte User_Select_BatteryIndex;
        uint ChargeTest_PercentTotal;

        /// <summary>
        /// Single-bit masks for a 16-bit status word: 0x8000 is bit 15, 0x1000 is bit 12 and 0x0040
        /// is bit 6, so each is tested with a bitwise AND.
        /// </summary>
        const ushort BATT_STATUS_OVER_CHARGED_ALARM = 0x8000;
        const ushort BATT_STATUS_OVER_TEMP_ALARM = 0x1000;
        const ushort BATT_STATUS_DISCHARGING = 0x0040;

        /// <summary>
        /// Target instance and reflected methods used by the three CASL wrappers. They must be
        /// assigned before any wrapper runs; a null MethodInfo makes Invoke throw
        /// NullReferenceException inside the try, which the wrapper maps to e_GENERAL_EXCEPTION.
        /// </summary>
        object CASL_ClassObject;
        MethodInfo CASL_Get;
        MethodInfo CASL_Set;
        MethodInfo CASL_Execute;
        public const int BAT_MANUF_SIGNATURE_BYTE1 = 0x2d;
        public const int BAT_MANUF_SIGNATURE_BYTE2 = 0x41;
        public const byte BAT_CTLABEL_SIGNATURE_BYTE1 = 0;
        public const byte BAT_CTLABEL_SIGNATURE_BYTE2 = 1;
        /// <summary>
        /// The first string is the second and third joined by an equals sign.
        /// </summary>
        public const string ANTI_COUNTERFEIT_BATTERY_STRING_1 = "HRDWFEATS=NONHPBATDET:1";
        public const string ANTI_COUNTERFEIT_BATTERY_STRING_2 = "HRDWFEATS";
        public const string ANTI_COUNTERFEIT_BATTERY_STRING_3 = "NONHPBATDET:1";

        const int HP_SYSTEM_ID_CASHMEREQ = 0x8E91;
        const int HP_SYSTEM_ID_DIVINITY = 0x8E06;
        const int HP_SYSTEM_ID_ANDAZ = 0x8CBE;
        const int HP_SYSTEM_ID_ANDAZ_DF = 0x8CCF;
        const int HP_SYSTEM_ID_DOLCELATTE = 0x8F2B;
        

        /// <summary>
        /// These native entry points are resolved when first called; CharSet.Unicode marshals the
        /// string arguments as UTF-16. ValidateSupportDlls checks the signatures of both DLL files,
        /// and since a DLL is mapped only on its first call, that check can run before any of these
        /// entry points is used.
        /// </summary>
        [DllImport("HpBwcDecode.dll", CharSet = CharSet.Unicode)]
        public static extern ushort SysDiagsBatteryGetCalibrationType(string Manufacturer, string SystemID);

        [DllImport("HpBwcDecode.dll", CharSet = CharSet.Unicode)]
        public static extern ushort SysDiagsBatteryGetWarrantyLength(string Manufacturer);

        [DllImport("HpBwcDecode.dll", CharSet = CharSet.Unicode)]
        public static extern ushort SysDiagsBatteryGetDesignCycleCount(string Manufacturer);
        /// <summary>
        /// Takes a battery snapshot, the AC state, a capacity and condition flags plus the battery
        /// count, and returns a 16-bit result; the charge-test variant below takes the same inputs
        /// without the low-voltage and low-temperature flags.
        /// </summary>
        [DllImport("HpBLogic.dll", CharSet = CharSet.Unicode)]
        public static extern ushort HpBatteryFunctionalTestLogic(BatteryInfo BattInfo, bool ACPowerOn, ushort ChargeCapacity, bool ChargeTest, bool BatteryCharge, bool TempCharge, bool DeepDischarge, bool FullCharge, bool LowVoltageDisable, bool BatteryLowTemp, ushort BatteryCount);

        [DllImport("HpBLogic.dll", CharSet = CharSet.Unicode)]
        public static extern ushort HpBatteryChargeTestLogic(BatteryInfo BattInfo, bool ACPowerOn, ushort ChargeCapacity, bool ChargeTest, bool BatteryCharge, bool TempCharge, bool DeepDischarge, bool FullCharge, ushort BatteryCount);

        [DllImport("HpBLogic.dll", CharSet = CharSet.Unicode)]
        public static extern byte CheckBogusBatteryDesignVoltage(ushort BatteryIndex);

        string BatteryTestVersion;
        XmlDocument[] TestBatteryXmlData;
        bool ChargeTest_Init;
        /// <summary>
        /// Charge-test settings filled from the matching switches in ParseCommandLineOptions; a
        /// switch that is not given leaves its field at 0, or false for ChargeTest_Init.
        /// ChargeTest_LowerParkValue is read from -lowerparklevel=, which the usage text does not
        /// list.
        /// </summary>
        uint ChargeTest_CycleCount;
        uint ChargeTest_ChargeTimeout;
        uint ChargeTest_UpperChargeLevel;
        uint ChargeTest_LowerChargeLevel;
        uint ChargeTest_UpperParkValue;
        uint ChargeTest_LowerParkValue;
        uint ChargeTest_FullChargeReset;
        uint ChargeTest_LogFrequency;
        uint ChargeTest_FailFullChargeCapacity;
        uint ChargeTest_FailCycleCount;
        /// <summary>
        /// Static so that helpers outside this instance can read it; it gates both console and file
        /// debug output.
        /// </summary>
        public static bool DebugMode = false;
        public static bool DisableSmartChargeStatus = false;
        /// <summary>
        /// Turned on either by the registry value read in ParseCommandLineOptions or by -testmode;
        /// nothing in this class turns it off again.
        /// </summary>
        public static bool TestModeInput = false;
        /// <summary>
        /// Sizes the buffer from the stream length, cast to int, and fills it with a single Read
        /// call. ValidateFileIsSignedByHP hands these bytes to X509Certificate2.Import.
        /// </summary>
        internal static byte[] ReadFile(string fileName)
        {
            // Open file for reading
            FileStream fileStream = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            int _FileSize = (int)fileStream.Length;

            // Allocate memory space for the file
            byte[] _Buffer = new byte[_FileSize];

            // Read the file into the byte buffer
            _FileSize = fileStream.Read(_Buffer, 0, _FileSize);
            fileStream.Close();

            return _Buffer;
        }
        public bool GetTestModeInput()
        {
            return TestModeInput;
        }
        /// <summary>
        /// WriteDebugLogs checks DebugMode again itself, so the outer check only saves the two
        /// calls when debugging is off.
        /// </summary>
        void SreenNLogOutput(String Message)
        {
            if (DebugMode)
            {
                DebugPrint(Message);
                WriteDebugLogs(Message);

            }
        }
        void DebugPrint(String Message)
        {
            if (DebugMode)
            {
                Console.WriteLine(Message);
            }
        }
        /// <summary>
        /// Appends one timestamped line per call, opening and closing the file each time so nothing
        /// stays buffered if the process exits.
        /// </summary>
        public void WriteDebugLogs(String Message)
        {
            System.IO.FileStream LogFileStream;

            // Relative path, so it resolves against the current working directory rather than the
            // executable folder; the Debug folder must already exist, otherwise opening the stream
            // throws and the catch turns file logging off for the rest of the run.
            string LogPath = ".\\Debug\\Debug.log";

            if (AccessDenied || DebugMode == false)
            {
                return;
            }
            try
            {
                if (File.Exists(LogPath))
                {
                    LogFileStream = new FileStream(LogPath, System.IO.FileMode.Append, System.IO.FileAccess.Write);
                }
                else
                {
                    LogFileStream = new FileStream(LogPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                }
                StreamWriter LogWriter = new StreamWriter(LogFileStream);
                // The time part uses hyphens as well, as in 14-05-09, so a logged line carries no
                // colons in its timestamp.
                LogWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + Message);

                // Closing the writer flushes the buffered line into the stream before the stream
                // itself is closed.
                LogWriter.Close();
                LogFileStream.Close();
            }
            catch (Exception uaEx)
            {
                Console.WriteLine(uaEx.Message);
                AccessDenied = true;
            }
        }
        // get wrapper for casl command a string 
        private enReturnCode CaslCommandGetWrapper(string bstrCommandName,
                                                   out object pVarOut)
        {
            // Returns e_OK with the CASL value in pVarOut, or another code with pVarOut set to
            // null; no exception leaves this method.
            try
            {
                // The null second slot stands for the out parameter; reflection copies the by-ref
                // result back into this array after Invoke, which is why the value is read from
                // the array and not from Invoke's return.
                object[] Parameters = new object[] { bstrCommandName, null };
                // call the dll function via its member variable CASL_Get
                CASL_Get.Invoke(CASL_ClassObject, Parameters);
                // the second argument (pVarOut) receives the output from CASL_Get
                pVarOut = Parameters[1];
                return enReturnCode.e_OK;
            }
            catch (Exception ex)
            {
                pVarOut = null;
                // return the exception we created in .NET, if the CASL_Get function in
                // C++ returned a NULL pointer something went badly wrong
                if (ex is TargetInvocationException)
                {
                    // An exception thrown inside the invoked method arrives wrapped in
                    // TargetInvocationException. Its HResult with the sign bit cleared becomes the
                    // return code, so for example 0x80004005 turns into 0x00004005, and it only
                    // equals a named code when the enum has a member with that value. This path
                    // returns without logging.
                    return (enReturnCode)((ex.InnerException.HResult) & 0x7FFFFFFF);
                }
                // Reached for failures of the call itself, such as a null MethodInfo or an
                // argument mismatch; unlike the Set and Execute wrappers, this one prints to the
                // console but does not write the log file.
                DebugPrint("CaslCommandGetWrapper threw an Exception: " + ex.Message);
                if (ex is OutOfMemoryException)
                {
                    return enReturnCode.e_OUT_OF_MEMORY;
                }
                else
                {
                    return enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
        }

        // invoke set wrapper for casl command 
        private enReturnCode CaslCommandSetWrapper(string bstrCommandName,
                                                   object var)
        {
            // Uses the same error mapping as the Get wrapper, but nothing is read back, so e_OK
            // only means the invoked method returned without throwing.
            try
            {
                // Both slots carry inputs; any value the invoked method writes back into the array
                // is ignored.
                object[] Parameters = new object[] { bstrCommandName, var };
                // call the dll function via its member variable CASL_Set
                CASL_Set.Invoke(CASL_ClassObject, Parameters);
                // no MethodInfo for the second argument of a Set function
                return enReturnCode.e_OK;
            }
            catch (Exception ex)
            {
                // return the exception we created in .NET, if the CASL_Set function in
                // C++ returned a NULL pointer something went badly wrong
                if (ex is TargetInvocationException)
                {
                    return (enReturnCode)((ex.InnerException.HResult) & 0x7FFFFFFF);
                }
                DebugPrint("CaslCommandSetWrapper threw an Exception: " + ex.Message);
                WriteDebugLogs("CaslCommandSetWrapper threw an Exception: " + ex.Message);
                if (ex is OutOfMemoryException)
                {
                    return enReturnCode.e_OUT_OF_MEMORY;
                }
                else
                {
                    return enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
        }

        private enReturnCode CaslCommandExecuteWrapper(string CommandName,
                                                       object var,
                                                       out object pVar)
        {
            try
            {
                // Three slots: the command name, the input value and a null slot the invoked
                // method fills as its out parameter. GetBatteryInfo passes the battery index here,
                // boxed as a byte.
                object[] Parameters = new object[] { CommandName, var, null };
                CASL_Execute.Invoke(CASL_ClassObject, Parameters);
                // the third argument (pVar) receives the output from CASL_Execute
                pVar = Parameters[2];
                return enReturnCode.e_OK;
            }
            catch (Exception ex)
            {
                pVar = null;
                // return the exception we created in .NET, if the CASL_Execute 
                // function in C++ returned a NULL pointer something went badly wrong
                if (ex is TargetInvocationException)
                {
                    return (enReturnCode)((ex.InnerException.HResult) & 0x7FFFFFFF);
                }
                DebugPrint("CaslCommandExecuteWrapper threw an Exception: " + ex.Message);
                WriteDebugLogs("CaslCommandExecuteWrapper threw an Exception: " + ex.Message);
                if (ex is OutOfMemoryException)
                {
                    return enReturnCode.e_OUT_OF_MEMORY;
                }
                else
                {
                    return enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
        }
        /// <summary>
        /// Accepts a path only when its extension matches, its full path lies below the application
        /// base directory, and its parent folder already exists; any exception while parsing the
        /// path gives false.
        /// </summary>
        private static bool IsValidLogPath(string pathToCheck, string expectedExtension)
        {
            try
            {
                // Path.GetExtension includes the leading dot, so expectedExtension must include it
                // too: report.LOG passes with .log but fails with log. Both sides are lowercased
                // before comparing.
                if (!Path.HasExtension(pathToCheck) || Path.GetExtension(pathToCheck).ToLower() != expectedExtension.ToLower())
                {
                    Console.WriteLine("Extension name " + expectedExtension + " is incorrect!");
                    return false;
                }

                // GetFullPath resolves a relative path against the working directory and collapses
                // .. segments before the prefix test, so ..\x.log ends up outside the base
                // directory and is rejected.
                var fullPath = Path.GetFullPath(pathToCheck);
                var appDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);

                // Ensure it's under the current application directory
                if (!fullPath.StartsWith(appDir, StringComparison.OrdinalIgnoreCase) || string.Equals(fullPath, appDir, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("Path is not under application directory.");
                    return false;
                }

                var directory = Path.GetDirectoryName(fullPath);
                if (!Directory.Exists(directory))
                {
                    Console.WriteLine("Directory does not exist.");
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Walks the arguments once, setting flags and charge-test numbers on this instance, then
        /// logs the command line and prints one start banner. It returns true whenever it returns;
        /// -? exits the process, and a malformed number makes Convert throw out of this method.
        /// </summary>
        bool ParseCommandLineOptions(string[] args)
        {
            string ArgString = null;
            string ProcessName = Process.GetCurrentProcess().ProcessName.ToString();
            bool DefaultTest = false;
            // Registry.GetValue returns null when the key or value is absent, which leaves
            // TestModeInput unchanged; the value on, in any letter case, turns test mode on before
            // any argument is looked at.
            string TestInput = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\MellaDor\HPBRCU\", "TestMode", null);
            if (TestInput != null && TestInput.ToLower() == "on")
            {
                TestModeInput = true;
            }

            // Under this process name only -? and -batteryindex= take effect; every other
            // argument, -debug included, is only appended to ArgString by the continue below.
            if (Process.GetCurrentProcess().ProcessName.Equals("HpBatteryCheck"))
            {
                DefaultTest = true;
            }

            // Switches are matched case-insensitively, and each argument is tested against every
            // switch, so a switch given twice keeps the value of its last occurrence.
            foreach (string arg in args)
            {
                if (arg.ToLower().Equals("-?"))
                {
                    Console.WriteLine("Usage: " + ProcessName + " [options]");
                    if (DefaultTest)
                    {
                        Console.WriteLine("   -debug              Enable debug output");
                        Console.WriteLine("   -batteryindex=<#>   Select Battery Index to test (0-based)");
                        Environment.Exit(0);
                    }
                    else
                    {
                        Console.WriteLine("   -debug              Enable debug output");
                        Console.WriteLine("   -dumpXML            Dump raw XML data for batteries");
                        Console.WriteLine("   -x=<directory>      Specify the directory to dump raw XML data");
                        Console.WriteLine("   -testmode           retrieves Battery CT test value from CTLabelTestData.xml");
                        Console.WriteLine("   -subtest=<test>     Select \"StateTest\" (default), \"ChargeTest\" , \"ACAdapter\" or \"Calibration\"");
                        Console.WriteLine("   -powersource        Enable Power Source test, which contains StateTest, ChargeTest and ACAdapter test");
                        Console.WriteLine("   -batteryindex=<#>   Select Battery Index to test (0-based)");
                        Console.WriteLine("   ");
                        Console.WriteLine("  Charge Test Options");
                        Console.WriteLine("   -initcharge=<true/false>     Restart from beginning True (default) or False");
                        Console.WriteLine("   -cycles=<#>                  Number of charge cycles to execute");
                        Console.WriteLine("   -chargetimeout=<#>           Charge Timeout Failure in seconds");
                        Console.WriteLine("   -upperchargelevel=<#>        Upper Charge Level Percentage");
                        Console.WriteLine("   -lowerchargelevel=<#>        Lower Charge Level Percentage");
                        Console.WriteLine("   -upperparklevel=<#>          Upper Park Level Percentage");
                        Console.WriteLine("   -fullchargereset=<#>         Full Charge Reset Percentage");
                        Console.WriteLine("   -logfrequency=<#>            Battery Charge Data Log Frequency in seconds");
                        Console.WriteLine("   -failfullchargecapacity=<#>  Fail Full Charge Capacity Level");
                        Console.WriteLine("   -failcyclecount=<#>          Fail Cycle Count Level");
                        Console.WriteLine("   -disableSmartCharge          Deactive Smart Chage");
                    }
                    Environment.Exit(0);
                }

                // The prefix is 14 characters long, so the value starts at index 14:
                // -batteryindex=2 gives 2. The length check makes sure a value character exists
                // before Substring(14, 1) looks for an opening quote, which is then skipped.
                if (arg.ToLower().StartsWith("-batteryindex=") && arg.Length > 14)
                {
                    if (arg.Substring(14, 1) == "\"")
                    {
                        User_Select_BatteryIndex = Convert.ToByte(arg.Substring(15));
                    }
                    else
                    {
                        User_Select_BatteryIndex = Convert.ToByte(arg.Substring(14));
                    }
                    DebugPrint("Battery Test Battery Index: " + User_Select_BatteryIndex);
                }

                // Stops here so that in this mode none of the switches below are ever applied.
                if (DefaultTest)
                {
                    ArgString += arg + " ";
                    continue;
                }

                if (arg.ToLower().StartsWith("-dumpxml"))
                {
                    DumpXML = true;
                }

                if (arg.ToLower().StartsWith("-x="))
                {
                    // The directory is cut from the lowercased argument, so its letters reach
                    // XMLDirectory in lower case.
                    XMLDirectory = arg.ToLower().Substring(3);
                }

                // Both the bare and the double-quoted forms are matched exactly; a subtest name
                // with any other spelling sets no flag.
                if (arg.ToLower().Equals("-subtest=chargetest") || arg.ToLower().Equals("-subtest=\"chargetest\""))
                {
                    ChargeTest = true;
                }

                if (arg.ToLower().Equals("-subtest=statetest") || arg.ToLower().Equals("-subtest=\"statetest\""))
                {
                    StateTest = true;
                }

                if (arg.ToLower().Equals("-subtest=acadapter") || arg.ToLower().Equals("-subtest=\"acadapter\""))
                {
                    ACAdapterTest = true;
                }
                if (arg.ToLower().Equals("-subtest=calibration") || arg.ToLower().Equals("-subtest=\"calibration\""))
                {
                    CalibrationTest = true;
                }

                // Only -powersource and the quoted -subtest="powersource" are matched; the
                // unquoted -subtest=powersource sets nothing.
                if (arg.ToLower().Equals("-powersource") || arg.ToLower().Equals("-subtest=\"powersource\""))
                {
                    PowerSourceTest = true;
                }

                if (arg.ToLower().Equals("-debug"))
                {
                    DebugMode = true;
                }

                if (arg.ToLower().Equals("-disablesmartcharge"))
                {
                    DisableSmartChargeStatus = true;
                }

                if (arg.ToLower().Equals("-testmode"))
                {
                    TestModeInput = true;
                }
                //-----------------------------------
                //Charge Test
                //----------------------
                if (arg.ToLower().Equals("-initcharge=true") || arg.ToLower().Equals("-initcharge=\"true\""))
                {
                    ChargeTest_Init = true;
                    DebugPrint("Charge Test: Init");
                }

                if (arg.ToLower().Equals("-initcharge=false") || arg.ToLower().Equals("-initcharge=\"false\""))
                {
                    ChargeTest_Init = false;
                    DebugPrint("Charge Test: Resuming Test");
                }

                // Each numeric switch reads its value at the length of its prefix: -cycles= has 8
                // characters, so -cycles=5 gives Substring(8) = 5. These switches have no length
                // check, so an empty value such as -cycles= makes Substring(8, 1) throw
                // ArgumentOutOfRangeException.
                if (arg.ToLower().StartsWith("-cycles="))
                {
                    if (arg.Substring(8, 1) == "\"")
                    {
                        ChargeTest_CycleCount = Convert.ToUInt32(arg.Substring(9));
                    }
                    else
                    {
                        ChargeTest_CycleCount = Convert.ToUInt32(arg.Substring(8));
                    }
                    DebugPrint("Charge Test Cycle Count: " + ChargeTest_CycleCount);
                }

                if (arg.ToLower().StartsWith("-chargetimeout="))
                {
                    if (arg.Substring(15, 1) == "\"")
                    {
                        ChargeTest_ChargeTimeout = Convert.ToUInt32(arg.Substring(16));
                    }
                    else
                    {
                        ChargeTest_ChargeTimeout = Convert.ToUInt32(arg.Substring(15));
                    }
                    DebugPrint("Charge Test Charge Timeout: " + ChargeTest_ChargeTimeout);
                }

                if (arg.ToLower().StartsWith("-upperchargelevel="))
                {
                    if (arg.Substring(18, 1) == "\"")
                    {
                        ChargeTest_UpperChargeLevel = Convert.ToUInt32(arg.Substring(19));
                    }
                    else
                    {
                        ChargeTest_UpperChargeLevel = Convert.ToUInt32(arg.Substring(18));
                    }
                    DebugPrint("Charge Test Upper Charge Level: " + ChargeTest_UpperChargeLevel);
                }

                if (arg.ToLower().StartsWith("-lowerchargelevel="))
                {
                    if (arg.Substring(18, 1) == "\"")
                    {
                        ChargeTest_LowerChargeLevel = Convert.ToUInt32(arg.Substring(19));
                    }
                    else
                    {
                        ChargeTest_LowerChargeLevel = Convert.ToUInt32(arg.Substring(18));
                    }
                    DebugPrint("Charge Test Lower Charge Level: " + ChargeTest_LowerChargeLevel);
                }

                if (arg.ToLower().StartsWith("-upperparklevel="))
                {
                    if (arg.Substring(16, 1) == "\"")
                    {
                        ChargeTest_UpperParkValue = Convert.ToUInt32(arg.Substring(17));
                    }
                    else
                    {
                        ChargeTest_UpperParkValue = Convert.ToUInt32(arg.Substring(16));
                    }
                    DebugPrint("Charge Test Upper Park Level: " + ChargeTest_UpperParkValue);
                }

                if (arg.ToLower().StartsWith("-lowerparklevel="))
                {
                    if (arg.Substring(16, 1) == "\"")
                    {
                        ChargeTest_LowerParkValue = Convert.ToUInt32(arg.Substring(17));
                    }
                    else
                    {
                        ChargeTest_LowerParkValue = Convert.ToUInt32(arg.Substring(16));
                    }
                    DebugPrint("Charge Test Lower Park Level: " + ChargeTest_LowerParkValue);
                }

                if (arg.ToLower().StartsWith("-fullchargereset="))
                {
                    if (arg.Substring(17, 1) == "\"")
                    {
                        ChargeTest_FullChargeReset = Convert.ToUInt32(arg.Substring(18));
                    }
                    else
                    {
                        ChargeTest_FullChargeReset = Convert.ToUInt32(arg.Substring(17));
                    }
                    DebugPrint("Charge Test Full Charge Reset: " + ChargeTest_FullChargeReset);
                }

                if (arg.ToLower().StartsWith("-logfrequency="))
                {
                    if (arg.Substring(14, 1) == "\"")
                    {
                        ChargeTest_LogFrequency = Convert.ToUInt32(arg.Substring(15));
                    }
                    else
                    {
                        ChargeTest_LogFrequency = Convert.ToUInt32(arg.Substring(14));
                    }
                    DebugPrint("Charge Test Log Frequency: " + ChargeTest_LogFrequency);
                }

                if (arg.ToLower().StartsWith("-failfullchargecapacity="))
                {
                    if (arg.Substring(24, 1) == "\"")
                    {
                        ChargeTest_FailFullChargeCapacity = Convert.ToUInt32(arg.Substring(25));
                    }
                    else
                    {
                        ChargeTest_FailFullChargeCapacity = Convert.ToUInt32(arg.Substring(24));
                    }
                    DebugPrint("Charge Test Fail Full Charge Capacity: " + ChargeTest_FailFullChargeCapacity);
                }

                if (arg.ToLower().StartsWith("-failcyclecount="))
                {
                    if (arg.Substring(16, 1) == "\"")
                    {
                        ChargeTest_FailCycleCount = Convert.ToUInt32(arg.Substring(17));
                    }
                    else
                    {
                        ChargeTest_FailCycleCount = Convert.ToUInt32(arg.Substring(16));
                    }
                    DebugPrint("Charge Test Fail Cycle Count: " + ChargeTest_FailCycleCount);
                }

                // Every argument that reaches this point is recorded, matched or not, with a
                // trailing space after each.
                ArgString += arg + " ";
            }


            WriteDebugLogs($"--------------------------------------");
            WriteDebugLogs($"{ProcessName}： {BatteryTestVersion}");
            WriteDebugLogs($"Load options: {ProcessName}.exe { ArgString}");

            // With no explicit sub-test the state test is the default; -powersource alone
            // therefore still sets StateTest.
            if (!ChargeTest && !ACAdapterTest && !CalibrationTest)
            {
                StateTest = true;
            }

            // Only one banner is printed, in this priority: power source, then AC adapter, then
            // calibration; a charge test alone falls through to the generic banner.
            if (PowerSourceTest)
            {
                DebugPrint("Power Source Test Started");
                WriteDebugLogs("Power Source Test Started");
            }
            else if (ACAdapterTest)
            {
                DebugPrint("AC Adapter Test Started");
                WriteDebugLogs("AC Adapter Test Started");
            }
            else if (CalibrationTest)
            {
                DebugPrint("Battery Calibration Test Started");
                WriteDebugLogs("Battery Calibration Test Started");
            }
            else
            {
                DebugPrint("Battery Test Started");
                WriteDebugLogs("Battery Test Started");
            }

            return true;
        }

        //Retrieve System ID
        public string GetSystemID()
        {
            // Returns the Product property of the first Win32_BaseBoard instance that has one, or
            // null when no instance does.
            ManagementObjectSearcher systemBoard = new ManagementObjectSearcher("Select * from Win32_BaseBoard");

            foreach (var info in systemBoard.Get())
            {
                PropertyDataCollection props = info.Properties;
                if (props["Product"].Value != null)
                {
                    return props["Product"].Value.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Imports the signer certificate from the file's own bytes and accepts the file only when
        /// the certificate's simple name equals the fixed name below exactly, case-sensitive; any
        /// exception during import or lookup gives false.
        /// </summary>
        bool ValidateFileIsSignedByHP(String SignedFile)
        {
            try
            {
                X509Certificate2 CertData = new X509Certificate2();
                // The default NA can never equal the expected name, so a subject without a CN=
                // part fails the comparison.
                string SubjectData = "NA";
                CertData.Import(ReadFile(SignedFile));
                string SearchValue = "CN=";
                string Subject = CertData.Subject.ToString();
                int indexV = Subject.IndexOf(SearchValue);
                if (indexV != -1)
                {
                    // The whole common name is taken and compared below.
                    SubjectData = CertData.GetNameInfo(X509NameType.SimpleName, false);
                }
                if (CertData != null)
                {
                    if (SubjectData.Equals("HP Inc."))
                    {
                        DebugPrint("File " + SignedFile + " is signed by HP!");
                        return true;
                    }
                    else
                    {
                        DebugPrint("File " + SignedFile + " is NOT signed by HP!");
                    }
                }
                else
                {
                    DebugPrint("File " + SignedFile + " is NOT digitally signed!");
                }
            }
            catch
            {
                DebugPrint("File " + SignedFile + " is NOT digitally signed!");
                WriteDebugLogs("File " + SignedFile + " is NOT digitally signed!");
            }
            return false;
        }

        // Validate digital signature of the decryption DLL
        bool ValidateSupportDlls()
        {
            // Both DLLs are looked up in the folder of the executing assembly. Each must pass the
            // embedded-signature check and then the subject-name check; the || short-circuits, so
            // the name check runs only after the signature check passed.
            string AppDataPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            if ((!DigitalSignatureVerification.VerifyEmbeddedSignature(AppDataPath + "\\" + "HpBwcDecode.dll")) || (!ValidateFileIsSignedByHP(AppDataPath + "\\" + "HpBwcDecode.dll")))
            {
                return false;
            }
            if ((!DigitalSignatureVerification.VerifyEmbeddedSignature(AppDataPath + "\\" + "HpBLogic.dll")) || (!ValidateFileIsSignedByHP(AppDataPath + "\\" + "HpBLogic.dll")))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only Offline counts as no AC power; Online and Unknown both return true.
        /// </summary>
        bool GetACPowerStatus()
        {
            if (TestMode == true)
            {
                return TestACStatus;
            }

            if (SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Reads two CASL properties and logs each value, stopping at the first read that fails.
        /// </summary>
        bool GetCASLVersionInfo()
        {
            enReturnCode Result;
            object VarOut;

            Result = CaslCommandGetWrapper("Casl.Version", out VarOut);
            if (Result != enReturnCode.e_OK)
            {
                DebugPrint("Get(Casl.Version) Failed with code " + Result);
                WriteDebugLogs("Get(Casl.Version) Failed with code " + Result);
                return false;
            }
            // A successful Get with a null value would throw here, since ToString is called
            // without a check.
            String CaslVersion = VarOut.ToString();
            DebugPrint("CASL Version: " + CaslVersion);
            WriteDebugLogs("CASL Version: " + CaslVersion);

            Result = CaslCommandGetWrapper("Casl.FileVersion", out VarOut);
            if (Result != enReturnCode.e_OK)
            {
                DebugPrint("Get(Casl.FileVersion) Failed with code " + Result);
                WriteDebugLogs("Get(Casl.FileVersion) Failed with code " + Result);
                return false;
            }
            String foo1 = VarOut.ToString();
            DebugPrint("CASL File Version: " + foo1);
            WriteDebugLogs("CASL File Version: " + foo1);
            return true;
        }

        /// <summary>
        /// Writes the raw status into ACAdapterStatus before interpreting it, so the caller sees
        /// the value even when false is returned; when the Get itself fails, false is returned and
        /// the ref value is left as it was.
        /// </summary>
        bool GetSmartAdapterStatus(ref UInt32 ACAdapterStatus)
        {
            enReturnCode Result;
            object VarOut;

            Result = CaslCommandGetWrapper("SmartAdapter.Status", out VarOut);
            if (Result != enReturnCode.e_OK)
            {
                DebugPrint("Get(SmartAdapter.Status) Failed with code " + Result);
                WriteDebugLogs("Get(SmartAdapter.Status) Failed with code " + Result);
                return false;
            }

            // Convert.ToUInt32 turns a null value into 0, which the switch below treats as a pass.
            ACAdapterStatus = Convert.ToUInt32(VarOut);
            DebugPrint("Smart Adapter Status : " + ACAdapterStatus);
            WriteDebugLogs("Smart Adapter Status : " + ACAdapterStatus);

            // Only 2, 3 and 4 return false; 0, 1, 5 and every other value return true.
            switch (ACAdapterStatus)
            {
                case 1:
                    return true;
                case 2:
                case 3:
                case 4:
                    return false;
                case 0:
                case 5:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Counts Plug and Play devices whose DeviceID contains PNP0C0A, so two matching entries
        /// give 2.
        /// </summary>
        uint GetSupportedBatteryCount()
        {
            int BattCount = 0;
            ManagementObjectSearcher pnpEntities = new ManagementObjectSearcher("Select * from Win32_PnPEntity");
            ManagementObjectCollection info = pnpEntities.Get();
            // The WMI query above has already been created and run, so test mode still enumerates
            // devices before returning the fixed 2.
            if (TestMode == true)
            {
                return 2;
            }
            foreach (var mo in info)
            {
                PropertyDataCollection props = mo.Properties;
                if (props["DeviceID"].Value != null)
                {
                    if (props["DeviceID"].Value.ToString().Contains("PNP0C0A"))
                    {
                        BattCount++;
                    }
                }
            }
            return (uint)BattCount;

        }
        
        

        /// <summary>
        /// Returns 0 with the battery data in DataOut, or a nonzero code with DataOut left null,
        /// because the Execute wrapper nulls its output on every failure.
        /// </summary>
        uint GetBatteryInfo(byte BatteryIndex, out object DataOut)
        {
            DataOut = null;
            // Indices 0 to 2 map to the matching TestBatteryXmlData entry and yield that
            // document's InnerXml as a string; a missing entry or any higher index gives 147, the
            // same code as an invalid signature.
            if (TestMode == true)
            {
                if (BatteryIndex == 0 && TestBatteryXmlData[0] != null)
                {
                    DataOut = TestBatteryXmlData[0].InnerXml;
                    return 0;
                }
                else if (BatteryIndex == 1 && TestBatteryXmlData[1] != null)
                {
                    DataOut = TestBatteryXmlData[1].InnerXml;
                    return 0;
                }
                else if (BatteryIndex == 2 && TestBatteryXmlData[2] != null)
                {
                    DataOut = TestBatteryXmlData[2].InnerXml;
                    return 0;
                }
                else
                {
                    // Battery XML File NOT Found
                    return 147;
                }
            }

            // Several enReturnCode values collapse into one result: both battery-absent codes give
            // 96, busy gives 146, not communicating gives 145, and invalid signature or any
            // unlisted code gives 147.
            enReturnCode Result = CaslCommandExecuteWrapper("Battery.Info", BatteryIndex, out DataOut);
            if (Result == enReturnCode.e_OK)
            {
                return 0;
            }
            else if (Result == enReturnCode.e_INVALID_HP_SIGNATURE)
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed due to Invalid HP Signature.");
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed due to Invalid HP Signature.");
                return 147;
            }
            else if (Result == enReturnCode.e_BIOS_INVALID_COMMAND_PARAM)
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x6) - No Battery Present.");
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x6) - No Battery Present.");
                return 96;
            }
            else if (Result == enReturnCode.e_BIOS_BATTERY_NOT_PRESENT)
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x34) - No Battery Present.");
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x34) - No Battery Present.");
                return 96;
            }
            else if (Result == enReturnCode.e_BIOS_BATTERY_CONTROLLER_OPERATION_IN_PROGRESS)
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x36) - Battery Busy.");
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x36) - Battery Busy.");
                return 146;
            }
            else if (Result == enReturnCode.e_BIOS_BATTERY_NOT_COMMUNICATING)
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x37) - Battery Not Communicating.");
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x37) - Battery Not Communicating.");
                return 145;
            }
            else
            {
                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Call Failed: " + Result);
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Call Failed: " + Result);
                return 147;
            }
        }
    }
}
