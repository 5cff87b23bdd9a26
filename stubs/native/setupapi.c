/* Stand-in for the device-list calls of Windows' setupapi.dll: the devices are the lines of the
 * state folder's file "devices" (see stubs/README.md). A device of a rebooting modem (its
 * modems/<m> file's down_until= lies in the future) counts as not present. Properties come back
 * as UTF-16 strings (REG_SZ), as the wide API gives them; the device key holds "PortName". */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>
#include <iconv.h>
#include "common.h"

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;

#define DIGCF_PRESENT 0x2
#define DIGCF_ALLCLASSES 0x4
#define REG_SZ 1

static const struct { const char *name; GUID guid; } classes[] = {
    { "Modem", { 0x4d36e96d, 0xe325, 0x11ce, { 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 } } },
    { "Net", { 0x4d36e972, 0xe325, 0x11ce, { 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 } } },
    { "Ports", { 0x4d36e978, 0xe325, 0x11ce, { 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 } } },
    { "USB", { 0x36fc9e60, 0xc465, 0x11cf, { 0x80, 0x56, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00 } } },
};

/* A device list: the matching lines of "devices", each a copy. */
typedef struct { int count; char **lines; } DevSet;

static GUID class_guid(const char *line)
{
    char c[64];
    GUID none = { 0 };
    if (stub_field(line, "class", c, sizeof c))
        for (size_t i = 0; i < sizeof classes / sizeof *classes; i++)
            if (strcasecmp(c, classes[i].name) == 0)
                return classes[i].guid;
    return none;
}

void *SetupDiGetClassDevs(const GUID *classGuid, const char *enumerator, void *hwnd, uint32_t flags)
{
    DevSet *set = calloc(1, sizeof *set);
    char *text = stub_read("devices");
    if (!text)
        return set;
    for (char *line = strtok(text, "\r\n"); line; line = strtok(NULL, "\r\n")) {
        GUID g = class_guid(line);
        if (*line == '#')
            continue;
        if (!(flags & DIGCF_ALLCLASSES) && (!classGuid || memcmp(&g, classGuid, sizeof g) != 0))
            continue;
        if ((flags & DIGCF_PRESENT) && !stub_present(line))
            continue;
        set->lines = realloc(set->lines, sizeof(char *) * (set->count + 1));
        set->lines[set->count++] = strdup(line);
    }
    free(text);
    return set;
}

int SetupDiEnumDeviceInfo(DevSet *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (!set || index >= (uint32_t)set->count || data->cbSize != sizeof *data)
        return 0;
    data->ClassGuid = class_guid(set->lines[index]);
    data->DevInst = index + 1;
    data->Reserved = (uintptr_t)set->lines[index];
    return 1;
}

int SetupDiDestroyDeviceInfoList(DevSet *set)
{
    if (!set)
        return 0;
    for (int i = 0; i < set->count; i++)
        free(set->lines[i]);
    free(set->lines);
    free(set);
    return 1;
}

/* Copies text as UTF-16 with its NUL into buffer (when it fits); 1 when it did. */
static int put_utf16(const char *text, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    uint8_t out[4096];
    char *in = (char *)text, *o = (char *)out;
    size_t inleft = strlen(text), outleft = sizeof out - 2;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &inleft, &o, &outleft);
    iconv_close(cd);
    uint32_t n = (uint32_t)(o - (char *)out) + 2;
    out[n - 2] = out[n - 1] = 0;
    if (required)
        *required = n;
    if (!buffer || size < n)
        return 0;
    memcpy(buffer, out, n);
    return 1;
}

int SetupDiGetDeviceRegistryProperty(DevSet *set, SP_DEVINFO_DATA *data, uint32_t property,
                                     uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    const char *line = (const char *)data->Reserved;
    char v[1024];
    const char *s = NULL;
    if (!line)
        return 0;
    switch (property) {
    case 0x0: /* SPDRP_DEVICEDESC */
        s = stub_field(line, "desc", v, sizeof v) ? v : stub_field(line, "name", v, sizeof v);
        break;
    case 0x8: { /* SPDRP_CLASSGUID */
        GUID g = data->ClassGuid;
        snprintf(v, sizeof v, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", g.d1, g.d2, g.d3,
                 g.d4[0], g.d4[1], g.d4[2], g.d4[3], g.d4[4], g.d4[5], g.d4[6], g.d4[7]);
        s = v;
        break;
    }
    case 0xB: /* SPDRP_MFG */
        s = stub_field(line, "manufacturer", v, sizeof v);
        break;
    case 0xC: /* SPDRP_FRIENDLYNAME */
        s = stub_field(line, "name", v, sizeof v);
        break;
    case 0xD: /* SPDRP_LOCATION_INFORMATION */
        s = stub_field(line, "location", v, sizeof v);
        break;
    }
    if (!s)
        return 0;
    if (type)
        *type = REG_SZ;
    return put_utf16(s, buffer, size, required);
}

/* The device's hardware key, read with advapi32's RegQueryValueEx (stubs/native/advapi32.c):
 * here a heap copy of its one value "PortName" (empty when the device has no port). */
void *SetupDiOpenDevRegKey(DevSet *set, SP_DEVINFO_DATA *data, uint32_t scope, uint32_t profile,
                           uint32_t keyType, uint32_t sam)
{
    char v[256];
    const char *line = (const char *)data->Reserved;
    return strdup(line && stub_field(line, "port", v, sizeof v) ? v : "");
}
