/* Stand-in for Windows' kernel32 under Mono: LoadLibraryW loads a shared library with dlopen. */
#include <dlfcn.h>
#include <stdint.h>

void *LoadLibraryW(const uint16_t *caminho)
{
    char utf8[4096];
    size_t n = 0;
    for (; *caminho; caminho++)
    {
        uint32_t c = *caminho;
        if (c >= 0xD800 && c < 0xDC00 && caminho[1] >= 0xDC00 && caminho[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++caminho - 0xDC00);
        int k = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        if (n + k + 2 > sizeof utf8) return 0;
        utf8[n++] = "\0\xC0\xE0\xF0"[k] | c >> 6 * k;
        while (k--) utf8[n++] = 0x80 | (c >> 6 * k & 0x3F);
    }
    utf8[n] = 0;
    return dlopen(utf8, RTLD_NOW);
}
