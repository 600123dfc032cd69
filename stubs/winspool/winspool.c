/*
 * Stand-in for the Windows print spooler (winspool.drv): the functions KP352Printer.NativeMethods
 * imports. A printer is a file: WritePrinter appends the raw bytes of the job to
 * "<printer name>.prn" in the folder named by env PRINTER_SPOOL_DIR, else the temp folder
 * (env TMPDIR, else /tmp). The characters '/' and '\' of the printer name become '_' in the file
 * name.
 */
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    char path[PATH_MAX];
} printer_t;

/* DOC_INFO_1 */
typedef struct {
    const char *pDocName;
    const char *pOutputFile;
    const char *pDatatype;
} doc_info_1;

static uint32_t next_job = 1;

int OpenPrinterA(const char *name, void **handle, void *defaults)
{
    const char *dir = getenv("PRINTER_SPOOL_DIR");
    printer_t *p;
    char *c;
    int len;

    (void)defaults;
    if (handle == NULL)
        return 0;
    *handle = NULL;
    if (name == NULL || *name == 0)
        return 0;
    if (dir == NULL || *dir == 0)
        dir = getenv("TMPDIR");
    if (dir == NULL || *dir == 0)
        dir = "/tmp";
    p = malloc(sizeof *p);
    if (p == NULL)
        return 0;
    len = snprintf(p->path, sizeof p->path, "%s/", dir);
    if (len < 0 || snprintf(p->path + len, sizeof p->path - (size_t)len, "%s.prn", name) >= (int)(sizeof p->path - (size_t)len)) {
        free(p);
        return 0;
    }
    for (c = p->path + len; *c; c++)
        if (*c == '/' || *c == '\\')
            *c = '_';
    *handle = p;
    return 1;
}

int ClosePrinter(void *handle)
{
    if (handle == NULL)
        return 0;
    free(handle);
    return 1;
}

/* Answers the job number. */
uint32_t StartDocPrinterA(void *handle, uint32_t level, const doc_info_1 *info)
{
    (void)info;
    if (handle == NULL || level != 1)
        return 0;
    return __sync_fetch_and_add(&next_job, 1);
}

int EndDocPrinter(void *handle)
{
    return handle != NULL;
}

int StartPagePrinter(void *handle)
{
    return handle != NULL;
}

int EndPagePrinter(void *handle)
{
    return handle != NULL;
}

int WritePrinter(void *handle, const void *buf, uint32_t count, uint32_t *written)
{
    printer_t *p = handle;
    FILE *f;
    size_t done;

    if (written != NULL)
        *written = 0;
    if (p == NULL || (buf == NULL && count > 0))
        return 0;
    f = fopen(p->path, "ab");
    if (f == NULL)
        return 0;
    done = fwrite(buf, 1, count, f);
    if (fclose(f) != 0)
        done = 0;
    if (written != NULL)
        *written = (uint32_t)done;
    return done == count;
}
