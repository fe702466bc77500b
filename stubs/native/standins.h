/* Shared by the native Windows stand-ins in stubs/native: the stand-ins' state is plain
   tab-separated files in one folder ($NORTALOR_STANDINS, default ~/.nortalor-standins). */
#ifndef STANDINS_H
#define STANDINS_H

#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define MAX_ROWS 64
#define MAX_COLS 10
#define MAX_LINE 1024

typedef struct { char text[MAX_LINE]; char *cols[MAX_COLS]; int count; } row_t;

static inline void state_path(char *out, size_t size, const char *file)
{
    const char *folder = getenv("NORTALOR_STANDINS");
    char fallback[512];
    if (!folder || !*folder) {
        snprintf(fallback, sizeof fallback, "%s/.nortalor-standins", getenv("HOME") ? getenv("HOME") : ".");
        folder = fallback;
    }
    mkdir(folder, 0755);
    snprintf(out, size, "%s/%s", folder, file);
}

/* Reads a state file; when it does not exist yet it is written with the default lines first. */
static inline int read_rows(const char *file, const char *defaults, row_t *rows)
{
    char path[768], line[MAX_LINE];
    state_path(path, sizeof path, file);
    FILE *f = fopen(path, "r");
    if (!f && defaults) {
        FILE *w = fopen(path, "w");
        if (w) { fputs(defaults, w); fclose(w); }
        f = fopen(path, "r");
    }
    if (!f) return 0;
    int n = 0;
    while (n < MAX_ROWS && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0] || line[0] == '#') continue;
        row_t *r = &rows[n++];
        strcpy(r->text, line);
        r->count = 0;
        for (char *p = r->text; r->count < MAX_COLS;) {
            r->cols[r->count++] = p;
            char *tab = strchr(p, '\t');
            if (!tab) break;
            *tab = 0;
            p = tab + 1;
        }
        for (int i = r->count; i < MAX_COLS; i++) r->cols[i] = "";
    }
    fclose(f);
    return n;
}

static inline void write_rows(const char *file, row_t *rows, int n)
{
    char path[768];
    state_path(path, sizeof path, file);
    FILE *f = fopen(path, "w");
    if (!f) return;
    for (int i = 0; i < n; i++) {
        for (int c = 0; c < rows[i].count; c++) fprintf(f, "%s%s", c ? "\t" : "", rows[i].cols[c]);
        fputc('\n', f);
    }
    fclose(f);
}

/* UTF-16 (what CharSet.Unicode passes) to and from UTF-8; these stand-ins only hold BMP text. */
static inline void to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t o = 0;
    for (; s && *s && o + 4 < size; s++) {
        uint16_t c = *s;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

/* Writes s as UTF-16 with its terminator into out (when not NULL); returns the code units written. */
static inline size_t to_utf16(const char *s, uint16_t *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint16_t c;
        if (*p < 0x80) c = *p++;
        else if ((*p & 0xE0) == 0xC0) { c = (uint16_t)((p[0] & 0x1F) << 6 | (p[1] & 0x3F)); p += 2; }
        else { c = (uint16_t)((p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F)); p += 3; }
        if (out) out[n] = c;
        n++;
    }
    if (out) out[n] = 0;
    return n + 1;
}

/* Whether a service in services.txt (the ServiceController stand-in's state) is running. */
static inline int service_running(const char *name)
{
    row_t rows[MAX_ROWS];
    int n = read_rows("services.txt", NULL, rows);
    for (int i = 0; i < n; i++)
        if (strcasecmp(rows[i].cols[0], name) == 0) return strcmp(rows[i].cols[2], "Running") == 0;
    return 0;
}

#endif
