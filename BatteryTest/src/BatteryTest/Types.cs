using System.Runtime.InteropServices;

namespace BatteryTest
{
    /// <summary>
    /// The battery values handed to HpBLogic.dll, one 16-bit field each, in the order the DLL reads
    /// them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BatteryInfo
    {
        public ushort CellVoltage1;
        public ushort CellVoltage2;
        public ushort CellVoltage3;
        public ushort CellVoltage4;
        public ushort Current;
        public ushort CycleCount;
        public ushort DesignCapacity;
        public ushort DesignVoltage;
        public ushort FullChargeCapacity;
        public ushort MaxError;
        public ushort StatusWord;
        public ushort Temperature;
        public ushort Voltage;
    }

    /// <summary>
    /// What the test learns and decides about one battery.
    /// </summary>
    public struct BatteryData
    {
        public string Manufacturer;
        public string SerialNumber;
        public string CTLabel;
        public ushort RemainingCapacity;
        public uint TestResult;
        public uint BatteryIndividualLogicStateResult;
        public uint BatteryIndividualChargeStateResult;
        public string AdaptiveBatteryExtender;
        public ushort WarrantyLength;
        public ushort CalibrationType;
        public ushort DesignCycleCount;
        public bool TempAlarm;
        public bool ChargeTempOk;
        public bool BatteryCharge;
        public bool FullChargeStatus;
        public ushort ChargeCapacity;
        public bool FullCharge;
        public bool DeepDischarge;
        public bool LowVoltageDisable;
        public bool ChargeTest;
        public BAT_CHARGE_TEST_HELP_MESSAGE BattMsgToDisplay;

        /// <summary>
        /// A battery is present once its data has been read from the firmware.
        /// </summary>
        public bool Present
        {
            get { return Manufacturer != null; }
        }
    }

    /// <summary>
    /// The input of a charge control command: the selected battery in the low byte and the
    /// command in the next one.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct ChargeCommand
    {
        [FieldOffset(0)] public uint Input;
        [FieldOffset(0)] public byte SelectedBattery;
        [FieldOffset(1)] public byte Command;
    }

    /// <summary>
    /// CASL result codes: an HRESULT with its sign bit cleared. The BIOS codes are 0x100 plus the
    /// BIOS return code.
    /// </summary>
    public enum enReturnCode : uint
    {
        e_OK = 0,
        e_NOT_SUPPORTED = 1,
        e_INVALID_PARAMETER = 2,
        e_OUT_OF_MEMORY = 3,
        e_GENERAL_EXCEPTION = 4,
        e_INVALID_HP_SIGNATURE = 5,
        e_BIOS_INVALID_COMMAND_PARAM = 0x106,
        e_BIOS_BATTERY_NOT_PRESENT = 0x134,
        e_BIOS_BATTERY_CONTROLLER_OPERATION_IN_PROGRESS = 0x136,
        e_BIOS_BATTERY_NOT_COMMUNICATING = 0x137,
    }

    public enum ChargeControlSupport
    {
        Unknown,
        Supported,
        NotSupported,
        Failed,
    }

    /// <summary>
    /// The charge control command values; the status read back holds the same value per battery.
    /// </summary>
    public enum ChargeControl : byte
    {
        Normal = 0,
        ForcedCharge = 1,
        ForcedDischarge = 2,
    }

    public enum ChargeTestStates
    {
        InitState,
        ChargingState,
        DischargingState,
        ParkingState,
    }

    public enum HP_SMBIOS_FAMILY
    {
        HP_FAMILY_UNKNOWN,
        HP_FAMILY_BUSINESS_NB,
        HP_FAMILY_CONSUMER_NB,
        HP_FAMILY_MOBILE_THINCLIENT,
        HP_FAMILY_MAX,
    }

    public enum SmartChargeStatus
    {
        FALSE,
        TRUE,
    }

    public enum BAT_HEALTH_MAN_OPTIONS
    {
        BAT_UNKNOWN,
        BAT_MAX_HEALTH,
        BAT_HP_MAN,
        BAT_MAX_DUR,
        BAT_MIN_HEALTH,
    }

    public enum BAT_CHARGE_TEST_HELP_MESSAGE
    {
        BAT_CHARGE_TEST_HELP_MSG_NONE,
        BAT_CHARGE_TEST_HELP_MSG_AC_POWER_ON,
        BAT_CHARGE_TEST_HELP_MSG_BATTERY_CHARGE,
        BAT_CHARGE_TEST_HELP_MSG_CHARGE_TEMP,
        BAT_CHARGE_TEST_HELP_MSG_FULL_CHARGE_STATUS,
        BAT_CHARGE_TEST_HELP_MSG_CLOSE_FULL_CHARGE,
        BAT_CHARGE_TEST_HELP_MSG_ADAPTER_OK,
        BAT_CHARGE_TEST_HELP_MSG_DEEP_DISHARGE,
        BAT_CHARGE_TEST_HELP_MSG_HEALTH_CARE,
    }

    /// <summary>
    /// 99 addresses the charger rather than a battery.
    /// </summary>
    public enum BatteryControllerSelect
    {
        PRIMARY_BATT_CONTROLLER = 0,
        SEC_BATT_CONTROLLER = 1,
        TERTIARY_BATT_CONTROLLER = 2,
        CHARGER_CONTROLLER = 99,
    }

    public enum BatteryNumber
    {
        PRIMARY_BATTERY_INDEX = 0,
        SEC_BATTERY_INDEX = 1,
        TERT_BATTERY_INDEX = 2,
    }

    /// <summary>
    /// Result codes written to the XML report, read by the caller of BatteryTest.exe.
    /// </summary>
    public enum BatteryTestResult : byte
    {
        HP_BATTERY_PASS = 0x00,
        HP_BATTERY_NOT_PRESENT = 0x60,
        HP_BATTERY_GENERAL_FAILURE = 0x93,
        HP_BATTERY_BIOS_FAILURE = 0x95,
        BYPASS_BATT = 0xFF,
    }

    /// <summary>
    /// The exit codes of BatteryTest.exe.
    /// </summary>
    public enum BatteryTestErrorCodes
    {
        ERROR_NONE = 0,
        ERROR_STATETEST_FAILURE = 1,
        ERROR_CHARGETEST_FAILURE = 2,
        ERROR_ACADAPTER_FAILURE = 3,
        ERROR_CALIBRATION_FAILURE = 4,
        ERROR_CASL_NOT_LOADED = 5,
        ERROR_INVALID_SIGNATURE = 6,
    }

    public enum VisionDebugSelect : byte
    {
        BATTERY_STATE_TYPE,
        BATTERY_CHARGE_TYPE,
        BATTERY_CALIBRATION_TYPE,
    }
}
