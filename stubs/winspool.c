/* Stand-in for the Windows print spooler (winspool.drv), built off Windows as libwinspool.drv.so next to
 * Valnoro.exe. A printer is a folder under $WINSPOOL_DIR; each document becomes a new file there, 1.prn,
 * 2.prn and so on, holding exactly the bytes written. Only the calls that RawPrint makes. */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct { char folder[PATH_MAX]; int fd; } printer;
typedef struct { const uint16_t *name, *output, *type; } doc_info_1;

/* Names arrive as UTF-16; the folder names are UTF-8. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, printer **handle, void *defaults)
{
    char utf8[NAME_MAX * 4];
    struct stat st;
    const char *root = getenv("WINSPOOL_DIR");
    printer *p = calloc(1, sizeof *p);
    to_utf8(name, utf8, sizeof utf8);
    snprintf(p->folder, sizeof p->folder, "%s/%s", root ? root : ".", utf8);
    if (!*utf8 || stat(p->folder, &st) != 0 || !S_ISDIR(st.st_mode)) { free(p); errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    p->fd = -1;
    *handle = p;
    return 1;
}

/* The job id is the first free file number; O_EXCL keeps two jobs from sharing a file. */
int StartDocPrinterW(printer *p, int level, doc_info_1 *info)
{
    char path[PATH_MAX + 16];
    for (int job = 1; job < INT_MAX; job++) {
        snprintf(path, sizeof path, "%s/%d.prn", p->folder, job);
        if ((p->fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644)) >= 0) return job;
        if (errno != EEXIST) return 0;
    }
    return 0;
}

int StartPagePrinter(printer *p) { return p->fd >= 0; }
int EndPagePrinter(printer *p) { return p->fd >= 0; }

int WritePrinter(printer *p, const void *bytes, int count, int *written)
{
    ssize_t n = write(p->fd, bytes, count);
    *written = n < 0 ? 0 : (int)n;
    return n >= 0;
}

int EndDocPrinter(printer *p)
{
    int ok = p->fd >= 0 && close(p->fd) == 0;
    p->fd = -1;
    return ok;
}

int ClosePrinter(printer *p)
{
    if (p->fd >= 0) close(p->fd);
    free(p);
    return 1;
}
