/* Stand-in for HpBLogic.dll (BatteryTest.exe): judges a battery from the values it is given and
   answers a result code of the battery test (0x00 pass, 0x01 pass but deeply discharged, 0x20
   calibrate, 0x30 weak, 0x40-0x49 replace, 0x70 very weak, 0x93 not tested).
   CheckBogusBatteryDesignVoltage reads the design voltage of the battery described in the host
   description (WINDOWS_HOST/batteries.json "Batteries"). Win32 BOOL arguments are 32-bit. */
#include "host.h"

#define EXPORT __attribute__((visibility("default")))

/* The same layout as BatteryTest's BatteryInfo struct. */
typedef struct
{
    uint16_t CellVoltage1, CellVoltage2, CellVoltage3, CellVoltage4;
    uint16_t Current, CycleCount, DesignCapacity, DesignVoltage, FullChargeCapacity;
    uint16_t MaxError, StatusWord, Temperature, Voltage;
} BatteryInfo;

#define STATUS_OVER_CHARGED_ALARM 0x8000
#define STATUS_OVER_TEMP_ALARM 0x1000

/* A design voltage is plausible for 1 to 4 cells of 3.0 to 4.5 V. */
static int bogus_design_voltage(unsigned design_voltage)
{
    for (unsigned cells = 1; cells <= 4; cells++)
        if (design_voltage >= cells * 3000 && design_voltage <= cells * 4500)
            return 0;
    return 1;
}

/* Replace codes from the cells, the voltages and the capacities; 0 when none applies. */
static unsigned short replace_code(const BatteryInfo *b, int low_voltage_disable)
{
    uint16_t cells[4] = {b->CellVoltage1, b->CellVoltage2, b->CellVoltage3, b->CellVoltage4};
    unsigned count = 0, sum = 0, min = 0xFFFF, max = 0;
    for (int i = 0; i < 4; i++)
    {
        if (cells[i] == 0)
            continue;
        count++;
        sum += cells[i];
        if (cells[i] < min)
            min = cells[i];
        if (cells[i] > max)
            max = cells[i];
    }
    if (b->StatusWord & STATUS_OVER_TEMP_ALARM)
        return 0x41;
    if (b->StatusWord & STATUS_OVER_CHARGED_ALARM)
        return 0x48;
    if (low_voltage_disable)
        return 0x49;
    /* A cell far below the others, or one out of 2.0 to 4.5 V, is a bad cell. */
    if (count > 0 && (max - min > 300 || min < 2000 || max > 4500))
        return 0x40;
    if (bogus_design_voltage(b->DesignVoltage))
        return 0x44;
    /* The pack voltage must match the sum of its cells within 5 %. */
    if (count > 0 && (b->Voltage * 100 < sum * 95 || b->Voltage * 100 > sum * 105))
        return 0x46;
    if (b->DesignCapacity == 0 || b->FullChargeCapacity == 0 || b->FullChargeCapacity > b->DesignCapacity * 12 / 10)
        return 0x47;
    return 0;
}

/* Charging shows as a positive current (the 16-bit value is two's complement). */
static int charging(const BatteryInfo *b)
{
    return b->Current > 0 && b->Current <= 0x7FFF;
}

EXPORT unsigned short HpBatteryFunctionalTestLogic(BatteryInfo BattInfo, int ACPowerOn, unsigned short ChargeCapacity, int ChargeTest, int BatteryCharge,
                                                   int TempCharge, int DeepDischarge, int FullCharge, int LowVoltageDisable, int BatteryLowTemp, unsigned short BatteryCount)
{
    unsigned short code = replace_code(&BattInfo, LowVoltageDisable);
    (void)BatteryCharge;
    (void)FullCharge;
    (void)BatteryCount;
    if (code != 0)
        return code;
    /* A charge test needs AC power and a temperature fit for charging (unless the pack is held
       in low-temperature mode); a pack that should charge and does not must be replaced. */
    if (ChargeTest && ACPowerOn && (TempCharge || BatteryLowTemp) && !charging(&BattInfo))
        return 0x45;
    if (ChargeCapacity < 30)
        return 0x70;
    if (ChargeCapacity < 50)
        return 0x30;
    /* A gauge error above 10 % asks for calibration. */
    if (BattInfo.MaxError > 10)
        return 0x20;
    return DeepDischarge ? 0x01 : 0x00;
}

EXPORT unsigned short HpBatteryChargeTestLogic(BatteryInfo BattInfo, int ACPowerOn, unsigned short ChargeCapacity, int ChargeTest, int BatteryCharge,
                                               int TempCharge, int DeepDischarge, int FullCharge, unsigned short BatteryCount)
{
    (void)ChargeCapacity;
    (void)DeepDischarge;
    (void)BatteryCount;
    if (!ChargeTest || !ACPowerOn || !TempCharge)
        return 0x93;
    /* A full pack is not expected to draw current. */
    if (FullCharge)
        return 0x00;
    return BatteryCharge && charging(&BattInfo) ? 0x00 : 0x45;
}

EXPORT unsigned char CheckBogusBatteryDesignVoltage(unsigned short BatteryIndex)
{
    unsigned char bogus = 0;
    json_t *root = host_load("batteries.json");
    json_t *batteries = root ? host_object_get(root, "Batteries") : NULL;
    json_t *battery = batteries ? json_array_get(batteries, BatteryIndex) : NULL;
    json_t *voltage = battery && json_is_object(battery) ? host_object_get(battery, "DesignVoltage") : NULL;
    if (voltage && json_is_integer(voltage))
        bogus = (unsigned char)bogus_design_voltage((unsigned)json_integer_value(voltage));
    if (root)
        json_decref(root);
    return bogus;
}
