/* Stands in for ipblocking.dll, the IP-blocking driver's library that Core/src/IpBlocking.cs
   P/Invokes. Nothing is filtered on this machine: it keeps what it is given (address lists, enable
   state, forwarding interfaces, layer/sublayer, VPN dial) in memory, answers the status calls from
   that, and after every change writes it all to the text file named by IPBLOCKING_STATE_FILE (if set).
   Built to libipblocking.so by ../build.sh. C# bool arrives as a 4-byte int, strings as UTF-8
   unless the declaration says CharSet.Unicode (UTF-16). */
#include <arpa/inet.h>
#include <netdb.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include "../win32/utf16.h"

#define EXPORT __attribute__((visibility("default")))
typedef uint32_t DWORD;
typedef void (*LogFn)(const WCHAR *line);
typedef void (*DialFn)(void *user, DWORD state, const WCHAR *number, const WCHAR *local, const WCHAR *remote,
                       DWORD error, DWORD extended, const WCHAR *text);

enum { BLOCK, GREY, ALLOW, CURATED };
static const char *list_names[] = { "blocklist", "greylist", "allowlist", "curatedlist" };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct {
    int initialized, verbose, enabled, default_lists, constraints[9];
    DWORD fwd4, fwd6, sublayer, applied; /* sublayer selected; key of the lists held */
    long filters, hard_limit;
    char *workdir, *lists[4], *flags, *last_disable;
    char *vpn_phonebook, *vpn_entry, *vpn_number, *vpn_user, *vpn_state;
    unsigned dial;          /* the current dial; a hang-up or a new dial ends the one before */
    DialFn dial_callback;   /* of the dial that is up or under way, to report its end */
    void *dial_user;
    LogFn log_info;
} st = { .fwd4 = 0xFFFFFFFF, .fwd6 = 0xFFFFFFFF };

static void set(char **field, char *value) { free(*field); *field = value; }
static char *dup8(const char *s) { return strdup(s ? s : ""); }

static void write_state(void)
{
    const char *path = getenv("IPBLOCKING_STATE_FILE");
    char tmp[4200];
    if (!path || !*path) return;
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "w");
    if (!f) return;
    fprintf(f, "initialized: %d\nworking_directory: %s\ninit_flags: %s\nverbose: %d\n", st.initialized,
            st.workdir ? st.workdir : "", st.flags ? st.flags : "", st.verbose);
    fprintf(f, "enabled: %d\nlast_disable: %s\nforwarding_interface_ipv4: %u\nforwarding_interface_ipv6: %u\n",
            st.enabled, st.last_disable ? st.last_disable : "", st.fwd4, st.fwd6);
    fprintf(f, "sublayer: %08x\nfilters: %ld\nhard_limit: %ld\ndefault_lists: %d\nconstraints:", st.sublayer,
            st.filters, st.hard_limit, st.default_lists);
    for (int i = 0; i < 9; i++) fprintf(f, " %d", st.constraints[i]);
    fprintf(f, "\nvpn_phonebook: %s\nvpn_entry: %s\nvpn_number: %s\nvpn_user: %s\nvpn_state: %s\n",
            st.vpn_phonebook ? st.vpn_phonebook : "", st.vpn_entry ? st.vpn_entry : "", st.vpn_number ? st.vpn_number : "",
            st.vpn_user ? st.vpn_user : "", st.vpn_state ? st.vpn_state : "");
    for (int i = 0; i < 4; i++) {
        const char *l = st.lists[i] ? st.lists[i] : "";
        fprintf(f, "[%s]\n%s%s", list_names[i], l, *l && l[strlen(l) - 1] != '\n' ? "\n" : "");
    }
    if (fclose(f) == 0) rename(tmp, path);
}

