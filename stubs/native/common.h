/* Shared helpers of the native stand-ins: every stand-in keeps its state as plain text files
 * in the one folder named by the STUB_STATE environment variable (see stubs/README.md). */
#ifndef STUB_COMMON_H
#define STUB_COMMON_H
#include <stddef.h>

/* Full path of a file in the state folder ("./state" when STUB_STATE is unset). */
const char *stub_path(const char *name, char *buf, size_t size);
/* Reads a whole state file into a new buffer (caller frees); NULL when it is missing. */
char *stub_read(const char *name);
/* Replaces a state file with the given text, creating its folder; 0 on success. */
int stub_write(const char *name, const char *text);
/* Finds "key=value" (or "key value") on a line of a state file; copies value, returns 1 if found. */
int stub_get(const char *name, const char *key, char *value, size_t size);
/* Sets "key=value" in a state file, keeping its other lines; 0 on success. */
int stub_set(const char *name, const char *key, const char *value);
/* Value of field key in a line of "devices" (key=value fields separated by |), or NULL. */
const char *stub_field(const char *line, const char *key, char *buf, size_t size);
/* 1 while modem m's module is off (modems/<m> has off=1: its shutdown command, or its power removed). */
int stub_modem_off(const char *m);
/* 0 for a device line whose modem is off (off=1) or rebooting (modems/<m> has down_until= in the future). */
int stub_present(const char *line);

#endif
