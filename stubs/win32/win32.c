/* Stand-in for the Win32 calls LitePad makes (kernel32 GetFileInformationByHandle and GetACP, user32
   PrintWindow), built as libwin32stub.so and mapped by <dllmap> in LitePad.exe.config on Linux/Mono.
   On Mono a FileStream's SafeFileHandle carries the file descriptor, so the file facts come from fstat. */
#include <langinfo.h>
#include <locale.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef struct { uint32_t low, high; } FileTime;
typedef struct
{
    uint32_t attributes;
    FileTime created, accessed, written;
    uint32_t volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
} FileInformation;

static FileTime ToFileTime(struct timespec t)
{
    /* FILETIME counts 100 ns ticks since 1601-01-01; the Unix epoch is 11644473600 s later. */
    uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    FileTime result = { (uint32_t)ticks, (uint32_t)(ticks >> 32) };
    return result;
}

int GetFileInformationByHandle(intptr_t handle, FileInformation *info)
{
    struct stat s;
    if (fstat((int)handle, &s) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->attributes = S_ISDIR(s.st_mode) ? 0x10 : 0x80;
    info->created = ToFileTime(s.st_ctim);
    info->accessed = ToFileTime(s.st_atim);
    info->written = ToFileTime(s.st_mtim);
    info->volume = (uint32_t)s.st_dev;
    info->sizeHigh = (uint32_t)((uint64_t)s.st_size >> 32);
    info->sizeLow = (uint32_t)s.st_size;
    info->links = (uint32_t)s.st_nlink;
    info->indexHigh = (uint32_t)((uint64_t)s.st_ino >> 32);
    info->indexLow = (uint32_t)s.st_ino;
    return 1;
}

/* The ANSI code page is the code page of the locale's character set. */
unsigned int GetACP(void)
{
    char *saved = strdup(setlocale(LC_CTYPE, NULL));
    setlocale(LC_CTYPE, "");
    const char *codeset = nl_langinfo(CODESET);
    unsigned int page = 20127;
    if (!strcasecmp(codeset, "UTF-8")) page = 65001;
    else if (!strcasecmp(codeset, "EUC-KR")) page = 51949;
    else if (!strcasecmp(codeset, "CP949")) page = 949;
    else if (!strncasecmp(codeset, "ISO-8859-", 9)) page = 28590 + (unsigned int)atoi(codeset + 9);
    else if (!strncasecmp(codeset, "CP", 2)) page = (unsigned int)atoi(codeset + 2);
    setlocale(LC_CTYPE, saved);
    free(saved);
    return page;
}

/* Plain stand-in: there is no window manager capture here, so nothing is drawn. */
int PrintWindow(intptr_t window, intptr_t dc, unsigned int flags) { return 0; }
