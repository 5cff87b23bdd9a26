/* Stand-in for the maker's mxlibi2c.dll: bits of TCA9535 port registers behind a CP2112 bridge.
 * Each register is the state folder's file i2c/<index>-<address>-<port> (its 8 bits as one
 * decimal number, default 0): a bit written is read back, except that a bit named on the left
 * of a line of i2c/follow reads as the AND of the terms on its right: bits, and modems that read 0
 * while off (see stubs/README.md). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>
#include <sys/file.h>
#include <sys/stat.h>
#include "common.h"

/* Holds the i2c folder locked while a register is read or changed, as the bridge is shared
 * by every program. */
static int lock_i2c(void)
{
    char path[4096];
    mkdir(stub_path("", path, sizeof path), 0777);
    mkdir(stub_path("i2c", path, sizeof path), 0777);
    int fd = open(path, O_RDONLY);
    if (fd >= 0)
        flock(fd, LOCK_EX);
    return fd;
}

static int read_register(int index, int address, int port)
{
    char name[64];
    snprintf(name, sizeof name, "i2c/%d-%d-%d", index, address, port);
    char *text = stub_read(name);
    int value = text ? atoi(text) : 0;
    free(text);
    return value;
}

/* Next term right of a follow line's '=': 1 for a bit I-A-P.BIT (into t), 2 for a modem name
 * (into m), 0 at the end. */
static int next_term(char **s, int t[4], char m[64])
{
    int n = 0;
    *s += strspn(*s, " &");
    if (sscanf(*s, "%d-%d-%d.%d%n", &t[0], &t[1], &t[2], &t[3], &n) == 4)
        return *s += n, 1;
    if (sscanf(*s, "%63[^ &]%n", m, &n) == 1)
        return *s += n, 2;
    return 0;
}

static int read_bit(int index, int address, int port, int bit, int depth)
{
    char *text = depth < 8 ? stub_read("i2c/follow") : NULL, *save, m[64];
    int i, a, p, b, n, t[4], kind, value = -1;
    for (char *line = text ? strtok_r(text, "\r\n", &save) : NULL; line && value < 0; line = strtok_r(NULL, "\r\n", &save)) {
        if (sscanf(line, " %d-%d-%d.%d =%n", &i, &a, &p, &b, &n) != 4 || i != index || a != address || p != port || b != bit)
            continue;
        value = 1;
        for (char *s = line + n; (kind = next_term(&s, t, m)); )
            value &= kind == 1 ? read_bit(t[0], t[1], t[2], t[3], depth + 1) : !stub_modem_off(m);
    }
    free(text);
    return value >= 0 ? value : (read_register(index, address, port) >> bit) & 1;
}

/* A bit written that turns the bits right of a follow line's '=' from all 1 to not (its socket's power
 * removed) takes the modems named there off; the other way round (power applied) they boot. */
static void power_modems(int index, int address, int port, int bit, int value)
{
    char *text = stub_read("i2c/follow"), *save, m[64], name[80];
    int t[4], kind, holds, rest;
    for (char *line = text ? strtok_r(text, "\r\n", &save) : NULL; line; line = strtok_r(NULL, "\r\n", &save)) {
        char *right = strchr(line, '=');
        if (!right)
            continue;
        holds = 0, rest = 1;
        for (char *s = right + 1; (kind = next_term(&s, t, m)); )
            if (kind == 1 && t[0] == index && t[1] == address && t[2] == port && t[3] == bit)
                holds = 1;
            else if (kind == 1)
                rest &= read_bit(t[0], t[1], t[2], t[3], 1);
        for (char *s = right + 1; holds && rest && (kind = next_term(&s, t, m)); )
            if (kind == 2)
                snprintf(name, sizeof name, "modems/%s", m), stub_set(name, "off", value ? "" : "1");
    }
    free(text);
}

int SetCP2112Tca9535Registry(int deviceIndex, int address, int port, int bit, int value)
{
    char name[64], text[16];
    if (bit < 0 || bit > 7)
        return -1;
    int fd = lock_i2c();
    int reg = read_register(deviceIndex, address, port), old = (reg >> bit) & 1;
    reg = value ? reg | (1 << bit) : reg & ~(1 << bit);
    snprintf(name, sizeof name, "i2c/%d-%d-%d", deviceIndex, address, port);
    snprintf(text, sizeof text, "%d\n", reg);
    int rc = stub_write(name, text);
    if (old != (value != 0))
        power_modems(deviceIndex, address, port, bit, value != 0);
    if (fd >= 0)
        close(fd);
    return rc;
}

int GetCP2112Tca9535Registry(int deviceIndex, int address, int port, int bit, int IOType)
{
    if (bit < 0 || bit > 7)
        return -1;
    int fd = lock_i2c();
    int value = read_bit(deviceIndex, address, port, bit, 0);
    if (fd >= 0)
        close(fd);
    return value;
}
