/*
 * Stands in for the Windows shell's Recycle Bin under Mono: ole32's CoCreateInstance for the
 * FileOperation class (IFileOperation), and shell32's SHCreateItemFromParsingName and
 * SHEmptyRecycleBin. DeleteItem queues a path; PerformOperations moves each queued file or folder
 * into the freedesktop Trash ($XDG_DATA_HOME/Trash, else $HOME/.local/share/Trash) with its
 * .trashinfo; SHEmptyRecycleBin empties that Trash. Only the members the program calls do
 * anything; the other vtable slots return E_NOTIMPL. Built once and installed as libole32.so and
 * libshell32.so on LD_LIBRARY_PATH:
 *   mkdir -p stubs/lib && gcc -shared -fPIC -O2 -o stubs/lib/libole32.so stubs/recycle.c && cp stubs/lib/libole32.so stubs/lib/libshell32.so
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define CLASS_E_CLASSNOTAVAILABLE ((HRESULT)0x80040111)
#define FILE_NOT_FOUND ((HRESULT)0x80070002)

static const GUID CLSID_FileOperation = {0x3AD05575, 0x8857, 0x4850, {0x92, 0x77, 0x11, 0xB8, 0x5B, 0xDB, 0x8E, 0x09}};
static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};
static const GUID IID_IFileOperation = {0x947AAB5F, 0x0A5C, 0x4C13, {0xB4, 0xD6, 0x4B, 0xF7, 0x83, 0x6F, 0xC9, 0xF8}};
static const GUID IID_IShellItem = {0x43826D1E, 0xE718, 0x42EE, {0xBC, 0x55, 0xA1, 0xE2, 0x61, 0xC3, 0x7B, 0xFE}};

/* Both objects start with their vtable pointer, as COM callers expect. libole32.so and libshell32.so
 * are two copies with vtables of their own, so an item is recognised by its magic, not its vtable. */
#define ITEM_MAGIC 0x52435943u
typedef struct { void **vtbl; int refs; uint32_t magic; char *path; } Item;
typedef struct { void **vtbl; int refs; char **queue; int count; int aborted; } Operation;

static int same(const GUID *a, const GUID *b) { return a && memcmp(a, b, sizeof(GUID)) == 0; }

/* UTF-16 from .NET to a malloc'ed UTF-8 string (surrogate pairs joined). */
static char *utf8(const uint16_t *w) {
    size_t n = 0; while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return s;
}

/* $XDG_DATA_HOME/Trash, else $HOME/.local/share/Trash, plus an optional sub-folder. */
static void trash_dir(char *out, size_t size, const char *sub) {
    const char *xdg = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (xdg && *xdg) snprintf(out, size, "%s/Trash%s", xdg, sub);
    else snprintf(out, size, "%s/.local/share/Trash%s", home ? home : "", sub);
}

static void mkdirs(char *path) {
    for (char *p = path + 1; *p; p++) if (*p == '/') { *p = 0; mkdir(path, 0700); *p = '/'; }
    mkdir(path, 0700);
}

/* Moves one absolute path into the Trash; returns 0 on success. Files on another device fail. */
static int trash(const char *path) {
    char files[4096], info[4096], name[4096], target[12288], infofile[12288];
    struct stat st;
    if (path[0] != '/' || lstat(path, &st) != 0) return -1;
    trash_dir(files, sizeof files, "/files"); mkdirs(files);
    trash_dir(info, sizeof info, "/info"); mkdirs(info);
    const char *base = strrchr(path, '/') + 1;
    if (!*base) return -1;
    /* The .trashinfo is created exclusively first, which reserves the name: "a.txt", then "a.txt.2"... */
    int fd = -1;
    for (int n = 1; fd < 0 && n < 10000; n++) {
        if (n == 1) snprintf(name, sizeof name, "%s", base); else snprintf(name, sizeof name, "%s.%d", base, n);
        snprintf(target, sizeof target, "%s/%s", files, name);
        snprintf(infofile, sizeof infofile, "%s/%s.trashinfo", info, name);
        if (lstat(target, &st) == 0) continue;
        fd = open(infofile, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 && errno != EEXIST) return -1;
    }
    if (fd < 0) return -1;
    FILE *f = fdopen(fd, "w");
    if (!f) { close(fd); unlink(infofile); return -1; }
    fputs("[Trash Info]\nPath=", f);
    for (const unsigned char *c = (const unsigned char *)path; *c; c++) {
        if ((*c >= 'A' && *c <= 'Z') || (*c >= 'a' && *c <= 'z') || (*c >= '0' && *c <= '9') || strchr("/-_.~", *c)) fputc(*c, f);
        else fprintf(f, "%%%02X", *c);
    }
    char when[32]; time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fprintf(f, "\nDeletionDate=%s\n", when);
    if (fclose(f) != 0 || rename(path, target) != 0) { unlink(infofile); return -1; }
    return 0;
}

/* IUnknown, shared by both objects (neither hands out any other interface than its own). */
static HRESULT query(void *self, const GUID *iid, void **out, const GUID *own) {
    if (!out) return E_POINTER;
    if (same(iid, &IID_IUnknown) || same(iid, own)) { ((Item *)self)->refs++; *out = self; return S_OK; }
    *out = NULL; return E_NOINTERFACE;
}
static uint32_t AddRef(void *self) { return ++((Item *)self)->refs; }
static HRESULT NotImpl(void) { return E_NOTIMPL; }

