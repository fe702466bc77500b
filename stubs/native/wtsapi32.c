/* Stand-in for wtsapi32.dll off Windows: the functions WtsSessionManager calls, over sessions.txt
   (id, window station, user, state, client PC, protocol 0 console / 2 RDP, logon and last input
   as FILETIME). The current session is the one named by SESSIONNAME (Console when unset).
   Logging off removes a session, disconnecting marks it Disconnected, and a message is
   appended to messages.txt. */
#include <time.h>
#include "standins.h"

#define WTS_DISCONNECTED 4
#define ERROR_CTX_WINSTATION_NOT_FOUND 7022
#define IDASYNC 32001

typedef struct { uint32_t SessionId; uint16_t *pWinStationName; int32_t State; } WTS_SESSION_INFOW;

typedef struct {
    int32_t State;
    uint32_t SessionId, IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames, IncomingCompressedBytes, OutgoingCompressedBytes;
    uint16_t WinStationName[32], Domain[17], UserName[21];
    int64_t ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
} WTSINFOW;

static int64_t filetime_now(void) { return ((int64_t)time(NULL) + 11644473600LL) * 10000000LL; }

static int load(row_t *rows)
{
    char defaults[512];
    long long now = (long long)filetime_now();
    snprintf(defaults, sizeof defaults, "1\tConsole\t%s\t0\t\t0\t%lld\t%lld\n", getenv("USER") ? getenv("USER") : "root", now, now);
    return read_rows("sessions.txt", defaults, rows);
}

static int find(row_t *rows, int n, int id)
{
    const char *station = getenv("SESSIONNAME");
    if (!station || !*station) station = "Console";
    for (int i = 0; i < n; i++)
        if (id == -1 ? strcasecmp(rows[i].cols[1], station) == 0 : atoi(rows[i].cols[0]) == id) return i;
    return -1;
}

int WTSEnumerateSessionsW(void *server, uint32_t reserved, uint32_t version, WTS_SESSION_INFOW **sessions, uint32_t *count)
{
    row_t rows[MAX_ROWS];
    int n = load(rows);
    size_t size = n * sizeof(WTS_SESSION_INFOW);
    for (int i = 0; i < n; i++) size += to_utf16(rows[i].cols[1], NULL) * 2;
    WTS_SESSION_INFOW *info = malloc(size ? size : 1);
    uint16_t *text = (uint16_t *)(info + n);
    for (int i = 0; i < n; i++) {
        info[i].SessionId = (uint32_t)atoi(rows[i].cols[0]);
        info[i].pWinStationName = text;
        text += to_utf16(rows[i].cols[1], text);
        info[i].State = atoi(rows[i].cols[3]);
    }
    *sessions = info;
    *count = (uint32_t)n;
    return 1;
}

int WTSQuerySessionInformationW(void *server, int id, int infoClass, void **buffer, uint32_t *bytes)
{
    row_t rows[MAX_ROWS];
    int n = load(rows), i = find(rows, n, id);
    if (i < 0) { errno = ERROR_CTX_WINSTATION_NOT_FOUND; return 0; }
    row_t *r = &rows[i];
    const char *text = NULL;
    switch (infoClass) {
    case 4: { uint32_t *v = malloc(4); *v = (uint32_t)atoi(r->cols[0]); *buffer = v; *bytes = 4; return 1; }
    case 5: text = r->cols[2]; break;
    case 10: text = r->cols[4]; break;
    case 16: { uint16_t *v = malloc(2); *v = (uint16_t)atoi(r->cols[5]); *buffer = v; *bytes = 2; return 1; }
    case 24: {
        WTSINFOW *info = calloc(1, sizeof(WTSINFOW));
        info->State = atoi(r->cols[3]);
        info->SessionId = (uint32_t)atoi(r->cols[0]);
        uint16_t name[64];
        to_utf16(r->cols[1], name); memcpy(info->WinStationName, name, 31 * 2);
        to_utf16(r->cols[2], name); memcpy(info->UserName, name, 20 * 2);
        info->LogonTime = atoll(r->cols[6]);
        info->LastInputTime = atoll(r->cols[7]);
        info->CurrentTime = filetime_now();
        *buffer = info;
        *bytes = sizeof(WTSINFOW);
        return 1;
    }
    default: errno = 87; return 0;
    }
    uint16_t *v = malloc(to_utf16(text, NULL) * 2);
    *bytes = (uint32_t)(to_utf16(text, v) * 2);
    *buffer = v;
    return 1;
}

void WTSFreeMemory(void *memory) { free(memory); }

int WTSLogoffSession(void *server, int id, int wait)
{
    row_t rows[MAX_ROWS];
    int n = load(rows), i = find(rows, n, id);
    if (i < 0) { errno = ERROR_CTX_WINSTATION_NOT_FOUND; return 0; }
    memmove(&rows[i], &rows[i + 1], (n - i - 1) * sizeof(row_t));
    /* The column pointers point into each row's own text, so they are set again after the move. */
    for (int k = i; k < n - 1; k++) {
        char *p = rows[k].text;
        for (int c = 0; c < rows[k].count; c++) { rows[k].cols[c] = p; p += strlen(p) + 1; }
    }
    write_rows("sessions.txt", rows, n - 1);
    return 1;
}

int WTSDisconnectSession(void *server, int id, int wait)
{
    row_t rows[MAX_ROWS];
    int n = load(rows), i = find(rows, n, id);
    if (i < 0) { errno = ERROR_CTX_WINSTATION_NOT_FOUND; return 0; }
    char state[4];
    snprintf(state, sizeof state, "%d", WTS_DISCONNECTED);
    rows[i].cols[3] = state;
    write_rows("sessions.txt", rows, n);
    return 1;
}

int WTSSendMessageW(void *server, int id, const uint16_t *title, uint32_t titleBytes, const uint16_t *message,
                    uint32_t messageBytes, uint32_t style, uint32_t timeout, int32_t *response, int wait)
{
    row_t rows[MAX_ROWS];
    int n = load(rows), i = find(rows, n, id);
    if (i < 0) { errno = ERROR_CTX_WINSTATION_NOT_FOUND; return 0; }
    char path[768], t[512], m[2048];
    to_utf8(title, t, sizeof t);
    to_utf8(message, m, sizeof m);
    state_path(path, sizeof path, "messages.txt");
    FILE *f = fopen(path, "a");
    if (f) { fprintf(f, "session %d (%s)\t%s\t%s\n", id, rows[i].cols[2], t, m); fclose(f); }
    *response = IDASYNC;
    return 1;
}
