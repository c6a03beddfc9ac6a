/* Stand-in for the native content-classification library eventsfilter.dll, which is not to be had.
 * Built into libeventsfilter.so by the DalneVia build and mapped by the <dllmap> entry of
 * DalneVia.dll.config. FileProcCreate4 takes the JSON config that EventsFilterSearcher serializes
 * (EventsFilterConfig: Filters with their Rules, DebugLevel, CPUUsage, AllResults, ExtensionAliases,
 * FileRegionsParams). FileProcHandle3 queues a file for worker threads (as many as the CPU usage
 * allows); a worker reads the file's bytes through the C# stream callbacks, takes the text of the
 * plain-text formats (.txt, .csv and the extensions aliased to them; other formats answer
 * ParsingError), searches it for each requested filter's rules and answers through the result
 * callback with the FileEvent and ResultEvent JSON that EventsFilterSearcher.ProcessResult parses.
 * Rules: ContainText / NotContainText take the text as one phrase, MatchAnyWord as whole words
 * separated by line breaks, commas or semicolons, MatchRegex / NotMatchRegex as a regular expression
 * (the common .NET syntax: classes, \d \w \s \b, groups, alternation, greedy and lazy quantifiers,
 * (?i)); case sensitivity, nearby words (within 100 characters), the Luhn check, minimum repeats
 * and entry counters as configured. Rule types with built-in detectors have none here and never
 * match. With AllResults every requested filter is answered, with the matched texts. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int (*set_error_fn)(void *ctx, const wchar16 *msg, int code);
typedef void *(*open_fn)(const wchar16 *path, void *error_ctx, set_error_fn set_error);
typedef void (*close_fn)(void *fd);
typedef int64_t (*read_fn)(void *fd, uint8_t *buf, int64_t size, int64_t offset);
typedef int64_t (*size_fn)(void *fd);
typedef void (*result_fn)(void *scanner_ctx, const uint8_t *file_data, uint32_t file_size,
                          const uint8_t *result_data, uint32_t result_size);

/* The layout of EventsFilterSearcher.CallBacks: its four delegate fields in order. */
typedef struct { open_fn open; close_fn close; read_fn read; size_fn size; } callbacks_t;

enum { PARSE_OK = 0, PARSE_ERROR = 2, PARSE_CANT_OPEN = 3, PARSE_UNKNOWN = 5 };
enum { RULE_CONTAIN, RULE_NOT_CONTAIN, RULE_REGEX, RULE_NOT_REGEX, RULE_ANY_WORD };
enum { CPU_ONE = 1, CPU_QUARTER, CPU_HALF, CPU_ALL };
#define CHECK_LUHN 1
#define NEARBY_DISTANCE 100
#define STEP_LIMIT 200000
#define READ_CHUNK (1 << 20)

static __thread char last_error[512];

static void set_last_error(const char *msg)
{
    snprintf(last_error, sizeof(last_error), "%s", msg);
}

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

/* ---- growing byte buffer and JSON writing ---- */

typedef struct { char *p; size_t n, cap; } sbuf;

static void sb_add(sbuf *b, const void *data, size_t n)
{
    if (b->n + n + 1 > b->cap)
    {
        b->cap = (b->n + n + 1) * 2;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->n, data, n);
    b->n += n;
    b->p[b->n] = 0;
}

static void sb_str(sbuf *b, const char *s) { sb_add(b, s, strlen(s)); }

static void sb_fmt(sbuf *b, const char *fmt, long long v)
{
    char tmp[64];
    sb_add(b, tmp, snprintf(tmp, sizeof(tmp), fmt, v));
}

static void sb_utf8(sbuf *b, uint32_t c)
{
    char t[4];
    if (c < 0x80) { t[0] = c; sb_add(b, t, 1); }
    else if (c < 0x800) { t[0] = 0xC0 | (c >> 6); t[1] = 0x80 | (c & 0x3F); sb_add(b, t, 2); }
    else if (c < 0x10000) { t[0] = 0xE0 | (c >> 12); t[1] = 0x80 | ((c >> 6) & 0x3F); t[2] = 0x80 | (c & 0x3F); sb_add(b, t, 3); }
    else { t[0] = 0xF0 | (c >> 18); t[1] = 0x80 | ((c >> 12) & 0x3F); t[2] = 0x80 | ((c >> 6) & 0x3F); t[3] = 0x80 | (c & 0x3F); sb_add(b, t, 4); }
}

/* A JSON string from UTF-8 text. */
static void sb_json(sbuf *b, const char *s)
{
    sb_add(b, "\"", 1);
    for (; *s; s++)
    {
        unsigned char c = *s;
        if (c == '"' || c == '\\') { sb_add(b, "\\", 1); sb_add(b, s, 1); }
        else if (c < 0x20) sb_fmt(b, "\\u%04llx", c);
        else sb_add(b, s, 1);
    }
    sb_add(b, "\"", 1);
}

static char *utf16_to_utf8(const wchar16 *s)
{
    sbuf b = { 0 };
    sb_add(&b, "", 0);
    for (size_t i = 0; s && s[i]; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        sb_utf8(&b, c);
    }
    return b.p;
}

static char *codepoints_to_utf8(const uint32_t *s, long n)
{
    sbuf b = { 0 };
    sb_add(&b, "", 0);
    for (long i = 0; i < n; i++)
        sb_utf8(&b, s[i]);
    return b.p;
}

/* Text as code points: UTF-8 (invalid bytes read as Latin-1), or UTF-16 after its byte order mark. */
static uint32_t *decode_text(const uint8_t *s, size_t n, long *out_n)
{
    uint32_t *r = malloc((n + 1) * sizeof(uint32_t));
    long k = 0;
    size_t i = 0;
    if (n >= 2 && ((s[0] == 0xFF && s[1] == 0xFE) || (s[0] == 0xFE && s[1] == 0xFF)))
    {
        int le = s[0] == 0xFF;
        for (i = 2; i + 1 < n; i += 2)
        {
            uint32_t c = le ? s[i] | (s[i + 1] << 8) : (s[i] << 8) | s[i + 1];
            if (c >= 0xD800 && c < 0xDC00 && i + 3 < n)
            {
                uint32_t d = le ? s[i + 2] | (s[i + 3] << 8) : (s[i + 2] << 8) | s[i + 3];
                if (d >= 0xDC00 && d < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (d - 0xDC00); i += 2; }
            }
            r[k++] = c;
        }
        *out_n = k;
        return r;
    }
    if (n >= 3 && s[0] == 0xEF && s[1] == 0xBB && s[2] == 0xBF)
        i = 3;
    while (i < n)
    {
        uint8_t c = s[i];
        int len = c < 0x80 ? 1 : (c & 0xE0) == 0xC0 ? 2 : (c & 0xF0) == 0xE0 ? 3 : (c & 0xF8) == 0xF0 ? 4 : 0;
        uint32_t v = len == 2 ? c & 0x1F : len == 3 ? c & 0x0F : c & 0x07;
        int ok = len > 0 && i + len <= n;
        for (int j = 1; ok && j < len; j++)
        {
            if ((s[i + j] & 0xC0) != 0x80) ok = 0;
            v = (v << 6) | (s[i + j] & 0x3F);
        }
        if (len == 1) { r[k++] = c; i++; }
        else if (ok) { r[k++] = v; i += len; }
        else { r[k++] = c; i++; }
    }
    *out_n = k;
    return r;
}

