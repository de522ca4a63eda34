/* Stand-in for the Windows DLL functions that the programs P/Invoke and Mono lacks on Linux
 * (advapi32, fwpuclnt, dnsapi). Each program's App.config maps those DLLs to this library.
 * Everything shares the stand-in Windows state folder, $WINSTATE (else $TMPDIR/winstate):
 *   services/<name>.status  the service manager's state, as the ServiceController stand-in keeps it
 *   wfp                     the WFP engine: one "<filter|sublayer|provider> <guid>" line per object
 * The registry is Mono's, under $MONO_REGISTRY_PATH. */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

static const char *state(char *buf, size_t n, const char *name) {
    const char *s = getenv("WINSTATE");
    const char *tmp = getenv("TMPDIR");
    if (s && *s) snprintf(buf, n, "%s/%s", s, name);
    else snprintf(buf, n, "%s/winstate/%s", tmp && *tmp ? tmp : "/tmp", name);
    return buf;
}

/* UTF-16 (as Mono marshals CharSet.Unicode strings) to lower-case ASCII. */
static void narrow(const uint16_t *w, char *out, size_t n) {
    size_t i = 0;
    for (; w && w[i] && i + 1 < n; i++) out[i] = (char)tolower(w[i] < 128 ? w[i] : '_');
    out[i] = 0;
}

static void run_sc(const char *args) {
    char cmd[512];
    snprintf(cmd, sizeof cmd, "sc.exe %s >/dev/null 2>&1", args);
    if (system(cmd) != 0) errno = 5;
}

/* ---- advapi32: the service manager ---- */
typedef struct { char name[128]; } Handle;

void *OpenSCManager(const uint16_t *machine, const uint16_t *db, uint32_t access) {
    Handle *h = calloc(1, sizeof *h);
    return h;
}

void *OpenService(void *manager, const uint16_t *name, uint32_t access) {
    char n[128], key[1024];
    struct stat st;
    const char *root = getenv("MONO_REGISTRY_PATH");
    narrow(name, n, sizeof n);
    snprintf(key, sizeof key, "%s/LocalMachine/system/currentcontrolset/services/%s/values.xml", root ? root : "", n);
    if (!root || stat(key, &st) != 0) { errno = 1060; return NULL; }
    Handle *h = calloc(1, sizeof *h);
    snprintf(h->name, sizeof h->name, "%s", n);
    return h;
}

int ChangeServiceConfig(void *service, uint32_t type, uint32_t start, uint32_t error,
    const uint16_t *binary, const uint16_t *group, void *tag, const uint16_t *deps,
    const uint16_t *account, const uint16_t *password, const uint16_t *display) {
    static const char *starts[] = { "boot", "system", "auto", "demand", "disabled" };
    char args[256];
    if (!service) { errno = 6; return 0; }
    if (start == 0xFFFFFFFF) return 1;
    if (start > 4) { errno = 87; return 0; }
    snprintf(args, sizeof args, "config %s start= %s", ((Handle *)service)->name, starts[start]);
    errno = 0;
    run_sc(args);
    return errno == 0;
}

int CloseServiceHandle(void *h) { free(h); return 1; }

/* ---- dnsapi ---- */
int DnsFlushResolverCache(void) { return 1; }

/* ---- fwpuclnt: the WFP engine ---- */
#define MAX_OBJ 4096
typedef struct { char kind[16]; char guid[40]; } Obj;
typedef struct { Obj objs[MAX_OBJ]; int n; int in_tx; } Engine;

