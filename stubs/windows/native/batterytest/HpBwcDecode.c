/* Stand-in for HpBwcDecode.dll (BatteryTest.exe): the warranty, design cycle count and
   calibration type of a battery maker, answered from the host description (folder named by
   WINDOWS_HOST), batteries.json "Manufacturers": { "<maker>": { "WarrantyLength": n,
   "DesignCycleCount": n, "CalibrationType": n or { "<SystemID>": n, ... } } }. A maker or value
   not described answers 0. Strings come as UTF-16 (the import is CharSet.Unicode). */
#include "host.h"

#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

static unsigned short maker_value(const uint16_t *manufacturer, const uint16_t *system_id, const char *name)
{
    unsigned short result = 0;
    json_t *root = host_load("batteries.json");
    char *maker = host_utf16_to_utf8(manufacturer);
    json_t *makers = root ? host_object_get(root, "Manufacturers") : NULL;
    json_t *entry = makers && maker ? host_object_get(makers, maker) : NULL;
    json_t *value = entry ? host_object_get(entry, name) : NULL;
    if (value && json_is_object(value) && system_id)
    {
        /* A value per system: the entry of this system ID. */
        char *id = host_utf16_to_utf8(system_id);
        value = host_object_get(value, id);
        free(id);
    }
    if (value && json_is_integer(value))
        result = (unsigned short)json_integer_value(value);
    free(maker);
    if (root)
        json_decref(root);
    return result;
}

EXPORT unsigned short SysDiagsBatteryGetCalibrationType(const uint16_t *Manufacturer, const uint16_t *SystemID)
{
    return maker_value(Manufacturer, SystemID, "CalibrationType");
}

EXPORT unsigned short SysDiagsBatteryGetWarrantyLength(const uint16_t *Manufacturer)
{
    return maker_value(Manufacturer, NULL, "WarrantyLength");
}

EXPORT unsigned short SysDiagsBatteryGetDesignCycleCount(const uint16_t *Manufacturer)
{
    return maker_value(Manufacturer, NULL, "DesignCycleCount");
}
