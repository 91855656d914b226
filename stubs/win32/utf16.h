/* Stand-in helper (not a Windows piece): UTF-16 <-> UTF-8 for the Windows-style "W" functions of the
   stand-ins in win32.c and ../ipblocking/ipblocking.c (Mono passes CharSet.Unicode strings as UTF-16). */
#ifndef STUB_UTF16_H
#define STUB_UTF16_H
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t WCHAR;

/* UTF-16 -> newly allocated UTF-8 (NULL in, NULL out). */
static char *u16to8(const WCHAR *s)
{
    if (!s) return NULL;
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

/* UTF-8 -> UTF-16 into out (room for cap units incl. the terminator, out may be NULL to count).
   Returns the units needed without the terminator. */
static size_t u8to16(const char *s, WCHAR *out, size_t cap)
{
    size_t k = 0, w = 0; /* units needed, units written */
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        int units = c >= 0x10000 ? 2 : 1;
        if (out && w == k && k + units < cap) {
            if (units == 2) { out[w++] = 0xD800 + ((c - 0x10000) >> 10); out[w++] = 0xDC00 + (c & 0x3FF); }
            else out[w++] = c;
        }
        k += units;
    }
    if (out && cap) out[w] = 0;
    return k;
}
#endif