/* The shell item: holds the parsed path. */
static HRESULT ItemQI(Item *self, const GUID *iid, void **out) { return query(self, iid, out, &IID_IShellItem); }
static uint32_t ItemRelease(Item *self) {
    int left = --self->refs;
    if (left == 0) { self->magic = 0; free(self->path); free(self); }
    return left;
}
static void *item_vtbl[8] = {ItemQI, AddRef, ItemRelease, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl};

/* IFileOperation slots after IUnknown's, in the interface's order. */
static HRESULT OpQI(Operation *self, const GUID *iid, void **out) { return query(self, iid, out, &IID_IFileOperation); }
static uint32_t OpRelease(Operation *self) {
    int left = --self->refs;
    if (left == 0) { for (int i = 0; i < self->count; i++) free(self->queue[i]); free(self->queue); free(self); }
    return left;
}
static HRESULT SetOperationFlags(Operation *self, uint32_t flags) { (void)self; (void)flags; return S_OK; }
static HRESULT SetOwnerWindow(Operation *self, void *hwnd) { (void)self; (void)hwnd; return S_OK; }
static HRESULT DeleteItem(Operation *self, Item *item, void *sink) {
    (void)sink;
    /* Mono ignores PreserveSig=false on SHCreateItemFromParsingName, so a path that has gone
     * arrives here as no item; report it as Windows does at parse time: file not found. */
    if (!item) return FILE_NOT_FOUND;
    if (item->magic != ITEM_MAGIC) return E_INVALIDARG;
    char **queue = realloc(self->queue, (self->count + 1) * sizeof(char *));
    if (!queue) return E_OUTOFMEMORY;
    self->queue = queue;
    if (!(queue[self->count] = strdup(item->path))) return E_OUTOFMEMORY;
    self->count++;
    return S_OK;
}
static HRESULT PerformOperations(Operation *self) {
    for (int i = 0; i < self->count; i++) { if (trash(self->queue[i]) != 0) self->aborted = 1; free(self->queue[i]); }
    self->count = 0;
    return S_OK;
}
static HRESULT GetAnyOperationsAborted(Operation *self, int32_t *aborted) {
    if (!aborted) return E_POINTER;
    *aborted = self->aborted; return S_OK;
}
static void *op_vtbl[23] = {
    OpQI, AddRef, OpRelease,
    NotImpl /*Advise*/, NotImpl /*Unadvise*/, SetOperationFlags, NotImpl /*SetProgressMessage*/,
    NotImpl /*SetProgressDialog*/, NotImpl /*SetProperties*/, SetOwnerWindow, NotImpl /*ApplyPropertiesToItem*/,
    NotImpl /*ApplyPropertiesToItems*/, NotImpl /*RenameItem*/, NotImpl /*RenameItems*/, NotImpl /*MoveItem*/,
    NotImpl /*MoveItems*/, NotImpl /*CopyItem*/, NotImpl /*CopyItems*/, DeleteItem, NotImpl /*DeleteItems*/,
    NotImpl /*NewItem*/, PerformOperations, GetAnyOperationsAborted};

/* ole32 */
HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
    (void)outer; (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same(clsid, &CLSID_FileOperation)) return CLASS_E_CLASSNOTAVAILABLE;
    if (!same(iid, &IID_IUnknown) && !same(iid, &IID_IFileOperation)) return E_NOINTERFACE;
    Operation *op = calloc(1, sizeof *op);
    if (!op) return E_OUTOFMEMORY;
    op->vtbl = op_vtbl; op->refs = 1; *out = op;
    return S_OK;
}

/* shell32 */
HRESULT SHCreateItemFromParsingName(const uint16_t *path, void *context, const GUID *iid, void **out) {
    (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!path || !path[0]) return E_INVALIDARG;
    if (!same(iid, &IID_IUnknown) && !same(iid, &IID_IShellItem)) return E_NOINTERFACE;
    Item *item = calloc(1, sizeof *item);
    if (!item || !(item->path = utf8(path))) { free(item); return E_OUTOFMEMORY; }
    struct stat st;
    if (lstat(item->path, &st) != 0) { free(item->path); free(item); return FILE_NOT_FOUND; }
    item->vtbl = item_vtbl; item->refs = 1; item->magic = ITEM_MAGIC; *out = item;
    return S_OK;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw) {
    (void)st; (void)flag;
    return ftw->level > 0 && remove(path) != 0 ? -1 : 0;
}

/* Empties the whole Trash whatever root is given (the program passes none). */
HRESULT SHEmptyRecycleBin(void *hwnd, const uint16_t *root, uint32_t flags) {
    (void)hwnd; (void)root; (void)flags;
    char files[4096], info[4096];
    trash_dir(files, sizeof files, "/files"); trash_dir(info, sizeof info, "/info");
    int failed = 0;
    if (access(files, F_OK) == 0 && nftw(files, remove_entry, 16, FTW_DEPTH | FTW_PHYS) != 0) failed = 1;
    if (access(info, F_OK) == 0 && nftw(info, remove_entry, 16, FTW_DEPTH | FTW_PHYS) != 0) failed = 1;
    return failed ? E_FAIL : S_OK;
}
