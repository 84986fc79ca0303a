/* Stand-in for the native deleted-file scanner Scan.dll (and its twin Scan1.dll), which can't be
   had here. It reads no raw disk: it opens the drive name it is given (such as "C:") as a directory,
   relative to the current directory, and reports each regular file in it as one deleted file. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define SE_SUCCESS 0
#define SE_CANNOT_OPEN_DRIVE 1

#pragma pack(push, 1)
typedef struct
{
    uint16_t *Path;
    uint16_t *FileName;
    int64_t FileSize;
    double DateTimeCreated;
    double DateTimeModified;
    int32_t Deleted;
    uint8_t RecoverQuality;
} FileInfoRec;
#pragma pack(pop)

typedef void (*ScanCallback)(void *fileInfo, int32_t *stop, uint8_t percentComplete);

/* A BSTR: UTF-16 text preceded by the 4-byte count of its bytes and ended by a 0. */
static uint16_t *bstr_from_utf8(const char *s)
{
    char *block = malloc(4 + (strlen(s) + 1) * 2);
    uint16_t *text = (uint16_t *)(block + 4);
    uint32_t len = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80)
            c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            c -= 0x10000;
            text[len++] = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        text[len++] = (uint16_t)c;
    }
    text[len] = 0;
    *(uint32_t *)block = len * 2;
    return text;
}

static void bstr_free(uint16_t *text)
{
    free((char *)text - 4);
}

/* days since 30 December 1899, as an OLE date counts them */
static double ole_date(time_t t)
{
    return t / 86400.0 + 25569.0;
}

static int regular_file(const char *drive, const char *name, struct stat *st)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", drive, name);
    return stat(path, st) == 0 && S_ISREG(st->st_mode);
}

int ScanDrive(const char *drive, uint8_t mode, uint32_t flags, ScanCallback callback)
{
    DIR *dir = opendir(drive);
    struct dirent *entry;
    struct stat st;
    uint64_t total = 0, done = 0;
    int32_t stop = 0;
    (void)mode;
    (void)flags;
    if (!dir)
        return SE_CANNOT_OPEN_DRIVE;
    while ((entry = readdir(dir)))
        total += regular_file(drive, entry->d_name, &st);
    rewinddir(dir);
    while (!stop && (entry = readdir(dir)))
    {
        if (!regular_file(drive, entry->d_name, &st))
            continue;
        FileInfoRec rec = {bstr_from_utf8(drive), bstr_from_utf8(entry->d_name), st.st_size,
                           ole_date(st.st_ctime), ole_date(st.st_mtime), 1, 100};
        done++;
        callback(&rec, &stop, (uint8_t)(done < total ? done * 100 / total : 100));
        bstr_free(rec.Path);
        bstr_free(rec.FileName);
    }
    if (!stop)
        callback(NULL, &stop, 100);
    closedir(dir);
    return SE_SUCCESS;
}
