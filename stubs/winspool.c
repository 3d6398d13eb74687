/*
 * A plain stand-in for winspool.drv, Windows' print spooler, for running EvdeVo off Windows.
 * tests/run compiles it into stubs/winspool.drv, where Mono finds it for NetworkPrinter's
 * DllImports. It shares $NET_STUB_DIR (default /tmp/net-stub) with stubs/net.exe: a printer
 * \\server\printer can be connected when net.exe has recorded a session with that server and the
 * folder /server/printer exists. The connections are kept in "printers", the default printer in
 * "default". A failure returns 0 and sets errno to the Windows error code as its last step, as
 * Mono reads errno as Marshal.GetLastWin32Error().
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PRINTER_NAME 1801
#define LINE_SIZE 4096

/* Opens a file of the state that net.exe shares. */
static FILE *open_state(const char *name, const char *mode)
{
	char path[LINE_SIZE];
	const char *dir = getenv("NET_STUB_DIR");
	snprintf(path, sizeof path, "%s/%s", dir ? dir : "/tmp/net-stub", name);
	return fopen(path, mode);
}

/* Whether a file of the state holds the line, in any case. */
static int has_line(const char *name, const char *line)
{
	char buffer[LINE_SIZE];
	int found = 0;
	FILE *file = open_state(name, "r");
	if (!file)
		return 0;
	while (!found && fgets(buffer, sizeof buffer, file)) {
		buffer[strcspn(buffer, "\n")] = '\0';
		found = strcasecmp(buffer, line) == 0;
	}
	fclose(file);
	return found;
}

/* Leaves errno at the Windows error code, as the last step of a call that failed. */
static int fail(int code)
{
	errno = code;
	return 0;
}

int AddPrinterConnection(const char *name)
{
	char server[LINE_SIZE], folder[LINE_SIZE];
	struct stat info;
	FILE *file;
	size_t i;

	if (strncmp(name, "\\\\", 2) != 0)
		return fail(ERROR_INVALID_PRINTER_NAME);
	snprintf(server, sizeof server, "%.*s", (int)strcspn(name + 2, "\\"), name + 2);
	if (!has_line("sessions", server))
		return fail(ERROR_ACCESS_DENIED);

	snprintf(folder, sizeof folder, "%s", name + 1);
	for (i = 0; folder[i]; i++)
		if (folder[i] == '\\')
			folder[i] = '/';
	if (stat(folder, &info) != 0 || !S_ISDIR(info.st_mode))
		return fail(ERROR_INVALID_PRINTER_NAME);

	if (!has_line("printers", name) && (file = open_state("printers", "a"))) {
		fprintf(file, "%s\n", name);
		fclose(file);
	}
	return 1;
}

int DeletePrinterConnection(const char *name)
{
	char buffer[LINE_SIZE], kept[16 * LINE_SIZE] = "";
	FILE *file;

	if (!has_line("printers", name))
		return fail(ERROR_INVALID_PRINTER_NAME);

	file = open_state("printers", "r");
	while (fgets(buffer, sizeof buffer, file)) {
		buffer[strcspn(buffer, "\n")] = '\0';
		if (strcasecmp(buffer, name) != 0 && strlen(kept) + strlen(buffer) + 2 < sizeof kept) {
			strcat(kept, buffer);
			strcat(kept, "\n");
		}
	}
	fclose(file);
	file = open_state("printers", "w");
	fputs(kept, file);
	fclose(file);
	return 1;
}

int SetDefaultPrinter(const char *name)
{
	FILE *file;

	if (!has_line("printers", name))
		return fail(ERROR_INVALID_PRINTER_NAME);

	file = open_state("default", "w");
	fprintf(file, "%s\n", name);
	fclose(file);
	return 1;
}