/* Key of a set of lists (FNV-1a); a sublayer is known by the lists it was made for. */
static DWORD lists_key(const char *b, const char *g, const char *a, const char *c)
{
    const char *l[] = { b, g, a, c };
    DWORD h = 2166136261u;
    for (int i = 0; i < 4; i++)
        for (const char *p = l[i] ? l[i] : ""; ; p++) { h = (h ^ (unsigned char)*p) * 16777619u; if (!*p) break; }
    return h;
}

static long count_lines(const char *s)
{
    long n = 0;
    for (const char *p = s; p && *p;) {
        const char *e = strchr(p, '\n');
        size_t len = e ? (size_t)(e - p) : strlen(p);
        if (strspn(p, " \t\r") < len) n++;
        p += len + (e != NULL);
    }
    return n;
}

#define LOCKED(...) do { pthread_mutex_lock(&lock); __VA_ARGS__; write_state(); pthread_mutex_unlock(&lock); } while (0)

EXPORT DWORD Initialize(void *routeInjected, void *telemetry, LogFn logError, LogFn logWarn, LogFn logInfo, LogFn logDebug,
                        LogFn logTrace, LogFn logVerbose, void **context, int disableCaching, int useTransactions, int sync,
                        int syncOperations, int disableCrc, int dump, char *workingDirectory)
{
    char flags[160];
    snprintf(flags, sizeof flags, "disableCaching=%d useTransactions=%d sync=%d syncOperations=%d disableCrc=%d dump=%d",
             disableCaching, useTransactions, sync, syncOperations, disableCrc, dump);
    LOCKED(st.initialized = 1; st.log_info = logInfo; set(&st.workdir, dup8(workingDirectory)); set(&st.flags, strdup(flags));
           *context = &st);
    if (logInfo) {
        WCHAR line[128];
        u8to16("ipblocking stand-in: nothing is filtered on this machine (see IPBLOCKING_STATE_FILE)", line, 128);
        logInfo(line);
    }
    return 0;
}

EXPORT DWORD Uninitialize(void **context)
{
    LOCKED(st.initialized = 0; st.log_info = NULL; *context = NULL);
    return 0;
}

EXPORT void SetIPLEVerboseOutput(int value) { LOCKED(st.verbose = value); }

EXPORT DWORD CleanupCalranexLayers(void *context, int disablePersistentLayers, int quiet)
{
    LOCKED(for (int i = 0; i < 4; i++) set(&st.lists[i], NULL); st.filters = 0; st.sublayer = st.applied = 0);
    return 0;
}

EXPORT DWORD DumpFilterLayersToHumanReadable(void *context)
{
    LOCKED((void)0);
    return 0;
}

/* Holds while a dial has connected (see VPNDial). */
EXPORT DWORD GetUmbrellaRasDialVPNStatus(void *context)
{
    pthread_mutex_lock(&lock);
    DWORD up = st.vpn_state && !strcmp(st.vpn_state, "connected");
    pthread_mutex_unlock(&lock);
    return up;
}

EXPORT DWORD SetIPLEFilterBlockConstraints(void *context, int size, int sizeLower, int sizeUpper, int intermezzo,
                                           int intermezzoLower, int intermezzoUpper, int cpuUpper, int cpuLower, int resetEachApply)
{
    int v[9] = { size, sizeLower, sizeUpper, intermezzo, intermezzoLower, intermezzoUpper, cpuUpper, cpuLower, resetEachApply };
    LOCKED(memcpy(st.constraints, v, sizeof v));
    return 0;
}

static int clamp(int v, int lo, int hi) { return v < lo ? lo : hi >= lo && v > hi ? hi : v; }

