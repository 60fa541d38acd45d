/* Shared by the C stand-ins of Windows DLLs (CfgMgr32.dll, advapi32.dll): reading the host
   description named by WINDOWS_HOST, and UTF-16 <-> UTF-8 strings (Windows WCHAR is 16-bit,
   wchar_t on Linux is not). */
#ifndef HOST_H
#define HOST_H

#include <stddef.h>
#include <stdint.h>
#include <jansson.h>

/* The JSON of WINDOWS_HOST/<file_name>, or NULL when WINDOWS_HOST or the file is absent.
   The caller json_decref()s it. */
json_t *host_load(const char *file_name);

/* The member of a JSON object whose name equals name ignoring (ASCII) case, or NULL. */
json_t *host_object_get(json_t *object, const char *name);

/* A malloc'd UTF-8 copy of a zero-terminated UTF-16 string (NULL gives NULL). */
char *host_utf16_to_utf8(const uint16_t *s);

/* Writes s as UTF-16 to out (when out is not NULL); returns the number of 16-bit units,
   without a terminator. */
size_t host_utf8_to_utf16(const char *s, uint16_t *out);

#endif
