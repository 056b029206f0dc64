/* Stand-in for HP's HpBLogic.dll: the battery verdict logic.
   Its own verdict, in result codes that BatteryTest already treats as failures. */
typedef struct
{
    unsigned short CellVoltage1, CellVoltage2, CellVoltage3, CellVoltage4;
    unsigned short Current, CycleCount, DesignCapacity, DesignVoltage, FullChargeCapacity;
    unsigned short MaxError, StatusWord, Temperature, Voltage;
} BatteryInfo;

#define BATT_STATUS_OVER_CHARGED_ALARM 0x8000
#define BATT_STATUS_OVER_TEMP_ALARM 0x1000

unsigned short HpBatteryChargeTestLogic(BatteryInfo BattInfo, int ACPowerOn, unsigned short ChargeCapacity, int ChargeTest, int BatteryCharge, int TempCharge, int DeepDischarge, int FullCharge, unsigned short BatteryCount)
{
    return (ChargeTest && BattInfo.Current == 0) ? 0x41 : 0x00;
}

unsigned short HpBatteryFunctionalTestLogic(BatteryInfo BattInfo, int ACPowerOn, unsigned short ChargeCapacity, int ChargeTest, int BatteryCharge, int TempCharge, int DeepDischarge, int FullCharge, int LowVoltageDisable, unsigned short BatteryCount)
{
    if (BattInfo.StatusWord & (BATT_STATUS_OVER_CHARGED_ALARM | BATT_STATUS_OVER_TEMP_ALARM))
    {
        return 0x30;
    }
    if (LowVoltageDisable)
    {
        return 0x70;
    }
    if (DeepDischarge)
    {
        return 0x71;
    }
    if (ChargeCapacity < 50)
    {
        return 0x40;
    }
    return HpBatteryChargeTestLogic(BattInfo, ACPowerOn, ChargeCapacity, ChargeTest, BatteryCharge, TempCharge, DeepDischarge, FullCharge, BatteryCount);
}
