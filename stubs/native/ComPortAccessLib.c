/* Stand-in for the maker's ComPortAccessLib.dll: a cellular module's COM ports and the modem
 * behind them. Port COM<n> opens while a present line of "devices" has port=COM<n> and modem=<m>
 * (a rebooting modem's devices are not present); the modem answers AT commands on its Modem-class
 * ports from its state file modems/<m>, and its NMEA sentences come from modems/<m>.nmea
 * (keys in stubs/README.md). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <time.h>
#include "common.h"

static char file[300];  /* "modems/<m>" of the open port, "" when closed */
static int at_port;     /* the open port is one of the modem's AT (Modem-class) ports */

static int get(const char *key, char *v, size_t size)
{
    return stub_get(file, key, v, size) && *v;
}

/* Finds the present device on COM<port>: sets file; returns 2 for a Modem, 1 for another port, 0 for none. */
static int find_port(int port)
{
    char *text = stub_read("devices"), want[32], v[256], c[64], m[256];
    int found = 0;
    snprintf(want, sizeof want, "COM%d", port);
    for (char *line = text ? strtok(text, "\r\n") : NULL; line && !found; line = strtok(NULL, "\r\n")) {
        if (!stub_field(line, "port", v, sizeof v) || strcasecmp(v, want) || !stub_field(line, "modem", m, sizeof m))
            continue;
        snprintf(file, sizeof file, "modems/%s", m);
        if (!stub_present(line))
            continue;
        found = stub_field(line, "class", c, sizeof c) && !strcasecmp(c, "Modem") ? 2 : 1;
    }
    free(text);
    if (!found)
        file[0] = '\0';
    return found;
}

int OpenSerialPort(int comPort)
{
    int found = find_port(comPort);
    at_port = found == 2;
    return found ? 0 : -1;
}

void CloseSerialPort(void)
{
    file[0] = '\0';
    at_port = 0;
}

void CloseExistHandle(void)
{
    CloseSerialPort();
}

void RefreshSerialPort(int comPort)
{
    CloseSerialPort();
    OpenSerialPort(comPort);
}

static int slot(void)
{
    char v[16];
    return get("slot", v, sizeof v) ? atoi(v) : 1;
}

/* The SIM in the active slot: 0 none, 1 waiting for its PIN, 2 ready. */
static int sim_state(void)
{
    char key[16], v[256];
    snprintf(key, sizeof key, "sim%d", slot());
    if (!get(key, v, sizeof v))
        return 0;
    snprintf(key, sizeof key, "pin%d", slot());
    if (!get(key, v, sizeof v))
        return 2;
    return get("unlocked", v, sizeof v) && atoi(v) == slot() ? 2 : 1;
}

