/* Stands in for the Windows DLL functions the C# code P/Invokes (advapi32, kernel32, iphlpapi, user32,
   dbghelp, wtsapi32, secur32, netapi32, winhttp, wintrust) so it runs under Mono on Linux. Built to
   libwin32stub.so by ../build.sh; Mono finds it through the dllmaps in ../out/mono-config.
   Each function does the plain Linux equivalent, or answers what this machine really is
   (no Windows shell windows, no domain, one console session, no network beyond loopback). */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netdb.h>
#include <pwd.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>
#include "utf16.h"

#define EXPORT __attribute__((visibility("default")))
typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
#define INVALID_HANDLE ((HANDLE)(intptr_t)-1)

/* Windows keeps a per-thread last error; Mono's SetLastError=true reads errno, so set both. */
static __thread DWORD last_error;
static BOOL fail(DWORD code) { last_error = code; errno = code; return 0; }
static DWORD win_error(int e)
{
    switch (e) {
    case ENOENT: return 2;           /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;          /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: return 5;
    case EEXIST: return 80;          /* ERROR_FILE_EXISTS */
    case ENOSPC: return 112;
    default: return 31;              /* ERROR_GEN_FAILURE */
    }
}

/* ---- kernel32: real file I/O. A file handle is fd + FILE_BASE, never 0 or -1. ---- */
#define FILE_BASE 0x10000
static int handle_fd(HANDLE h)
{
    intptr_t v = (intptr_t)h;
    return v >= FILE_BASE && v < 2 * FILE_BASE ? (int)(v - FILE_BASE) : -1;
}

EXPORT DWORD GetLastError(void) { return last_error; }

static HANDLE create_file(char *path, DWORD access, DWORD disp, DWORD flags)
{
    if (!path) { fail(3); return INVALID_HANDLE; }
    for (char *p = path; *p; p++)
        if (*p == '\\') *p = '/';                              /* as MONO_IOMAP does */
    /* GENERIC_READ/WRITE/ALL, or FILE_READ_DATA/WRITE_DATA/APPEND_DATA (what FileAccess values are) */
    int r = access & (0x80000000u | 0x10000000u | 1), w = access & (0x40000000u | 0x10000000u | 2 | 4);
    int fl = (r && w ? O_RDWR : w ? O_WRONLY : O_RDONLY) | O_CLOEXEC;
    switch (disp) {
    case 1: fl |= O_CREAT | O_EXCL; break;                   /* CREATE_NEW */
    case 2: fl |= O_CREAT | O_TRUNC; break;                  /* CREATE_ALWAYS */
    case 3: break;                                           /* OPEN_EXISTING */
    case 4: fl |= O_CREAT; break;                            /* OPEN_ALWAYS */
    case 5: fl |= O_TRUNC; break;                            /* TRUNCATE_EXISTING */
    default: free(path); fail(87); return INVALID_HANDLE;
    }
    if (flags & 0x80000000u) fl |= O_DSYNC;                  /* FILE_FLAG_WRITE_THROUGH */
    int fd = open(path, fl, 0666), e = errno;
    free(path);
    if (fd >= FILE_BASE) { close(fd); fd = -1; e = EMFILE; }
    if (fd < 0) { fail(win_error(e)); return INVALID_HANDLE; }
    last_error = 0;
    return (HANDLE)(intptr_t)(fd + FILE_BASE);
}

EXPORT HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *sa, DWORD disp, DWORD flags, HANDLE tmpl)
{
    return create_file(u16to8(name), access, disp, flags);
}

EXPORT HANDLE CreateFileA(const char *name, DWORD access, DWORD share, void *sa, DWORD disp, DWORD flags, HANDLE tmpl)
{
    return create_file(name ? strdup(name) : NULL, access, disp, flags);
}

