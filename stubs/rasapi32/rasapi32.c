/* Stand-in for rasapi32.dll, Windows' remote access service, which this host lacks, for the
 * IKEv2 connector of CybeDex (RasVPNConnector through RasNativeMethods): only the entry points
 * that RasNativeMethods imports, with kernel32's CreateEvent and FormatMessage beside them. Mono
 * loads it through the dllmap in CybeDex.dll.config and passes its strings as UTF-8 (CharSet.Auto
 * on Linux); RASCONNSTATUS is Unicode (UTF-16).
 *
 * The phonebook is kept in memory: RasSetEntryProperties keeps each entry's server (the entry's
 * "phone number") and device. RasDial dials an entry on a thread of its own and reports each
 * dial state through the RasDialFunc2 callback: it reaches the server over TCP on the IKEv2 port
 * (the setting DefaultPortIKEv2, an environment variable, else 500) and speaks the line protocol
 * of the stand-in openvpn with it: the user name and the password as two lines, then the
 * server's verdict, "OK" or a refusal. An accepted connection is held until RasHangUp or until
 * the server closes it; status, statistics and enumeration answer from it. A server that cannot
 * be resolved or reached, a refusal and a connection closed before the verdict end the dial
 * with the RAS errors 868, 809, 691 and 628. CreateEvent makes a Mono wait handle through the
 * runtime (the connector waits on it as a WaitHandle), which RasConnectionNotification signals
 * when the connection connects or ends. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <netdb.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_NAME 123
#define ERROR_ALREADY_EXISTS 183
#define ERROR_MR_MID_NOT_FOUND 317
#define ERROR_BUFFER_TOO_SMALL 603
#define ERROR_CANNOT_FIND_PHONEBOOK_ENTRY 623
#define ERROR_DISCONNECTION 628
#define ERROR_REMOTE_DISCONNECTION 629
#define ERROR_INVALID_SIZE 632
#define ERROR_AUTHENTICATION_FAILURE 691
#define ERROR_VPN_TIMEOUT 809
#define ERROR_DNSNAME_NOT_RESOLVABLE 868

enum { OpenPort = 0, PortOpened = 1, ConnectDevice = 2, DeviceConnected = 3, AllDevicesConnected = 4,
       Authenticate = 5, Authenticated = 14, Connected = 0x2000, Disconnected = 0x2001 };
enum { RASCN_Connection = 1, RASCN_Disconnection = 2 };
#define WM_RASDIALEVENT 0xCCCD
#define MAX_EVENTS 8

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { uint8_t a, b, c, d; } RASIPADDR;

#pragma pack(push, 4)
typedef struct {
    int32_t dwSize;
    void *hrasconn;
    char szEntryName[257];
    char szDeviceType[17];
    char szDeviceName[129];
    char szPhonebook[260];
    int32_t dwSubEntry;
    GUID guidEntry;
    int32_t dwFlags;
    int64_t luid;
} RASCONN;

typedef struct {
    int32_t dwSize;
    int32_t rasconnstate;
    int32_t dwError;
    uint16_t szDeviceType[17];
    uint16_t szDeviceName[129];
    uint16_t szPhoneNumber[129];
} RASCONNSTATUS;
#pragma pack(pop)

typedef struct {
    int32_t dwSize;
    char szEntryName[257];
    char szPhoneNumber[129];
    char szCallbackNumber[129];
    char szUserName[257];
    char szPassword[257];
    char szDomain[16];
    uint32_t dwSubEntry;
    intptr_t dwCallbackId;
} RASDIALPARAMS;

typedef struct {
    int32_t dwSize;
    uint32_t dwfOptions;
    int32_t dwCountryID, dwCountryCode;
    char szAreaCode[11];
    char szLocalPhoneNumber[129];
    int32_t dwAlternateOffset;
    RASIPADDR ipaddr, ipaddrDns, ipaddrDnsAlt, ipaddrWins, ipaddrWinsAlt;
    int32_t dwFrameSize, dwfNetProtocols, dwFramingProtocol;
    char szScript[260], szAutodialDll[260], szAutodialFunc[260];
    char szDeviceType[17];
    char szDeviceName[129];
    char szX25PadType[33], szX25Address[201], szX25Facilities[201], szX25UserData[201];
    int32_t dwChannels, dwReserved1, dwReserved2, dwSubEntries, dwDialMode, dwDialExtraPercent,
        dwDialExtraSampleSeconds, dwHangUpExtraPercent, dwHangUpExtraSampleSeconds,
        dwIdleDisconnectSeconds, dwType, dwEncryptionType, dwCustomAuthKey;
    GUID guidId;
    char szCustomDialDll[260];
    int32_t dwVpnStrategy, dwfOptions2, dwfOptions3;
    char szDnsSuffix[256];
    int32_t dwTcpWindowSize;
    char szPrerequisitePbk[260];
    char szPrerequisiteEntry[257];
    int32_t dwRedialCount, dwRedialPause;
} RASENTRY;

typedef struct {
    int32_t dwSize;
    uint32_t dwBytesXmited, dwBytesRcved, dwFramesXmited, dwFramesRcved, dwCrcErr, dwTimeoutErr,
        dwAlignmentErr, dwHardwareOverrunErr, dwFramingErr, dwBufferOverrunErr,
        dwCompressionRatioIn, dwCompressionRatioOut, dwBps, dwConnectDuration;
} RAS_STATS;

typedef int32_t (*RasDialFunc2)(intptr_t callbackId, int32_t subEntry, void *hrasconn, int32_t msg,
                                int32_t state, int32_t error, int32_t extendedError);

struct entry {
    char name[257], server[129], device_type[17], device_name[129];
    struct entry *next;
};

/* A dial and then the connection: its dial thread and RasHangUp share it; the second of the two
 * to be done with it frees it. */
