/*
 * Stand-in for the Windows profile API of kernel32.dll that src/Program.cs calls
 * (WritePrivateProfileString and WritePrivateProfileSection), for running update.exe
 * under Mono: built with `gcc -shared -fPIC` and loaded with LD_PRELOAD, where Mono's
 * lookup of kernel32.dll finds these functions. The INI file is written in CP932
 * (Shift-JIS), new lines end in CR LF, and "\" separates the folders of its path.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { char *s; size_t len; } line_t;   /* a line with its line ending */

/* Converts len bytes of s from the encoding from into the encoding to; NULs are kept. */
static char *convert(const char *to, const char *from, const char *s, size_t len) {
    size_t left = len * 2 + 1;
    char *out = calloc(left + 1, 1), *o = out, *in = (char *)s;
    iconv_t cd = iconv_open(to, from);
    if (cd == (iconv_t)-1 || iconv(cd, &in, &len, &o, &left) == (size_t)-1) {
        free(out);
        out = NULL;
    }
    if (cd != (iconv_t)-1) iconv_close(cd);
    return out;
}

static char *skip_blank(line_t l) {
    char *p = l.s;
    while (p < l.s + l.len && (*p == ' ' || *p == '\t')) p++;
    return p;
}

static int is_blank(line_t l) { char *p = skip_blank(l); return p == l.s + l.len || *p == '\r' || *p == '\n'; }

static int is_header(line_t l) { char *p = skip_blank(l); return p < l.s + l.len && *p == '['; }

static int is_section(line_t l, const char *section) {
    char *p = skip_blank(l) + 1;
    size_t n = strlen(section);
    return is_header(l) && p + n < l.s + l.len && strncasecmp(p, section, n) == 0 && p[n] == ']';
}

static int is_entry(line_t l) {
    char *p = skip_blank(l);
    return p < l.s + l.len && *p != ';' && *p != '[' && memchr(p, '=', l.s + l.len - p) != NULL;
}

/* Whether the entry line l sets the key that the entry "key=value" names. */
static int is_key(line_t l, const char *entry) {
    char *p = skip_blank(l);
    size_t n = strcspn(entry, "=");
    if (p + n > l.s + l.len || strncasecmp(p, entry, n) != 0) return 0;
    for (p += n; p < l.s + l.len && (*p == ' ' || *p == '\t'); p++);
    return p < l.s + l.len && *p == '=';
}

/*
 * Writes the entries ("key=value", CP932) into [section] of the INI file at path: with all set
 * they replace every line of the section but blank ones, else the one entry replaces the entry
 * of its key or is added at the end of the section. A missing section is appended, a missing
 * file created.
 * Returns 1 when the file was written, 0 when it could not be.
 */
static unsigned write_entries(const char *path, const char *section, char **entries, int n, int all) {
    char *file = strdup(path), *text = NULL, *p;
    size_t size = 0, nl = 0, i;
    int at = -1, sec = -1, replaced = 0, k;
    unsigned ok = 0;
    FILE *f;
    for (p = file; *p; p++) if (*p == '\\') *p = '/';
    if ((f = fopen(file, "rb")) != NULL) {
        fseek(f, 0, SEEK_END);
        size = ftell(f);
        rewind(f);
        text = malloc(size + 1);
        size = fread(text, 1, size, f);
        fclose(f);
    }
    line_t *lines = calloc(size + 1, sizeof(line_t));
    char *drop = calloc(size + 1, 1);
    for (p = text; p && p < text + size; nl++) {
        char *e = memchr(p, '\n', text + size - p);
        lines[nl].s = p;
        lines[nl].len = e ? (size_t)(e - p + 1) : (size_t)(text + size - p);
        p += lines[nl].len;
    }
    for (i = 0; i < nl; i++) {
        if (is_header(lines[i])) {
            if (sec >= 0) break;
            if (is_section(lines[i], section)) at = sec = i;
        } else if (sec >= 0 && (all ? !is_blank(lines[i]) : is_entry(lines[i]))) {
            if (!replaced) at = i;
            if (all || (!replaced && is_key(lines[i], entries[0]))) {
                drop[i] = 1;
                replaced = !all;
            }
        }
    }
    if ((f = fopen(file, "wb")) != NULL) {
        for (i = 0; i <= nl; i++) {
            line_t l = lines[i];
            if (i < nl && !drop[i]) fwrite(l.s, 1, l.len, f);
            if ((int)i == at || (i == nl && sec < 0)) {
                if (i < nl && !drop[i] && l.s[l.len - 1] != '\n') fputs("\r\n", f);
                if (i == nl && size > 0 && text[size - 1] != '\n') fputs("\r\n", f);
                if (sec < 0) fprintf(f, "[%s]\r\n", section);
                for (k = 0; k < n; k++) fprintf(f, "%s\r\n", entries[k]);
            }
        }
        ok = fclose(f) == 0;
    }
    free(drop);
    free(lines);
    free(text);
    free(file);
    return ok;
}

unsigned WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file) {
    char *entry = malloc(strlen(key) + strlen(value) + 2);
    sprintf(entry, "%s=%s", key, value);
    char *sec = convert("CP932", "UTF-8", section, strlen(section));
    char *line = convert("CP932", "UTF-8", entry, strlen(entry));
    unsigned ok = sec && line && write_entries(file, sec, &line, 1, 0);
    free(sec);
    free(line);
    free(entry);
    return ok;
}

static size_t length16(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

/* The three strings arrive as UTF-16; list holds the entries, each ending in a NUL, and ends in
 * a second NUL. */
unsigned WritePrivateProfileSection(const uint16_t *section, const uint16_t *list, const uint16_t *file) {
    size_t n = 0;
    int count = 0;
    while (list[n] || list[n + 1]) n++;
    char *sec = convert("CP932", "UTF-16LE", (const char *)section, length16(section) * 2);
    char *path = convert("UTF-8", "UTF-16LE", (const char *)file, length16(file) * 2);
    char *text = convert("CP932", "UTF-16LE", (const char *)list, (n + 1) * 2);
    char **entries = calloc(n + 1, sizeof(char *)), *p;
    for (p = text; p && *p; p += strlen(p) + 1) entries[count++] = p;
    unsigned ok = sec && path && text && write_entries(path, sec, entries, count, 1);
    free(entries);
    free(sec);
    free(path);
    free(text);
    return ok;
}
