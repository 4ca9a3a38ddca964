/*
 * Stand-in for the Windows kernel32 profile-file (INI) functions used by
 * src/Ini.cs: GetPrivateProfileString and WritePrivateProfileString.
 * Built into libkernel32.so beside HaloBatch.exe so that Mono resolves
 * [DllImport("kernel32", CharSet = CharSet.Unicode)] to it.
 *
 * Strings arrive as UTF-16 (the W entry points; the plain names are aliases);
 * the file text is UTF-8. Section and key names match without regard to case
 * (ASCII), values are trimmed, every line not touched by a write is kept byte
 * for byte, and new lines take the file's own line ending (CRLF by default).
 * Backslashes in the path are read as slashes.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <pthread.h>
#include <unistd.h>

typedef uint16_t wchar16;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static const wchar16 empty[1] = { 0 };

/* UTF-16 -> newly allocated UTF-8; NULL stays NULL. */
static char *to_utf8(const wchar16 *w)
{
    size_t n = 0, o = 0;
    char *s;
    if (w == NULL)
        return NULL;
    while (w[n])
        n++;
    s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (w[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80)
            s[o++] = (char)c;
        else if (c < 0x800)
        {
            s[o++] = (char)(0xC0 | (c >> 6));
            s[o++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            s[o++] = (char)(0xE0 | (c >> 12));
            s[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            s[o++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            s[o++] = (char)(0xF0 | (c >> 18));
            s[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            s[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            s[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    s[o] = 0;
    return s;
}

/* UTF-8 (len bytes) -> UTF-16 into out (room for max units, no NUL); returns units written. */
static size_t from_utf8(const char *s, size_t len, wchar16 *out, size_t max)
{
    size_t i = 0, o = 0;
    while (i < len && o < max)
    {
        unsigned char b = (unsigned char)s[i];
        uint32_t c;
        int extra;
        if (b < 0x80) { c = b; extra = 0; }
        else if ((b & 0xE0) == 0xC0) { c = b & 0x1F; extra = 1; }
        else if ((b & 0xF0) == 0xE0) { c = b & 0x0F; extra = 2; }
        else if ((b & 0xF8) == 0xF0) { c = b & 0x07; extra = 3; }
        else { c = 0xFFFD; extra = 0; }
        i++;
        for (int k = 0; k < extra; k++)
        {
            if (i >= len || ((unsigned char)s[i] & 0xC0) != 0x80)
            {
                c = 0xFFFD;
                break;
            }
            c = (c << 6) | ((unsigned char)s[i++] & 0x3F);
        }
        if (c >= 0x10000)
        {
            if (o + 2 > max)
                break;
            c -= 0x10000;
            out[o++] = (wchar16)(0xD800 + (c >> 10));
            out[o++] = (wchar16)(0xDC00 + (c & 0x3FF));
        }
        else
            out[o++] = (wchar16)c;
    }
    return o;
}

static char *fix_path(const wchar16 *w)
{
    char *p = to_utf8(w);
    for (char *q = p; q && *q; q++)
        if (*q == '\\')
            *q = '/';
    return p;
}

/* The file as lines; each line keeps its own ending in the stored text. */
struct lines
{
    char **v;
    size_t n;
};

static void read_lines(const char *path, struct lines *L)
{
    FILE *f = fopen(path, "rb");
    char *buf = NULL;
    size_t len = 0;
    L->v = NULL;
    L->n = 0;
    if (f == NULL)
        return;
    fseek(f, 0, SEEK_END);
    len = (size_t)ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(len + 1);
    len = fread(buf, 1, len, f);
    fclose(f);
    L->v = malloc(sizeof(char *) * (len + 1));
    for (size_t start = 0; start < len;)
    {
        size_t end = start;
        while (end < len && buf[end] != '\n')
            end++;
        if (end < len)
            end++;
        L->v[L->n] = malloc(end - start + 1);
        memcpy(L->v[L->n], buf + start, end - start);
        L->v[L->n][end - start] = 0;
        L->n++;
        start = end;
    }
    free(buf);
}

static void free_lines(struct lines *L)
{
    for (size_t i = 0; i < L->n; i++)
        free(L->v[i]);
    free(L->v);
}

/* Bounds of the line's text without leading/trailing blanks, BOM and line ending. */
static void trimmed(const char *s, const char **b, const char **e)
{
    if ((unsigned char)s[0] == 0xEF && (unsigned char)s[1] == 0xBB && (unsigned char)s[2] == 0xBF)
        s += 3;
    while (*s == ' ' || *s == '\t')
        s++;
    *b = s;
    *e = s + strlen(s);
    while (*e > *b && isspace((unsigned char)(*e)[-1]))
        (*e)--;
}

static int same(const char *b, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - b) == n && strncasecmp(b, name, n) == 0;
}

static int is_section(const char *line)
{
    const char *b, *e;
    trimmed(line, &b, &e);
    return *b == '[';
}

/* Is this line the header of the named section? */
static int is_section_named(const char *line, const char *name)
{
    const char *b, *e, *close;
    trimmed(line, &b, &e);
    if (*b != '[')
        return 0;
    close = memchr(b, ']', (size_t)(e - b));
    if (close == NULL)
        return 0;
    b++;
    while (b < close && (*b == ' ' || *b == '\t'))
        b++;
    while (close > b && (close[-1] == ' ' || close[-1] == '\t'))
        close--;
    return same(b, close, name);
}

/* If the line is key=value for the named key, returns the start of the value. */
static const char *key_value(const char *line, const char *key)
{
    const char *b, *e, *eq, *k;
    trimmed(line, &b, &e);
    eq = memchr(b, '=', (size_t)(e - b));
    if (eq == NULL)
        return NULL;
    k = eq;
    while (k > b && (k[-1] == ' ' || k[-1] == '\t'))
        k--;
    return same(b, k, key) ? eq + 1 : NULL;
}

/* Index of the section's header line, or n if absent. */
static size_t find_section(struct lines *L, const char *section)
{
    size_t i;
    for (i = 0; i < L->n; i++)
        if (is_section_named(L->v[i], section))
            break;
    return i;
}

static size_t section_end(struct lines *L, size_t header)
{
    size_t i = header + 1;
    while (i < L->n && !is_section(L->v[i]))
        i++;
    return i;
}

uint32_t GetPrivateProfileStringW(const wchar16 *section, const wchar16 *key, const wchar16 *def,
                                  wchar16 *ret, uint32_t size, const wchar16 *file)
{
    char *path, *sect, *k, *val = NULL;
    const char *vb = "", *ve = "";
    struct lines L;
    size_t n = 0;

    if (ret == NULL || size == 0)
        return 0;
    ret[0] = 0;
    /* Section or key lists (a NULL section or key) are not used by the program. */
    if (section == NULL || key == NULL || file == NULL)
    {
        if (size > 1)
            ret[1] = 0;
        return 0;
    }
    path = fix_path(file);
    sect = to_utf8(section);
    k = to_utf8(key);
    pthread_mutex_lock(&lock);
    read_lines(path, &L);
    pthread_mutex_unlock(&lock);

    size_t h = find_section(&L, sect);
    int found = 0;
    if (h < L.n)
    {
        size_t end = section_end(&L, h);
        for (size_t i = h + 1; i < end && !found; i++)
        {
            const char *v = key_value(L.v[i], k);
            if (v != NULL)
            {
                const char *b, *e;
                trimmed(L.v[i], &b, &e);
                while (v < e && (*v == ' ' || *v == '\t'))
                    v++;
                vb = v;
                ve = e;
                found = 1;
            }
        }
    }
    if (!found)
    {
        val = to_utf8(def != NULL ? def : empty);
        trimmed(val, &vb, &ve);
    }
    n = from_utf8(vb, (size_t)(ve - vb), ret, size - 1);
    ret[n] = 0;

    free_lines(&L);
    free(val);
    free(path);
    free(sect);
    free(k);
    return (uint32_t)n;
}

/* The line ending the file already uses: CRLF if its first line has one, or if it has no lines. */
static const char *eol_of(struct lines *L)
{
    if (L->n == 0)
        return "\r\n";
    size_t len = strlen(L->v[0]);
    if (len > 0 && L->v[0][len - 1] == '\n')
        return (len > 1 && L->v[0][len - 2] == '\r') ? "\r\n" : "\n";
    return "\r\n";
}

static char *make_line(const char *a, const char *mid, const char *b, const char *eol)
{
    char *s = malloc(strlen(a) + strlen(mid) + strlen(b) + strlen(eol) + 1);
    sprintf(s, "%s%s%s%s", a, mid, b, eol);
    return s;
}

/* Inserts line at position at, taking ownership. */
static void insert_line(struct lines *L, size_t at, char *line)
{
    L->v = realloc(L->v, sizeof(char *) * (L->n + 1));
    memmove(L->v + at + 1, L->v + at, sizeof(char *) * (L->n - at));
    L->v[at] = line;
    L->n++;
}

static void remove_lines(struct lines *L, size_t from, size_t to)
{
    for (size_t i = from; i < to; i++)
        free(L->v[i]);
    memmove(L->v + from, L->v + to, sizeof(char *) * (L->n - to));
    L->n -= to - from;
}

/* Writes via a temporary file and rename, so a reader sees the old or the new file, never half. */
static int write_lines(const char *path, struct lines *L)
{
    char *tmp = malloc(strlen(path) + 32);
    FILE *f;
    int ok = 1;
    sprintf(tmp, "%s.%d.tmp", path, (int)getpid());
    f = fopen(tmp, "wb");
    if (f == NULL)
    {
        free(tmp);
        return 0;
    }
    for (size_t i = 0; i < L->n; i++)
        if (fputs(L->v[i], f) < 0)
            ok = 0;
    if (fclose(f) != 0)
        ok = 0;
    if (ok && rename(tmp, path) != 0)
        ok = 0;
    if (!ok)
        unlink(tmp);
    free(tmp);
    return ok;
}

int64_t WritePrivateProfileStringW(const wchar16 *section, const wchar16 *key, const wchar16 *val,
                                   const wchar16 *file)
{
    char *path, *sect, *k, *v;
    struct lines L;
    int changed = 0, ok = 1;

    if (section == NULL || file == NULL)
        return 0;
    path = fix_path(file);
    sect = to_utf8(section);
    k = to_utf8(key);
    v = to_utf8(val);

    pthread_mutex_lock(&lock);
    read_lines(path, &L);
    const char *eol = eol_of(&L);
    size_t h = find_section(&L, sect);

    if (k == NULL)
    {
        /* Null key: the whole section goes, header and every line in it. */
        if (h < L.n)
        {
            remove_lines(&L, h, section_end(&L, h));
            changed = 1;
        }
    }
    else if (h < L.n)
    {
        size_t end = section_end(&L, h), i;
        for (i = h + 1; i < end; i++)
            if (key_value(L.v[i], k) != NULL)
                break;
        if (i < end)
        {
            /* Existing key: replaced, or removed for a null value; the line's own ending is kept. */
            if (v == NULL)
                remove_lines(&L, i, i + 1);
            else
            {
                size_t len = strlen(L.v[i]);
                const char *own = len > 1 && L.v[i][len - 2] == '\r' ? "\r\n" : len > 0 && L.v[i][len - 1] == '\n' ? "\n" : eol;
                char *line = make_line(k, "=", v, own);
                free(L.v[i]);
                L.v[i] = line;
            }
            changed = 1;
        }
        else if (v != NULL)
        {
            /* New key: after the last non-blank line of the section. */
            size_t at = end;
            while (at > h + 1)
            {
                const char *b, *e;
                trimmed(L.v[at - 1], &b, &e);
                if (b != e)
                    break;
                at--;
            }
            size_t plen = strlen(L.v[at - 1]);
            if (plen == 0 || L.v[at - 1][plen - 1] != '\n')
            {
                L.v[at - 1] = realloc(L.v[at - 1], plen + strlen(eol) + 1);
                strcat(L.v[at - 1], eol);
            }
            insert_line(&L, at, make_line(k, "=", v, eol));
            changed = 1;
        }
    }
    else if (v != NULL)
    {
        /* New section at the end of the file. */
        if (L.n > 0)
        {
            size_t plen = strlen(L.v[L.n - 1]);
            if (plen == 0 || L.v[L.n - 1][plen - 1] != '\n')
            {
                L.v[L.n - 1] = realloc(L.v[L.n - 1], plen + strlen(eol) + 1);
                strcat(L.v[L.n - 1], eol);
            }
        }
        insert_line(&L, L.n, make_line("[", sect, "]", eol));
        insert_line(&L, L.n, make_line(k, "=", v, eol));
        changed = 1;
    }

    if (changed)
        ok = write_lines(path, &L);
    pthread_mutex_unlock(&lock);

    free_lines(&L);
    free(path);
    free(sect);
    free(k);
    free(v);
    return ok ? 1 : 0;
}

/* Plain names, in case the runtime looks them up without the W suffix. */
uint32_t GetPrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *def,
                                 wchar16 *ret, uint32_t size, const wchar16 *file)
    __attribute__((alias("GetPrivateProfileStringW")));
int64_t WritePrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *val,
                                  const wchar16 *file)
    __attribute__((alias("WritePrivateProfileStringW")));
