/*
 * Stand-in for the Windows print spooler (winspool.drv), which these machines lack: a small
 * library with only the entry points that PrinterSettings and PrintLabel declare. Mono loads it
 * for DllImport("winspool.drv") as libwinspool.drv.so:
 *     gcc -shared -fPIC -o libwinspool.drv.so winspool.c
 * Its queues are read from the text file that the environment variable WINSPOOL_QUEUES names, one
 * "queue name=port name" a line. A job on a queue whose port is IP_<host> or IP_<host>:<web port>
 * goes over TCP to <host>:9100, as the standard TCP/IP port sends raw jobs, and is complete when
 * its document ends.
 */
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;

/* An open queue: what a handle points to */
typedef struct {
    char name[256];
    char port[256];
    int fd; /* the job's connection while a document is open, else -1 */
} QUEUE;

/* Level-2 printer information in the spooler's layout */
typedef struct {
    char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

BOOL OpenPrinterA(const char *name, QUEUE **handle, void *defaults)
{
    const char *path = getenv("WINSPOOL_QUEUES");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[520];
    *handle = NULL;
    if (!f || !name)
        return 0;
    while (!*handle && fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        line[strcspn(line, "\r\n")] = 0;
        if (!eq || strlen(name) != (size_t)(eq - line) || strncmp(line, name, eq - line) != 0
            || eq - line >= 256 || strlen(eq + 1) >= 256)
            continue;
        *handle = calloc(1, sizeof(QUEUE));
        memcpy((*handle)->name, line, eq - line);
        strcpy((*handle)->port, eq + 1);
        (*handle)->fd = -1;
    }
    fclose(f);
    return *handle != NULL;
}

BOOL ClosePrinter(QUEUE *q)
{
    if (!q)
        return 0;
    if (q->fd >= 0)
        close(q->fd);
    free(q);
    return 1;
}

/* Fills buf with the queue's name and port name, the other strings empty. Too small a buffer
   gives false, with the size needed in *needed. */
BOOL GetPrinterA(QUEUE *q, DWORD level, unsigned char *buf, DWORD cbBuf, DWORD *needed)
{
    PRINTER_INFO_2 *info = (PRINTER_INFO_2 *)buf;
    size_t nName, nPort;
    char *strings, *empty;
    if (!q || level != 2)
        return 0;
    nName = strlen(q->name) + 1;
    nPort = strlen(q->port) + 1;
    *needed = sizeof(PRINTER_INFO_2) + nName + nPort + 1;
    if (!buf || cbBuf < *needed)
        return 0;
    memset(info, 0, sizeof(PRINTER_INFO_2));
    strings = (char *)(info + 1);
    info->pPrinterName = memcpy(strings, q->name, nName);
    info->pPortName = memcpy(strings + nName, q->port, nPort);
    empty = strings + nName + nPort;
    *empty = 0;
    info->pServerName = info->pShareName = info->pDriverName = info->pComment = info->pLocation = empty;
    info->pSepFile = info->pPrintProcessor = info->pDatatype = info->pParameters = empty;
    return 1;
}

/* Opens the job's connection to <host>:9100 and returns the job's number, or 0. */
DWORD StartDocPrinterA(QUEUE *q, DWORD level, void *docInfo)
{
    static DWORD lastJob;
    char host[256];
    struct addrinfo hints = { 0 }, *addrs, *a;
    if (!q || q->fd >= 0 || strncmp(q->port, "IP_", 3) != 0)
        return 0;
    strcpy(host, q->port + 3);
    host[strcspn(host, ":")] = 0;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, "9100", &hints, &addrs) != 0)
        return 0;
    for (a = addrs; a && q->fd < 0; a = a->ai_next) {
        q->fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (q->fd >= 0 && connect(q->fd, a->ai_addr, a->ai_addrlen) != 0) {
            close(q->fd);
            q->fd = -1;
        }
    }
    freeaddrinfo(addrs);
    return q->fd >= 0 ? ++lastJob : 0;
}

BOOL StartPagePrinter(QUEUE *q)
{
    return q && q->fd >= 0;
}

BOOL EndPagePrinter(QUEUE *q)
{
    return q && q->fd >= 0;
}

BOOL WritePrinter(QUEUE *q, const unsigned char *buf, DWORD cb, DWORD *written)
{
    *written = 0;
    if (!q || q->fd < 0)
        return 0;
    while (*written < cb) {
        ssize_t n = send(q->fd, buf + *written, cb - *written, MSG_NOSIGNAL);
        if (n <= 0)
            return 0;
        *written += n;
    }
    return 1;
}

/* Ends the job: the connection closes, and the printer has the whole job. */
BOOL EndDocPrinter(QUEUE *q)
{
    if (!q || q->fd < 0)
        return 0;
    close(q->fd);
    q->fd = -1;
    return 1;
}
