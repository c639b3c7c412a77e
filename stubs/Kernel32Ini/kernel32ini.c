/*
 * Stand-in for Windows' kernel32 INI functions (GetPrivateProfileStringW and
 * WritePrivateProfileStringW, also under their plain names) for Mono on Linux.
 * 002_DraveLio's App.config maps kernel32.dll / kernel32 to this library by <dllentry>.
 * Strings arrive as UTF-16 (CharSet.Unicode); the file is read and written as UTF-8 bytes,
 * keeping its BOM, its line endings and every line the call does not touch.
 * Sections and keys match case-insensitively (ASCII letters), as Windows does.
 * Build: gcc -O2 -shared -fPIC -o libkernel32ini.so kernel32ini.c
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;

/* UTF-16 -> new UTF-8 string; NULL stays NULL */
static char *to8(const WCHAR *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    unsigned char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return (char *)s;
}

/* UTF-8 bytes -> at most max UTF-16 units in out; returns the units written */
static int to16(const char *s, size_t len, WCHAR *out, int max)
{
    int n = 0;
    size_t i = 0;
    while (i < len && n < max) {
        unsigned char b = s[i++];
        uint32_t c;
        int k;
        if (b < 0x80) { c = b; k = 0; }
        else if (b >= 0xF0) { c = b & 7; k = 3; }
        else if (b >= 0xE0) { c = b & 15; k = 2; }
        else { c = b & 31; k = 1; }
        while (k-- > 0 && i < len) c = c << 6 | (s[i++] & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > max) break;
            c -= 0x10000;
            out[n++] = 0xD800 | c >> 10;
            out[n++] = 0xDC00 | (c & 0x3FF);
        } else out[n++] = c;
    }
    return n;
}

static char *slurp(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    *len = 0;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    rewind(f);
    char *t = malloc(n > 0 ? n : 1);
    *len = n > 0 ? fread(t, 1, n, f) : 0;
    fclose(f);
    return t;
}

static void trim(const char **b, const char **e)
{
    while (*b < *e && strchr(" \t\r", **b)) (*b)++;
    while (*e > *b && strchr(" \t\r", (*e)[-1])) (*e)--;
}

static int same(const char *b, const char *e, const char *s)
{
    return (size_t)(e - b) == strlen(s) && strncasecmp(b, s, e - b) == 0;
}

/* Where a key sits in the file: its line, the value, and where a new key of its section goes */
typedef struct { int sec; size_t line, next, kb, ke, vb, ve, ins; } Hit;

static int scan(const char *t, size_t len, const char *sec, const char *key, Hit *h)
{
    int in = 0;
    memset(h, 0, sizeof *h);
    size_t at = len >= 3 && memcmp(t, "\xEF\xBB\xBF", 3) == 0 ? 3 : 0;
    while (at < len) {
        size_t end = at;
        while (end < len && t[end] != '\n') end++;
        size_t next = end < len ? end + 1 : end;
        const char *b = t + at, *e = t + end;
        trim(&b, &e);
        if (b < e && *b == '[') {
            if (in) break;
            const char *c = memchr(b, ']', e - b), *nb = b + 1, *ne = c ? c : e;
            trim(&nb, &ne);
            if ((in = same(nb, ne, sec))) { h->sec = 1; h->ins = next; }
        } else if (in && b < e) {
            h->ins = next;
            const char *q = memchr(b, '=', e - b), *kb = b, *ke = q, *vb = q + 1, *ve = e;
            if (!q) { at = next; continue; }
            trim(&kb, &ke);
            if (same(kb, ke, key)) {
                trim(&vb, &ve);
                h->line = at; h->next = next;
                h->kb = kb - t; h->ke = ke - t; h->vb = vb - t; h->ve = ve - t;
                return 1;
            }
        }
        at = next;
    }
    return 0;
}

unsigned GetPrivateProfileStringW(const WCHAR *sec, const WCHAR *key, const WCHAR *def,
                                  WCHAR *buf, unsigned size, const WCHAR *file)
{
    if (!buf || size == 0) return 0;
    char *s = to8(sec), *k = to8(key), *d = to8(def ? def : u""), *p = to8(file);
    size_t len = 0;
    char *t = s && k && p ? slurp(p, &len) : NULL;
    const char *v = d;
    size_t vl = strlen(d);
    while (vl && d[vl - 1] == ' ') vl--; /* Windows drops a default's trailing blanks */
    Hit h;
    if (t && scan(t, len, s, k, &h)) {
        v = t + h.vb;
        vl = h.ve - h.vb;
        if (vl >= 2 && (*v == '"' || *v == '\'') && v[vl - 1] == *v) { v++; vl -= 2; }
    }
    int n = to16(v, vl, buf, size - 1);
    buf[n] = 0;
    free(s); free(k); free(d); free(p); free(t);
    return n;
}

/* A NULL value deletes the key; a NULL section or key (whole-section calls) is not used by the callers */
int WritePrivateProfileStringW(const WCHAR *sec, const WCHAR *key, const WCHAR *val, const WCHAR *file)
{
    if (!sec || !key || !file) return 0;
    char *s = to8(sec), *k = to8(key), *v = to8(val), *p = to8(file);
    size_t len = 0, cut, resume;
    char *t = slurp(p, &len);
    const char *nl = t && memchr(t, '\n', len) && !memmem(t, len, "\r\n", 2) ? "\n" : "\r\n";
    char *mid = malloc(strlen(s) + strlen(k) + (v ? strlen(v) : 0) + 16);
    Hit h;
    int found = t ? scan(t, len, s, k, &h) : (memset(&h, 0, sizeof h), 0), ok = 1;
    mid[0] = 0;
    if (found) {
        cut = h.line;
        resume = h.next;
        if (v) sprintf(mid, "%.*s=%s%s", (int)(h.ke - h.kb), t + h.kb, v, nl);
    } else {
        cut = resume = h.sec ? h.ins : len;
        if (v) {
            char *m = mid;
            if (cut && t[cut - 1] != '\n') m += sprintf(m, "%s", nl);
            if (!h.sec) m += sprintf(m, "[%s]%s", s, nl);
            sprintf(m, "%s=%s%s", k, v, nl);
        }
    }
    if (found || v) {
        FILE *f = fopen(p, "wb");
        if (f) {
            ok = fwrite(t, 1, cut, f) == cut && fputs(mid, f) >= 0
                 && fwrite(t + resume, 1, len - resume, f) == len - resume;
            ok = fclose(f) == 0 && ok;
        } else ok = 0;
    }
    free(s); free(k); free(v); free(p); free(t); free(mid);
    return ok;
}

unsigned GetPrivateProfileString(const WCHAR *, const WCHAR *, const WCHAR *, WCHAR *, unsigned, const WCHAR *)
    __attribute__((alias("GetPrivateProfileStringW")));
int WritePrivateProfileString(const WCHAR *, const WCHAR *, const WCHAR *, const WCHAR *)
    __attribute__((alias("WritePrivateProfileStringW")));
