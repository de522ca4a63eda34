/* Stand-in for the Windows DLL functions that the programs P/Invoke and Mono lacks on Linux
 * (advapi32, fwpuclnt, dnsapi, iphlpapi ...). Each program's App.config maps those DLLs to this library.
 * Everything shares the stand-in Windows state folder, $WINSTATE (else $TMPDIR/winstate):
 *   services/<name>.status  the service manager's state, as the ServiceController stand-in keeps it
 *   wfp                     the WFP engine: one "<filter|sublayer|provider> <guid>" line per object
 * The registry is Mono's, under $MONO_REGISTRY_PATH. Processes are Linux's, read from /proc
 * (kernel32); a managed program's image is the .exe that mono runs. */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/socket.h>
#include <unistd.h>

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
/* ---- BrinoTra, the service: more of fwpuclnt, and kernel32 and wtsapi32 ---- */
#include <time.h>
#include <unistd.h>

static int add(void *engine, const char *kind, const GUID *key) {
    Engine *e = engine;
    if (!e->in_tx) load(e);
    if (find(e, kind, key) >= 0) return (int)0x80320009; /* FWP_E_ALREADY_EXISTS */
    if (e->n >= MAX_OBJ) return (int)0x8007000E;
    snprintf(e->objs[e->n].kind, sizeof e->objs[e->n].kind, "%s", kind);
    guid_text(key, e->objs[e->n].guid);
    e->n++;
    return e->in_tx ? 0 : save(e);
}

/* The key is the first member of FWPM_PROVIDER0, FWPM_SUBLAYER0 and FWPM_FILTER0. */
int FwpmProviderAdd0(void *e, const GUID *provider, void *sd) { return add(e, "provider", provider); }
int FwpmSubLayerAdd0(void *e, const GUID *sublayer, void *sd) { return add(e, "sublayer", sublayer); }
int FwpmFilterAdd0(void *e, const GUID *filter, void *sd, uint64_t *id) {
    static uint64_t next = 70000;
    if (id) *id = ++next;
    return add(e, "filter", filter);
}

/* The application id of a program: its path, as a byte blob; the file must exist. */
typedef struct { uint32_t size; uint8_t *data; } Blob;
int FwpmGetAppIdFromFileName0(const uint16_t *file, Blob **id) {
    char path[1024];
    struct stat st;
    size_t i = 0;
    for (; file[i] && i + 1 < sizeof path; i++) path[i] = file[i] < 128 ? (char)file[i] : '_';
    path[i] = 0;
    if (stat(path, &st) != 0) { *id = NULL; return (int)0x80070002; }
    Blob *b = calloc(1, sizeof *b + 2 * (i + 1));
    b->size = (uint32_t)(2 * (i + 1));
    b->data = (uint8_t *)(b + 1);
    memcpy(b->data, file, b->size);
    *id = b;
    return 0;
}

/* Awake time in 100 ns units: CLOCK_MONOTONIC does not count a suspend. */
int QueryUnbiasedInterruptTime(uint64_t *t) {
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0) return 0;
    *t = (uint64_t)ts.tv_sec * 10000000u + (uint64_t)ts.tv_nsec / 100u;
    return 1;
}

/* A named pipe handle names its pipe: the NamedPipeServerStream stand-in serves that name with
 * Mono's own pipes. The handle is a real descriptor (of /dev/null), so whoever releases it
 * closes something of its own. */
