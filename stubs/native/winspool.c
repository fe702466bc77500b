/* Stand-in for winspool.drv off Windows: EnumPrintersW (level 2) and GetDefaultPrinterW over
   printers.txt (name, driver, port, attributes, status, queued jobs, default 0/1, security
   descriptor), which stubs/seed writes for the default machine. While the Print Spooler is not
   running, EnumPrintersW fails with 1722 as Windows does. */
#include "standins.h"

#define ERROR_INSUFFICIENT_BUFFER 122
#define RPC_S_SERVER_UNAVAILABLE 1722

typedef struct {
    uint16_t *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    uint16_t *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

int EnumPrintersW(uint32_t flags, const uint16_t *name, uint32_t level, unsigned char *buffer, uint32_t size,
                  uint32_t *needed, uint32_t *returned)
{
    row_t rows[MAX_ROWS];
    *needed = 0;
    *returned = 0;
    if (!service_running("Spooler")) { errno = RPC_S_SERVER_UNAVAILABLE; return 0; }
    int n = read_rows("printers.txt", NULL, rows);
    uint32_t total = (uint32_t)(n * sizeof(PRINTER_INFO_2W));
    for (int i = 0; i < n; i++)
        total += (uint32_t)((to_utf16(rows[i].cols[0], NULL) + to_utf16(rows[i].cols[1], NULL) + to_utf16(rows[i].cols[2], NULL)) * 2);
    *needed = total;
    if (n == 0) { errno = 0; return 1; }
    if (!buffer || size < total) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }

    PRINTER_INFO_2W *info = (PRINTER_INFO_2W *)buffer;
    uint16_t *text = (uint16_t *)(buffer + n * sizeof(PRINTER_INFO_2W));
    memset(buffer, 0, n * sizeof(PRINTER_INFO_2W));
    for (int i = 0; i < n; i++) {
        info[i].pPrinterName = text; text += to_utf16(rows[i].cols[0], text);
        info[i].pDriverName = text; text += to_utf16(rows[i].cols[1], text);
        info[i].pPortName = text; text += to_utf16(rows[i].cols[2], text);
        info[i].Attributes = (uint32_t)strtoul(rows[i].cols[3], NULL, 0);
        info[i].Status = (uint32_t)strtoul(rows[i].cols[4], NULL, 0);
        info[i].cJobs = (uint32_t)strtoul(rows[i].cols[5], NULL, 0);
    }
    *returned = (uint32_t)n;
    errno = 0;
    return 1;
}

int GetDefaultPrinterW(uint16_t *buffer, uint32_t *size)
{
    row_t rows[MAX_ROWS];
    int n = read_rows("printers.txt", NULL, rows);
    for (int i = 0; i < n; i++) {
        if (strcmp(rows[i].cols[6], "1") != 0) continue;
        uint32_t length = (uint32_t)to_utf16(rows[i].cols[0], NULL);
        if (!buffer || *size < length) { *size = length; errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
        to_utf16(rows[i].cols[0], buffer);
        *size = length;
        return 1;
    }
    *size = 0;
    errno = 2;
    return 0;
}
