/* Stand-in for the INI calls of Windows' Kernel32.dll: GetPrivateProfileString and
 * WritePrivateProfileString read and write real INI files. The path arrives in Windows form,
 * with backslashes; it is read as a path of this machine. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static void unix_path(const char *in, char *out, size_t size)
{
    snprintf(out, size, "%s", in);
    for (char *p = out; *p; p++)
        if (*p == '\\')
            *p = '/';
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = '\0';
    return s;
}

static char **read_lines(const char *path, int *count)
{
    FILE *f = fopen(path, "r");
    char buf[4096];
    char **lines = NULL;
    *count = 0;
    if (!f)
        return NULL;
    while (fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = '\0';
        lines = realloc(lines, sizeof(char *) * (*count + 1));
        lines[(*count)++] = strdup(buf);
    }
    fclose(f);
    return lines;
}

/* Section header "[name]" of a line, or NULL. */
static int is_section(const char *line, char *name, size_t size)
{
    char copy[4096];
    snprintf(copy, sizeof copy, "%s", line);
    char *t = trim(copy);
    size_t n = strlen(t);
    if (n < 2 || t[0] != '[' || t[n - 1] != ']')
        return 0;
    t[n - 1] = '\0';
    snprintf(name, size, "%s", trim(t + 1));
    return 1;
}

/* Key of a "key=value" line (and where its value starts), or 0. */
static int key_of(const char *line, char *key, size_t size, const char **value)
{
    const char *eq = strchr(line, '=');
    char copy[4096];
    if (!eq || line[0] == ';')
        return 0;
    snprintf(copy, sizeof copy, "%.*s", (int)(eq - line), line);
    snprintf(key, size, "%s", trim(copy));
    *value = eq + 1;
    return 1;
}

long GetPrivateProfileString(const char *section, const char *key, const char *def,
                             char *retVal, int size, const char *filePath)
{
    char path[4096], name[1024], k[1024];
    int count, in = 0;
    const char *found = NULL, *v;
    unix_path(filePath, path, sizeof path);
    char **lines = read_lines(path, &count);
    for (int i = 0; i < count && !found; i++) {
        if (is_section(lines[i], name, sizeof name))
            in = section && strcasecmp(name, section) == 0;
        else if (in && key && key_of(lines[i], k, sizeof k, &v) && strcasecmp(k, key) == 0)
            found = v;
    }
    char value[4096];
    snprintf(value, sizeof value, "%s", found ? found : (def ? def : ""));
    char *t = trim(value);
    long n = 0;
    if (size > 0) {
        snprintf(retVal, size, "%s", t);
        n = strlen(retVal);
    }
    for (int i = 0; i < count; i++)
        free(lines[i]);
    free(lines);
    return n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val,
                               const char *filePath)
{
    char path[4096], name[1024], k[1024];
    int count, in = 0, done = 0, seen = 0;
    const char *v;
    if (!section)
        return 0;
    unix_path(filePath, path, sizeof path);
    char **lines = read_lines(path, &count);
    FILE *f = fopen(path, "w");
    if (!f)
        return 0;
    for (int i = 0; i < count; i++) {
        if (is_section(lines[i], name, sizeof name)) {
            if (in && !done && key && val) {
                fprintf(f, "%s=%s\n", key, val);
                done = 1;
            }
            in = strcasecmp(name, section) == 0;
            seen |= in;
            if (in && !key)
                continue;
        } else if (in) {
            if (!key)
                continue;
            if (key_of(lines[i], k, sizeof k, &v) && strcasecmp(k, key) == 0) {
                if (val && !done)
                    fprintf(f, "%s=%s\n", key, val);
                done = 1;
                continue;
            }
        }
        fprintf(f, "%s\n", lines[i]);
    }
    if (!done && key && val) {
        if (!seen || !in)
            fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, val);
    }
    fclose(f);
    for (int i = 0; i < count; i++)
        free(lines[i]);
    free(lines);
    return 1;
}
