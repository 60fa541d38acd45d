/* Stand-in for the Windows registry call RegQueryInfoKey of advapi32.dll, answering from the
   host description WINDOWS_HOST/registry.json. The key handle is what the stand-in
   RegistryKey.Handle gives: a pointer to the key's full path as a zero-terminated UTF-16
   string ("HKEY_LOCAL_MACHINE\SOFTWARE\X"). A key exists when registry.json lists it or a key
   under it. Its last write time comes from the top-level member "@LastWriteTime" of
   registry.json, which maps key paths to UTC times ("2026-12-01T08:00:00Z"); it is not a key.
   Only the last write time is answered, the one item the project asks for. */
#include "host.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define EXPORT __attribute__((visibility("default")))

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_KEY_DELETED 1018

/* Whether registry.json lists the key or a key under it (names ignore case). */
static int key_exists(json_t *registry, const char *path)
{
    size_t n = strlen(path);
    const char *key;
    json_t *values;
    json_object_foreach(registry, key, values)
    {
        if (strncasecmp(key, path, n) == 0 && (key[n] == '\0' || key[n] == '\\'))
            return 1;
    }
    return 0;
}

/* "YYYY-MM-DDTHH:MM:SS[.fffffff]Z" as a FILETIME (100 ns units since 1601-01-01 UTC). */
static int parse_filetime(const char *text, int64_t *filetime)
{
    int y, mo, d, h, mi, s, used = 0;
    if (sscanf(text, "%d-%d-%dT%d:%d:%d%n", &y, &mo, &d, &h, &mi, &s, &used) != 6)
        return 0;
    int64_t ticks = 0;
    const char *p = text + used;
    if (*p == '.')
    {
        int digits = 0;
        for (p++; *p >= '0' && *p <= '9'; p++, digits++)
        {
            if (digits < 7)
                ticks = ticks * 10 + (*p - '0');
        }
        for (; digits < 7; digits++)
            ticks *= 10;
    }
    if (strcmp(p, "Z") != 0)
        return 0;
    /* Days since 1970-01-01 of a Gregorian date. */
    y -= mo <= 2;
    int64_t era = (y >= 0 ? y : y - 399) / 400;
    int64_t yoe = y - era * 400;
    int64_t doy = (153 * (mo + (mo > 2 ? -3 : 9)) + 2) / 5 + d - 1;
    int64_t doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
    int64_t days = era * 146097 + doe - 719468;
    int64_t seconds = days * 86400 + h * 3600 + mi * 60 + s;
    *filetime = (seconds + 11644473600LL) * 10000000LL + ticks;
    return 1;
}

EXPORT int32_t RegQueryInfoKey(const uint16_t *key, uint16_t *class_name, uint32_t *class_length, uint32_t *reserved,
    uint32_t *sub_keys, uint32_t *max_sub_key_length, uint32_t *max_class_length, uint32_t *values,
    uint32_t *max_value_name_length, uint32_t *max_value_length, uint32_t *security_descriptor_size, int64_t *last_write_time)
{
    if (key == NULL)
        return ERROR_INVALID_HANDLE;
    if (class_name || class_length || sub_keys || max_sub_key_length || max_class_length || values
        || max_value_name_length || max_value_length || security_descriptor_size)
        return ERROR_CALL_NOT_IMPLEMENTED;
    char *path = host_utf16_to_utf8(key);
    json_t *registry = host_load("registry.json");
    int32_t result = ERROR_SUCCESS;
    if (!key_exists(registry, path))
        result = ERROR_KEY_DELETED;
    else if (last_write_time != NULL)
    {
        json_t *time = host_object_get(host_object_get(registry, "@LastWriteTime"), path);
        if (!json_is_string(time) || !parse_filetime(json_string_value(time), last_write_time))
            result = ERROR_INVALID_DATA;
    }
    json_decref(registry);
    free(path);
    return result;
}