/* ---- characters ---- */

static uint32_t lower_char(uint32_t c)
{
    if (c >= 'A' && c <= 'Z') return c + 32;
    if (c < 0xC0) return c;
    if (c <= 0xDE && c != 0xD7) return c + 32;
    if (((c >= 0x100 && c <= 0x137) || (c >= 0x14A && c <= 0x177)) && !(c & 1)) return c + 1;
    if (((c >= 0x139 && c <= 0x148) || (c >= 0x179 && c <= 0x17E)) && (c & 1)) return c + 1;
    if (c >= 0x391 && c <= 0x3AB && c != 0x3A2) return c + 32;
    if (c >= 0x410 && c <= 0x42F) return c + 32;
    if (c >= 0x400 && c <= 0x40F) return c + 80;
    return c;
}

static uint32_t upper_char(uint32_t c)
{
    if (c >= 'a' && c <= 'z') return c - 32;
    if (c < 0xE0) return c;
    if (c <= 0xFE && c != 0xF7) return c - 32;
    if (((c >= 0x101 && c <= 0x137) || (c >= 0x14B && c <= 0x177)) && (c & 1)) return c - 1;
    if (((c >= 0x13A && c <= 0x148) || (c >= 0x17A && c <= 0x17E)) && !(c & 1)) return c - 1;
    if (c >= 0x3B1 && c <= 0x3CB && c != 0x3C2) return c - 32;
    if (c >= 0x430 && c <= 0x44F) return c - 32;
    if (c >= 0x450 && c <= 0x45F) return c - 80;
    return c;
}

static int is_digit(uint32_t c) { return c >= '0' && c <= '9'; }

static int is_space(uint32_t c)
{
    return c == ' ' || (c >= 9 && c <= 13) || c == 0xA0 || c == 0x85 || (c >= 0x2000 && c <= 0x200A) ||
           c == 0x2028 || c == 0x2029 || c == 0x3000;
}

static int is_word(uint32_t c)
{
    if (c < 0x80) return c == '_' || is_digit(c) || ((c | 32) >= 'a' && (c | 32) <= 'z');
    return c >= 0xC0 && c != 0xD7 && c != 0xF7 && !(c >= 0x2000 && c <= 0x2BFF) && !(c >= 0x3000 && c <= 0x303F);
}

/* ---- regular expressions: parsed to a tree, compiled to a backtracking program ---- */

enum { N_EMPTY, N_CHAR, N_ANY, N_CLASS, N_CAT, N_ALT, N_REP, N_BOL, N_EOL, N_WORDB, N_NWORDB };
enum { I_CHAR, I_ANY, I_CLASS, I_SPLIT, I_JMP, I_BOL, I_EOL, I_WORDB, I_NWORDB, I_MATCH };
enum { CL_D = 1, CL_ND = 2, CL_W = 4, CL_NW = 8, CL_S = 16, CL_NS = 32 };

typedef struct { int t, a, b, min, max, greedy; uint32_t c; } node;
typedef struct { int neg, flags, n; uint32_t (*r)[2]; } cclass;
typedef struct { int op, x, y; uint32_t c; } inst;

typedef struct
{
    inst *prog;
    int len, cap;
    cclass *cls;
    int ncls;
    int icase;
} regex;

typedef struct
{
    const uint32_t *p;
    long n, i;
    node *nodes;
    int nn, cap;
    regex *re;
    int err;
} parser;

static int new_node(parser *ps, int t, int a, int b)
{
    if (ps->nn == ps->cap)
    {
        ps->cap = ps->cap ? ps->cap * 2 : 64;
        ps->nodes = realloc(ps->nodes, ps->cap * sizeof(node));
    }
    node *x = &ps->nodes[ps->nn];
    memset(x, 0, sizeof(*x));
    x->t = t;
    x->a = a;
    x->b = b;
    return ps->nn++;
}

static int char_node(parser *ps, uint32_t c)
{
    int k = new_node(ps, N_CHAR, -1, -1);
    ps->nodes[k].c = c;
    return k;
}

static int cat_node(parser *ps, int a, int b)
{
    if (a < 0) return b;
    if (b < 0) return a;
    return new_node(ps, N_CAT, a, b);
}

static cclass *new_class(parser *ps, int *index)
{
    ps->re->cls = realloc(ps->re->cls, (ps->re->ncls + 1) * sizeof(cclass));
    cclass *c = &ps->re->cls[ps->re->ncls];
    memset(c, 0, sizeof(*c));
    *index = ps->re->ncls++;
    return c;
}

static void class_range(cclass *c, uint32_t lo, uint32_t hi)
{
    c->r = realloc(c->r, (c->n + 1) * sizeof(c->r[0]));
    c->r[c->n][0] = lo;
    c->r[c->n][1] = hi;
    c->n++;
}

static int hex_value(parser *ps, int digits)
{
    uint32_t v = 0;
    for (int k = 0; k < digits; k++)
    {
        uint32_t c = ps->i < ps->n ? ps->p[ps->i++] : 0;
        int d = is_digit(c) ? (int)(c - '0') : ((c | 32) >= 'a' && (c | 32) <= 'f') ? (int)((c | 32) - 'a' + 10) : -1;
        if (d < 0) { ps->err = 1; return 0; }
        v = v * 16 + d;
    }
    return v;
}

/* An escape after the backslash: a class flag (returned negative), or a literal character. */
static long parse_escape(parser *ps)
{
    if (ps->i >= ps->n) { ps->err = 1; return 0; }
    uint32_t c = ps->p[ps->i++];
    switch (c)
    {
    case 'd': return -CL_D;
    case 'D': return -CL_ND;
    case 'w': return -CL_W;
    case 'W': return -CL_NW;
    case 's': return -CL_S;
    case 'S': return -CL_NS;
    case 'n': return '\n';
    case 'r': return '\r';
    case 't': return '\t';
    case 'f': return '\f';
    case 'v': return '\v';
    case 'e': return 27;
    case '0': return 0;
    case 'x': return hex_value(ps, 2);
    case 'u': return hex_value(ps, 4);
    }
    if (is_word(c) && c < 0x80) { ps->err = 1; return 0; }
    return c;
}

static int parse_class(parser *ps)
{
    int index;
    cclass *c = new_class(ps, &index);
    if (ps->i < ps->n && ps->p[ps->i] == '^') { c->neg = 1; ps->i++; }
    int first = 1;
    while (ps->i < ps->n && (ps->p[ps->i] != ']' || first))
    {
        first = 0;
        long lo = ps->p[ps->i++];
        if (lo == '\\') lo = parse_escape(ps);
        if (ps->err) return -1;
        c = &ps->re->cls[index];
        if (lo < 0) { c->flags |= (int)-lo; continue; }
        long hi = lo;
        if (ps->i + 1 < ps->n && ps->p[ps->i] == '-' && ps->p[ps->i + 1] != ']')
        {
            ps->i++;
            hi = ps->p[ps->i++];
            if (hi == '\\') hi = parse_escape(ps);
            if (ps->err || hi < lo) { ps->err = 1; return -1; }
        }
        class_range(c, (uint32_t)lo, (uint32_t)hi);
    }
    if (ps->i >= ps->n) { ps->err = 1; return -1; }
    ps->i++;
    int k = new_node(ps, N_CLASS, -1, -1);
    ps->nodes[k].c = index;
    return k;
}

