/* Stand-in for the maker's mxlibgpioDLL.dll: reads one GPIO bit. The state file "gpio/<address>"
 * (address in decimal) holds that GPIO port's bits as one decimal number (default 0). */
#include <stdio.h>
#include <stdlib.h>
#include "common.h"

int GetGpioValueDLL(unsigned short address, int bit)
{
    char name[32], *text;
    snprintf(name, sizeof name, "gpio/%u", address);
    text = stub_read(name);
    int value = text ? atoi(text) : 0;
    free(text);
    return (value >> bit) & 1;
}