EXPORT DWORD GetIPLEFilterBlockComputedResults(void *context, intptr_t *size, intptr_t *intermezzo)
{
    pthread_mutex_lock(&lock);
    *size = clamp(st.constraints[0], st.constraints[1], st.constraints[2]);
    *intermezzo = clamp(st.constraints[3], st.constraints[4], st.constraints[5]);
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Every filter is "applied" at once; an unset forwarding interface reads as -1. */
EXPORT DWORD GetIPLEFilterApplyStatus(void *context, intptr_t *total, intptr_t *applied, intptr_t *inFirewall,
                                      intptr_t *fwd4, intptr_t *fwd6, intptr_t *blockEnabled)
{
    pthread_mutex_lock(&lock);
    *total = *applied = *inFirewall = st.filters;
    *fwd4 = (int32_t)st.fwd4;
    *fwd6 = (int32_t)st.fwd6;
    *blockEnabled = st.enabled;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* 0 = a sublayer made for exactly these lists is already there, so they need no new apply. */
EXPORT DWORD SelectOrCreateSublayer(void *context, const char *block, const char *grey, const char *allow, const char *curated)
{
    DWORD key = lists_key(block, grey, allow, curated), rc;
    LOCKED(rc = st.applied == key && st.lists[BLOCK] ? 0 : 1; st.sublayer = key);
    return rc;
}

EXPORT void SetAddressLists(void *context, const char *block, const char *grey, const char *allow, const char *curated,
                            int defaultLists, int64_t hardLimit)
{
    const char *in[] = { block, grey, allow, curated };
    LOCKED(
        st.filters = 0;
        for (int i = 0; i < 4; i++) { set(&st.lists[i], dup8(in[i])); st.filters += count_lines(in[i]); }
        if (hardLimit >= 0 && st.filters > hardLimit) st.filters = hardLimit;
        st.hard_limit = hardLimit; st.default_lists = defaultLists;
        st.sublayer = st.applied = lists_key(block, grey, allow, curated));
}

EXPORT DWORD VerifyLayerExists(void *context)
{
    pthread_mutex_lock(&lock);
    DWORD n = st.lists[BLOCK] ? (DWORD)st.filters : 0;
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT void Enable(void *context, DWORD fwd4, DWORD fwd6, int forceUpdate)
{
    LOCKED(st.enabled = 1; st.fwd4 = fwd4; st.fwd6 = fwd6);
}

EXPORT void Disable(void *context, int hard)
{
    LOCKED(st.enabled = 0; set(&st.last_disable, strdup(hard ? "hard" : "soft")));
}

EXPORT void SetFowardingInterface(void *context, DWORD family, DWORD index)
{
    LOCKED(if (family == 2) st.fwd4 = index; else if (family == 23) st.fwd6 = index);
}

/* No routes are injected here, and every task is done before its call returns. */
EXPORT void ValidateRoutes(void *context) {}
EXPORT void WaitForPendingTasksToComplete(void *context) {}

/* The RAS dial, without a VPN: the server is the host name the code dials (the profile's
   vpnHostname). When it resolves here, a thread reports through the callback, as RasDial does for a
   tunnel that comes up, the states up to RASCS_Connected, the last with the server's address and the
   local address of the route to it; when it does not, RASCS_ConnectDevice with error 800. */
struct dial { unsigned id; char *number; DialFn callback; void *user; };

static void report(struct dial *d, DWORD state, const char *local, const char *remote, DWORD error, const char *text)
{
    WCHAR number[256], l[64], r[64], t[160];
    u8to16(d->number, number, 256); u8to16(local, l, 64); u8to16(remote, r, 64); u8to16(text, t, 160);
    d->callback(d->user, state, number, l, r, error, 0, t);
}

/* Whether d is still the current dial; if so, state (when given) becomes the dial's state. */
static int current(struct dial *d, const char *state)
{
    pthread_mutex_lock(&lock);
    int is = st.dial == d->id;
    if (is && state) {
        set(&st.vpn_state, strdup(state));
        if (strcmp(state, "connected")) st.dial_callback = NULL;   /* failed: nothing to hang up */
        write_state();
    }
    pthread_mutex_unlock(&lock);
    return is;
}

static void *dial_thread(void *arg)
{
    /* OpenPort, PortOpened, ConnectDevice, DeviceConnected, AllDevicesConnected, Authenticate, Authenticated */
    static const DWORD states[] = { 0, 1, 2, 3, 4, 5, 14 };
    struct dial *d = arg;
    struct addrinfo hints = { .ai_socktype = SOCK_DGRAM }, *ai = NULL;
    char remote[INET6_ADDRSTRLEN] = "", local[INET6_ADDRSTRLEN] = "", text[320];
    struct sockaddr_storage sa;
    socklen_t len = sizeof sa;
    int fd = -1;
    if (getaddrinfo(d->number, "443", &hints, &ai) == 0 && (fd = socket(ai->ai_family, SOCK_DGRAM, 0)) >= 0 &&
        connect(fd, ai->ai_addr, ai->ai_addrlen) == 0 && getsockname(fd, (struct sockaddr *)&sa, &len) == 0) {
        getnameinfo(ai->ai_addr, ai->ai_addrlen, remote, sizeof remote, NULL, 0, NI_NUMERICHOST);
        getnameinfo((struct sockaddr *)&sa, len, local, sizeof local, NULL, 0, NI_NUMERICHOST);
    }
    if (fd >= 0) close(fd);
    if (ai) freeaddrinfo(ai);
    if (!*remote) {
        snprintf(text, sizeof text, "the VPN server %s does not resolve here", d->number);
        if (current(d, "failed: error 800 in RASCS_ConnectDevice"))
            report(d, 2 /* RASCS_ConnectDevice */, "", "", 800 /* ERROR_AUTOMATIC_VPN_FAILED */, text);
    } else {
        size_t i = 0;
        while (i < sizeof states / sizeof *states && current(d, NULL)) report(d, states[i++], "", "", 0, "");
        if (i == sizeof states / sizeof *states && current(d, "connected")) report(d, 0x2000 /* RASCS_Connected */, local, remote, 0, "");
    }
    free(d->number);
    free(d);
    return NULL;
}

EXPORT void VPNDial(void *context, const WCHAR *phonebook, const WCHAR *entry, const WCHAR *number, const WCHAR *user,
                    const WCHAR *password, DialFn callback, void *userData)
{
    struct dial *d = malloc(sizeof *d);
    pthread_t thread;
    LOCKED(set(&st.vpn_phonebook, u16to8(phonebook)); set(&st.vpn_entry, u16to8(entry)); set(&st.vpn_number, u16to8(number));
           set(&st.vpn_user, u16to8(user)); set(&st.vpn_state, strdup("dialing"));
           *d = (struct dial){ ++st.dial, dup8(st.vpn_number), callback, userData };
           st.dial_callback = callback; st.dial_user = userData);
    if (!callback || pthread_create(&thread, NULL, dial_thread, d) != 0) { free(d->number); free(d); return; }
    pthread_detach(thread);
}

/* Ends the dial that is up or under way and reports RASCS_Disconnected for it. */
static void hang_up(void)
{
    struct dial d = { 0 };
    LOCKED(d.callback = st.dial_callback; d.user = st.dial_user; st.dial_callback = NULL; st.dial++;
           if (d.callback) { set(&st.vpn_state, strdup("hung up")); d.number = dup8(st.vpn_number); });
    if (d.callback) report(&d, 0x2001 /* RASCS_Disconnected */, "", "", 0, "");
    free(d.number);
}

EXPORT void VPNHangUp(void *context)
{
    hang_up();
}

EXPORT DWORD VPNDisconnectByName(void *context, const WCHAR *name)
{
    char *n = u16to8(name);
    pthread_mutex_lock(&lock);
    DWORD rc = n && st.vpn_entry && !strcmp(n, st.vpn_entry) && st.dial_callback ? 0 : 668;   /* ERROR_NO_CONNECTION */
    pthread_mutex_unlock(&lock);
    free(n);
    if (!rc) hang_up();
    return rc;
}
