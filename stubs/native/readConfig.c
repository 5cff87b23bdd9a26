/* Stand-in for the maker's readConfig.dll: reports the computer's model name and serial number,
 * kept in the state folder's file "model" (name=, serial=; see stubs/README.md). */
#include <stdio.h>
#include "common.h"

void GetModelInfo(char *modelName, char *serialNumber)
{
    char value[256];
    if (modelName)
        snprintf(modelName, 256, "%s", stub_get("model", "name", value, sizeof value) ? value : "DEMO-1000");
    if (serialNumber)
        snprintf(serialNumber, 256, "%s", stub_get("model", "serial", value, sizeof value) ? value : "SN00000001");
}
