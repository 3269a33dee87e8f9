/* Stand-in for the service control calls of advapi32.dll (the Windows service control manager),
 * which this host lacks, for CalroNor's WireGuardService (WireGuardWin32): only the calls it
 * makes. Mono loads it through the dllmap in CalroNor.dll.config.
 *
 * A service created is recorded in the file <name>.service in the folder where
 * stubs/ServiceControlManager keeps its services (SERVICE_CONTROL_MANAGER_STATE, else
 * ServiceControlManager in the temporary folder), its lines as there: the program with its
 * arguments, the start type and "False" (not paused), then the description and, once deleted
 * while it runs, "MarkedForDelete". A start runs the program (under Mono when it is a .exe) in a
 * session of its own, with the setting SERVICE_LOCK_FILE naming <name>.lock beside the record:
 * the service writes its process id there once it runs, and StartService waits for that. The
 * service runs while that file names a live process; a stop sends it TERM. A service deleted
 * while it runs is removed once it has stopped. */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include "../standin.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_SERVICE_REQUEST_TIMEOUT 1053
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_PROCESS_ABORTED 1067
#define ERROR_SERVICE_MARKED_FOR_DELETE 1072
#define ERROR_SERVICE_EXISTS 1073

enum { SERVICE_STOPPED = 1, SERVICE_STOP_PENDING = 3, SERVICE_RUNNING = 4 };
enum { SERVICE_CONFIG_DESCRIPTION = 1, SERVICE_CONFIG_SERVICE_SID_INFO = 5 };
#define SERVICE_CONTROL_STOP 1
#define SERVICE_ACCEPT_STOP 1
#define SERVICE_WIN32_OWN_PROCESS 0x10
#define MANAGER 0x5343
#define SERVICE 0x5356

typedef struct {
    int32_t dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
        dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
} SERVICE_STATUS;

struct handle {
    int kind;
    char name[257];
};

struct service {
    char program[4096], start_type[16], paused[16], description[1024], deleted[32];
};

static int fail(int error)
{
    errno = error;
    return 0;
}

static int load(const char *name, struct service *s)
{
    char path[4096];
    state_file(path, sizeof path, name, ".service");
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    char *lines[] = { s->program, s->start_type, s->paused, s->description, s->deleted };
    size_t sizes[] = { sizeof s->program, sizeof s->start_type, sizeof s->paused, sizeof s->description, sizeof s->deleted };
    for (int i = 0; i < 5; i++) {
        if (!fgets(lines[i], sizes[i], file))
            *lines[i] = 0;
        lines[i][strcspn(lines[i], "\n")] = 0;
    }
    fclose(file);
    return 1;
}

static int save(const char *name, const struct service *s)
{
    char path[4096];
    state_file(path, sizeof path, name, ".service");
    FILE *file = fopen(path, "w");
    if (!file)
        return 0;
    fprintf(file, "%s\n%s\n%s\n%s\n%s\n", s->program, s->start_type, s->paused, s->description, s->deleted);
    return fclose(file) == 0;
}

/* The process id in the service's lock file while that process lives (an ended one that is not
 * yet reaped has state Z in /proc), else 0. */
static pid_t running(const char *name)
{
    char path[4096], stat[512] = "";
    state_file(path, sizeof path, name, ".lock");
    FILE *file = fopen(path, "r");
    int pid = 0;
    if (!file)
        return 0;
    if (fscanf(file, "%d", &pid) != 1)
        pid = 0;
    fclose(file);
    if (pid <= 0)
        return 0;
    waitpid(pid, NULL, WNOHANG);
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (!(file = fopen(path, "r")))
        return 0;
    size_t length = fread(stat, 1, sizeof stat - 1, file);
    fclose(file);
    stat[length] = 0;
    char *end = strrchr(stat, ')');
    return end && end[1] == ' ' && end[2] != 'Z' ? pid : 0;
}

static void remove_service(const char *name)
{
    char path[4096];
    state_file(path, sizeof path, name, ".service");
    unlink(path);
    state_file(path, sizeof path, name, ".lock");
    unlink(path);
}