#include <fcntl.h>
#define MAX_PIPES 1024
static uint16_t *pipe_names[MAX_PIPES];
intptr_t CreateNamedPipe(const uint16_t *name, uint32_t open_mode, uint32_t pipe_mode, uint32_t max_instances,
    uint32_t out_size, uint32_t in_size, uint32_t timeout, void *security) {
    size_t n = 0;
    if (!name) { errno = 123; return -1; }
    int fd = open("/dev/null", O_RDONLY | O_CLOEXEC);
    if (fd < 0 || fd >= MAX_PIPES) { if (fd >= 0) close(fd); errno = 231; return -1; }
    while (name[n]) n++;
    free(pipe_names[fd]);
    pipe_names[fd] = calloc(n + 1, sizeof(uint16_t));
    memcpy(pipe_names[fd], name, n * sizeof(uint16_t));
    return fd;
}
intptr_t CreateNamedPipeW(const uint16_t *name, uint32_t a, uint32_t b, uint32_t c, uint32_t d, uint32_t e, uint32_t f, void *g) {
    return CreateNamedPipe(name, a, b, c, d, e, f, g);
}
int WinStubPipeName(intptr_t handle, uint16_t *out, int size) {
    if (handle < 0 || handle >= MAX_PIPES || !pipe_names[handle] || size < 1) return 1;
    int k = 0;
    for (; pipe_names[handle][k] && k + 1 < size; k++) out[k] = pipe_names[handle][k];
    out[k] = 0;
    return 0;
}

/* Every local client sits in the console session, 1. */
int GetNamedPipeClientSessionId(intptr_t pipe, uint32_t *session) { *session = 1; return 1; }
uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }

/* No user token can be had: the apps count as running and are not launched. */
int WTSQueryUserToken(uint32_t session, void **token) { *token = NULL; errno = 1008; return 0; }

static void put_utf8(FILE *f, const uint16_t *w, int n) {
    for (int i = 0; i < n && w[i]; i++) {
        unsigned c = w[i];
        if (c < 0x80) fputc((int)c, f);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), f); fputc(0x80 | (c & 0x3F), f); }
        else { fputc(0xE0 | (c >> 12), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
    }
}

/* A message box on the console: a line in <WINSTATE>/messages. */
int WTSSendMessage(void *server, uint32_t session, const uint16_t *title, int title_len, const uint16_t *text, int text_len,
    uint32_t style, uint32_t timeout, uint32_t *response, int wait) {
    char path[1024];
    FILE *f = fopen(state(path, sizeof path, "messages"), "a");
    if (!f) return 0;
    put_utf8(f, title, title_len / 2);
    fputs(": ", f);
    put_utf8(f, text, text_len / 2);
    fputc('\n', f);
    fclose(f);
    if (response) *response = 32000; /* IDTIMEOUT */
    return 1;
}
int WTSSendMessageW(void *s, uint32_t n, const uint16_t *t, int tl, const uint16_t *x, int xl, uint32_t st, uint32_t to, uint32_t *r, int w) {
    return WTSSendMessage(s, n, t, tl, x, xl, st, to, r, w);
}

/* ---- kernel32 file calls and shell32's recycle bin (client: LongPath, RecycleBin) ----
 * Paths arrive as UTF-16 with the \\?\ prefix and backslashes; they are turned into Unix paths.
 * A symbolic link stands for a junction (reparse point), and a folder without the owner's write
 * bit for a read-only one. The recycle bin is the folder $WINSTATE/recyclebin. */
#include <dirent.h>
#include <time.h>
#include <unistd.h>

static void upath(const uint16_t *w, char *out, size_t n) {
    size_t o = 0, i = 0;
    if (w && w[0] == '\\' && w[1] == '\\' && w[2] == '?' && w[3] == '\\') i = 4;
    if (w && i == 4 && w[4] == 'U' && w[5] == 'N' && w[6] == 'C' && w[7] == '\\') { i = 8; if (o + 2 < n) { out[o++] = '/'; out[o++] = '/'; } }
    for (; w && w[i] && o + 4 < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[i + 1] - 0xDC00); i++; }
        if (c == '\\') c = '/';
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F)); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

static void wide(const char *s, uint16_t *out, size_t n) {
    size_t o = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && o + 2 < n) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; out[o++] = (uint16_t)(0xD800 + (c >> 10)); out[o++] = (uint16_t)(0xDC00 + (c & 0x3FF)); }
        else out[o++] = (uint16_t)c;
    }
    out[o] = 0;
}

