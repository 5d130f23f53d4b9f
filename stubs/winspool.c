/* Stand-in for winspool.drv, the Windows print spooler, and the receipt printer behind it: the
 * seven functions Melsalio.Printer.PrintRaw calls. Built into libwinspool.drv.so, which Mono finds
 * beside the program. Each document's bytes are appended, in order, to a file named after the
 * printer in the folder that WINSPOOL_DIR names; with WINSPOOL_DIR unset no printer opens. */
#include <stdio.h>
#include <stdlib.h>

int OpenPrinterA(const char *printer, FILE **handle, void *defaults) {
  const char *dir = getenv("WINSPOOL_DIR");
  char path[4096];
  *handle = NULL;
  if (dir == NULL || printer == NULL) {
    return 0;
  }
  snprintf(path, sizeof path, "%s/%s", dir, printer);
  *handle = fopen(path, "ab");
  return *handle != NULL;
}

int StartDocPrinterA(FILE *handle, int level, void *docinfo) {
  return handle != NULL;
}

int StartPagePrinter(FILE *handle) {
  return handle != NULL;
}

int WritePrinter(FILE *handle, const void *bytes, int count, int *written) {
  *written = (int) fwrite(bytes, 1, count, handle);
  return *written == count;
}

int EndPagePrinter(FILE *handle) {
  return handle != NULL;
}

int EndDocPrinter(FILE *handle) {
  return fflush(handle) == 0;
}

int ClosePrinter(FILE *handle) {
  return fclose(handle) == 0;
}
