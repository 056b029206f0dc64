/* Stand-in for HP's HpBwcDecode.dll: battery code decode.
   The first line of <BatteryCodes> in the machine file named by BATTERYTEST_MACHINE,
   "manufacturer systemid calibrationtype warrantylength designcyclecount" (systemid * for any),
   whose manufacturer (and system id) match gives the value; none gives 0. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void Narrow(const unsigned short *Wide, char *Out, size_t Size)
{
    size_t i = 0;
    while (Wide != NULL && Wide[i] != 0 && i + 1 < Size)
    {
        Out[i] = (char)Wide[i];
        i++;
    }
    Out[i] = 0;
}

/* Field: 0 calibration type, 1 warranty length, 2 design cycle count. */
static unsigned short LookUp(const unsigned short *Manufacturer, const unsigned short *SystemId, int Field)
{
    char Name[128], System[128], Text[65536], RowName[128], RowSystem[128];
    unsigned int Values[3];
    const char *Path = getenv("BATTERYTEST_MACHINE");
    FILE *Machine = Path != NULL ? fopen(Path, "r") : NULL;
    size_t Length;
    int Used;
    char *Row, *End;

    if (Machine == NULL)
    {
        return 0;
    }
    Length = fread(Text, 1, sizeof(Text) - 1, Machine);
    fclose(Machine);
    Text[Length] = 0;

    Narrow(Manufacturer, Name, sizeof(Name));
    Narrow(SystemId, System, sizeof(System));
    Row = strstr(Text, "<BatteryCodes>");
    End = strstr(Text, "</BatteryCodes>");
    if (Row == NULL || End == NULL)
    {
        return 0;
    }
    *End = 0;
    Row += strlen("<BatteryCodes>");
    while (sscanf(Row, "%127s %127s %u %u %u%n", RowName, RowSystem, &Values[0], &Values[1], &Values[2], &Used) == 5)
    {
        if (strcmp(RowName, Name) == 0 && (SystemId == NULL || strcmp(RowSystem, "*") == 0 || strcmp(RowSystem, System) == 0))
        {
            return (unsigned short)Values[Field];
        }
        Row += Used;
    }
    return 0;
}

unsigned short SysDiagsBatteryGetCalibrationType(const unsigned short *Manufacturer, const unsigned short *SystemId)
{
    return LookUp(Manufacturer, SystemId, 0);
}

unsigned short SysDiagsBatteryGetWarrantyLength(const unsigned short *Manufacturer)
{
    return LookUp(Manufacturer, NULL, 1);
}

unsigned short SysDiagsBatteryGetDesignCycleCount(const unsigned short *Manufacturer)
{
    return LookUp(Manufacturer, NULL, 2);
}
