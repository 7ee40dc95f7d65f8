/*
 * Stand-in for the part of the Windows print spooler (winspool.drv) that CustomActions.cs calls:
 * EnumPortsA, OpenPrinterA, XcvDataW and ClosePrinter. It keeps the local ports in a plain text
 * file, one port a line, at the path in the environment variable WINSPOOL_PORTS.
 * Built as libwinspool.drv.so, which Mono loads for DllImport("winspool.drv").
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_ALREADY_EXISTS 183
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801
#define PORT_TYPE_WRITE 0x1
#define PORT_TYPE_READ 0x2

typedef struct
{
    char *pPortName;
    char *pMonitorName;
    char *pDescription;
    int fPortType;
    int Reserved;
} PORT_INFO_2;

static const char LOCAL_PORT[] = "Local Port";
static int xcv_handle;

/* Reads the ports file: one buffer that holds the text, and a pointer to each port's line. */
static int read_ports(char **text, char ***ports)
{
    const char *path = getenv("WINSPOOL_PORTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    long size = 0;
    int count = 0;
    if (file)
    {
        fseek(file, 0, SEEK_END);
        size = ftell(file);
        rewind(file);
    }
    *text = calloc(1, size + 1);
    *ports = calloc(size / 2 + 1, sizeof(char *));
    if (file)
    {
        size = fread(*text, 1, size, file);
        fclose(file);
    }
    for (char *line = strtok(*text, "\r\n"); line; line = strtok(NULL, "\r\n"))
    {
        (*ports)[count++] = line;
    }
    return count;
}

int EnumPortsA(const char *pName, int Level, unsigned char *pPorts, int cbBuf, int *pcbNeeded, int *pcReturned)
{
    char *text, **ports;
    int count = read_ports(&text, &ports);
    int needed = count * (int)sizeof(PORT_INFO_2);
    for (int i = 0; i < count; i++)
    {
        needed += strlen(ports[i]) + 1 + 2 * sizeof(LOCAL_PORT);
    }
    *pcbNeeded = needed;
    *pcReturned = 0;
    if (Level != 2 || pPorts == NULL || cbBuf < needed)
    {
        free(text);
        free(ports);
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    PORT_INFO_2 *info = (PORT_INFO_2 *)pPorts;
    char *strings = (char *)(info + count);
    for (int i = 0; i < count; i++)
    {
        info[i].pPortName = strcpy(strings, ports[i]);
        strings += strlen(ports[i]) + 1;
        info[i].pMonitorName = strcpy(strings, LOCAL_PORT);
        strings += sizeof(LOCAL_PORT);
        info[i].pDescription = strcpy(strings, LOCAL_PORT);
        strings += sizeof(LOCAL_PORT);
        info[i].fPortType = PORT_TYPE_WRITE | PORT_TYPE_READ;
        info[i].Reserved = 0;
    }
    *pcReturned = count;
    free(text);
    free(ports);
    return 1;
}

int OpenPrinterA(const char *pPrinterName, void **phPrinter, void *pDefault)
{
    if (pPrinterName == NULL || strcmp(pPrinterName, ",XcvMonitor Local Port") != 0)
    {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    *phPrinter = &xcv_handle;
    return 1;
}

/* Converts at most count UTF-16 units, up to a terminator, to UTF-8. */
static void utf16_to_utf8(const uint16_t *in, size_t count, char *out)
{
    for (size_t i = 0; i < count && in[i]; i++)
    {
        uint32_t c = in[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            *out++ = c;
        }
        else if (c < 0x800)
        {
            *out++ = 0xC0 | c >> 6;
            *out++ = 0x80 | (c & 0x3F);
        }
        else if (c < 0x10000)
        {
            *out++ = 0xE0 | c >> 12;
            *out++ = 0x80 | (c >> 6 & 0x3F);
            *out++ = 0x80 | (c & 0x3F);
        }
        else
        {
            *out++ = 0xF0 | c >> 18;
            *out++ = 0x80 | (c >> 12 & 0x3F);
            *out++ = 0x80 | (c >> 6 & 0x3F);
            *out++ = 0x80 | (c & 0x3F);
        }
    }
    *out = '\0';
}

int XcvDataW(void *hXcv, const uint16_t *pszDataName, const unsigned char *pInputData, uint32_t cbInputData,
             unsigned char *pOutputData, uint32_t cbOutputData, uint32_t *pcbOutputNeeded, uint32_t *pdwStatus)
{
    char name[64], *text;
    *pcbOutputNeeded = 0;
    utf16_to_utf8(pszDataName, 15, name);
    if (hXcv != &xcv_handle || strcmp(name, "AddPort") != 0 || pInputData == NULL)
    {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    size_t units = cbInputData / 2;
    char *port = malloc(units * 4 + 1);
    utf16_to_utf8((const uint16_t *)pInputData, units, port);

    char **ports;
    int count = read_ports(&text, &ports);
    *pdwStatus = 0;
    for (int i = 0; i < count; i++)
    {
        if (strcmp(ports[i], port) == 0)
        {
            *pdwStatus = ERROR_ALREADY_EXISTS;
        }
    }
    free(text);
    free(ports);
    const char *path = getenv("WINSPOOL_PORTS");
    FILE *file = *pdwStatus == 0 && path ? fopen(path, "a") : NULL;
    if (file)
    {
        fprintf(file, "%s\n", port);
        fclose(file);
    }
    else if (*pdwStatus == 0)
    {
        *pdwStatus = ERROR_ACCESS_DENIED;
    }
    free(port);
    return 1;
}

int ClosePrinter(void *hPrinter)
{
    return hPrinter == &xcv_handle;
}
