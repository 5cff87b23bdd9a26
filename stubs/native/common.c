/* Shared helpers of the native stand-ins (see common.h and stubs/README.md). */
#include "common.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

const char *stub_path(const char *name, char *buf, size_t size)
{
    const char *dir = getenv("STUB_STATE");
    snprintf(buf, size, "%s/%s", (dir && *dir) ? dir : "state", name);
    return buf;
}

char *stub_read(const char *name)
{
    char path[4096];
    FILE *f = fopen(stub_path(name, path, sizeof path), "rb");
    if (!f)
        return NULL;
    size_t cap = 4096, len = 0, n;
    char *text = malloc(cap);
    while ((n = fread(text + len, 1, cap - len - 1, f)) > 0) {
        len += n;
        if (cap - len < 2)
            text = realloc(text, cap *= 2);
    }
    text[len] = '\0';
    fclose(f);
    return text;
}

static void make_parents(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') {
            *p = '\0';
            mkdir(path, 0777);
            *p = '/';
        }
}

int stub_write(const char *name, const char *text)
{
    char path[4096], tmp[4200];
    stub_path(name, path, sizeof path);
    make_parents(path);
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(tmp, "wb");
    if (!f)
        return -1;
    fputs(text, f);
    fclose(f);
    return rename(tmp, path);
}

static int key_matches(const char *line, const char *key, const char **value)
{
    size_t k = strlen(key);
    if (strncmp(line, key, k) != 0 || (line[k] != '=' && line[k] != ' '))
        return 0;
    *value = line + k + 1;
    return 1;
}

int stub_get(const char *name, const char *key, char *value, size_t size)
{
    char *text = stub_read(name);
    int found = 0;
    if (!text)
        return 0;
    char *save;
    for (char *line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        const char *v;
        if (key_matches(line, key, &v)) {
            snprintf(value, size, "%s", v);
            found = 1;
            break;
        }
    }
    free(text);
    return found;
}

int stub_set(const char *name, const char *key, const char *value)
{
    char *text = stub_read(name);
    size_t cap = (text ? strlen(text) : 0) + strlen(key) + strlen(value) + 4;
    char *out = calloc(cap, 1);
    int done = 0;
    char *save;
    if (text)
        for (char *line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
            const char *v;
            if (key_matches(line, key, &v)) {
                if (done)
                    continue;
                strcat(out, key); strcat(out, "="); strcat(out, value);
                done = 1;
            } else {
                strcat(out, line);
            }
            strcat(out, "\n");
        }
    if (!done) {
        strcat(out, key); strcat(out, "="); strcat(out, value); strcat(out, "\n");
    }
    int rc = stub_write(name, out);
    free(out);
    free(text);
    return rc;
}

const char *stub_field(const char *line, const char *key, char *buf, size_t size)
{
    size_t k = strlen(key);
    for (const char *p = line; p; p = strchr(p, '|'), p = p ? p + 1 : NULL)
        if (strncmp(p, key, k) == 0 && p[k] == '=') {
            snprintf(buf, size, "%.*s", (int)strcspn(p + k + 1, "|\r\n"), p + k + 1);
            return buf;
        }
    return NULL;
}

int stub_modem_off(const char *m)
{
    char name[300], off[16];
    snprintf(name, sizeof name, "modems/%s", m);
    return stub_get(name, "off", off, sizeof off) && atoi(off) == 1;
}

int stub_present(const char *line)
{
    char m[256], name[300], until[64];
    if (!stub_field(line, "modem", m, sizeof m))
        return 1;
    if (stub_modem_off(m))
        return 0;
    snprintf(name, sizeof name, "modems/%s", m);
    return !stub_get(name, "down_until", until, sizeof until) || atol(until) <= (long)time(NULL);
}