EXPORT BOOL WriteFile(HANDLE h, const void *buf, DWORD n, DWORD *written, void *overlapped)
{
    int fd = handle_fd(h);
    DWORD done = 0;
    if (written) *written = 0;
    if (fd < 0) return fail(6);                              /* ERROR_INVALID_HANDLE */
    while (done < n) {
        ssize_t k = write(fd, (const char *)buf + done, n - done);
        if (k < 0) { if (errno == EINTR) continue; if (written) *written = done; return fail(win_error(errno)); }
        done += k;
    }
    if (written) *written = done;
    last_error = 0;
    return 1;
}

EXPORT BOOL FlushFileBuffers(HANDLE h)
{
    int fd = handle_fd(h);
    if (fd < 0) return fail(6);
    return fsync(fd) == 0 ? 1 : fail(win_error(errno));
}

/* Other handles given out here (session tokens) hold nothing to release. */
EXPORT BOOL CloseHandle(HANDLE h)
{
    int fd = handle_fd(h);
    if (h == NULL || h == INVALID_HANDLE) return fail(6);
    if (fd >= 0 && close(fd) != 0) return fail(6);
    return 1;
}

/* ---- advapi32: registry reads from Mono's own file registry, where Microsoft.Win32.Registry
   writes here: HKLM = $MONO_REGISTRY_PATH (default /etc/mono/registry)/LocalMachine,
   HKCU = $HOME/.mono/registry/CurrentUser; key folders are lower-case, values in values.xml.
   Whatever is absent answers ERROR_FILE_NOT_FOUND. An open key handle is its malloc'd folder path. ---- */
static int is_hive(uintptr_t h) { return h >= 0x80000000u && h <= 0x80000006u; }

EXPORT int32_t RegOpenKeyExA(uintptr_t key, const char *sub, DWORD options, DWORD sam, uintptr_t *result)
{
    char base[4096];
    const char *e;
    *result = 0;
    if (key == 0x80000002u)
        snprintf(base, sizeof base, "%s/LocalMachine", (e = getenv("MONO_REGISTRY_PATH")) ? e : "/etc/mono/registry");
    else if (key == 0x80000001u)
        snprintf(base, sizeof base, "%s/.mono/registry/CurrentUser", (e = getenv("HOME")) ? e : "");
    else if (key && !is_hive(key))
        snprintf(base, sizeof base, "%s", (const char *)key);
    else
        return 6;
    size_t n = strlen(base);
    char *dir = malloc(n + (sub ? strlen(sub) : 0) + 2);
    strcpy(dir, base);
    dir[n++] = '/';
    for (; sub && *sub; sub++)
        dir[n++] = *sub == '\\' ? '/' : tolower((unsigned char)*sub);
    dir[n] = 0;
    struct stat st;
    if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode)) { free(dir); return 2; }
    *result = (uintptr_t)dir;
    return 0;
}

EXPORT int32_t RegCloseKey(uintptr_t key)
{
    if (!key || is_hive(key)) return 0;
    free((void *)key);
    return 0;
}

