/* Stand-in for mpr.dll off Windows: what NetworkDrive calls to map drive letters, over
   drives.txt (letter with colon, folder). A folder must exist to be mapped; with MONO_IOMAP=all
   \\tsclient\C\... is the folder /tsclient/C/... */
#include "standins.h"

#define ERROR_BAD_NET_NAME 67
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_MORE_DATA 234
#define ERROR_NOT_CONNECTED 2250

typedef struct {
    uint32_t dwScope, dwType, dwDisplayType, dwUsage;
    uint16_t *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

static int find(row_t *rows, int n, const char *local)
{
    for (int i = 0; i < n; i++)
        if (strcasecmp(rows[i].cols[0], local) == 0) return i;
    return -1;
}

int WNetAddConnection2W(NETRESOURCEW *resource, const uint16_t *password, const uint16_t *user, uint32_t flags)
{
    row_t rows[MAX_ROWS];
    char local[16], remote[MAX_LINE / 2], path[MAX_LINE / 2];
    to_utf8(resource->lpLocalName, local, sizeof local);
    to_utf8(resource->lpRemoteName, remote, sizeof remote);
    int n = read_rows("drives.txt", "", rows);
    if (find(rows, n, local) >= 0) return ERROR_ALREADY_ASSIGNED;

    /* \\server\share\dir is read as /server/share/dir, as MONO_IOMAP=all reads it. */
    const char *p = remote;
    while (*p == '\\' || *p == '/') p++;
    size_t o = 0;
    path[o++] = '/';
    for (; *p && o + 1 < sizeof path; p++) path[o++] = *p == '\\' ? '/' : *p;
    path[o] = 0;
    struct stat st;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) return ERROR_BAD_NET_NAME;

    rows[n].count = 2;
    rows[n].cols[0] = local;
    rows[n].cols[1] = remote;
    write_rows("drives.txt", rows, n + 1);
    return 0;
}

int WNetCancelConnection2W(const uint16_t *name, uint32_t flags, int force)
{
    row_t rows[MAX_ROWS];
    char local[16];
    to_utf8(name, local, sizeof local);
    int n = read_rows("drives.txt", "", rows), i = find(rows, n, local);
    if (i < 0) return ERROR_NOT_CONNECTED;
    rows[i] = rows[n - 1];
    char *p = rows[i].text;
    for (int c = 0; c < rows[i].count; c++) { rows[i].cols[c] = p; p += strlen(p) + 1; }
    write_rows("drives.txt", rows, n - 1);
    return 0;
}

int WNetGetConnectionW(const uint16_t *localName, uint16_t *remoteName, uint32_t *length)
{
    row_t rows[MAX_ROWS];
    char local[16];
    to_utf8(localName, local, sizeof local);
    int n = read_rows("drives.txt", "", rows), i = find(rows, n, local);
    if (i < 0) return ERROR_NOT_CONNECTED;
    uint32_t needed = (uint32_t)to_utf16(rows[i].cols[1], NULL);
    if (*length < needed) { *length = needed; return ERROR_MORE_DATA; }
    to_utf16(rows[i].cols[1], remoteName);
    return 0;
}
