/* Stand-in for the Windows API entry points SelnoLor P/Invokes (kernel32, shlwapi, shell32), for the
 * build on other systems; SelnoLor.exe.config maps those DLLs here. Strings arrive as UTF-16, as Mono
 * marshals CharSet.Unicode. What has a desktop counterpart does the real work (natural order, the
 * freedesktop trash, xdg-open); what has none answers as Windows does when the feature is off. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* UTF-16 to a new UTF-8 string (surrogate pairs joined); the caller frees it. */
static char *utf8(const wchar16 *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

/* kernel32: there is no sleep timer to hold off here; the previous state is reported as Windows does. */
uint32_t SetThreadExecutionState(uint32_t flags) { (void)flags; return 0x80000000u; }

/* kernel32: no processor records; the caller then counts Environment.ProcessorCount. */
int GetLogicalProcessorInformation(void *buffer, uint32_t *length) { (void)buffer; (void)length; return 1; }

/* kernel32: no 8.3 names on this file system; 0 keeps the long path. */
uint32_t GetShortPathNameW(const wchar16 *lng, wchar16 *shrt, uint32_t size) { (void)lng; (void)shrt; (void)size; return 0; }

/* kernel32: the engines already end with the program through their closed standard input. */
intptr_t CreateJobObjectW(void *attributes, const wchar16 *name) { (void)attributes; (void)name; return 1; }
int SetInformationJobObject(intptr_t job, int cls, void *info, uint32_t len) { (void)job; (void)cls; (void)info; (void)len; return 1; }
int AssignProcessToJobObject(intptr_t job, intptr_t process) { (void)job; (void)process; return 1; }

static wchar16 lower(wchar16 c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }
static int digit(wchar16 c) { return c >= '0' && c <= '9'; }

/* shlwapi: digit runs compare as numbers, everything else without regard to case. */
int StrCmpLogicalW(const wchar16 *a, const wchar16 *b)
{
    while (*a && *b) {
        if (digit(*a) && digit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const wchar16 *ea = a, *eb = b;
            while (digit(*ea)) ea++;
            while (digit(*eb)) eb++;
            if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;
            for (; a < ea; a++, b++) if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wchar16 x = lower(*a), y = lower(*b);
        if (x != y) return x < y ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}

/* shell32: an item ID list is the item's path. */
void *ILCreateFromPathW(const wchar16 *path) { return utf8(path); }
void ILFree(void *pidl) { free(pidl); }

/* shell32: the file manager opens the folder; selecting the items is up to it. */
int SHOpenFolderAndSelectItems(const char *folder, uint32_t count, void **items, uint32_t flags)
{
    (void)count; (void)items; (void)flags;
    pid_t p = fork();
    if (p < 0) return 1;
    if (p == 0) {
        /* Twice forked, so the file manager is nobody's child to wait for. */
        if (fork() == 0) { execlp("xdg-open", "xdg-open", folder, (char *)0); _exit(127); }
        _exit(0);
    }
    waitpid(p, 0, 0);
    return 0;
}

typedef struct {
    void *hwnd; uint32_t wFunc; const wchar16 *pFrom; const wchar16 *pTo;
    uint16_t fFlags; int32_t fAnyOperationsAborted; void *hNameMappings; const wchar16 *lpszProgressTitle;
} SHFILEOPSTRUCTW;

static void mkdirs(const char *dir)
{
    char *d = strdup(dir);
    for (char *p = d + 1; *p; p++) if (*p == '/') { *p = 0; mkdir(d, 0700); *p = '/'; }
    mkdir(d, 0700);
    free(d);
}

/* Moves one path into the freedesktop trash (files/ and info/ under $XDG_DATA_HOME/Trash). */
static int trash(const char *path)
{
    char root[4096], files[4200], info[4200], to[8600], note[8600], stamp[32];
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (data && *data) snprintf(root, sizeof root, "%s/Trash", data);
    else snprintf(root, sizeof root, "%s/.local/share/Trash", home ? home : "/tmp");
    snprintf(files, sizeof files, "%s/files", root);
    snprintf(info, sizeof info, "%s/info", root);
    mkdirs(files); mkdirs(info);
    const char *name = strrchr(path, '/');
    name = name ? name + 1 : path;
    /* A name already in the trash gets a number, as file managers do. */
    snprintf(to, sizeof to, "%s/%s", files, name);
    snprintf(note, sizeof note, "%s/%s.trashinfo", info, name);
    for (int i = 2; access(to, F_OK) == 0 || access(note, F_OK) == 0; i++) {
        snprintf(to, sizeof to, "%s/%s.%d", files, name, i);
        snprintf(note, sizeof note, "%s/%s.%d.trashinfo", info, name, i);
    }
    time_t now = time(0);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    FILE *f = fopen(note, "w");
    if (!f) return 1;
    char *full = realpath(path, 0);
    fprintf(f, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", full ? full : path, stamp);
    free(full);
    fclose(f);
    if (rename(path, to) != 0) { unlink(note); return 1; }
    return 0;
}

/* shell32: FO_DELETE (3) sends each path of the double-null list to the trash; 0 is success. */
int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != 3) return 1;
    int err = 0;
    for (const wchar16 *p = op->pFrom; *p; ) {
        char *path = utf8(p);
        if (trash(path) != 0) err = 1;
        free(path);
        while (*p) p++;
        p++;
    }
    op->fAnyOperationsAborted = err;
    return err;
}
