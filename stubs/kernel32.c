/* Stand-in for Windows' kernel32.dll under Mono, with the one call that TimelineStore makes:
   MoveFileExW. src/mono.config maps kernel32.dll to the library built from this file. It renames
   the file and always replaces the target in one step, as the caller's flag 1 asks; the flags are
   not read otherwise, and write through (flag 8) adds no sync of its own. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* Turns a NUL-terminated UTF-16 string into UTF-8, joining surrogate pairs. */
static char *utf8(const uint16_t *text)
{
    size_t n = 0;
    while (text[n]) n++;
    unsigned char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return (char *)out;
}

/* Returns nonzero on success, as the Win32 BOOL does. */
int MoveFileExW(const uint16_t *existing, const uint16_t *replacement, int flags)
{
    (void)flags;
    char *from = utf8(existing), *to = utf8(replacement);
    int ok = from && to && rename(from, to) == 0;
    free(from);
    free(to);
    return ok;
}