/* A service deleted while it ran is gone once it has stopped. */
static int exists(const char *name, struct service *s)
{
    if (!load(name, s))
        return 0;
    if (*s->deleted && !running(name)) {
        remove_service(name);
        return 0;
    }
    return 1;
}

static struct handle *new_handle(int kind, const char *name)
{
    struct handle *h = calloc(1, sizeof *h);
    if (h) {
        h->kind = kind;
        snprintf(h->name, sizeof h->name, "%s", name);
    }
    return h;
}

static struct handle *service_of(void *handle)
{
    struct handle *h = handle;
    return h && h->kind == SERVICE ? h : NULL;
}

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    char folder[4096];
    state_file(folder, sizeof folder, "", "");
    mkdir(folder, 0777);
    return new_handle(MANAGER, "");
}

void *OpenServiceW(void *manager, const uint16_t *service_name, uint32_t access)
{
    char name[257];
    struct service s;
    utf8(name, sizeof name, service_name);
    if (!manager || ((struct handle *)manager)->kind != MANAGER)
        return fail(ERROR_INVALID_HANDLE), NULL;
    if (!exists(name, &s))
        return fail(ERROR_SERVICE_DOES_NOT_EXIST), NULL;
    return new_handle(SERVICE, name);
}

void *CreateServiceW(void *manager, const uint16_t *service_name, const uint16_t *display_name, uint32_t access,
                     uint32_t type, uint32_t start_type, uint32_t error_control, const uint16_t *binary_path,
                     const uint16_t *load_order_group, void *tag, const uint16_t *dependencies,
                     const uint16_t *start_name, const uint16_t *password)
{
    char name[257];
    struct service s = { .paused = "False" };
    utf8(name, sizeof name, service_name);
    if (!manager || ((struct handle *)manager)->kind != MANAGER)
        return fail(ERROR_INVALID_HANDLE), NULL;
    if (!*name || !binary_path)
        return fail(ERROR_INVALID_PARAMETER), NULL;
    if (exists(name, &s))
        return fail(*s.deleted ? ERROR_SERVICE_MARKED_FOR_DELETE : ERROR_SERVICE_EXISTS), NULL;
    memset(&s, 0, sizeof s);
    utf8(s.program, sizeof s.program, binary_path);
    snprintf(s.start_type, sizeof s.start_type, "%u", start_type);
    strcpy(s.paused, "False");
    if (!save(name, &s))
        return fail(errno), NULL;
    return new_handle(SERVICE, name);
}

int32_t ChangeServiceConfig2W(void *handle, uint32_t level, void *info)
{
    struct handle *h = service_of(handle);
    struct service s;
    if (!h || !load(h->name, &s))
        return fail(ERROR_INVALID_HANDLE);
    if (level == SERVICE_CONFIG_SERVICE_SID_INFO && info && *(uint32_t *)info <= 3)
        return 1;
    if (level != SERVICE_CONFIG_DESCRIPTION || !info)
        return fail(ERROR_INVALID_PARAMETER);
    utf8(s.description, sizeof s.description, *(const uint16_t **)info);
    return save(h->name, &s) || fail(errno);
}

/* The program's command line as Windows splits it: words apart by spaces, a quoted part as one. */
static int split(char *line, char **words, int most)
{
    int count = 0;
    while (*line && count < most) {
        while (*line == ' ')
            line++;
        if (!*line)
            break;
        char *end = line + (*line == '"' ? 1 : 0);
        words[count++] = end;
        end = *line == '"' ? strchr(end, '"') : strchr(end, ' ');
        if (!end)
            break;
        *end = 0;
        line = end + 1;
    }
    words[count] = NULL;
    return count;
}

