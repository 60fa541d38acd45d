/* Stand-in for kernel32.dll's CreateFileW as JaltaRia calls it: opening a HID device path of the
   simulated sensor hub (sensorhub.c, answering from WINDOWS_HOST/sensorhub.json). The handle is
   a real file descriptor, so .NET's SafeFileHandle closes it as usual. */
#include "sensorhub.h"
#include "host.h"

#include <errno.h>
#include <stdlib.h>

#define ERROR_FILE_NOT_FOUND 2

HUB_EXPORT intptr_t CreateFileW(const uint16_t *file_name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, intptr_t template_file)
{
    char *path = host_utf16_to_utf8(file_name);
    int fd = path != NULL ? hub_open(path) : -1;
    free(path);
    if (fd < 0)
        errno = ERROR_FILE_NOT_FOUND;
    return fd;
}
