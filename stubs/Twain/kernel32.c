/*
 * Stands in for the kernel32.dll calls ZaldaRen.ScannerHost makes, so the host runs where there is no Windows:
 * libraries are loaded with dlopen, global memory is the C heap (every block fixed, so a lock returns the block),
 * and the standard handles are the process's file descriptors. .NET finds it beside the host as libkernel32.dll.so.
 */
#include <dlfcn.h>
#include <errno.h>
#include <malloc.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <time.h>

#define ERROR_MOD_NOT_FOUND 126

/* UTF-16 (what the W calls take) to UTF-8 (what dlopen takes); the caller frees it. */
static char *narrow(const uint16_t *wide)
{
    size_t n = 0;
    while (wide[n]) n++;
    char *out = malloc(n * 3 + 1), *at = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = wide[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && wide[i + 1] >= 0xDC00 && wide[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (wide[++i] - 0xDC00);
        if (c < 0x80) *at++ = (char)c;
        else if (c < 0x800) { *at++ = (char)(0xC0 | c >> 6); *at++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *at++ = (char)(0xE0 | c >> 12); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
        else { *at++ = (char)(0xF0 | c >> 18); *at++ = (char)(0x80 | (c >> 12 & 0x3F)); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
    }
    *at = 0;
    return out;
}

void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    (void)file; (void)flags;
    char *name = narrow(path);
    void *module = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    free(name);
    if (!module) errno = ERROR_MOD_NOT_FOUND;
    return module;
}

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

int FreeLibrary(void *module) { return dlclose(module) == 0; }

void *GetModuleHandleW(const uint16_t *name)
{
    if (!name) return dlopen(NULL, RTLD_LAZY);
    char *narrowed = narrow(name);
    void *module = dlopen(narrowed, RTLD_LAZY | RTLD_NOLOAD);
    free(narrowed);
    return module;
}

void *GlobalAlloc(uint32_t flags, size_t bytes) { (void)flags; return calloc(1, bytes ? bytes : 1); }

void *GlobalFree(void *handle) { free(handle); return NULL; }

void *GlobalLock(void *handle) { return handle; }

int GlobalUnlock(void *handle) { (void)handle; return 0; }

size_t GlobalSize(void *handle) { return handle ? malloc_usable_size(handle) : 0; }

/* STD_INPUT_HANDLE (-10), STD_OUTPUT_HANDLE (-11), STD_ERROR_HANDLE (-12): descriptor 0, 1, 2, plus one so none is null. */
void *GetStdHandle(int32_t which) { return (void *)(intptr_t)(which >= -12 && which <= -10 ? -10 - which + 1 : -1); }

/* FILE_TYPE_DISK 1, FILE_TYPE_CHAR 2, FILE_TYPE_PIPE 3, FILE_TYPE_UNKNOWN 0. */
uint32_t GetFileType(void *handle)
{
    struct stat st;
    if (fstat((int)(intptr_t)handle - 1, &st) != 0) return 0;
    if (S_ISFIFO(st.st_mode) || S_ISSOCK(st.st_mode)) return 3;
    if (S_ISCHR(st.st_mode)) return 2;
    return S_ISREG(st.st_mode) ? 1 : 0;
}