static uint32_t attributes(const char *path) {
    struct stat st, target;
    if (lstat(path, &st) != 0) return 0xFFFFFFFF;
    uint32_t a = 0;
    if (S_ISLNK(st.st_mode)) { a |= 0x400; if (stat(path, &target) == 0 && S_ISDIR(target.st_mode)) a |= 0x10; }
    else if (S_ISDIR(st.st_mode)) a |= 0x10;
    if (!S_ISLNK(st.st_mode) && !(st.st_mode & S_IWUSR)) a |= 0x1;
    return a ? a : 0x80;
}

uint32_t GetFileAttributesW(const uint16_t *name) {
    char p[4096];
    upath(name, p, sizeof p);
    uint32_t a = attributes(p);
    if (a == 0xFFFFFFFF) errno = 2;
    return a;
}

int SetFileAttributesW(const uint16_t *name, uint32_t a) {
    char p[4096];
    struct stat st;
    upath(name, p, sizeof p);
    if (lstat(p, &st) != 0) { errno = 2; return 0; }
    return chmod(p, (a & 0x1) ? st.st_mode & ~0222 : st.st_mode | S_IWUSR) == 0;
}

int DeleteFileW(const uint16_t *name) {
    char p[4096];
    upath(name, p, sizeof p);
    if (unlink(p) == 0) return 1;
    errno = errno == ENOENT ? 2 : 5;
    return 0;
}

int RemoveDirectoryW(const uint16_t *name) {
    char p[4096];
    struct stat st;
    upath(name, p, sizeof p);
    if (lstat(p, &st) == 0 && S_ISLNK(st.st_mode) ? unlink(p) == 0 : rmdir(p) == 0) return 1;
    errno = errno == ENOENT ? 3 : errno == ENOTEMPTY ? 145 : 5;
    return 0;
}

typedef struct {
    uint32_t attributes, times[6], size_high, size_low, reserved0, reserved1;
    uint16_t name[260], alt[14];
} FindData;
typedef struct { DIR *dir; char path[4096]; } Find;

int FindNextFileW(void *h, FindData *data) {
    Find *f = h;
    struct dirent *e = readdir(f->dir);
    char child[8192];
    if (!e) { errno = 18; return 0; }
    memset(data, 0, sizeof *data);
    snprintf(child, sizeof child, "%s/%s", f->path, e->d_name);
    data->attributes = attributes(child);
    wide(e->d_name, data->name, 260);
    return 1;
}

void *FindFirstFileW(const uint16_t *pattern, FindData *data) {
    Find *f = calloc(1, sizeof *f);
    upath(pattern, f->path, sizeof f->path);
    size_t n = strlen(f->path);
    if (n >= 2 && strcmp(f->path + n - 2, "/*") == 0) f->path[n - 2] = 0; /* only "dir\*" is asked for */
    f->dir = opendir(f->path);
    if (!f->dir || !FindNextFileW(f, data)) {
        errno = f->dir ? 18 : errno == ENOENT ? 3 : 5;
        if (f->dir) closedir(f->dir);
        free(f);
        return (void *)-1;
    }
    return f;
}

int FindClose(void *h) { Find *f = h; closedir(f->dir); free(f); return 1; }

typedef struct {
    void *hwnd; uint32_t func; const uint16_t *from, *to; uint16_t flags; int32_t aborted;
    void *mappings; const uint16_t *title;
} FileOp;

