/* Stand-in for the WireGuard tunnel library (tunnel_amd64.dll, tunnel_x86.dll), which this host
 * lacks, for CalroNor's WireGuardService.Run_amd64/Run_x86: its one entry point,
 * WireGuardTunnelService, which the tunnel service's program ("QuaveVia.exe" /service
 * "<configuration>") calls and which serves the tunnel until the service stops. Mono loads it
 * through the dllmap in CalroNor.dll.config.
 *
 * It reads the configuration's [Interface] (Address) and [Peer] (PublicKey, Endpoint) sections,
 * reaches the peer's Endpoint over TCP and speaks this line protocol with it (the backend
 * stand-in plays the server):
 *
 *     client -> server   wireguard <interface address> <peer public key>\n
 *     server -> client   OK\n      (any other line refuses)
 *
 * Once accepted it makes the tunnel's adapter, the file <tunnel>.adapter (the interface address)
 * in the folder of the service control manager stand-in, reports itself running by writing its
 * process id to the file that SERVICE_LOCK_FILE names, and holds the connection until TERM (the
 * service's stop) or until the server closes it; then it removes both files. */
#define _GNU_SOURCE
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <signal.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <unistd.h>
#include "../standin.h"

static int stop_pipe[2] = { -1, -1 };

static void on_stop(int signal)
{
    char byte = 1;
    (void)!write(stop_pipe[1], &byte, 1);
}

static char *trim(char *text)
{
    while (*text == ' ' || *text == '\t')
        text++;
    size_t length = strcspn(text, "\r\n");
    while (length && (text[length - 1] == ' ' || text[length - 1] == '\t'))
        length--;
    text[length] = 0;
    return text;
}

/* The values of [Interface] Address (its first address), [Peer] PublicKey and Endpoint. */
static int read_configuration(const char *path, char *address, char *public_key, char *endpoint, size_t size)
{
    FILE *file = fopen(path, "r");
    char line[1024], section[64] = "";
    if (!file)
        return 0;
    *address = *public_key = *endpoint = 0;
    while (fgets(line, sizeof line, file)) {
        char *text = trim(line), *equals = strchr(text, '=');
        if (*text == '[')
            snprintf(section, sizeof section, "%s", text);
        if (!equals || *text == '#')
            continue;
        *equals = 0;
        char *key = trim(text), *value = trim(equals + 1);
        if (!strcasecmp(section, "[Interface]") && !strcasecmp(key, "Address"))
            snprintf(address, size, "%.*s", (int)strcspn(value, ", "), value);
        else if (!strcasecmp(section, "[Peer]") && !strcasecmp(key, "PublicKey"))
            snprintf(public_key, size, "%s", value);
        else if (!strcasecmp(section, "[Peer]") && !strcasecmp(key, "Endpoint"))
            snprintf(endpoint, size, "%s", value);
    }
    fclose(file);
    return *address && *public_key && *endpoint;
}

/* A connection to host:port (or [host]:port), or -1. */
static int reach(char *endpoint)
{
    char *colon = strrchr(endpoint, ':');
    if (!colon)
        return -1;
    *colon = 0;
    char *host = endpoint;
    if (*host == '[' && colon[-1] == ']') {
        host++;
        colon[-1] = 0;
    }
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *server;
    if (getaddrinfo(host, colon + 1, &hints, &server) != 0)
        return -1;
    int fd = socket(server->ai_family, server->ai_socktype, server->ai_protocol);
    if (fd >= 0 && connect(fd, server->ai_addr, server->ai_addrlen) != 0) {
        close(fd);
        fd = -1;
    }
    freeaddrinfo(server);
    return fd;
}

static int write_file(const char *path, const char *text)
{
    FILE *file = fopen(path, "w");
    return file && fputs(text, file) >= 0 && fclose(file) == 0;
}

int32_t WireGuardTunnelService(const uint16_t *configuration)
{
    char path[4096], address[256], public_key[256], endpoint[256], line[512], verdict[64] = "";
    utf8(path, sizeof path, configuration);
    if (!read_configuration(path, address, public_key, endpoint, sizeof address)) {
        fprintf(stderr, "tunnel: %s has no [Interface] Address, [Peer] PublicKey and Endpoint\n", path);
        return 0;
    }
    int fd = reach(endpoint);
    if (fd < 0) {
        fprintf(stderr, "tunnel: the endpoint %s cannot be reached\n", endpoint);
        return 0;
    }
    snprintf(line, sizeof line, "wireguard %s %s\n", address, public_key);
    size_t length = 0;
    char ch;
    if (send(fd, line, strlen(line), MSG_NOSIGNAL) == (ssize_t)strlen(line))
        while (recv(fd, &ch, 1, 0) == 1 && ch != '\n')
            if (length + 1 < sizeof verdict && ch != '\r')
                verdict[length++] = ch;
    verdict[length] = 0;
    if (strcmp(verdict, "OK")) {
        fprintf(stderr, "tunnel: the peer refused the tunnel: %s\n", verdict);
        close(fd);
        return 0;
    }

    /* The adapter is named after the configuration file, less its extension. */
    char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path, *dot = strrchr(name, '.'), adapter[sizeof path + 64], pid[32];
    if (dot && dot != name)
        *dot = 0;
    state_file(adapter, sizeof adapter, name, ".adapter");
    write_file(adapter, address);
    const char *lock = getenv("SERVICE_LOCK_FILE");
    snprintf(pid, sizeof pid, "%d\n", (int)getpid());
    if (pipe(stop_pipe) == 0) {
        signal(SIGTERM, on_stop);
        signal(SIGINT, on_stop);
    }
    if (lock)
        write_file(lock, pid);

    struct pollfd waits[2] = { { .fd = fd, .events = POLLIN }, { .fd = stop_pipe[0], .events = POLLIN } };
    int stopped = 0;
    char data[512];
    while (!stopped) {
        if (poll(waits, 2, -1) < 0) {
            if (errno == EINTR)
                continue;
            break;
        }
        if (waits[1].revents)
            stopped = 1;
        else if (waits[0].revents && recv(fd, data, sizeof data, 0) <= 0)
            break;
    }
    close(fd);
    unlink(adapter);
    if (lock)
        unlink(lock);
    return stopped;
}