struct connection {
    intptr_t handle;
    struct entry entry;
    char user[257], password[257];
    RasDialFunc2 notifier;
    intptr_t callback_id;
    int state, error, fd, dialing, hung_up, thread_done;
    void *events[MAX_EVENTS];
    int event_flags[MAX_EVENTS], event_count;
    uint32_t sent, received;
    struct timespec connected_at;
    struct connection *next;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct entry *phonebook;
static struct connection *connections;
static intptr_t last_handle;

static const struct { int code; const char *text; } messages[] = {
    { ERROR_INVALID_HANDLE, "The handle is invalid." },
    { ERROR_INVALID_PARAMETER, "The parameter is incorrect." },
    { ERROR_INVALID_NAME, "The name is not valid." },
    { ERROR_BUFFER_TOO_SMALL, "The buffer is too small." },
    { ERROR_CANNOT_FIND_PHONEBOOK_ENTRY, "The phonebook entry does not exist." },
    { ERROR_DISCONNECTION, "The server closed the connection before it was completed." },
    { ERROR_REMOTE_DISCONNECTION, "The server closed the connection." },
    { ERROR_INVALID_SIZE, "The structure size is not the one expected." },
    { ERROR_AUTHENTICATION_FAILURE, "The server refused the user name or password." },
    { ERROR_VPN_TIMEOUT, "The VPN server could not be reached." },
    { ERROR_DNSNAME_NOT_RESOLVABLE, "The name of the VPN server could not be resolved." },
};

/* The message of a code of this stand-in: the RAS codes (600 and up) or the system's. */
static const char *message_of(int code, int ras)
{
    for (size_t i = 0; i < sizeof messages / sizeof messages[0]; i++)
        if (messages[i].code == code && (code >= 600) == ras)
            return messages[i].text;
    return NULL;
}

/* Mono's side of a wait handle: its runtime's calls, found in the process that loaded us. */
static void *mono(const char *name)
{
    return dlsym(RTLD_DEFAULT, name);
}

static void *event_method(const char *name, int parameters)
{
    void *(*get_corlib)(void) = mono("mono_get_corlib");
    void *(*class_from_name)(void *, const char *, const char *) = mono("mono_class_from_name");
    void *(*method_from_name)(void *, const char *, int) = mono("mono_class_get_method_from_name");
    if (!get_corlib || !class_from_name || !method_from_name)
        return NULL;
    void *events = class_from_name(get_corlib(), "System.Threading", "NativeEventCalls");
    return events ? method_from_name(events, name, parameters) : NULL;
}

static void signal_event(void *event)
{
    void *(*invoke)(void *, void *, void **, void **) = mono("mono_runtime_invoke");
    void *set = event_method("SetEvent_internal", 1);
    void *exception = NULL;
    if (invoke && set)
        invoke(set, NULL, (void *[]){ &event }, &exception);
}

void *CreateEvent(void *attributes, int32_t manual_reset, int32_t initial_state, const char *name)
{
    void *(*invoke)(void *, void *, void **, void **) = mono("mono_runtime_invoke");
    void *(*domain_get)(void) = mono("mono_domain_get");
    void *(*string_new)(void *, const char *) = mono("mono_string_new");
    void *(*unbox)(void *) = mono("mono_object_unbox");
    void *create = event_method("CreateEvent_internal", 4);
    if (!invoke || !domain_get || !string_new || !unbox || !create) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    uint8_t manual = manual_reset != 0, initial = initial_state != 0;
    int32_t error = 0;
    void *exception = NULL;
    void *handle = invoke(create, NULL, (void *[]){ &manual, &initial, name ? string_new(domain_get(), name) : NULL, &error }, &exception);
    errno = error;
    return handle && !exception ? *(void **)unbox(handle) : NULL;
}

uint32_t FormatMessage(uint32_t flags, void *source, uint32_t message_id, uint32_t language_id, char *buffer, uint32_t size, void *arguments)
{
    const char *text = message_of((int)message_id, 0);
    if (!text || !buffer || size <= strlen(text)) {
        errno = text ? ERROR_INVALID_PARAMETER : ERROR_MR_MID_NOT_FOUND;
        return 0;
    }
    strcpy(buffer, text);
    return strlen(text);
}

uint32_t RasGetErrorString(int32_t error, char *buffer, int32_t size)
{
    const char *text = message_of(error, 1);
    if (!text || !buffer || size <= (int32_t)strlen(text))
        return ERROR_INVALID_PARAMETER;
    strcpy(buffer, text);
    return 0;
}

static struct entry *find_entry(const char *name)
{
    struct entry *e = phonebook;
    while (e && strcmp(e->name, name))
        e = e->next;
    return e;
}

/* The connection of a handle; call it under the lock. */
static struct connection *find_connection(void *handle)
{
    struct connection *c = connections;
    while (c && c->handle != (intptr_t)handle)
        c = c->next;
    return c;
}

static int valid_name(const char *name)
{
    return name && *name && strlen(name) < sizeof ((struct entry *)0)->name && *name != '.';
}

int32_t RasValidateEntryName(const char *phonebook_path, const char *name)
{
    if (!valid_name(name))
        return ERROR_INVALID_NAME;
    pthread_mutex_lock(&lock);
    int exists = find_entry(name) != NULL;
    pthread_mutex_unlock(&lock);
    return exists ? ERROR_ALREADY_EXISTS : 0;
}

uint32_t RasGetEntryProperties(const char *phonebook_path, const char *name, RASENTRY *entry, uint32_t *size, void *device_info, uint32_t *device_info_size)
{
    if (!size)
        return ERROR_INVALID_PARAMETER;
    if (!entry || *size < sizeof(RASENTRY)) {
        *size = sizeof(RASENTRY);
        return ERROR_BUFFER_TOO_SMALL;
    }
    if (entry->dwSize != sizeof(RASENTRY))
        return ERROR_INVALID_SIZE;
    pthread_mutex_lock(&lock);
    struct entry *e = name ? find_entry(name) : NULL;
    if (e) {
        memset(entry, 0, sizeof *entry);
        entry->dwSize = sizeof *entry;
        strcpy(entry->szLocalPhoneNumber, e->server);
        strcpy(entry->szDeviceType, e->device_type);
        strcpy(entry->szDeviceName, e->device_name);
    }
    pthread_mutex_unlock(&lock);
    return e ? 0 : ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
}

uint32_t RasSetEntryProperties(const char *phonebook_path, const char *name, const RASENTRY *entry, int32_t size, void *device_info, int32_t device_info_size)
{
    if (!entry || size != sizeof(RASENTRY) || entry->dwSize != sizeof(RASENTRY))
        return ERROR_INVALID_SIZE;
    if (!valid_name(name))
        return ERROR_INVALID_NAME;
    pthread_mutex_lock(&lock);
    struct entry *e = find_entry(name);
    if (!e && (e = calloc(1, sizeof *e))) {
        strcpy(e->name, name);
        e->next = phonebook;
        phonebook = e;
    }
    if (e) {
        snprintf(e->server, sizeof e->server, "%s", entry->szLocalPhoneNumber);
        snprintf(e->device_type, sizeof e->device_type, "%s", entry->szDeviceType);
        snprintf(e->device_name, sizeof e->device_name, "%s", entry->szDeviceName);
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Moves the connection to a state, signals the events that wait for it and, while dialing,
 * calls the dialer back; a callback that returns FALSE gets no more. */
static void report(struct connection *c, int state, int error)
{
    void *events[MAX_EVENTS];
    int count = 0, ending = error != 0 || state == Disconnected;
    pthread_mutex_lock(&lock);
    c->state = state;
    c->error = error;
    for (int i = 0; i < c->event_count; i++)
        if (c->event_flags[i] & (ending ? RASCN_Disconnection : state == Connected ? RASCN_Connection : 0))
            events[count++] = c->events[i];
    int notify = c->dialing && !c->hung_up;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++)
        signal_event(events[i]);
    if (notify && !c->notifier(c->callback_id, 1, (void *)c->handle, WM_RASDIALEVENT, state, error, 0))
        c->dialing = 0;
    if (state == Connected || ending)
        c->dialing = 0;
}

static int send_line(struct connection *c, const char *text)
{
    char line[300];
    int length = snprintf(line, sizeof line, "%s\n", text);
    for (int done = 0; done < length;) {
        ssize_t n = send(c->fd, line + done, length - done, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return 0;
        done += n;
        c->sent += n;
    }
    return 1;
}

/* Reads up to the end of a line; 0 when the connection closed first. */
static int read_line(struct connection *c, char *line, size_t size)
{
    size_t length = 0;
    char ch;
    for (;;) {
        ssize_t n = recv(c->fd, &ch, 1, 0);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return 0;
        c->received++;
        if (ch == '\n')
            break;
        if (ch != '\r' && length + 1 < size)
            line[length++] = ch;
    }
    line[length] = 0;
    return 1;
}

static void *dial(void *argument)
{
    struct connection *c = argument;
    void *(*thread_attach)(void *) = mono("mono_thread_attach");
    void *(*root_domain)(void) = mono("mono_get_root_domain");
    void (*thread_detach)(void *) = mono("mono_thread_detach");
    void *(*enter_safe)(void **) = mono("mono_threads_enter_gc_safe_region");
    void (*exit_safe)(void *, void **) = mono("mono_threads_exit_gc_safe_region");
    void *thread = thread_attach && root_domain ? thread_attach(root_domain()) : NULL;
    /* Attached, the thread counts as running managed code: a collection waits for it to reach a
     * safe point, which its blocking calls (connect, recv) never do, and the service hangs. So it
     * runs as a P/Invoke's native code does; the runtime's calls and the callback switch back. */
    void *stack, *safe = thread && enter_safe ? enter_safe(&stack) : NULL;

    report(c, OpenPort, 0);
    const char *setting = getenv("DefaultPortIKEv2");
    struct addrinfo hints = { .ai_family = AF_INET, .ai_socktype = SOCK_STREAM }, *server = NULL;
    if (getaddrinfo(c->entry.server, setting && *setting ? setting : "500", &hints, &server) != 0) {
        report(c, OpenPort, ERROR_DNSNAME_NOT_RESOLVABLE);
        goto done;
    }
    report(c, PortOpened, 0);
    report(c, ConnectDevice, 0);
    int fd = socket(server->ai_family, server->ai_socktype, server->ai_protocol);
    int reached = fd >= 0 && connect(fd, server->ai_addr, server->ai_addrlen) == 0;
    freeaddrinfo(server);
    pthread_mutex_lock(&lock);
    c->fd = fd;
    int hung_up = c->hung_up;
    pthread_mutex_unlock(&lock);
    if (hung_up)
        goto done;
    if (!reached) {
        report(c, ConnectDevice, ERROR_VPN_TIMEOUT);
        goto done;
    }
    report(c, DeviceConnected, 0);
    report(c, AllDevicesConnected, 0);
    report(c, Authenticate, 0);
    char verdict[64];
    if (!send_line(c, c->user) || !send_line(c, c->password) || !read_line(c, verdict, sizeof verdict)) {
        report(c, Authenticate, ERROR_DISCONNECTION);
        goto done;
    }
    if (strcmp(verdict, "OK")) {
        report(c, Authenticate, ERROR_AUTHENTICATION_FAILURE);
        goto done;
    }
    report(c, Authenticated, 0);
    clock_gettime(CLOCK_MONOTONIC, &c->connected_at);
    report(c, Connected, 0);

    /* The tunnel: held until the server closes it or RasHangUp shuts it down. */
    char data[512];
    ssize_t n;
    while ((n = recv(c->fd, data, sizeof data, 0)) > 0 || (n < 0 && errno == EINTR))
        c->received += n > 0 ? n : 0;
    if (!c->hung_up)
        report(c, Disconnected, ERROR_REMOTE_DISCONNECTION);

done:
    pthread_mutex_lock(&lock);
    if (c->fd >= 0)
        close(c->fd);
    c->fd = -1;
    c->thread_done = 1;
    int last = c->hung_up;
    pthread_mutex_unlock(&lock);
    if (last)
        free(c);
    if (safe && exit_safe)
        exit_safe(safe, &stack);
    if (thread && thread_detach)
        thread_detach(thread);
    return NULL;
}

uint32_t RasDial(void *extensions, const char *phonebook_path, const RASDIALPARAMS *parameters, int32_t notifier_type, RasDialFunc2 notifier, void **connection)
{
    if (!parameters || !connection || notifier_type != 2 || !notifier)
        return ERROR_INVALID_PARAMETER;
    if (parameters->dwSize != sizeof(RASDIALPARAMS))
        return ERROR_INVALID_SIZE;
    struct connection *c = calloc(1, sizeof *c);
    if (!c)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    struct entry *e = find_entry(parameters->szEntryName);
    if (!e) {
        pthread_mutex_unlock(&lock);
        free(c);
        return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
    }
    c->entry = *e;
    c->handle = ++last_handle;
    c->fd = -1;
    c->dialing = 1;
    c->notifier = notifier;
    c->callback_id = parameters->dwCallbackId;
    snprintf(c->user, sizeof c->user, "%s", parameters->szUserName);
    snprintf(c->password, sizeof c->password, "%s", parameters->szPassword);
    c->next = connections;
    connections = c;
    pthread_mutex_unlock(&lock);

    *connection = (void *)c->handle;
    pthread_t thread;
    pthread_attr_t attributes;
    pthread_attr_init(&attributes);
    pthread_attr_setdetachstate(&attributes, PTHREAD_CREATE_DETACHED);
    pthread_create(&thread, &attributes, dial, c);
    pthread_attr_destroy(&attributes);
    return 0;
}

uint32_t RasHangUp(void *handle)
{
    void *events[MAX_EVENTS];
    int count = 0;
    pthread_mutex_lock(&lock);
    struct connection **link = &connections;
    while (*link && (*link)->handle != (intptr_t)handle)
        link = &(*link)->next;
    struct connection *c = *link;
    if (c) {
        *link = c->next;
        c->hung_up = 1;
        if (c->fd >= 0)
            shutdown(c->fd, SHUT_RDWR);
        for (int i = 0; i < c->event_count; i++)
            if (c->event_flags[i] & RASCN_Disconnection)
                events[count++] = c->events[i];
        if (c->thread_done)
            free(c);
    }
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++)
        signal_event(events[i]);
    return c ? 0 : ERROR_INVALID_HANDLE;
}

uint32_t RasConnectionNotification(void *handle, void *event, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    struct connection *c = find_connection(handle);
    int added = c && c->event_count < MAX_EVENTS;
    if (added) {
        c->events[c->event_count] = event;
        c->event_flags[c->event_count++] = flags;
    }
    pthread_mutex_unlock(&lock);
    return !c ? ERROR_INVALID_HANDLE : added ? 0 : ERROR_INVALID_PARAMETER;
}

static void wide(uint16_t *to, const char *from, size_t size)
{
    size_t i = 0;
    for (; from[i] && i + 1 < size; i++)
        to[i] = (unsigned char)from[i];
    to[i] = 0;
}

int32_t RasGetConnectStatus(void *handle, RASCONNSTATUS *status)
{
    if (!status || status->dwSize != sizeof(RASCONNSTATUS))
        return ERROR_INVALID_SIZE;
    pthread_mutex_lock(&lock);
    struct connection *c = find_connection(handle);
    if (c) {
        status->rasconnstate = c->state;
        status->dwError = c->error;
        wide(status->szDeviceType, c->entry.device_type, 17);
        wide(status->szDeviceName, c->entry.device_name, 129);
        wide(status->szPhoneNumber, c->entry.server, 129);
    }
    pthread_mutex_unlock(&lock);
    return c ? 0 : ERROR_INVALID_HANDLE;
}

uint32_t RasGetConnectionStatistics(void *handle, RAS_STATS *statistics)
{
    if (!statistics || statistics->dwSize != sizeof(RAS_STATS))
        return ERROR_INVALID_SIZE;
    pthread_mutex_lock(&lock);
    struct connection *c = find_connection(handle);
    if (c) {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        memset(statistics, 0, sizeof *statistics);
        statistics->dwSize = sizeof *statistics;
        statistics->dwBytesXmited = c->sent;
        statistics->dwBytesRcved = c->received;
        if (c->state == Connected)
            statistics->dwConnectDuration = (now.tv_sec - c->connected_at.tv_sec) * 1000 + (now.tv_nsec - c->connected_at.tv_nsec) / 1000000;
    }
    pthread_mutex_unlock(&lock);
    return c ? 0 : ERROR_INVALID_HANDLE;
}

/* The connections that are dialing or connected. */
int32_t RasEnumConnections(RASCONN *buffer, int32_t *size, int32_t *count)
{
    if (!size || !count)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    int32_t found = 0;
    for (struct connection *c = connections; c; c = c->next)
        found += !c->error && c->state != Disconnected;
    int32_t needed = found * (int32_t)sizeof(RASCONN), result = 0;
    if (found && (!buffer || buffer->dwSize != sizeof(RASCONN)))
        result = ERROR_INVALID_SIZE;
    else if (*size < needed)
        result = ERROR_BUFFER_TOO_SMALL;
    else {
        RASCONN *item = buffer;
        for (struct connection *c = connections; c; c = c->next) {
            if (c->error || c->state == Disconnected)
                continue;
            memset(item, 0, sizeof *item);
            item->dwSize = sizeof *item;
            item->hrasconn = (void *)c->handle;
            strcpy(item->szEntryName, c->entry.name);
            strcpy(item->szDeviceType, c->entry.device_type);
            strcpy(item->szDeviceName, c->entry.device_name);
            item->dwSubEntry = 1;
            item++;
        }
    }
    pthread_mutex_unlock(&lock);
    *size = needed;
    *count = found;
    return result;
}
