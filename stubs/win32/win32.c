/*
 * Stand-in for the few Windows DLL calls the program makes, for running it on Linux under Mono.
 * Built three times into libwininet.so, libkernel32.so and libuser32.so (see build.sh), which Mono
 * finds through LD_LIBRARY_PATH when the code imports wininet.dll, kernel32.dll and user32.dll.
 *
 * WinINet: InternetSetOption / InternetQueryOption with INTERNET_OPTION_PER_CONNECTION_OPTION (75)
 * read and write the four per-connection options (flags, proxy server, bypass list, autoconfig
 * URL) kept in one file, $WININET_STATE_FILE or ~/.wininet-per-conn, so a query returns what the
 * last set wrote, also in a later run. Query strings are handed out as malloc'd UTF-16, which the
 * GlobalFree stand-in frees. Options 39 and 37 (settings changed, refresh) succeed and do nothing.
 * user32: SendMessageTimeout, ReleaseCapture and SendMessage succeed and do nothing.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

typedef struct {
    int32_t dwOption;
    union { int32_t dwValue; WCHAR *pszValue; uint64_t ftValue; } Value;
} PER_CONN_OPTION;

typedef struct {
    int32_t dwSize;
    WCHAR *pszConnection;
    int32_t dwOptionCount;
    int32_t dwOptionError;
    PER_CONN_OPTION *pOptions;
} PER_CONN_OPTION_LIST;

#define OPTION_PER_CONNECTION 75
#define PER_CONN_FLAGS 1
#define STRING_OPTIONS 3 /* proxy server (2), bypass (3), autoconfig URL (4) */

typedef struct {
    int32_t flags;
    uint32_t len[STRING_OPTIONS];
    WCHAR *text[STRING_OPTIONS];
} STATE;

static void state_path(char *buf, size_t size)
{
    const char *file = getenv("WININET_STATE_FILE");
    if (file && *file) snprintf(buf, size, "%s", file);
    else snprintf(buf, size, "%s/.wininet-per-conn", getenv("HOME") ? getenv("HOME") : ".");
}

static void state_free(STATE *s)
{
    for (int i = 0; i < STRING_OPTIONS; i++) free(s->text[i]);
}

/* File layout: int32 flags, then per string a uint32 length in UTF-16 units and the units. */
static void state_load(STATE *s)
{
    char path[4096];
    memset(s, 0, sizeof(*s));
    s->flags = 1; /* PROXY_TYPE_DIRECT, as a fresh Windows install has it */
    state_path(path, sizeof(path));
    FILE *f = fopen(path, "rb");
    if (!f) return;
    if (fread(&s->flags, 4, 1, f) == 1) {
        for (int i = 0; i < STRING_OPTIONS; i++) {
            if (fread(&s->len[i], 4, 1, f) != 1 || s->len[i] > (1u << 20)) { s->len[i] = 0; break; }
            s->text[i] = calloc(s->len[i] + 1, sizeof(WCHAR));
            if (fread(s->text[i], sizeof(WCHAR), s->len[i], f) != s->len[i]) { s->len[i] = 0; break; }
        }
    }
    fclose(f);
}

static int state_save(const STATE *s)
{
    char path[4096], tmp[4200];
    state_path(path, sizeof(path));
    snprintf(tmp, sizeof(tmp), "%s.tmp", path);
    FILE *f = fopen(tmp, "wb");
    if (!f) return 0;
    fwrite(&s->flags, 4, 1, f);
    for (int i = 0; i < STRING_OPTIONS; i++) {
        fwrite(&s->len[i], 4, 1, f);
        if (s->len[i]) fwrite(s->text[i], sizeof(WCHAR), s->len[i], f);
    }
    if (fclose(f) != 0) return 0;
    return rename(tmp, path) == 0;
}

static uint32_t wlen(const WCHAR *w)
{
    uint32_t n = 0;
    if (w) while (w[n]) n++;
    return n;
}

/* Writes the list's options into the kept state (set) or fills them from it (query). */
static int per_conn_options(PER_CONN_OPTION_LIST *list, int set)
{
    if (!list || !list->pOptions) return 0;
    STATE s;
    state_load(&s);
    for (int i = 0; i < list->dwOptionCount; i++) {
        PER_CONN_OPTION *o = &list->pOptions[i];
        if (o->dwOption == PER_CONN_FLAGS) {
            if (set) s.flags = o->Value.dwValue; else o->Value.dwValue = s.flags;
            continue;
        }
        int k = o->dwOption - 2;
        if (k < 0 || k >= STRING_OPTIONS) continue;
        if (set) {
            free(s.text[k]);
            s.len[k] = wlen(o->Value.pszValue);
            s.text[k] = calloc(s.len[k] + 1, sizeof(WCHAR));
            if (s.len[k]) memcpy(s.text[k], o->Value.pszValue, s.len[k] * sizeof(WCHAR));
        } else {
            o->Value.pszValue = NULL;
            if (s.len[k]) {
                o->Value.pszValue = malloc((s.len[k] + 1) * sizeof(WCHAR));
                memcpy(o->Value.pszValue, s.text[k], (s.len[k] + 1) * sizeof(WCHAR));
            }
        }
    }
    int ok = set ? state_save(&s) : 1;
    state_free(&s);
    return ok;
}

int InternetSetOption(void *hInternet, int32_t option, void *buffer, int32_t length)
{
    (void)hInternet; (void)length;
    return option == OPTION_PER_CONNECTION ? per_conn_options(buffer, 1) : 1;
}

int InternetQueryOption(void *hInternet, int32_t option, void *buffer, int32_t *length)
{
    (void)hInternet; (void)length;
    return option == OPTION_PER_CONNECTION ? per_conn_options(buffer, 0) : 0;
}

void *GlobalFree(void *mem)
{
    free(mem);
    return NULL;
}

intptr_t SendMessageTimeout(void *hWnd, uint32_t msg, uintptr_t wParam, const WCHAR *lParam,
                            uint32_t flags, uint32_t timeout, uintptr_t *result)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam; (void)flags; (void)timeout;
    if (result) *result = 0;
    return 1;
}

int ReleaseCapture(void) { return 1; }

int SendMessage(void *hWnd, int msg, int wParam, int lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}
