/* BSTRs as Mono makes and frees them off Windows (its default COM provider): a malloc'ed block of a
 * 32-bit byte length followed by the UTF-16 characters and a terminating 0; the BSTR points at the
 * characters. Shared by the native stand-ins of this folder and ../ModelWrap, which read and write UTF-8 inside. */
#ifndef STANDIN_BSTR_H
#define STANDIN_BSTR_H

#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t *BSTR;

static inline void bstr_free(BSTR s)
{
    if (s)
        free((char *)s - 4);
}

/* The UTF-8 text of n UTF-16 characters, malloc'ed. */
static inline char *utf16_to_utf8(const uint16_t *s, uint32_t n)
{
    uint32_t i;
    char *out = malloc(3 * n + 1), *o = out;
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *o++ = (char)c;
        else if (c < 0x800)
            *o++ = (char)(0xC0 | c >> 6), *o++ = (char)(0x80 | (c & 0x3F));
        else if (c < 0x10000)
            *o++ = (char)(0xE0 | c >> 12), *o++ = (char)(0x80 | (c >> 6 & 0x3F)), *o++ = (char)(0x80 | (c & 0x3F));
        else
            *o++ = (char)(0xF0 | c >> 18), *o++ = (char)(0x80 | (c >> 12 & 0x3F)),
            *o++ = (char)(0x80 | (c >> 6 & 0x3F)), *o++ = (char)(0x80 | (c & 0x3F));
    }
    *o = 0;
    return out;
}

/* UTF-8 text as 0-terminated UTF-16 characters, which start `prefix` bytes into a malloc'ed block;
 * *pn gets how many characters there are. */
static inline uint16_t *utf8_to_utf16(const char *u, size_t prefix, size_t *pn)
{
    size_t len = strlen(u), n = 0;
    const unsigned char *p = (const unsigned char *)u, *end = p + len;
    uint16_t *s = (uint16_t *)((char *)malloc(prefix + 2 * (len + 1)) + prefix);
    while (p < end) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- > 0 && p < end)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            s[n++] = (uint16_t)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        s[n++] = (uint16_t)c;
    }
    s[n] = 0;
    *pn = n;
    return s;
}

/* The UTF-8 text of a BSTR (NULL reads as ""), malloc'ed. */
static inline char *bstr_to_utf8(const BSTR s)
{
    return utf16_to_utf8(s, s ? *(uint32_t *)((char *)s - 4) / 2 : 0);
}

/* A new BSTR holding UTF-8 text. */
static inline BSTR bstr_from_utf8(const char *u)
{
    size_t n;
    BSTR s = utf8_to_utf16(u, 4, &n);
    *(uint32_t *)((char *)s - 4) = (uint32_t)(2 * n);
    return s;
}

#endif