static int parse_alt(parser *ps);

static int parse_atom(parser *ps)
{
    uint32_t c = ps->p[ps->i++];
    switch (c)
    {
    case '(':
        if (ps->i < ps->n && ps->p[ps->i] == '?')
        {
            ps->i++;
            uint32_t k = ps->i < ps->n ? ps->p[ps->i] : 0;
            if (k == ':') ps->i++;
            else if (k == 'i' && ps->i + 1 < ps->n && ps->p[ps->i + 1] == ')')
            {
                ps->re->icase = 1;
                ps->i += 2;
                return -1;
            }
            else if ((k == '<' || k == '\'') && ps->i + 1 < ps->n && ps->p[ps->i + 1] != '=' && ps->p[ps->i + 1] != '!')
            {
                uint32_t close = k == '<' ? '>' : '\'';
                for (ps->i++; ps->i < ps->n && ps->p[ps->i] != close; ps->i++) ;
                if (ps->i >= ps->n) { ps->err = 1; return -1; }
                ps->i++;
            }
            else { ps->err = 1; return -1; }
        }
        {
            int sub = parse_alt(ps);
            if (ps->i >= ps->n || ps->p[ps->i] != ')') { ps->err = 1; return -1; }
            ps->i++;
            return sub < 0 ? new_node(ps, N_EMPTY, -1, -1) : sub;
        }
    case '[': return parse_class(ps);
    case '.': return new_node(ps, N_ANY, -1, -1);
    case '^': return new_node(ps, N_BOL, -1, -1);
    case '$': return new_node(ps, N_EOL, -1, -1);
    case ')': case '*': case '+': case '?': ps->err = 1; return -1;
    case '\\':
        if (ps->i < ps->n)
        {
            uint32_t e = ps->p[ps->i];
            if (e == 'b' || e == 'B') { ps->i++; return new_node(ps, e == 'b' ? N_WORDB : N_NWORDB, -1, -1); }
            if (e == 'A') { ps->i++; return new_node(ps, N_BOL, -1, -1); }
            if (e == 'z' || e == 'Z') { ps->i++; return new_node(ps, N_EOL, -1, -1); }
        }
        {
            long v = parse_escape(ps);
            if (v >= 0) return char_node(ps, (uint32_t)v);
            int index;
            new_class(ps, &index)->flags = (int)-v;
            int k = new_node(ps, N_CLASS, -1, -1);
            ps->nodes[k].c = index;
            return k;
        }
    }
    return char_node(ps, c);
}

static long parse_number(parser *ps)
{
    long v = -1;
    while (ps->i < ps->n && is_digit(ps->p[ps->i]))
        v = (v < 0 ? 0 : v * 10) + (ps->p[ps->i++] - '0');
    return v;
}

static int parse_repeat(parser *ps)
{
    int a = parse_atom(ps);
    while (!ps->err && ps->i < ps->n)
    {
        uint32_t c = ps->p[ps->i];
        long min, max;
        if (c == '*') { min = 0; max = -1; ps->i++; }
        else if (c == '+') { min = 1; max = -1; ps->i++; }
        else if (c == '?') { min = 0; max = 1; ps->i++; }
        else if (c == '{')
        {
            long save = ps->i++;
            min = parse_number(ps);
            max = min;
            if (ps->i < ps->n && ps->p[ps->i] == ',') { ps->i++; max = parse_number(ps); }
            if (min < 0 || ps->i >= ps->n || ps->p[ps->i] != '}' || (max >= 0 && max < min)) { ps->i = save; break; }
            ps->i++;
        }
        else break;
        if (a < 0 || min > 1000 || max > 1000) { ps->err = 1; return -1; }
        int greedy = 1;
        if (ps->i < ps->n && ps->p[ps->i] == '?') { greedy = 0; ps->i++; }
        int k = new_node(ps, N_REP, a, -1);
        ps->nodes[k].min = (int)min;
        ps->nodes[k].max = (int)max;
        ps->nodes[k].greedy = greedy;
        a = k;
    }
    return a;
}

static int parse_cat(parser *ps)
{
    int r = -1;
    while (!ps->err && ps->i < ps->n && ps->p[ps->i] != '|' && ps->p[ps->i] != ')')
        r = cat_node(ps, r, parse_repeat(ps));
    return r;
}

static int parse_alt(parser *ps)
{
    int a = parse_cat(ps);
    while (!ps->err && ps->i < ps->n && ps->p[ps->i] == '|')
    {
        ps->i++;
        int b = parse_cat(ps);
        a = new_node(ps, N_ALT, a < 0 ? new_node(ps, N_EMPTY, -1, -1) : a, b < 0 ? new_node(ps, N_EMPTY, -1, -1) : b);
    }
    return a;
}

static int emit(regex *re, int op, uint32_t c, int x, int y)
{
    if (re->len == re->cap)
    {
        re->cap = re->cap ? re->cap * 2 : 64;
        re->prog = realloc(re->prog, re->cap * sizeof(inst));
    }
    inst *in = &re->prog[re->len];
    in->op = op;
    in->c = c;
    in->x = x;
    in->y = y;
    return re->len++;
}

static int nullable(parser *ps, int k)
{
    node *x = &ps->nodes[k];
    switch (x->t)
    {
    case N_CHAR: case N_ANY: case N_CLASS: return 0;
    case N_CAT: return nullable(ps, x->a) && nullable(ps, x->b);
    case N_ALT: return nullable(ps, x->a) || nullable(ps, x->b);
    case N_REP: return x->min == 0 || nullable(ps, x->a);
    }
    return 1;
}

