/*
 * Stand-in for the two kernel32.dll INI functions that IniFile calls
 * (WritePrivateProfileStringA, GetPrivateProfileStringA), for Mono on Linux.
 * Built to libkernel32.so and loaded with LD_PRELOAD, so that Mono finds the
 * functions inside its own process. Only what IniFile needs: no NULL key or
 * value (delete), no section listing.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Whole file in memory; NULL when it can't be read. */
static char *read_all(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc((size_t)n + 1);
    *len = fread(data, 1, (size_t)n, f);
    data[*len] = '\0';
    fclose(f);
    return data;
}

/* Start and length of s[0..n) without surrounding blanks. */
static void trim(const char **s, size_t *n)
{
    while (*n && (**s == ' ' || **s == '\t')) { (*s)++; (*n)--; }
    while (*n && ((*s)[*n - 1] == ' ' || (*s)[*n - 1] == '\t' || (*s)[*n - 1] == '\r')) (*n)--;
}

static int same(const char *s, size_t n, const char *name)
{
    return strlen(name) == n && strncasecmp(s, name, n) == 0;
}

/*
 * Walks the lines of data looking for key in section. Sets *sec_end to the end
 * of the section's last non-blank line (or -1 when the section is missing) and
 * returns the line of the key (*line, *line_len) or 0 when it is missing.
 */
static int find(const char *data, size_t len, const char *section, const char *key,
                long *sec_end, size_t *line, size_t *line_len)
{
    int inside = 0;
    *sec_end = -1;
    for (size_t pos = 0; pos < len;) {
        const char *nl = memchr(data + pos, '\n', len - pos);
        size_t end = nl ? (size_t)(nl - data) : len;
        const char *s = data + pos;
        size_t n = end - pos;
        trim(&s, &n);
        if (n >= 2 && s[0] == '[' && s[n - 1] == ']') {
            inside = same(s + 1, n - 2, section);
            if (inside) *sec_end = (long)end;
        } else if (inside && n > 0) {
            *sec_end = (long)end;
            const char *eq = memchr(s, '=', n);
            if (eq) {
                const char *k = s;
                size_t kn = (size_t)(eq - s);
                trim(&k, &kn);
                if (same(k, kn, key)) { *line = pos; *line_len = end - pos; return 1; }
            }
        }
        pos = nl ? end + 1 : len;
    }
    return 0;
}

int WritePrivateProfileStringA(const char *section, const char *key, const char *value, const char *path)
{
    size_t len = 0, line = 0, line_len = 0;
    long sec_end;
    char *data = read_all(path, &len);
    if (!data) { data = calloc(1, 1); len = 0; }

    const char *eol = strstr(data, "\r\n") || len == 0 ? "\r\n" : "\n";
    size_t cut_from, cut_to;
    char *insert = malloc(strlen(section) + strlen(key) + strlen(value) + 16);

    if (find(data, len, section, key, &sec_end, &line, &line_len)) {
        /* Replaces the line in place, keeping its own line ending. */
        int cr = line_len && data[line + line_len - 1] == '\r';
        sprintf(insert, "%s=%s%s", key, value, cr ? "\r" : "");
        cut_from = line; cut_to = line + line_len;
    } else if (sec_end >= 0) {
        sprintf(insert, "%s%s=%s", eol, key, value);
        cut_from = cut_to = (size_t)sec_end;
        if (cut_from && data[cut_from - 1] == '\r') cut_from = cut_to = cut_from - 1;
    } else {
        int needs_eol = len && data[len - 1] != '\n';
        sprintf(insert, "%s[%s]%s%s=%s%s", needs_eol ? eol : "", section, eol, key, value, eol);
        cut_from = cut_to = len;
    }

    FILE *f = fopen(path, "wb");
    int ok = f != NULL;
    if (ok) {
        ok = fwrite(data, 1, cut_from, f) == cut_from
          && fwrite(insert, 1, strlen(insert), f) == strlen(insert)
          && fwrite(data + cut_to, 1, len - cut_to, f) == len - cut_to;
        int saved = errno;
        if (fclose(f) != 0) ok = 0; else errno = saved;
    }
    free(insert);
    free(data);
    return ok;
}

unsigned int GetPrivateProfileStringA(const char *section, const char *key, const char *def,
                                      char *buf, unsigned int size, const char *path)
{
    size_t len = 0, line = 0, line_len = 0;
    long sec_end;
    const char *value = def ? def : "";
    size_t n = strlen(value);
    char *data = read_all(path, &len);

    if (data && find(data, len, section, key, &sec_end, &line, &line_len)) {
        value = memchr(data + line, '=', line_len) + 1;
        n = line_len - (size_t)(value - (data + line));
        trim(&value, &n);
    }
    if (size == 0) { free(data); return 0; }
    if (n > size - 1) n = size - 1;
    memcpy(buf, value, n);
    buf[n] = '\0';
    free(data);
    return (unsigned int)n;
}
