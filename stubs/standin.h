/* What the native stand-ins of the WireGuard tunnel service's hosts (advapi32's service control
 * calls, the tunnel library, the driver library) share: the folder where they keep their state
 * and the UTF-16 strings (CharSet.Unicode) that Mono hands them. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* The setting SERVICE_CONTROL_MANAGER_STATE, else ServiceControlManager in the temporary folder,
 * as stubs/ServiceControlManager keeps its services; the file of a name there. */
static void state_file(char *path, size_t size, const char *name, const char *extension)
{
    const char *folder = getenv("SERVICE_CONTROL_MANAGER_STATE"), *temporary = getenv("TMPDIR");
    if (folder && *folder)
        snprintf(path, size, "%s/%s%s", folder, name, extension);
    else
        snprintf(path, size, "%s/ServiceControlManager/%s%s", temporary && *temporary ? temporary : "/tmp", name, extension);
}

/* A UTF-16 string as UTF-8; an empty string for NULL. */
static void utf8(char *to, size_t size, const uint16_t *from)
{
    size_t length = 0;
    for (; from && *from; from++) {
        uint32_t c = *from;
        if (c >= 0xD800 && c < 0xDC00 && from[1] >= 0xDC00 && from[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++from - 0xDC00);
        static const unsigned char lead[] = { 0, 0, 0xC0, 0xE0, 0xF0 };
        int bytes = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (length + bytes >= size)
            break;
        to[length++] = bytes == 1 ? c : lead[bytes] | (c >> (6 * (bytes - 1)));
        for (int i = bytes - 2; i >= 0; i--)
            to[length++] = 0x80 | ((c >> (6 * i)) & 0x3F);
    }
    to[length] = 0;
}
