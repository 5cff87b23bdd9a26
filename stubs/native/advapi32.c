/* Stand-in for the registry calls of Windows' advapi32.dll that read a device's hardware key:
 * the key is the handle setupapi's SetupDiOpenDevRegKey gives (stubs/native/setupapi.c), the
 * text of its one value "PortName"; RegQueryValueExW returns it as a UTF-16 REG_SZ. */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define REG_SZ 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234

int RegQueryValueExW(const char *key, const uint16_t *name, void *reserved, uint32_t *type,
                     uint8_t *data, uint32_t *size)
{
    const char *want = "PortName";
    size_t i = 0;
    while (want[i] && name[i] == (uint16_t)want[i])
        i++;
    if (want[i] || name[i] || !*key)
        return ERROR_FILE_NOT_FOUND;
    uint32_t n = (uint32_t)(strlen(key) + 1) * 2, have = *size;
    *type = REG_SZ;
    *size = n;
    if (!data || have < n)
        return data ? ERROR_MORE_DATA : 0;
    for (i = 0; i < n / 2; i++) {
        data[2 * i] = (uint8_t)key[i];
        data[2 * i + 1] = 0;
    }
    return 0;
}

int RegCloseKey(char *key)
{
    free(key);
    return 0;
}