static void guid_text(const GUID *g, char *out) {
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
        g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

static void load(Engine *e) {
    char path[1024], line[128];
    FILE *f = fopen(state(path, sizeof path, "wfp"), "r");
    e->n = 0;
    if (!f) return;
    while (e->n < MAX_OBJ && fgets(line, sizeof line, f))
        if (sscanf(line, "%15s %39s", e->objs[e->n].kind, e->objs[e->n].guid) == 2) {
            for (char *c = e->objs[e->n].guid; *c; c++) *c = (char)tolower(*c);
            e->n++;
        }
    fclose(f);
}

static int save(Engine *e) {
    char path[1024];
    FILE *f = fopen(state(path, sizeof path, "wfp"), "w");
    if (!f) return (int)0x80070005;
    for (int i = 0; i < e->n; i++) fprintf(f, "%s %s\n", e->objs[i].kind, e->objs[i].guid);
    fclose(f);
    return 0;
}

/* The engine runs inside the Base Filtering Engine service: with BFE stopped it cannot be opened. */
int FwpmEngineOpen0(const uint16_t *server, uint32_t authn, void *identity, void *session, void **engine) {
    char path[1024], text[32] = "";
    FILE *f = fopen(state(path, sizeof path, "services/bfe.status"), "r");
    if (f) { if (!fgets(text, sizeof text, f)) text[0] = 0; fclose(f); }
    if (strncmp(text, "Running", 7) != 0) { *engine = NULL; return 0x6D9; /* EPT_S_NOT_REGISTERED */ }
    Engine *e = calloc(1, sizeof *e);
    load(e);
    *engine = e;
    return 0;
}

int FwpmEngineClose0(void *engine) { free(engine); return 0; }
int FwpmTransactionBegin0(void *engine, uint32_t flags) { Engine *e = engine; load(e); e->in_tx = 1; return 0; }
int FwpmTransactionCommit0(void *engine) { Engine *e = engine; e->in_tx = 0; return save(e); }
int FwpmTransactionAbort0(void *engine) { Engine *e = engine; e->in_tx = 0; load(e); return 0; }

static int find(Engine *e, const char *kind, const GUID *key) {
    char g[40];
    guid_text(key, g);
    for (int i = 0; i < e->n; i++)
        if (strcmp(e->objs[i].kind, kind) == 0 && strcmp(e->objs[i].guid, g) == 0) return i;
    return -1;
}

static int get(void *engine, const char *kind, const GUID *key, void **out, int absent) {
    Engine *e = engine;
    if (!e->in_tx) load(e);
    if (find(e, kind, key) < 0) { *out = NULL; return absent; }
    *out = calloc(1, 64);
    return 0;
}

static int del(void *engine, const char *kind, const GUID *key, int absent) {
    Engine *e = engine;
    if (!e->in_tx) load(e);
    int i = find(e, kind, key);
    if (i < 0) return absent;
    e->objs[i] = e->objs[--e->n];
    return e->in_tx ? 0 : save(e);
}

int FwpmFilterGetByKey0(void *e, const GUID *k, void **o) { return get(e, "filter", k, o, (int)0x80320003); }
int FwpmFilterDeleteByKey0(void *e, const GUID *k) { return del(e, "filter", k, (int)0x80320003); }
int FwpmSubLayerGetByKey0(void *e, const GUID *k, void **o) { return get(e, "sublayer", k, o, (int)0x80320007); }
int FwpmSubLayerDeleteByKey0(void *e, const GUID *k) { return del(e, "sublayer", k, (int)0x80320007); }
int FwpmProviderGetByKey0(void *e, const GUID *k, void **o) { return get(e, "provider", k, o, (int)0x80320005); }
int FwpmProviderDeleteByKey0(void *e, const GUID *k) { return del(e, "provider", k, (int)0x80320005); }
void FwpmFreeMemory0(void **p) { if (p && *p) { free(*p); *p = NULL; } }

/* user32, for the client window's own calls: Mono draws its windows itself, so there is no Win32
 * window to send a message to, to release the mouse from, or to ask whether it is enabled. The
 * messages do nothing (0); the window is enabled; foreground rights are granted. */
intptr_t SendMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
intptr_t SendMessageW(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
intptr_t SendMessageTimeout(void *hwnd, unsigned msg, intptr_t w, intptr_t l, unsigned flags, unsigned ms, intptr_t *result) {
    if (result) *result = 0;
    return 1;
}
intptr_t SendMessageTimeoutW(void *hwnd, unsigned msg, intptr_t w, intptr_t l, unsigned flags, unsigned ms, intptr_t *result) {
    return SendMessageTimeout(hwnd, msg, w, l, flags, ms, result);
}
int ReleaseCapture(void) { return 1; }
int IsWindowEnabled(void *hwnd) { return 1; }
int AllowSetForegroundWindow(int pid) { return 1; }