static void compile_node(parser *ps, int k)
{
    regex *re = ps->re;
    if (re->len > 50000) { ps->err = 1; return; }
    node x = ps->nodes[k];
    switch (x.t)
    {
    case N_CHAR: emit(re, I_CHAR, x.c, 0, 0); break;
    case N_ANY: emit(re, I_ANY, 0, 0, 0); break;
    case N_CLASS: emit(re, I_CLASS, 0, (int)x.c, 0); break;
    case N_BOL: emit(re, I_BOL, 0, 0, 0); break;
    case N_EOL: emit(re, I_EOL, 0, 0, 0); break;
    case N_WORDB: emit(re, I_WORDB, 0, 0, 0); break;
    case N_NWORDB: emit(re, I_NWORDB, 0, 0, 0); break;
    case N_CAT: compile_node(ps, x.a); compile_node(ps, x.b); break;
    case N_ALT:
    {
        int split = emit(re, I_SPLIT, 0, 0, 0);
        re->prog[split].x = re->len;
        compile_node(ps, x.a);
        int jmp = emit(re, I_JMP, 0, 0, 0);
        re->prog[split].y = re->len;
        compile_node(ps, x.b);
        re->prog[jmp].x = re->len;
        break;
    }
    case N_REP:
    {
        for (int i = 0; i < x.min; i++)
            compile_node(ps, x.a);
        if (x.max < 0 && !nullable(ps, x.a))
        {
            int split = emit(re, I_SPLIT, 0, 0, 0);
            compile_node(ps, x.a);
            emit(re, I_JMP, 0, split, 0);
            re->prog[split].x = x.greedy ? split + 1 : re->len;
            re->prog[split].y = x.greedy ? re->len : split + 1;
            break;
        }
        /* Optional copies; an unbounded repeat of a part that can match empty takes one more. */
        int optional = x.max < 0 ? 1 : x.max - x.min;
        int *splits = malloc(sizeof(int) * (optional + 1));
        for (int i = 0; i < optional; i++)
        {
            splits[i] = emit(re, I_SPLIT, 0, 0, 0);
            compile_node(ps, x.a);
        }
        for (int i = 0; i < optional; i++)
        {
            re->prog[splits[i]].x = x.greedy ? splits[i] + 1 : re->len;
            re->prog[splits[i]].y = x.greedy ? re->len : splits[i] + 1;
        }
        free(splits);
        break;
    }
    }
}

static void regex_free(regex *re)
{
    if (!re) return;
    for (int i = 0; i < re->ncls; i++)
        free(re->cls[i].r);
    free(re->cls);
    free(re->prog);
    free(re);
}

static regex *regex_compile(const uint32_t *pattern, long n, int icase)
{
    regex *re = calloc(1, sizeof(regex));
    parser ps = { pattern, n, 0, NULL, 0, 0, re, 0 };
    re->icase = icase;
    int root = parse_alt(&ps);
    if (ps.i < ps.n) ps.err = 1;
    if (!ps.err && root >= 0) compile_node(&ps, root);
    emit(re, I_MATCH, 0, 0, 0);
    free(ps.nodes);
    if (ps.err) { regex_free(re); return NULL; }
    return re;
}

/* A literal phrase, or whole words from a list, as a program with the same matcher. */
static regex *literal_compile(uint32_t **words, long *lens, int count, int whole_words, int icase)
{
    regex *re = calloc(1, sizeof(regex));
    parser ps = { NULL, 0, 0, NULL, 0, 0, re, 0 };
    re->icase = icase;
    int root = -1;
    for (int w = 0; w < count; w++)
    {
        int seq = whole_words ? new_node(&ps, N_WORDB, -1, -1) : -1;
        for (long i = 0; i < lens[w]; i++)
            seq = cat_node(&ps, seq, char_node(&ps, words[w][i]));
        if (whole_words) seq = cat_node(&ps, seq, new_node(&ps, N_WORDB, -1, -1));
        root = root < 0 ? seq : new_node(&ps, N_ALT, root, seq);
    }
    if (root >= 0) compile_node(&ps, root);
    emit(re, I_MATCH, 0, 0, 0);
    free(ps.nodes);
    if (root < 0 || ps.err) { regex_free(re); return NULL; }
    return re;
}

static int class_has(const cclass *c, uint32_t ch)
{
    for (int i = 0; i < c->n; i++)
        if (ch >= c->r[i][0] && ch <= c->r[i][1]) return 1;
    int f = c->flags;
    return ((f & CL_D) && is_digit(ch)) || ((f & CL_ND) && !is_digit(ch)) || ((f & CL_W) && is_word(ch)) ||
           ((f & CL_NW) && !is_word(ch)) || ((f & CL_S) && is_space(ch)) || ((f & CL_NS) && !is_space(ch));
}

static int class_match(const regex *re, const cclass *c, uint32_t ch)
{
    int has = class_has(c, ch) || (re->icase && (class_has(c, lower_char(ch)) || class_has(c, upper_char(ch))));
    return has != c->neg;
}

typedef struct { int pc; long pos; } thread_t;

/* The end of the leftmost-first match starting at start, -1 for none (or past the step limit). */
static long regex_match_at(const regex *re, const uint32_t *s, long n, long start, thread_t **stack, long *cap)
{
    long top = 0, steps = 0;
    (*stack)[top].pc = 0;
    (*stack)[top++].pos = start;
    while (top > 0)
    {
        int pc = (*stack)[--top].pc;
        long pos = (*stack)[top].pos;
        for (;;)
        {
            if (++steps > STEP_LIMIT) return -1;
            const inst *in = &re->prog[pc];
            int ok = 1;
            switch (in->op)
            {
            case I_CHAR:
                ok = pos < n && (s[pos] == in->c || (re->icase && lower_char(s[pos]) == lower_char(in->c)));
                pos++;
                pc++;
                break;
            case I_ANY: ok = pos < n && s[pos] != '\n'; pos++; pc++; break;
            case I_CLASS: ok = pos < n && class_match(re, &re->cls[in->x], s[pos]); pos++; pc++; break;
            case I_BOL: ok = pos == 0; pc++; break;
            case I_EOL: ok = pos == n || (pos == n - 1 && s[pos] == '\n'); pc++; break;
            case I_WORDB:
            case I_NWORDB:
            {
                int b = (pos > 0 && is_word(s[pos - 1])) != (pos < n && is_word(s[pos]));
                ok = in->op == I_WORDB ? b : !b;
                pc++;
                break;
            }
            case I_JMP: pc = in->x; break;
            case I_SPLIT:
                if (top == *cap)
                {
                    *cap *= 2;
                    *stack = realloc(*stack, *cap * sizeof(thread_t));
                }
                (*stack)[top].pc = in->y;
                (*stack)[top++].pos = pos;
                pc = in->x;
                break;
            case I_MATCH: return pos;
            }
            if (!ok) break;
        }
    }
    return -1;
}

typedef void (*match_fn)(void *arg, long start, long end);

static void regex_search(const regex *re, const uint32_t *s, long n, match_fn found, void *arg)
{
    long cap = 64;
    thread_t *stack = malloc(cap * sizeof(thread_t));
    const inst *first = &re->prog[0];
    for (long pos = 0; pos <= n;)
    {
        if (first->op == I_CHAR && !re->icase)
        {
            while (pos < n && s[pos] != first->c) pos++;
            if (pos == n) break;
        }
        long end = regex_match_at(re, s, n, pos, &stack, &cap);
        if (end >= 0)
        {
            found(arg, pos, end);
            pos = end > pos ? end : pos + 1;
        }
        else
            pos++;
    }
    free(stack);
}

/* ---- JSON reading ---- */

enum { J_NULL, J_BOOL, J_NUM, J_STR, J_ARR, J_OBJ };

typedef struct jv
{
    int t, n;
    double num;
    char *str;
    char **keys;
    struct jv *kids;
} jv;