int SHFileOperation(FileOp *op) {
    char from[4096], bin[4096], dest[8448];
    static int n;
    if (op->func != 3) return 0x78; /* only FO_DELETE is asked for */
    upath(op->from, from, sizeof from);
    state(bin, sizeof bin, "recyclebin");
    mkdir(state(dest, sizeof dest, ""), 0755);
    mkdir(bin, 0755);
    const char *base = strrchr(from, '/');
    snprintf(dest, sizeof dest, "%s/%s.%ld-%d", bin, base ? base + 1 : from, (long)time(NULL), n++);
    op->aborted = 0;
    return rename(from, dest) == 0 ? 0 : 0x7C;
}
/* ---- advapi32: recovery settings and status (installer, JalveTor.ServiceRecovery) ---- */
/* A value of the service's key in Mono's registry file: its text between > and <, or NULL. */
static char *reg_value(const char *service, const char *name, char *out, size_t n) {
    char path[1024], pat[160], buf[16384];
    const char *root = getenv("MONO_REGISTRY_PATH");
    snprintf(path, sizeof path, "%s/LocalMachine/system/currentcontrolset/services/%s/values.xml", root ? root : "", service);
    FILE *f = fopen(path, "r");
    if (!f) return NULL;
    size_t len = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[len] = 0;
    snprintf(pat, sizeof pat, "name=\"%s\"", name);
    char *at = strstr(buf, pat), *end;
    if (!at || !(at = strchr(at, '>')) || !(end = strchr(++at, '<')) || (size_t)(end - at) >= n) return NULL;
    memcpy(out, at, end - at);
    out[end - at] = 0;
    return out;
}

static size_t unbase64(const char *in, uint8_t *out, size_t n) {
    static const char *abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    uint32_t acc = 0; int bits = 0; size_t len = 0;
    for (; *in && *in != '='; in++) {
        const char *c = strchr(abc, *in);
        if (!c) continue;
        acc = acc << 6 | (uint32_t)(c - abc); bits += 6;
        if (bits >= 8 && len < n) { bits -= 8; out[len++] = (uint8_t)(acc >> bits); }
    }
    return len;
}

typedef struct { uint32_t type, delay; } ScAction;
typedef struct { uint32_t reset; uint16_t *reboot, *command; uint32_t count; ScAction *actions; } FailureActionsW;
static uint16_t empty_w[1];

/* Level 2: the FailureActions value as stubs/sc writes it (reset, count at 16, actions from 24);
 * level 4: FailureActionsOnNonCrashFailures. */
int QueryServiceConfig2W(void *service, uint32_t level, uint8_t *buf, uint32_t size, uint32_t *needed) {
    char text[4096];
    uint8_t raw[2048];
    if (!service) { errno = 6; return 0; }
    const char *name = ((Handle *)service)->name;
    if (level == 4) {
        *needed = 4;
        if (size < 4) { errno = 122; return 0; }
        *(int32_t *)buf = reg_value(name, "FailureActionsOnNonCrashFailures", text, sizeof text) ? atoi(text) != 0 : 0;
        return 1;
    }
    if (level != 2) { errno = 124; return 0; }
    size_t len = reg_value(name, "FailureActions", text, sizeof text) ? unbase64(text, raw, sizeof raw) : 0;
    uint32_t reset = 0, count = 0;
    if (len >= 24) { memcpy(&reset, raw, 4); memcpy(&count, raw + 16, 4); }
    if (24 + (size_t)count * 8 > len) count = 0;
    *needed = sizeof(FailureActionsW) + count * sizeof(ScAction);
    if (size < *needed) { errno = 122; return 0; }
    FailureActionsW *fa = (FailureActionsW *)buf;
    fa->reset = reset; fa->reboot = fa->command = empty_w; fa->count = count;
    fa->actions = (ScAction *)(buf + sizeof *fa);
    memcpy(fa->actions, raw + 24, count * sizeof(ScAction));
    return 1;
}

