/* Stand-in for wireguard.dll, the WireGuardNT driver library, which this host lacks, for
 * CalroNor's WireGuardDriver: the two calls it imports. An adapter is the one that the tunnel
 * library's stand-in (stubs/tunnel) makes from its configuration's interface while its tunnel
 * runs: the file <name>.adapter, which holds the interface address, in the folder of the service
 * control manager stand-in. Mono loads it through the dllmap in CalroNor.dll.config. */
#include <errno.h>
#include <string.h>
#include "../standin.h"

#define ERROR_FILE_NOT_FOUND 2

struct adapter {
    char name[257], address[256];
};

void *WireGuardOpenAdapter(const uint16_t *name)
{
    struct adapter *adapter = calloc(1, sizeof *adapter);
    char path[4096];
    if (!adapter)
        return NULL;
    utf8(adapter->name, sizeof adapter->name, name);
    state_file(path, sizeof path, adapter->name, ".adapter");
    FILE *file = *adapter->name ? fopen(path, "r") : NULL;
    if (!file || !fgets(adapter->address, sizeof adapter->address, file)) {
        if (file)
            fclose(file);
        free(adapter);
        errno = ERROR_FILE_NOT_FOUND;
        return NULL;
    }
    fclose(file);
    adapter->address[strcspn(adapter->address, "\n")] = 0;
    return adapter;
}

void WireGuardCloseAdapter(void *adapter)
{
    free(adapter);
}