/* Undo SecurityElement.Escape, as Mono writes values.xml. */
static char *xml_text(const char *s, size_t n)
{
    static const char *ent[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
    char *o = malloc(n + 1), *p = o;
    for (size_t i = 0; i < n;) {
        size_t k;
        for (k = 0; k < 5; k++)
            if (!strncmp(s + i, ent[k][0], strlen(ent[k][0]))) break;
        if (k < 5) { *p++ = ent[k][1][0]; i += strlen(ent[k][0]); }
        else *p++ = s[i++];
    }
    *p = 0;
    return o;
}

/* Finds value `name` in <dir>/values.xml; returns its text and sets *type ("string", "int", ...). */
static char *find_value(const char *dir, const char *name, char *type, size_t typelen)
{
    char path[4200], *xml = NULL, *found = NULL;
    snprintf(path, sizeof path, "%s/values.xml", dir);
    FILE *f = fopen(path, "r");
    if (!f) return NULL;
    size_t len = 0;
    if (getdelim(&xml, &len, 0, f) < 0) { fclose(f); free(xml); return NULL; }
    fclose(f);
    for (char *v = xml; !found && (v = strstr(v, "<value ")); v++) {
        char *np = strstr(v, "name=\""), *tp = strstr(v, "type=\""), *end = strchr(v, '>');
        if (!np || !tp || !end) break;
        np += 6; tp += 6;
        char *ne = strchr(np, '"'), *te = strchr(tp, '"');
        if (!ne || !te) break;
        char *vn = xml_text(np, ne - np);
        if (!strcasecmp(vn, name ? name : "")) {
            snprintf(type, typelen, "%.*s", (int)(te - tp), tp);
            char *ce = end[-1] == '/' ? end : strstr(end, "</value>");
            found = ce ? xml_text(end + 1, ce > end ? ce - end - 1 : 0) : NULL;
        }
        free(vn);
    }
    free(xml);
    return found;
}

/* Strings come back as UTF-8 (Ansi here), as RegQueryValueExA gives the code page's bytes. */
EXPORT int32_t RegQueryValueExA(uintptr_t key, const char *name, void *reserved, DWORD *type, uint8_t *data, DWORD *size)
{
    char kind[32] = "";
    uint8_t num[8];
    if (!key || is_hive(key)) return 6;
    char *text = find_value((const char *)key, name, kind, sizeof kind);
    if (!text) return 2;
    const uint8_t *src = (const uint8_t *)text;
    DWORD t, n;
    if (!strcmp(kind, "string") || !strcmp(kind, "expand")) { t = kind[0] == 's' ? 1 : 2; n = strlen(text) + 1; }
    else if (!strcmp(kind, "int")) { uint32_t v = strtol(text, NULL, 10); memcpy(num, &v, 4); src = num; t = 4; n = 4; }
    else if (!strcmp(kind, "qword")) { uint64_t v = strtoll(text, NULL, 10); memcpy(num, &v, 8); src = num; t = 11; n = 8; }
    else { free(text); return 2; }                            /* other kinds are not read here */
    if (type) *type = t;
    int32_t rc = 0;
    if (data && size && *size < n) rc = 234;                  /* ERROR_MORE_DATA */
    else if (data) memcpy(data, src, n);
    if (size) *size = n;
    free(text);
    return rc;
}

/* ---- iphlpapi: route lookup. A UDP socket "connected" to the destination (nothing is sent) gets the
   kernel's source address for that route; the interface holding that address is the best one. ---- */
static DWORD best_interface(struct sockaddr *dest, socklen_t len, DWORD *index)
{
    struct sockaddr_storage src;
    socklen_t sl = sizeof src;
    int s = socket(dest->sa_family, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    if (s < 0 || connect(s, dest, len) < 0 || getsockname(s, (struct sockaddr *)&src, &sl) < 0) {
        if (s >= 0) close(s);
        return 1231;                                          /* ERROR_NETWORK_UNREACHABLE */
    }
    close(s);
    struct ifaddrs *ifs, *i;
    DWORD rc = 1168;                                          /* ERROR_NOT_FOUND */
    if (getifaddrs(&ifs) < 0) return rc;
    for (i = ifs; i; i = i->ifa_next) {
        if (!i->ifa_addr || i->ifa_addr->sa_family != src.ss_family) continue;
        int same = src.ss_family == AF_INET
            ? !memcmp(&((struct sockaddr_in *)i->ifa_addr)->sin_addr, &((struct sockaddr_in *)&src)->sin_addr, 4)
            : !memcmp(&((struct sockaddr_in6 *)i->ifa_addr)->sin6_addr, &((struct sockaddr_in6 *)&src)->sin6_addr, 16);
        if (same) { *index = if_nametoindex(i->ifa_name); rc = 0; break; }
    }
    freeifaddrs(ifs);
    return rc;
}

/* destAddr is in network byte order (as IPAddress.Address holds it). */
EXPORT DWORD GetBestInterface(uint32_t destAddr, DWORD *index)
{
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(9) };
    a.sin_addr.s_addr = destAddr;
    return best_interface((struct sockaddr *)&a, sizeof a, index);
}

/* Windows SOCKADDR_IN/IN6 have Linux's layout but AF_INET6 is 23 there. */
EXPORT DWORD GetBestInterfaceEx(const void *dest, DWORD *index)
{
    struct sockaddr_in6 a6;
    uint16_t fam;
    memcpy(&fam, dest, 2);
    if (fam == 2) {
        struct sockaddr_in a;
        memcpy(&a, dest, sizeof a);
        return GetBestInterface(a.sin_addr.s_addr, index);
    }
    if (fam != 23) return 87;                                 /* ERROR_INVALID_PARAMETER */
    memcpy(&a6, dest, sizeof a6);
    a6.sin6_family = AF_INET6;
    a6.sin6_port = htons(9);
    return best_interface((struct sockaddr *)&a6, sizeof a6, index);
}

/* ---- user32: there are no Windows shell windows here. ---- */
typedef struct { int32_t left, top, right, bottom; } RECT;
EXPORT HANDLE FindWindowW(const WCHAR *cls, const WCHAR *title) { last_error = 0; return NULL; }
EXPORT HANDLE FindWindowA(const char *cls, const char *title) { last_error = 0; return NULL; }
EXPORT HANDLE FindWindowExW(HANDLE parent, HANDLE after, const WCHAR *cls, const WCHAR *title) { last_error = 0; return NULL; }
EXPORT HANDLE FindWindowExA(HANDLE parent, HANDLE after, const char *cls, const char *title) { last_error = 0; return NULL; }
EXPORT BOOL GetClientRect(HANDLE wnd, RECT *rc)
{
    if (rc) memset(rc, 0, sizeof *rc);
    return fail(1400);                                        /* ERROR_INVALID_WINDOW_HANDLE */
}
EXPORT intptr_t SendMessageW(HANDLE wnd, uint32_t msg, uintptr_t w, intptr_t l) { return 0; }
EXPORT intptr_t SendMessageA(HANDLE wnd, uint32_t msg, uintptr_t w, intptr_t l) { return 0; }

/* ---- dbghelp: no Windows dump format here; writes a small text dump (the process status). ---- */
EXPORT BOOL MiniDumpWriteDump(HANDLE process, DWORD pid, HANDLE file, DWORD type, void *exc, void *user, void *cb)
{
    int fd = handle_fd(file);
    if (fd < 0) fd = (int)(intptr_t)file;                    /* a Mono FileStream's handle is its fd */
    int copy = dup(fd);
    FILE *out = copy >= 0 ? fdopen(copy, "w") : NULL;
    if (!out) { if (copy >= 0) close(copy); return fail(6); }
    fprintf(out, "Linux stand-in dump (not a Windows minidump): pid %u, dump type 0x%x\n", pid, type);
    char path[64], line[512];
    snprintf(path, sizeof path, "/proc/%u/status", pid);
    FILE *st = fopen(path, "r");
    while (st && fgets(line, sizeof line, st)) fputs(line, out);
    if (st) fclose(st);
    return fclose(out) == 0 ? 1 : fail(win_error(errno));
}

/* ---- wtsapi32: as on Windows, session 0 (services, disconnected) and one active console session
   (id 1) held by the user running this process. ---- */
typedef struct { DWORD SessionId; void *pWinStationName; int32_t State; } WTS_SESSION_INFO;

static BOOL enum_sessions(WTS_SESSION_INFO **out, DWORD *count, int wide)
{
    static const char *names[] = { "Services", "Console" };
    WTS_SESSION_INFO *s = calloc(1, 2 * sizeof *s + 2 * 16 * sizeof(WCHAR));
    for (int i = 0; i < 2; i++) {
        s[i].SessionId = i;
        s[i].State = i == 0 ? 4 : 0;                          /* WTSDisconnected, WTSActive */
        s[i].pWinStationName = (char *)(s + 2) + i * 16 * sizeof(WCHAR);
        if (wide) u8to16(names[i], s[i].pWinStationName, 16);
        else strcpy(s[i].pWinStationName, names[i]);
    }
    *out = s;
    *count = 2;
    return 1;
}
EXPORT BOOL WTSEnumerateSessionsW(HANDLE server, DWORD reserved, DWORD version, WTS_SESSION_INFO **out, DWORD *count) { return enum_sessions(out, count, 1); }
EXPORT BOOL WTSEnumerateSessionsA(HANDLE server, DWORD reserved, DWORD version, WTS_SESSION_INFO **out, DWORD *count) { return enum_sessions(out, count, 0); }
EXPORT void WTSFreeMemory(void *p) { free(p); }

/* Mono's WindowsIdentity(IntPtr) on Linux takes the token as a uid. */
EXPORT BOOL WTSQueryUserToken(DWORD session, HANDLE *token)
{
    if (session != 1) return fail(1008);                      /* ERROR_NO_TOKEN */
    *token = (HANDLE)(uintptr_t)getuid();
    return 1;
}

/* ---- secur32 / netapi32: this machine is in no Windows domain. ---- */
static BOOL put_name(const char *name, void *buf, DWORD *size, int wide)
{
    DWORD need = wide ? u8to16(name, NULL, 0) : strlen(name);
    if (!buf || *size <= need) { *size = need + 1; return fail(234); }   /* ERROR_MORE_DATA */
    if (wide) u8to16(name, buf, *size);
    else strcpy(buf, name);
    *size = need;
    return 1;
}

/* Only NameSamCompatible (2) = HOST\user exists without a domain; the rest are not mapped. */
static BOOL user_name_ex(int format, void *buf, DWORD *size, int wide)
{
    char host[256] = "", name[600];
    struct passwd *pw = getpwuid(geteuid());
    if (format != 2 || !pw) return fail(1332);                /* ERROR_NONE_MAPPED */
    gethostname(host, sizeof host - 1);
    snprintf(name, sizeof name, "%s\\%s", host, pw->pw_name);
    return put_name(name, buf, size, wide);
}
EXPORT BOOL GetUserNameExW(int format, WCHAR *buf, DWORD *size) { return user_name_ex(format, buf, size, 1); }
EXPORT BOOL GetUserNameExA(int format, char *buf, DWORD *size) { return user_name_ex(format, buf, size, 0); }

EXPORT BOOL GetComputerObjectNameW(int format, WCHAR *buf, DWORD *size)
{
    return fail(1351);                                        /* ERROR_CANT_ACCESS_DOMAIN_INFO */
}

/* Not joined (NetSetupUnjoined); the name buffer is empty. */
EXPORT DWORD NetGetJoinInformation(const WCHAR *server, WCHAR **name, int32_t *status)
{
    *name = calloc(1, sizeof(WCHAR) * 2);
    *status = 1;
    return 0;
}
EXPORT DWORD NetApiBufferFree(void *p) { free(p); return 0; }

/* ---- winhttp: plain HTTP/1.0 over a socket, to loopback only (nothing may leave this machine);
   any other numeric address fails as an unreachable one does, names other than localhost are not
   looked up. One struct serves session, connection and request handles. ---- */
typedef struct { char *host, *verb, *path, *headers; unsigned port; int sock, status; } WH;

static WH *wh_new(const WH *from)
{
    WH *h = calloc(1, sizeof *h);
    h->sock = -1;
    if (from && from->host) { h->host = strdup(from->host); h->port = from->port; }
    return h;
}

EXPORT WH *WinHttpOpen(const WCHAR *agent, DWORD access, DWORD proxy, DWORD bypass, DWORD flags) { return wh_new(NULL); }

EXPORT WH *WinHttpConnect(WH *session, const WCHAR *server, int16_t port, DWORD reserved)
{
    if (!session || !server) { fail(6); return NULL; }
    WH *h = wh_new(NULL);
    h->host = u16to8(server);
    h->port = (uint16_t)port ? (uint16_t)port : 80;
    return h;
}

EXPORT WH *WinHttpOpenRequest(WH *conn, const WCHAR *verb, const WCHAR *path, const WCHAR *version, const WCHAR *referrer, void *accept, DWORD flags)
{
    if (!conn || !conn->host) { fail(6); return NULL; }
    WH *h = wh_new(conn);
    h->verb = verb ? u16to8(verb) : strdup("GET");
    h->path = path ? u16to8(path) : strdup("/");
    h->headers = strdup("");
    return h;
}

static void add_headers(WH *r, const char *text, int len)
{
    size_t n = len >= 0 && (size_t)len < strlen(text) ? (size_t)len : strlen(text), old = strlen(r->headers);
    r->headers = realloc(r->headers, old + n + 3);
    memcpy(r->headers + old, text, n);
    strcpy(r->headers + old + n, n >= 2 && !memcmp(text + n - 2, "\r\n", 2) ? "" : "\r\n");
}

EXPORT BOOL WinHttpAddRequestHeaders(WH *r, const WCHAR *headers, int len, DWORD modifiers)
{
    if (!r || !r->verb) return fail(6);
    char *t = u16to8(headers);
    if (t) add_headers(r, t, len);
    free(t);
    return 1;
}

static int connect_loopback(const char *host, unsigned port)
{
    struct addrinfo hints = { .ai_flags = AI_NUMERICHOST | AI_NUMERICSERV, .ai_socktype = SOCK_STREAM }, *ai;
    char ps[8];
    snprintf(ps, sizeof ps, "%u", port);
    if (!strcasecmp(host, "localhost")) host = "127.0.0.1";
    if (getaddrinfo(host, ps, &hints, &ai)) return -12007;   /* ERROR_WINHTTP_NAME_NOT_RESOLVED */
    int loop = ai->ai_family == AF_INET
        ? (ntohl(((struct sockaddr_in *)ai->ai_addr)->sin_addr.s_addr) >> 24) == 127
        : IN6_IS_ADDR_LOOPBACK(&((struct sockaddr_in6 *)ai->ai_addr)->sin6_addr);
    int s = loop ? socket(ai->ai_family, SOCK_STREAM | SOCK_CLOEXEC, 0) : -1;
    struct timeval tv = { 30, 0 };                            /* WinHTTP's default timeouts */
    if (s >= 0) {
        setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
        setsockopt(s, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
        if (connect(s, ai->ai_addr, ai->ai_addrlen) < 0) { close(s); s = -1; }
    }
    freeaddrinfo(ai);
    return s >= 0 ? s : -12029;                               /* ERROR_WINHTTP_CANNOT_CONNECT */
}

/* The extra headers come as Ansi (UTF-8) text, as the C# declaration marshals them. */
EXPORT BOOL WinHttpSendRequest(WH *r, const char *headers, int hlen, const void *body, DWORD blen, DWORD total, intptr_t ctx)
{
    if (!r || !r->verb) return fail(6);
    if (headers && hlen) add_headers(r, headers, hlen);
    int s = connect_loopback(r->host, r->port);
    if (s < 0) return fail(-s);
    char *head;
    int n = asprintf(&head, "%s %s HTTP/1.0\r\nHost: %s:%u\r\nContent-Length: %u\r\n%s\r\n",
                     r->verb, r->path, r->host, r->port, body ? blen : 0, r->headers);
    int bad = n < 0 || send(s, head, n, MSG_NOSIGNAL) != n
        || (body && blen && send(s, body, blen, MSG_NOSIGNAL) != (ssize_t)blen);
    if (n >= 0) free(head);
    if (bad) {
        close(s);
        return fail(12030);                                   /* ERROR_WINHTTP_CONNECTION_ERROR */
    }
    r->sock = s;
    return 1;
}

EXPORT BOOL WinHttpReceiveResponse(WH *r, void *reserved)
{
    char buf[8192];
    size_t n = 0;
    ssize_t k;
    if (!r || r->sock < 0) return fail(12019);                /* ERROR_WINHTTP_INCORRECT_HANDLE_STATE */
    while (n < sizeof buf - 1 && (k = recv(r->sock, buf + n, sizeof buf - 1 - n, 0)) > 0) {
        n += k;
        buf[n] = 0;
        if (strstr(buf, "\r\n\r\n")) break;
    }
    buf[n] = 0;
    if (sscanf(buf, "HTTP/%*d.%*d %d", &r->status) != 1) return fail(12152);   /* INVALID_SERVER_RESPONSE */
    return 1;
}

/* Only the status code (WINHTTP_QUERY_STATUS_CODE, as a number or as text) is asked for. As in
   Windows, a given index names the occurrence wanted and is advanced past the one returned. */
EXPORT BOOL WinHttpQueryHeaders(WH *r, DWORD level, const WCHAR *name, void *buf, DWORD *len, DWORD *index)
{
    if (!r || !r->status) return fail(12019);
    if ((level & 0xFFFF) != 19) return fail(12150);           /* ERROR_WINHTTP_HEADER_NOT_FOUND */
    if (index && *index > 0) return fail(12150);              /* there is one status line */
    if (level & 0x20000000) {                                 /* WINHTTP_QUERY_FLAG_NUMBER */
        if (!buf || *len < 4) { *len = 4; return fail(122); }
        uint32_t v = r->status;
        memcpy(buf, &v, 4);
        *len = 4;
        if (index) (*index)++;
        return 1;
    }
    char text[16];
    size_t n = snprintf(text, sizeof text, "%d", r->status);
    if (!buf || *len < (n + 1) * 2) { *len = (n + 1) * 2; return fail(122); }
    u8to16(text, buf, n + 1);
    *len = n * 2;
    if (index) (*index)++;
    return 1;
}

EXPORT BOOL WinHttpCloseHandle(WH *h)
{
    if (!h) return fail(6);
    if (h->sock >= 0) close(h->sock);
    free(h->host); free(h->verb); free(h->path); free(h->headers);
    free(h);
    return 1;
}

/* ---- wintrust: no Authenticode on this machine, so WinVerifyTrust cannot check a signature. It
   answers for the file named in a WTD_CHOICE_FILE request: trusted (0) when it is a regular, non-empty
   file; TRUST_E_NOSIGNATURE otherwise (last error: the file error, as Windows gives for a file it
   cannot open). Other request forms: TRUST_E_SUBJECT_FORM_UNKNOWN. ---- */
typedef struct { DWORD cbStruct; const WCHAR *path; HANDLE file; void *subject; } WINTRUST_FILE_INFO;
typedef struct { DWORD cbStruct; void *policy, *sip; DWORD ui, revocation, choice; WINTRUST_FILE_INFO *info; } WINTRUST_DATA;

EXPORT int32_t WinVerifyTrust(HANDLE wnd, const void *action, WINTRUST_DATA *data)
{
    if (!data || data->choice != 1 || !data->info || !data->info->path) return (int32_t)0x800B0003;
    char *path = u16to8(data->info->path);
    for (char *p = path; *p; p++)
        if (*p == '\\') *p = '/';
    struct stat st;
    int found = stat(path, &st) == 0, e = errno;
    free(path);
    if (found && S_ISREG(st.st_mode) && st.st_size > 0) { last_error = 0; return 0; }
    last_error = found ? 0x800B0100u : win_error(e);
    return (int32_t)0x800B0100;
}