int ChangeServiceConfig2W(void *service, uint32_t level, void *info) {
    static const char *kinds[] = { "none", "restart", "reboot", "run" };
    char args[256];
    if (!service) { errno = 6; return 0; }
    const char *name = ((Handle *)service)->name;
    if (level == 4) snprintf(args, sizeof args, "failureflag %s %d", name, *(int32_t *)info != 0);
    else if (level == 2) {
        FailureActionsW *fa = info;
        int at = snprintf(args, sizeof args, "failure %s reset= %u actions= \"", name, fa->reset);
        for (uint32_t i = 0; i < fa->count && at < (int)sizeof args - 32; i++)
            at += snprintf(args + at, sizeof args - at, "%s%s/%u", i ? "/" : "", kinds[fa->actions[i].type & 3], fa->actions[i].delay);
        snprintf(args + at, sizeof args - at, "\"");
    } else { errno = 124; return 0; }
    errno = 0;
    run_sc(args);
    return errno == 0;
}

typedef struct { uint32_t type, state, controls, exit, specific, checkpoint, wait, pid, flags; } StatusEx;

int QueryServiceStatusEx(void *service, int level, StatusEx *status, uint32_t size, uint32_t *needed) {
    static const char *states[] = { "", "Stopped", "StartPending", "StopPending", "Running", "ContinuePending", "PausePending", "Paused" };
    char path[1024], file[160], text[64] = "", word[32] = "";
    int pid = 0;
    *needed = sizeof *status;
    if (!service) { errno = 6; return 0; }
    if (size < sizeof *status) { errno = 122; return 0; }
    snprintf(file, sizeof file, "services/%s.status", ((Handle *)service)->name);
    FILE *f = fopen(state(path, sizeof path, file), "r");
    if (f) { if (!fgets(text, sizeof text, f)) text[0] = 0; fclose(f); }
    sscanf(text, "%31s %d", word, &pid);
    memset(status, 0, sizeof *status);
    status->type = 16; status->state = 1;
    for (uint32_t i = 1; i < 8; i++) if (strcmp(word, states[i]) == 0) status->state = i;
    /* A service whose process has ended has stopped. */
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid > 0 && access(path, F_OK) != 0) { status->state = 1; pid = 0; }
    status->pid = status->state == 1 ? 0 : (uint32_t)pid;
    return 1;
}

/* ---- kernel32: processes and pipes ---- */
/* A process handle is its pid (+1, so that pid 0 is no null handle); pipe handles are indexes,
 * so closing a handle frees nothing. */
void *OpenProcess(uint32_t access_, int inherit, int pid) {
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || access(path, F_OK) != 0) { errno = 87; return NULL; }
    return (void *)(intptr_t)(pid + 1);
}

int CloseHandle(void *h) { return 1; }

/* The program's path: the first .exe argument of a mono (or mono-service) process, made absolute
 * against its working folder, else the native executable. */
int QueryFullProcessImageNameW(void *h, uint32_t flags, uint16_t *out, uint32_t *size) {
    char path[64], args[4096], image[2048] = "", cwd[1024];
    if (!h) { errno = 6; return 0; }
    int pid = (int)(intptr_t)h - 1;
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    FILE *f = fopen(path, "r");
    size_t len = f ? fread(args, 1, sizeof args - 1, f) : 0;
    if (f) fclose(f);
    args[len] = 0;
    for (size_t at = 0; at < len; at += strlen(args + at) + 1) {
        size_t n = strlen(args + at);
        if (n > 4 && strcasecmp(args + at + n - 4, ".exe") == 0 && at > 0 && !strstr(args + at, "mono-service.exe")) {
            snprintf(path, sizeof path, "/proc/%d/cwd", pid);
            ssize_t c = readlink(path, cwd, sizeof cwd - 1);
            cwd[c > 0 ? c : 0] = 0;
            snprintf(image, sizeof image, "%s%s%s", args[at] == '/' ? "" : cwd, args[at] == '/' ? "" : "/", args + at);
            break;
        }
    }
    if (!image[0]) {
        snprintf(path, sizeof path, "/proc/%d/exe", pid);
        ssize_t c = readlink(path, image, sizeof image - 1);
        if (c <= 0) { errno = 5; return 0; }
        image[c] = 0;
    }
    size_t n = strlen(image);
    if (n + 1 > *size) { errno = 122; return 0; }
    for (size_t i = 0; i <= n; i++) out[i] = (uint8_t)image[i];
    *size = (uint32_t)n;
    return 1;
}

