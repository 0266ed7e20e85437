/*
 * Stand-in for Windows' print spooler (winspool.drv), so that Print1 runs under Mono on Linux.
 * It is not a spooler: it knows one printer, named by the setting PRINT1_PRINTER, whose port
 * IP_<PRINT1_PRINTER_HOST> reaches the stand-in printer at PRINT1_PRINTER_HOST:PRINT1_PRINTER_PORT
 * (loopback). Each document's bytes go unchanged over one TCP connection to that printer.
 * Only the calls that Print1 makes are here. Built as libwinspool.Drv.so by stubs/stand-in.sh.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <arpa/inet.h>

#define PRINTER_ATTRIBUTE_LOCAL 0x40
#define PRINTER_ATTRIBUTE_ENABLE_BIDI 0x800

typedef uint16_t WCHAR;

/* under Mono, the LPTStr fields of Print1's PRINTER_INFO_2 are UTF-8 char pointers */
typedef struct {
	char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
	void *pDevMode;
	char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
	void *pSecurityDescriptor;
	uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct {
	WCHAR *pPrinterName, *pServerName;
	uint32_t Attributes;
} PRINTER_INFO_4;

typedef struct {
	int fd;		/* the open document's connection, or -1 */
} PRINTER;

static const char *setting(const char *name)
{
	const char *value = getenv(name);
	return value ? value : "";
}

int OpenPrinterW(const WCHAR *pName, void **phPrinter, void *pDefault)
{
	const char *name = setting("PRINT1_PRINTER");
	size_t i = 0;
	(void)pDefault;
	*phPrinter = NULL;
	if (!pName || !*name)
		return 0;
	for (; name[i] && pName[i] == (unsigned char)name[i]; i++)
		;
	if (name[i] || pName[i])
		return 0;
	PRINTER *printer = malloc(sizeof(PRINTER));
	printer->fd = -1;
	*phPrinter = printer;
	return 1;
}

int ClosePrinter(PRINTER *printer)
{
	if (!printer)
		return 0;
	if (printer->fd >= 0)
		close(printer->fd);
	free(printer);
	return 1;
}

int GetPrinterW(PRINTER *printer, uint32_t level, uint8_t *pPrinter, uint32_t cbBuf, uint32_t *pcbNeeded)
{
	static char port[300];
	*pcbNeeded = sizeof(PRINTER_INFO_2);
	if (!printer || level != 2 || !pPrinter || cbBuf < sizeof(PRINTER_INFO_2))
		return 0;
	strcpy(port, "IP_");
	strncat(port, setting("PRINT1_PRINTER_HOST"), sizeof(port) - 4);
	/* the strings live here, not in the caller's buffer, which Print1 copies before reading */
	PRINTER_INFO_2 *info = (PRINTER_INFO_2 *)pPrinter;
	memset(info, 0, sizeof(PRINTER_INFO_2));
	info->pPrinterName = (char *)setting("PRINT1_PRINTER");
	info->pPortName = port;
	info->Attributes = PRINTER_ATTRIBUTE_LOCAL | PRINTER_ATTRIBUTE_ENABLE_BIDI;
	return 1;
}

int EnumPrintersW(uint32_t flags, const WCHAR *pName, uint32_t level, uint8_t *pPrinterEnum, uint32_t cbBuf, uint32_t *pcbNeeded, uint32_t *pcReturned)
{
	const char *name = setting("PRINT1_PRINTER");
	size_t length = strlen(name), i;
	(void)flags; (void)pName;
	*pcReturned = 0;
	*pcbNeeded = length ? sizeof(PRINTER_INFO_4) + (length + 1) * sizeof(WCHAR) : 0;
	if (level != 4 || cbBuf < *pcbNeeded)
		return 0;
	if (!length)
		return 1;
	PRINTER_INFO_4 *info = (PRINTER_INFO_4 *)pPrinterEnum;
	WCHAR *text = (WCHAR *)(pPrinterEnum + sizeof(PRINTER_INFO_4));
	for (i = 0; i <= length; i++)
		text[i] = (unsigned char)name[i];
	info->pPrinterName = text;
	info->pServerName = NULL;
	info->Attributes = PRINTER_ATTRIBUTE_LOCAL;
	*pcReturned = 1;
	return 1;
}

uint32_t StartDocPrinterW(PRINTER *printer, uint32_t level, void *pDocInfo)
{
	struct sockaddr_in address;
	(void)level; (void)pDocInfo;
	if (!printer || printer->fd >= 0)
		return 0;
	memset(&address, 0, sizeof(address));
	address.sin_family = AF_INET;
	address.sin_port = htons((uint16_t)atoi(setting("PRINT1_PRINTER_PORT")));
	if (inet_pton(AF_INET, setting("PRINT1_PRINTER_HOST"), &address.sin_addr) != 1)
		return 0;
	printer->fd = socket(AF_INET, SOCK_STREAM, 0);
	if (printer->fd < 0)
		return 0;
	if (connect(printer->fd, (struct sockaddr *)&address, sizeof(address)) != 0) {
		close(printer->fd);
		printer->fd = -1;
		return 0;
	}
	return 1;
}

int WritePrinter(PRINTER *printer, const uint8_t *pBuf, uint32_t cbBuf, uint32_t *pcWritten)
{
	uint32_t sent = 0;
	*pcWritten = 0;
	if (!printer || printer->fd < 0)
		return 0;
	while (sent < cbBuf) {
		ssize_t n = send(printer->fd, pBuf + sent, cbBuf - sent, MSG_NOSIGNAL);
		if (n <= 0)
			return 0;
		sent += (uint32_t)n;
	}
	*pcWritten = sent;
	return 1;
}

/* ends the document and returns once the printer has closed its side, so that what it was sent is in place */
int EndDocPrinter(PRINTER *printer)
{
	char buffer[4096];
	if (!printer || printer->fd < 0)
		return 0;
	shutdown(printer->fd, SHUT_WR);
	while (recv(printer->fd, buffer, sizeof(buffer), 0) > 0)
		;
	close(printer->fd);
	printer->fd = -1;
	return 1;
}