static const char *json_ws(const char *s)
{
    while (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n') s++;
    return s;
}

static const char *json_string(const char *s, char **out)
{
    sbuf b = { 0 };
    sb_add(&b, "", 0);
    for (s++; *s && *s != '"'; s++)
    {
        if (*s != '\\') { sb_add(&b, s, 1); continue; }
        s++;
        switch (*s)
        {
        case 'n': sb_add(&b, "\n", 1); break;
        case 'r': sb_add(&b, "\r", 1); break;
        case 't': sb_add(&b, "\t", 1); break;
        case 'b': sb_add(&b, "\b", 1); break;
        case 'f': sb_add(&b, "\f", 1); break;
        case 'u':
        {
            unsigned c = 0, d = 0;
            if (sscanf(s + 1, "%4x", &c) != 1) { free(b.p); return NULL; }
            s += 4;
            if (c >= 0xD800 && c < 0xDC00 && s[1] == '\\' && s[2] == 'u' && sscanf(s + 3, "%4x", &d) == 1)
            {
                c = 0x10000 + ((c - 0xD800) << 10) + (d - 0xDC00);
                s += 6;
            }
            sb_utf8(&b, c);
            break;
        }
        case 0: free(b.p); return NULL;
        default: sb_add(&b, s, 1);
        }
    }
    if (*s != '"') { free(b.p); return NULL; }
    *out = b.p;
    return s + 1;
}

static const char *json_value(const char *s, jv *v)
{
    memset(v, 0, sizeof(*v));
    s = json_ws(s);
    if (*s == '{' || *s == '[')
    {
        int obj = *s == '{';
        v->t = obj ? J_OBJ : J_ARR;
        s = json_ws(s + 1);
        if (*s == (obj ? '}' : ']')) return s + 1;
        for (;;)
        {
            v->kids = realloc(v->kids, (v->n + 1) * sizeof(jv));
            v->keys = realloc(v->keys, (v->n + 1) * sizeof(char *));
            v->keys[v->n] = NULL;
            memset(&v->kids[v->n], 0, sizeof(jv));
            v->n++;
            if (obj)
            {
                s = json_ws(s);
                if (*s != '"' || !(s = json_string(s, &v->keys[v->n - 1]))) return NULL;
                s = json_ws(s);
                if (*s++ != ':') return NULL;
            }
            if (!(s = json_value(s, &v->kids[v->n - 1]))) return NULL;
            s = json_ws(s);
            if (*s == ',') { s++; continue; }
            if (*s == (obj ? '}' : ']')) return s + 1;
            return NULL;
        }
    }
    if (*s == '"') { v->t = J_STR; return json_string(s, &v->str); }
    if (!strncmp(s, "true", 4)) { v->t = J_BOOL; v->num = 1; return s + 4; }
    if (!strncmp(s, "false", 5)) { v->t = J_BOOL; return s + 5; }
    if (!strncmp(s, "null", 4)) { v->t = J_NULL; return s + 4; }
    char *end;
    v->num = strtod(s, &end);
    v->t = J_NUM;
    return end == s ? NULL : end;
}

static void json_free(jv *v)
{
    for (int i = 0; i < v->n; i++)
    {
        json_free(&v->kids[i]);
        free(v->keys[i]);
    }
    free(v->kids);
    free(v->keys);
    free(v->str);
}

static jv *json_get(jv *o, const char *key)
{
    for (int i = 0; o && o->t == J_OBJ && i < o->n; i++)
        if (!strcmp(o->keys[i], key)) return &o->kids[i];
    return NULL;
}

static double json_num(jv *o, const char *key)
{
    jv *v = json_get(o, key);
    return v && (v->t == J_NUM || v->t == J_BOOL) ? v->num : 0;
}

static const char *json_str(jv *o, const char *key)
{
    jv *v = json_get(o, key);
    return v && v->t == J_STR ? v->str : "";
}

/* ---- the processor: filters, rules and the worker threads ---- */

typedef struct
{
    int type, min_repeat, entry_counter, case_sensitive, check, in_text;
    regex *re;
    uint32_t **nearby;
    long *nearby_len;
    int nnearby;
} rule_t;

typedef struct
{
    int id, active, match_all;
    rule_t *rules;
    int nrules;
} filter_t;

typedef struct job
{
    struct job *next;
    wchar16 *path;
    int *ids;
    int nids;
    void *ctx;
    callbacks_t cb;
    result_fn result;
} job;

typedef struct
{
    filter_t *filters;
    int nfilters, all_results, debug;
    char **alias_src, **alias_dst;
    int naliases;
    long region_count, region_size, region_scale;
    pthread_mutex_t mu;
    pthread_cond_t cv;
    job *head, *tail;
    int stop, workers;
} processor;

/* Splits UTF-8 text into trimmed code-point items at the separators. */
static int split_items(const char *text, const char *separators, uint32_t ***items, long **lens)
{
    long n;
    uint32_t *all = decode_text((const uint8_t *)text, strlen(text), &n);
    int count = 0;
    *items = NULL;
    *lens = NULL;
    for (long i = 0; i <= n;)
    {
        long j = i;
        while (j < n && !(all[j] < 0x80 && strchr(separators, (int)all[j]))) j++;
        long a = i, b = j;
        while (a < b && is_space(all[a])) a++;
        while (b > a && is_space(all[b - 1])) b--;
        if (b > a)
        {
            *items = realloc(*items, (count + 1) * sizeof(uint32_t *));
            *lens = realloc(*lens, (count + 1) * sizeof(long));
            (*items)[count] = malloc((b - a) * sizeof(uint32_t));
            memcpy((*items)[count], all + a, (b - a) * sizeof(uint32_t));
            (*lens)[count++] = b - a;
        }
        i = j + 1;
    }
    free(all);
    return count;
}

static void free_items(uint32_t **items, long *lens, int count)
{
    for (int i = 0; i < count; i++) free(items[i]);
    free(items);
    free(lens);
}

static void rule_load(processor *p, rule_t *r, jv *j)
{
    const char *text = json_str(j, "Text");
    r->type = (int)json_num(j, "RuleType");
    r->min_repeat = (int)json_num(j, "MinRepeat");
    r->entry_counter = (int)json_num(j, "EntryCounter");
    r->case_sensitive = (int)json_num(j, "IsCaseSensitive");
    r->check = (int)json_num(j, "CheckMethod");
    jv *streams = json_get(j, "StreamNames");
    r->in_text = !streams || streams->t != J_ARR || streams->n == 0;
    for (int i = 0; streams && streams->t == J_ARR && i < streams->n; i++)
        if (streams->kids[i].t == J_STR && (!strcmp(streams->kids[i].str, "") || !strcmp(streams->kids[i].str, "file")))
            r->in_text = 1;
    r->nnearby = split_items(json_str(j, "NearbyWords"), "\r\n,;", &r->nearby, &r->nearby_len);
    uint32_t **items;
    long *lens;
    int count;
    switch (r->type)
    {
    case RULE_CONTAIN:
    case RULE_NOT_CONTAIN:
    case RULE_REGEX:
    case RULE_NOT_REGEX:
    {
        long n;
        uint32_t *pattern = decode_text((const uint8_t *)text, strlen(text), &n);
        if (r->type == RULE_REGEX || r->type == RULE_NOT_REGEX)
            r->re = regex_compile(pattern, n, !r->case_sensitive);
        else
            r->re = literal_compile(&pattern, &n, n > 0, 0, !r->case_sensitive);
        free(pattern);
        break;
    }
    case RULE_ANY_WORD:
        count = split_items(text, "\r\n,;", &items, &lens);
        r->re = literal_compile(items, lens, count, 1, !r->case_sensitive);
        free_items(items, lens, count);
        break;
    }
    if (!r->re && p->debug > 0)
        fprintf(stderr, "eventsfilter: rule type %d with text '%s' cannot be searched and never matches\n", r->type, text);
}

static void processor_free(processor *p)
{
    for (int f = 0; f < p->nfilters; f++)
    {
        for (int r = 0; r < p->filters[f].nrules; r++)
        {
            regex_free(p->filters[f].rules[r].re);
            free_items(p->filters[f].rules[r].nearby, p->filters[f].rules[r].nearby_len, p->filters[f].rules[r].nnearby);
        }
        free(p->filters[f].rules);
    }
    for (int i = 0; i < p->naliases; i++)
    {
        free(p->alias_src[i]);
        free(p->alias_dst[i]);
    }
    free(p->alias_src);
    free(p->alias_dst);
    free(p->filters);
    pthread_mutex_destroy(&p->mu);
    pthread_cond_destroy(&p->cv);
    free(p);
}

/* ---- one file: its text, the rules' matches, the answer ---- */

static char *lower_ascii_dup(const char *s)
{
    char *r = strdup(s);
    for (char *c = r; *c; c++)
        if (*c >= 'A' && *c <= 'Z') *c += 32;
    return r;
}

static int is_text_format(const processor *p, const char *path)
{
    const char *dot = strrchr(path, '.'), *sep = strrchr(path, '/'), *back = strrchr(path, '\\');
    if (back && (!sep || back > sep)) sep = back;
    if (!dot || (sep && dot < sep)) return 0;
    char *ext = lower_ascii_dup(dot);
    int text = !strcmp(ext, ".txt") || !strcmp(ext, ".csv");
    for (int i = 0; p && !text && i < p->naliases; i++)
        if (!strcmp(p->alias_src[i], ext) && (!strcmp(p->alias_dst[i], ".txt") || !strcmp(p->alias_dst[i], ".csv")))
            text = 1;
    free(ext);
    return text;
}

typedef struct { int code; char *msg; } error_ctx;

static int set_error(void *ctx, const wchar16 *msg, int code)
{
    error_ctx *e = ctx;
    free(e->msg);
    e->msg = utf16_to_utf8(msg);
    e->code = code;
    return 0;
}

static int64_t read_at(const callbacks_t *cb, void *fd, sbuf *b, int64_t offset, int64_t size)
{
    uint8_t *chunk = malloc(READ_CHUNK);
    int64_t total = 0;
    while (total < size)
    {
        int64_t want = size - total < READ_CHUNK ? size - total : READ_CHUNK;
        int64_t got = cb->read(fd, chunk, want, offset + total);
        if (got <= 0) break;
        sb_add(b, chunk, (size_t)got);
        total += got;
    }
    free(chunk);
    return total;
}

/* Reads the file through the callbacks: whole, or the configured regions of a large file. */
static int read_file(const processor *p, const callbacks_t *cb, const wchar16 *path, sbuf *data, int64_t *file_size, error_ctx *err)
{
    void *fd = cb->open(path, err, set_error);
    if (!fd)
    {
        if (!err->code) err->code = PARSE_CANT_OPEN;
        return -1;
    }
    int64_t size = cb->size(fd);
    *file_size = size;
    sb_add(data, "", 0);
    long scale = p && p->region_scale > 0 ? p->region_scale : 1;
    if (p && p->region_count > 1 && p->region_size > 0 && size > p->region_count * p->region_size * scale)
    {
        for (long i = 0; i < p->region_count; i++)
        {
            if (i > 0) sb_add(data, "\n", 1);
            read_at(cb, fd, data, (size - p->region_size) / (p->region_count - 1) * i, p->region_size);
        }
    }
    else
        read_at(cb, fd, data, 0, size);
    cb->close(fd);
    return 0;
}

typedef struct
{
    const rule_t *rule;
    const uint32_t *text;
    long n;
    int keep_text, matches, invalid;
    double validation_ms;
    char **keys, **shown;
    long *positions;
} rule_scan;

static int has_nearby(const rule_t *r, const uint32_t *s, long n, long start, long end)
{
    long from = start > NEARBY_DISTANCE ? start - NEARBY_DISTANCE : 0;
    long to = end + NEARBY_DISTANCE < n ? end + NEARBY_DISTANCE : n;
    for (int w = 0; w < r->nnearby; w++)
        for (long i = from; i + r->nearby_len[w] <= to; i++)
        {
            long k = 0;
            while (k < r->nearby_len[w] && (s[i + k] == r->nearby[w][k] ||
                   (!r->case_sensitive && lower_char(s[i + k]) == lower_char(r->nearby[w][k])))) k++;
            if (k == r->nearby_len[w]) return 1;
        }
    return 0;
}

static int luhn_valid(const uint32_t *s, long n)
{
    int sum = 0, digits = 0;
    for (long i = n - 1; i >= 0; i--)
    {
        if (!is_digit(s[i])) continue;
        int d = s[i] - '0';
        if (digits++ % 2 == 1) d = d * 2 > 9 ? d * 2 - 9 : d * 2;
        sum += d;
    }
    return digits > 1 && sum % 10 == 0;
}

static void rule_found(void *arg, long start, long end)
{
    rule_scan *rs = arg;
    const rule_t *r = rs->rule;
    if (r->nnearby > 0 && !has_nearby(r, rs->text, rs->n, start, end)) return;
    if (r->check == CHECK_LUHN)
    {
        double t = now_ms();
        int valid = luhn_valid(rs->text + start, end - start);
        rs->validation_ms += now_ms() - t;
        if (!valid) { rs->invalid++; return; }
    }
    uint32_t *key = malloc((end - start + 1) * sizeof(uint32_t));
    for (long i = start; i < end; i++)
        key[i - start] = r->case_sensitive ? rs->text[i] : lower_char(rs->text[i]);
    rs->keys = realloc(rs->keys, (rs->matches + 1) * sizeof(char *));
    rs->keys[rs->matches] = codepoints_to_utf8(key, end - start);
    free(key);
    if (rs->keep_text)
    {
        rs->shown = realloc(rs->shown, (rs->matches + 1) * sizeof(char *));
        rs->positions = realloc(rs->positions, (rs->matches + 1) * sizeof(long));
        rs->shown[rs->matches] = codepoints_to_utf8(rs->text + start, end - start);
        rs->positions[rs->matches] = start;
    }
    rs->matches++;
}

static int compare_str(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* The number of distinct matched texts (folded unless the rule is case sensitive). */
static int unique_count(rule_scan *rs)
{
    int count = 0;
    qsort(rs->keys, rs->matches, sizeof(char *), compare_str);
    for (int i = 0; i < rs->matches; i++)
        if (i == 0 || strcmp(rs->keys[i], rs->keys[i - 1])) count++;
    return count;
}

static void rule_scan_free(rule_scan *rs)
{
    for (int k = 0; k < rs->matches; k++)
    {
        free(rs->keys[k]);
        if (rs->keep_text) free(rs->shown[k]);
    }
    free(rs->keys);
    free(rs->shown);
    free(rs->positions);
}

/* Appends the filter's statistics to the answer when it matched (or for AllResults); returns
 * whether it appended. Rules that are not satisfied count no entries. */
static int scan_filter(const processor *p, const filter_t *f, const uint32_t *text, long n, sbuf *out, int first)
{
    double start = now_ms(), validation = 0;
    sbuf stats = { 0 }, result = { 0 };
    int satisfied = 0;
    sb_add(&stats, "", 0);
    sb_add(&result, "", 0);
    for (int i = 0; i < f->nrules; i++)
    {
        const rule_t *r = &f->rules[i];
        rule_scan rs = { r, text, n, p->all_results, 0, 0, 0, NULL, NULL, NULL };
        if (r->re && r->in_text)
            regex_search(r->re, text, n, rule_found, &rs);
        int negative = r->type == RULE_NOT_CONTAIN || r->type == RULE_NOT_REGEX;
        int ok = r->re && (negative ? rs.matches == 0 : rs.matches >= (r->min_repeat > 1 ? r->min_repeat : 1));
        validation += rs.validation_ms;
        if (ok)
        {
            if (satisfied++) sb_add(&result, ",", 1);
            sb_fmt(&result, "%lld", i);
        }
        sb_str(&stats, i ? ",{" : "{");
        sb_fmt(&stats, "\"matchCount\":%lld", ok ? rs.matches : 0);
        sb_fmt(&stats, ",\"uniqueCount\":%lld", ok ? unique_count(&rs) : 0);
        sb_fmt(&stats, ",\"invalidateCount\":%lld", rs.invalid);
        sb_str(&stats, r->entry_counter ? ",\"isEntryCounter\":true,\"matchedData\":[" : ",\"isEntryCounter\":false,\"matchedData\":[");
        for (int k = 0; ok && p->all_results && k < rs.matches; k++)
        {
            sb_str(&stats, k ? ",{" : "{");
            sb_fmt(&stats, "\"position\":%lld,\"text\":", rs.positions[k]);
            sb_json(&stats, rs.shown[k]);
            sb_add(&stats, "}", 1);
        }
        sb_str(&stats, "]}");
        rule_scan_free(&rs);
    }
    int matched = f->active && f->nrules > 0 && (f->match_all ? satisfied == f->nrules : satisfied > 0);
    if (matched || p->all_results)
    {
        if (!first) sb_add(out, ",", 1);
        sb_fmt(out, "\"%lld\":{\"ruleStatistics\":[", f->id);
        if (matched) sb_str(out, stats.p);
        sb_str(out, "],\"result\":[");
        sb_str(out, result.p);
        sb_fmt(out, "],\"processDuration\":%lld", (long long)(now_ms() - start));
        sb_fmt(out, ",\"validationDuration\":%lld}", (long long)validation);
    }
    free(stats.p);
    free(result.p);
    return matched || p->all_results;
}

static void process_job(processor *p, job *j, sbuf *file_event, sbuf *result_event)
{
    double start = now_ms();
    char *path = utf16_to_utf8(j->path);
    error_ctx err = { 0, NULL };
    sbuf data = { 0 }, matches = { 0 };
    int64_t file_size = 0;
    long n = 0;
    int parse = PARSE_OK;
    const char *broken = "";
    sb_add(&matches, "", 0);
    if (read_file(p, &j->cb, j->path, &data, &file_size, &err) != 0)
    {
        parse = err.code;
        broken = err.msg ? err.msg : "Cannot open file";
    }
    else if (!is_text_format(p, path))
    {
        parse = PARSE_ERROR;
        broken = "Format is not supported by the replacement library";
    }
    else
    {
        uint32_t *text = decode_text((const uint8_t *)data.p, data.n, &n);
        int first = 1;
        for (int f = 0; f < p->nfilters; f++)
        {
            int wanted = j->nids == 0;
            for (int k = 0; k < j->nids && !wanted; k++)
                wanted = j->ids[k] == p->filters[f].id;
            if (wanted && scan_filter(p, &p->filters[f], text, n, &matches, first))
                first = 0;
        }
        free(text);
    }
    sb_str(file_event, "{\"Path\":");
    sb_json(file_event, path);
    sb_fmt(file_event, ",\"FileSize\":%lld", file_size);
    sb_fmt(file_event, ",\"ExtractDuration\":%lld}", (long long)(now_ms() - start));
    sb_str(result_event, "{\"Matches\":{");
    sb_str(result_event, matches.p);
    sb_fmt(result_event, "},\"IsAppendMode\":false,\"ParseResult\":%lld,\"BrokenDescription\":", parse);
    sb_json(result_event, broken);
    sb_fmt(result_event, ",\"ExtractedTextSize\":%lld}", n);
    if (p->debug > 0)
        fprintf(stderr, "eventsfilter: %s: parse result %d, %ld characters, %s\n", path, parse, n, result_event->p);
    free(path);
    free(err.msg);
    free(data.p);
    free(matches.p);
}

static void job_free(job *j)
{
    free(j->path);
    free(j->ids);
    free(j);
}

static void deliver(job *j, sbuf *file_event, sbuf *result_event)
{
    j->result(j->ctx, (const uint8_t *)file_event->p, (uint32_t)file_event->n,
              (const uint8_t *)result_event->p, (uint32_t)result_event->n);
}

static void *worker(void *arg)
{
    processor *p = arg;
    pthread_mutex_lock(&p->mu);
    for (;;)
    {
        while (!p->head && !p->stop)
            pthread_cond_wait(&p->cv, &p->mu);
        if (p->stop) break;
        job *j = p->head;
        p->head = j->next;
        if (!p->head) p->tail = NULL;
        pthread_mutex_unlock(&p->mu);
        sbuf file_event = { 0 }, result_event = { 0 };
        process_job(p, j, &file_event, &result_event);
        /* Answers go out under the lock, so none arrives after FileProcDelete has returned. */
        pthread_mutex_lock(&p->mu);
        if (!p->stop) deliver(j, &file_event, &result_event);
        free(file_event.p);
        free(result_event.p);
        job_free(j);
    }
    int last = --p->workers == 0;
    pthread_mutex_unlock(&p->mu);
    if (last) processor_free(p);
    return NULL;
}

static int worker_count(int cpu_usage)
{
    long cpus = sysconf(_SC_NPROCESSORS_ONLN);
    long n = cpu_usage == CPU_ONE ? 1 : cpu_usage == CPU_HALF ? cpus / 2 : cpu_usage == CPU_ALL ? cpus : cpus / 4;
    return n < 1 ? 1 : (int)n;
}

/* ---- exports ---- */

uint32_t FileProcCreate4(void **file_processor, const wchar16 *config)
{
    *file_processor = NULL;
    char *text = utf16_to_utf8(config);
    jv root;
    const char *end = json_value(text, &root);
    free(text);
    if (!end || root.t != J_OBJ)
    {
        json_free(&root);
        set_last_error("EventsFilter config is not valid JSON");
        return 1;
    }
    processor *p = calloc(1, sizeof(processor));
    p->debug = (int)json_num(&root, "DebugLevel");
    p->all_results = (int)json_num(&root, "AllResults");
    jv *filters = json_get(&root, "Filters");
    for (int i = 0; filters && filters->t == J_ARR && i < filters->n; i++)
    {
        jv *jf = &filters->kids[i];
        p->filters = realloc(p->filters, (p->nfilters + 1) * sizeof(filter_t));
        filter_t *f = &p->filters[p->nfilters++];
        f->id = (int)json_num(jf, "Id");
        f->active = (int)json_num(jf, "Active");
        f->match_all = (int)json_num(jf, "Match") == 1;
        jv *rules = json_get(jf, "Rules");
        f->nrules = rules && rules->t == J_ARR ? rules->n : 0;
        f->rules = calloc(f->nrules + 1, sizeof(rule_t));
        for (int r = 0; r < f->nrules; r++)
            rule_load(p, &f->rules[r], &rules->kids[r]);
    }
    jv *aliases = json_get(&root, "ExtensionAliases");
    for (int i = 0; aliases && aliases->t == J_ARR && i < aliases->n; i++)
    {
        p->alias_src = realloc(p->alias_src, (p->naliases + 1) * sizeof(char *));
        p->alias_dst = realloc(p->alias_dst, (p->naliases + 1) * sizeof(char *));
        p->alias_src[p->naliases] = lower_ascii_dup(json_str(&aliases->kids[i], "Source"));
        p->alias_dst[p->naliases++] = lower_ascii_dup(json_str(&aliases->kids[i], "Target"));
    }
    jv *regions = json_get(&root, "FileRegionsParams");
    p->region_count = (long)json_num(regions, "Count");
    p->region_size = (long)json_num(regions, "Size");
    p->region_scale = (long)json_num(regions, "ScalingFactor");
    int threads = worker_count((int)json_num(&root, "CPUUsage"));
    json_free(&root);
    pthread_mutex_init(&p->mu, NULL);
    pthread_cond_init(&p->cv, NULL);
    pthread_mutex_lock(&p->mu);
    for (int i = 0; i < threads; i++)
    {
        pthread_t t;
        if (pthread_create(&t, NULL, worker, p) == 0)
        {
            pthread_detach(t);
            p->workers++;
        }
    }
    int started = p->workers;
    pthread_mutex_unlock(&p->mu);
    if (!started)
    {
        processor_free(p);
        set_last_error("EventsFilter cannot start its worker threads");
        return 1;
    }
    if (p->debug > 0)
        fprintf(stderr, "eventsfilter: %d filters, %d workers\n", p->nfilters, started);
    *file_processor = p;
    return 0;
}

uint32_t FileProcHandle3(void *file_processor, const wchar16 *path, const int *ids, int nids, void *scanner_ctx,
                         const callbacks_t *callbacks, result_fn result)
{
    processor *p = file_processor;
    if (!p || !path || !callbacks || !result)
    {
        set_last_error("FileProcHandle3: no processor, path or callbacks");
        return 1;
    }
    job *j = calloc(1, sizeof(job));
    size_t len = 0;
    while (path[len]) len++;
    j->path = malloc((len + 1) * sizeof(wchar16));
    memcpy(j->path, path, (len + 1) * sizeof(wchar16));
    j->nids = nids > 0 && ids ? nids : 0;
    j->ids = malloc((j->nids + 1) * sizeof(int));
    if (j->nids) memcpy(j->ids, ids, j->nids * sizeof(int));
    j->ctx = scanner_ctx;
    j->cb = *callbacks;
    j->result = result;
    pthread_mutex_lock(&p->mu);
    if (p->tail) p->tail->next = j;
    else p->head = j;
    p->tail = j;
    pthread_cond_signal(&p->cv);
    pthread_mutex_unlock(&p->mu);
    return 0;
}

/* Files still waiting are answered at once with ParseResult Unknown. */
uint32_t FileProcCancel(void *file_processor)
{
    processor *p = file_processor;
    if (!p) return 1;
    pthread_mutex_lock(&p->mu);
    while (p->head)
    {
        job *j = p->head;
        p->head = j->next;
        char *path = utf16_to_utf8(j->path);
        sbuf file_event = { 0 }, result_event = { 0 };
        sb_str(&file_event, "{\"Path\":");
        sb_json(&file_event, path);
        sb_str(&file_event, ",\"FileSize\":0,\"ExtractDuration\":0}");
        sb_fmt(&result_event, "{\"Matches\":{},\"IsAppendMode\":false,\"ParseResult\":%lld", PARSE_UNKNOWN);
        sb_str(&result_event, ",\"BrokenDescription\":\"Cancelled\",\"ExtractedTextSize\":0}");
        deliver(j, &file_event, &result_event);
        free(path);
        free(file_event.p);
        free(result_event.p);
        job_free(j);
    }
    p->tail = NULL;
    pthread_mutex_unlock(&p->mu);
    return 0;
}

/* Returns at once: waiting files are dropped, and the last worker to finish frees the processor. */
uint32_t FileProcDelete(void *file_processor)
{
    processor *p = file_processor;
    if (!p) return 1;
    pthread_mutex_lock(&p->mu);
    p->stop = 1;
    while (p->head)
    {
        job *j = p->head;
        p->head = j->next;
        job_free(j);
    }
    p->tail = NULL;
    pthread_cond_broadcast(&p->cv);
    pthread_mutex_unlock(&p->mu);
    return 0;
}

uint32_t FileProcExtractText(const callbacks_t *callbacks, const wchar16 *path, char **text, int *size)
{
    *text = NULL;
    *size = 0;
    char *name = utf16_to_utf8(path);
    error_ctx err = { 0, NULL };
    sbuf data = { 0 };
    int64_t file_size;
    uint32_t rc = 0;
    if (read_file(NULL, callbacks, path, &data, &file_size, &err) != 0)
    {
        set_last_error(err.msg ? err.msg : "Cannot open file");
        rc = err.code;
    }
    else if (!is_text_format(NULL, name))
    {
        set_last_error("Format is not supported by the replacement library");
        rc = PARSE_ERROR;
    }
    else
    {
        long n;
        uint32_t *decoded = decode_text((const uint8_t *)data.p, data.n, &n);
        *text = codepoints_to_utf8(decoded, n);
        *size = (int)strlen(*text);
        free(decoded);
    }
    free(name);
    free(err.msg);
    free(data.p);
    return rc;
}

uint32_t FileProcFreeText(void *file_processor, char *text)
{
    (void)file_processor;
    free(text);
    return 0;
}

/* The caller's marshaller frees the returned string, so it is a fresh copy. */
char *FileProcGetError(void)
{
    return strdup(last_error);
}