int QueryFullProcessImageName(void *h, uint32_t f, uint16_t *n, uint32_t *s) { return QueryFullProcessImageNameW(h, f, n, s); }

/* A named pipe is a Unix socket under Mono: the server is the peer of the socket. */
int GetNamedPipeServerProcessId(void *pipe, uint32_t *pid) {
    struct ucred cred;
    socklen_t len = sizeof cred;
    if (getsockopt((int)(intptr_t)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0) return 0;
    *pid = (uint32_t)cred.pid;
    return 1;
}

/* ---- iphlpapi: the TCP table with each socket's process (service: ProxyHost.ListenerPid) ----
 * GetExtendedTcpTable's owner-pid classes (3 listeners, 4 connections, 5 all) from /proc/net/tcp
 * and tcp6; a socket's owner is the process that holds its inode. Addresses and ports are in
 * network order, as Windows gives them; rows are not sorted. The size-only call (no table) looks
 * up no owners. */
static int socket_owner(unsigned long inode) {
    char path[600], target[64], want[64];
    snprintf(want, sizeof want, "socket:[%lu]", inode);
    DIR *procs = opendir("/proc");
    struct dirent *p, *fd;
    int found = 0;
    while (procs && !found && (p = readdir(procs))) {
        if (!isdigit((unsigned char)p->d_name[0])) continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        while (fds && !found && (fd = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, fd->d_name);
            ssize_t n = readlink(path, target, sizeof target - 1);
            if (n > 0) { target[n] = 0; if (strcmp(target, want) == 0) found = atoi(p->d_name); }
        }
        if (fds) closedir(fds);
    }
    if (procs) closedir(procs);
    return found;
}

static void hex_address(const char *hex, uint8_t *out, int words) {
    for (int i = 0; i < words; i++) {
        char word[9];
        memcpy(word, hex + 8 * i, 8);
        word[8] = 0;
        uint32_t v = (uint32_t)strtoul(word, NULL, 16);
        memcpy(out + 4 * i, &v, 4);
    }
}

uint32_t GetExtendedTcpTable(void *table, uint32_t *size, int order, uint32_t family, int table_class, uint32_t reserved) {
    /* Linux's states (1 established ... 10 listen, 11 closing) as MIB_TCP_STATE. */
    static const uint32_t states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    int v6 = family == 23, row = v6 ? 56 : 24;
    if ((family != 2 && !v6) || table_class < 3 || table_class > 5) return 87;
    FILE *f = fopen(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", "r");
    char line[512], local[40], remote[40];
    unsigned lport, rport, st;
    unsigned long inode;
    uint8_t *rows = NULL;
    uint32_t count = 0;
    while (f && fgets(line, sizeof line, f)) {
        if (sscanf(line, "%*d: %39[0-9A-Fa-f]:%x %39[0-9A-Fa-f]:%x %x %*s %*s %*s %*u %*u %lu", local, &lport, remote, &rport, &st, &inode) != 6) continue;
        if (st > 11 || (table_class == 3 && st != 10) || (table_class == 4 && st == 10)) continue;
        rows = realloc(rows, (size_t)(count + 1) * row);
        uint8_t *r = rows + (size_t)count++ * row;
        uint32_t cells[4] = { (lport & 0xFF) << 8 | lport >> 8, (rport & 0xFF) << 8 | rport >> 8, states[st], (uint32_t)(table ? socket_owner(inode) : 0) };
        memset(r, 0, row);
        if (v6) {   /* MIB_TCP6ROW_OWNER_PID: address, scope, port; remote the same; state; pid */
            hex_address(local, r, 4); memcpy(r + 20, &cells[0], 4);
            hex_address(remote, r + 24, 4); memcpy(r + 44, &cells[1], 4);
            memcpy(r + 48, &cells[2], 8);
        } else {    /* MIB_TCPROW_OWNER_PID: state, local address and port, remote, pid */
            memcpy(r, &cells[2], 4);
            hex_address(local, r + 4, 1); memcpy(r + 8, &cells[0], 4);
            hex_address(remote, r + 12, 1); memcpy(r + 16, &cells[1], 4);
            memcpy(r + 20, &cells[3], 4);
        }
    }
    if (f) fclose(f);
    uint32_t need = 4 + count * (uint32_t)row, result = 0;
    if (!table || *size < need) result = 122;
    else { memcpy(table, &count, 4); if (count) memcpy((uint8_t *)table + 4, rows, (size_t)count * row); }
    *size = need;
    free(rows);
    return result;
}

/* ---- the client's running apps (RunningApps.cs): a process's window ----
 * Mono's Process.MainWindowHandle is always zero. Off Windows, RunningApps asks this instead: the
 * first viewable top-level window on $DISPLAY whose X client is process pid (the X-Resource
 * extension names a client's pid), or NULL. libxcb is loaded when first asked. */
#include <dlfcn.h>
#include <sys/uio.h>
typedef struct { const char *name; int id; } XcbExtension;
typedef struct { size_t count; XcbExtension *ext; uint8_t opcode, isvoid; } XcbRequest;
typedef struct { uint32_t *root; int rem, index; } XcbScreens;
static XcbExtension x_resource = { "X-Resource", 0 };

void *MainWindowOf(int pid) {
    static void *x;
    if (!x && !(x = dlopen("libxcb.so.1", RTLD_LAZY))) return NULL;
    void *(*connect)(const char *, int *) = dlsym(x, "xcb_connect");
    int (*failed)(void *) = dlsym(x, "xcb_connection_has_error");
    void (*disconnect)(void *) = dlsym(x, "xcb_disconnect");
    XcbScreens (*screens)(const void *) = dlsym(x, "xcb_setup_roots_iterator");
    const void *(*setup)(void *) = dlsym(x, "xcb_get_setup");
    unsigned (*tree)(void *, uint32_t) = dlsym(x, "xcb_query_tree");
    unsigned (*attributes)(void *, uint32_t) = dlsym(x, "xcb_get_window_attributes");
    uint8_t *(*reply)(void *, unsigned, void **) = dlsym(x, "xcb_wait_for_reply");
    unsigned (*send)(void *, int, struct iovec *, const XcbRequest *) = dlsym(x, "xcb_send_request");
    void *c = connect(NULL, NULL);
    uint32_t found = 0;
    uint8_t *top = failed(c) ? NULL : reply(c, tree(c, *screens(setup(c)).root), NULL);
    uint16_t n = top ? *(uint16_t *)(top + 16) : 0;
    for (uint16_t i = 0; i < n && !found; i++) {
        uint32_t w = ((uint32_t *)(top + 32))[i];
        uint8_t *a = reply(c, attributes(c, w), NULL);
        int viewable = a && a[26] == 2;
        free(a);
        if (!viewable) continue;
        /* X-Resource QueryClientIds (minor 4): one spec, the client owning w, its pid (mask 2). */
        uint32_t head[2] = { 0, 1 }, spec[2] = { w, 2 };
        struct iovec parts[4] = { { 0 }, { 0 }, { head, sizeof head }, { spec, sizeof spec } };
        XcbRequest ids = { 2, &x_resource, 4, 0 };
        uint8_t *r = reply(c, send(c, 1, parts + 2, &ids), NULL);
        if (r && *(uint32_t *)(r + 8) > 0 && *(uint32_t *)(r + 40) >= 4 && *(uint32_t *)(r + 44) == (uint32_t)pid) found = w;
        free(r);
    }
    free(top);
    disconnect(c);
    return (void *)(uintptr_t)found;
}
