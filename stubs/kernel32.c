/* Stand-in for Windows' kernel32.dll: only LoadLibraryExW, which CargaNativa calls to load
   libvosk.dll. The UTF-16 path is turned into UTF-8 and dlopen'ed; NULL on failure, with errno
   set for Marshal.GetLastWin32Error. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryExW(const uint16_t *ruta, void *reservado, uint32_t opciones)
{
    size_t n = 0;
    while (ruta[n]) n++;
    char *utf8 = malloc(n * 3 + 1), *p = utf8;
    if (!utf8) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = ruta[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (ruta[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    void *h = dlopen(utf8, RTLD_NOW | RTLD_GLOBAL);
    free(utf8);
    if (!h) errno = ENOENT;
    return h;
}
