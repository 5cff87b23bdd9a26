/* Stand-in for the maker's battery detection library (MxBatDet.dll, spelt mxbatdet.dll by 004):
 * GetBatteryStatus reports the RTC battery as the state folder's file "battery" says
 * (status=0 low voltage, 1 normal; default 1; see stubs/README.md). */
#include <stdlib.h>
#include "common.h"

int GetBatteryStatus(void)
{
    char value[32];
    return stub_get("battery", "status", value, sizeof value) ? atoi(value) : 1;
}