/* Answers one AT command (without echo): the information text into info, the result code returned. */
static const char *answer(char *cmd, char *info, size_t size)
{
    char v[512], key[64], name[64];
    char *a = cmd + 2, *op;
    size_t n = strcspn(a, "=?");
    if (strncasecmp(cmd, "AT", 2) || n >= sizeof name)
        return "ERROR";
    snprintf(name, sizeof name, "%.*s", (int)n, a);
    for (char *p = name; *p; p++)
        *p = toupper((unsigned char)*p);
    op = a + n;
    if (!*name && !*op)
        return "OK";
    /* '#' and '$' commands are Telit's own and "+Q" ones Quectel's: the other maker's modem refuses them */
    if (get("manufacturer", v, sizeof v) && ((name[0] && strchr("#$", name[0]) && !strstr(v, "Telit")) ||
                                             (!strncmp(name, "+Q", 2) && !strstr(v, "Quectel"))))
        return "ERROR";
    if (name[0] == 'E' && (!strcmp(name + 1, "0") || !strcmp(name + 1, "1")))
        return stub_set(file, "echo", name + 1), "OK";
    if (!strcmp(name, "+CGMI") || !strcmp(name, "+CGMM"))
        return get(name[4] == 'I' ? "manufacturer" : "model", info, size) ? "OK" : "ERROR";
    if (!strcmp(name, "+ICCID") && !*op) {
        snprintf(key, sizeof key, "sim%d", slot());
        if (!get(key, v, sizeof v))
            return "+CME ERROR: 10";
        return snprintf(info, size, "+ICCID: %s", v), "OK";
    }
    if (!strcmp(name, "+COPS") && !strcmp(op, "?")) {
        int on = !stub_get(file, "+CFUN", v, sizeof v) || atoi(v) == 1;
        if (on && sim_state() == 2 && get("provider", v, sizeof v))
            snprintf(info, size, "+COPS: 0,0,\"%s\",7", v);
        else
            snprintf(info, size, "+COPS: 0");
        return "OK";
    }
    if (!strcmp(name, "+CPIN") && *op) {
        int state = sim_state();
        if (!state)
            return "+CME ERROR: 10";
        if (!strcmp(op, "?"))
            return snprintf(info, size, "+CPIN: %s", state == 1 ? "SIM PIN" : "READY"), "OK";
        snprintf(key, sizeof key, "pin%d", slot());
        if (state != 1)
            return "+CME ERROR: 3";
        if (!get(key, v, sizeof v) || strcmp(v, op + 1))
            return "+CME ERROR: 16";
        snprintf(v, sizeof v, "%d", slot());
        return stub_set(file, "unlocked", v), "OK";
    }
    if ((!strcmp(name, "#REBOOT") && !*op) || (!strcmp(name, "+CFUN") && !strcmp(op, "=1,1"))) {
        long secs = get("reboot_seconds", v, sizeof v) ? atol(v) : 3;
        snprintf(v, sizeof v, "%ld", (long)time(NULL) + secs);
        stub_set(file, "unlocked", "");
        return stub_set(file, "down_until", v), "OK";
    }
    /* the module shuts down: its alive pin reads 0 until its socket's power is removed (mxlibi2c) */
    if ((!strcmp(name, "#SHDN") || !strcmp(name, "+QPOWD")) && !*op)
        return stub_set(file, "off", "1"), "OK";
    if (!strcmp(name, "+QGPSEND") && !*op)
        return stub_set(file, "+QGPS", "0"), "OK";
    if (!strchr("+#$", name[0]) || !name[1] || !*op)
        return "ERROR";
    /* AT+X=v keeps v, AT+X? reads it back; the SIM-select commands set the active slot */
    int is_slot = !strcmp(name, "#SIMSELECT") || !strcmp(name, "+QUIMSLOT");
    snprintf(key, sizeof key, "%s", is_slot ? "slot" : name);
    if (!strcmp(op, "?")) {
        if (is_slot)
            snprintf(v, sizeof v, "%d", slot());
        else if (!stub_get(file, key, v, sizeof v))
            return "ERROR";
        return snprintf(info, size, "%s: %s", name, v), "OK";
    }
    if (*op != '=' || (is_slot && strcmp(op, "=1") && strcmp(op, "=2")))
        return "ERROR";
    if (is_slot)
        stub_set(file, "unlocked", "");
    return stub_set(file, key, op + 1), "OK";
}

int WriteAtCommand(const char *command, char *res)
{
    char cmd[1024], info[1024] = "", v[16];
    res[0] = '\0';
    if (!file[0] || !at_port)
        return 0;
    snprintf(cmd, sizeof cmd, "%s", command);
    cmd[strcspn(cmd, "\r\n")] = '\0';
    const char *result = answer(cmd, info, sizeof info);
    int echo = !stub_get(file, "echo", v, sizeof v) || atoi(v);
    return snprintf(res, 4096, "%s%s\r\n%s%s%s\r\n", echo ? cmd : "", echo ? "\r" : "", info,
                    *info ? "\r\n\r\n" : "", result);
}

/* Prints the sentences of the modem's NMEA output while its GPS is on; -1 when the port is absent. */
int ReadGpsData(int comPort)
{
    char v[64], nmea[320], open[300];
    int count = 0;
    snprintf(open, sizeof open, "%s", file);
    if (!find_port(comPort))
        return snprintf(file, sizeof file, "%s", open), -1;
    if ((stub_get(file, "$GPSP", v, sizeof v) && atoi(v) == 1) || (stub_get(file, "+QGPS", v, sizeof v) && atoi(v) == 1)) {
        snprintf(nmea, sizeof nmea, "%s.nmea", file);
        char *text = stub_read(nmea);
        for (char *line = text ? strtok(text, "\r\n") : NULL; line; line = strtok(NULL, "\r\n"), count++)
            printf("%s\r\n", line);
        free(text);
        fflush(stdout);
    }
    snprintf(file, sizeof file, "%s", open);
    return count;
}