int32_t StartServiceW(void *handle, uint32_t argument_count, const uint16_t **arguments)
{
    struct handle *h = service_of(handle);
    struct service s;
    char lock[4096], *words[66];
    if (!h || !exists(h->name, &s))
        return fail(ERROR_INVALID_HANDLE);
    if (running(h->name))
        return fail(ERROR_SERVICE_ALREADY_RUNNING);
    int count = split(s.program, words + 1, 64);
    if (!count)
        return fail(ERROR_INVALID_PARAMETER);
    size_t length = strlen(words[1]);
    char **program = length > 4 && !strcasecmp(words[1] + length - 4, ".exe") ? (words[0] = "mono", words) : words + 1;
    char setting[4200];
    state_file(lock, sizeof lock, h->name, ".lock");
    unlink(lock);
    snprintf(setting, sizeof setting, "SERVICE_LOCK_FILE=%s", lock);
    int variables = 0;
    while (environ[variables])
        variables++;
    char **environment = calloc(variables + 2, sizeof *environment);
    if (!environment)
        return fail(errno);
    memcpy(environment, environ, variables * sizeof *environment);
    environment[variables] = setting;

    /* The child keeps none of the service's files but the standard ones. */
    pid_t child = fork();
    if (child == 0) {
        setsid();
        if (close_range(3, ~0U, 0) != 0)
            for (int fd = 3; fd < 1024; fd++)
                close(fd);
        execvpe(program[0], program, environment);
        _exit(127);
    }
    free(environment);
    if (child < 0)
        return fail(errno);
    for (int waited = 0; waited < 30000; waited += 50) {
        if (running(h->name))
            return 1;
        if (waitpid(child, NULL, WNOHANG) != 0)
            return fail(ERROR_PROCESS_ABORTED);
        nanosleep(&(struct timespec){ 0, 50000000 }, NULL);
    }
    return fail(ERROR_SERVICE_REQUEST_TIMEOUT);
}

static void status_of(SERVICE_STATUS *status, int state)
{
    memset(status, 0, sizeof *status);
    status->dwServiceType = SERVICE_WIN32_OWN_PROCESS;
    status->dwCurrentState = state;
    status->dwControlsAccepted = state == SERVICE_RUNNING ? SERVICE_ACCEPT_STOP : 0;
}

int32_t ControlService(void *handle, uint32_t control, SERVICE_STATUS *status)
{
    struct handle *h = service_of(handle);
    struct service s;
    if (!h || !load(h->name, &s))
        return fail(ERROR_INVALID_HANDLE);
    if (control != SERVICE_CONTROL_STOP || !status)
        return fail(ERROR_INVALID_PARAMETER);
    pid_t pid = running(h->name);
    if (!pid)
        return fail(ERROR_SERVICE_NOT_ACTIVE);
    kill(pid, SIGTERM);
    status_of(status, SERVICE_STOP_PENDING);
    return 1;
}

int32_t QueryServiceStatus(void *handle, SERVICE_STATUS *status)
{
    struct handle *h = service_of(handle);
    struct service s;
    if (!h || !load(h->name, &s))
        return fail(ERROR_INVALID_HANDLE);
    if (!status)
        return fail(ERROR_INVALID_PARAMETER);
    status_of(status, running(h->name) ? SERVICE_RUNNING : SERVICE_STOPPED);
    return 1;
}

int32_t DeleteService(void *handle)
{
    struct handle *h = service_of(handle);
    struct service s;
    if (!h || !load(h->name, &s))
        return fail(ERROR_INVALID_HANDLE);
    if (*s.deleted)
        return fail(ERROR_SERVICE_MARKED_FOR_DELETE);
    if (!running(h->name)) {
        remove_service(h->name);
        return 1;
    }
    strcpy(s.deleted, "MarkedForDelete");
    return save(h->name, &s) || fail(errno);
}

int32_t CloseServiceHandle(void *handle)
{
    struct handle *h = handle;
    struct service s;
    if (!h || (h->kind != MANAGER && h->kind != SERVICE))
        return fail(ERROR_INVALID_HANDLE);
    if (h->kind == SERVICE)
        exists(h->name, &s);
    h->kind = 0;
    free(h);
    return 1;
}
