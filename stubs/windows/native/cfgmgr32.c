/* Stand-in for the Windows configuration manager, CfgMgr32.dll, answering from the host
   description WINDOWS_HOST/devices.json:
     { "<device instance ID>": { "<property>": <value>, ... }, ... }
   <property> is the DEVPKEY_Device_ name without its prefix (see property_names); a string
   value is a DEVPROP_TYPE_STRING, an array of strings a DEVPROP_TYPE_STRING_LIST. A device
   instance handle (DEVINST) is the device's 1-based position in the file. Every described
   device counts as present. Only the calls the project makes, exported under the names its
   DllImports use (the runtime on Linux looks for no W-suffixed name). */
#include "host.h"

#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define EXPORT __attribute__((visibility("default")))

#define CR_SUCCESS 0x00
#define CR_INVALID_POINTER 0x03
#define CR_INVALID_FLAG 0x04
#define CR_INVALID_DEVNODE 0x05
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define CR_INVALID_DATA 0x1F
#define CR_NO_SUCH_VALUE 0x25
#define CR_CALL_NOT_IMPLEMENTED 0x34

#define CM_LOCATE_DEVNODE_BITS 0x07
#define DEVPROP_TYPE_STRING 0x12
#define DEVPROP_TYPE_STRING_LIST 0x2012

typedef uint32_t CONFIGRET;

typedef struct
{
    uint32_t data1;
    uint16_t data2;
    uint16_t data3;
    uint8_t data4[8];
    uint32_t pid;
} DEVPROPKEY;

#define DEVICE_GUID 0xa45c254e, 0xdf1c, 0x4efd, { 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0 }
#define DRIVER_GUID 0xa8b865dd, 0x2e3d, 0x4094, { 0xad, 0x97, 0xe5, 0x93, 0xa7, 0x0c, 0x75, 0xd6 }

/* The devpkey.h keys the project reads, by the name devices.json gives them. */
static const struct
{
    const char *name;
    DEVPROPKEY key;
} property_names[] = {
    { "DeviceDesc", { DEVICE_GUID, 2 } },
    { "HardwareIds", { DEVICE_GUID, 3 } },
    { "FriendlyName", { DEVICE_GUID, 14 } },
    { "DriverVersion", { DRIVER_GUID, 3 } },
    { "DriverInfPath", { DRIVER_GUID, 5 } },
};

/* Size in 16-bit units of the list of all instance IDs: each ID and its zero, and one zero
   more at the end. Writes the list to out when out is not NULL. */
static uint32_t id_list(json_t *devices, uint16_t *out)
{
    uint32_t n = 0;
    const char *id;
    json_t *properties;
    json_object_foreach(devices, id, properties)
    {
        n += host_utf8_to_utf16(id, out ? out + n : NULL);
        if (out)
            out[n] = 0;
        n++;
    }
    if (out)
        out[n] = 0;
    return n + 1;
}

EXPORT CONFIGRET CM_Get_Device_ID_List_Size(uint32_t *length, const uint16_t *filter, uint32_t flags)
{
    if (length == NULL)
        return CR_INVALID_POINTER;
    /* No filter (CM_GETIDLIST_FILTER_NONE) is the only list the project asks for. */
    if (flags != 0)
        return CR_CALL_NOT_IMPLEMENTED;
    json_t *devices = host_load("devices.json");
    *length = id_list(devices, NULL);
    json_decref(devices);
    return CR_SUCCESS;
}

EXPORT CONFIGRET CM_Get_Device_ID_List(const uint16_t *filter, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    if (buffer == NULL || length == 0)
        return CR_INVALID_POINTER;
    if (flags != 0)
        return CR_CALL_NOT_IMPLEMENTED;
    json_t *devices = host_load("devices.json");
    CONFIGRET result = CR_BUFFER_SMALL;
    if (id_list(devices, NULL) <= length)
    {
        id_list(devices, buffer);
        result = CR_SUCCESS;
    }
    json_decref(devices);
    return result;
}

EXPORT CONFIGRET CM_Locate_DevNode(uint32_t *dev_inst, const uint16_t *device_id, uint32_t flags)
{
    if (dev_inst == NULL)
        return CR_INVALID_POINTER;
    if (flags & ~CM_LOCATE_DEVNODE_BITS)
        return CR_INVALID_FLAG;
    *dev_inst = 0;
    char *wanted = host_utf16_to_utf8(device_id);
    json_t *devices = host_load("devices.json");
    CONFIGRET result = CR_NO_SUCH_DEVNODE;
    uint32_t index = 0;
    const char *id;
    json_t *properties;
    json_object_foreach(devices, id, properties)
    {
        index++;
        /* Instance IDs compare ignoring case, as on Windows. */
        if (wanted != NULL && strcasecmp(id, wanted) == 0)
        {
            *dev_inst = index;
            result = CR_SUCCESS;
            break;
        }
    }
    json_decref(devices);
    free(wanted);
    return result;
}

/* The described value of one property, encoded as Windows stores it: type and size in bytes,
   written to out when out is not NULL. Returns CR_INVALID_DATA for a JSON value of no
   supported type. */
static CONFIGRET encode(json_t *value, uint32_t *type, uint32_t *size, uint8_t *out)
{
    uint16_t *text = (uint16_t *)out;
    uint32_t n = 0;
    if (json_is_string(value))
    {
        *type = DEVPROP_TYPE_STRING;
        n = host_utf8_to_utf16(json_string_value(value), text);
        if (text)
            text[n] = 0;
        n++;
    }
    else if (json_is_array(value))
    {
        *type = DEVPROP_TYPE_STRING_LIST;
        size_t i;
        json_t *item;
        json_array_foreach(value, i, item)
        {
            if (!json_is_string(item))
                return CR_INVALID_DATA;
            n += host_utf8_to_utf16(json_string_value(item), text ? text + n : NULL);
            if (text)
                text[n] = 0;
            n++;
        }
        if (text)
            text[n] = 0;
        n++;
    }
    else
        return CR_INVALID_DATA;
    *size = n * 2;
    return CR_SUCCESS;
}

EXPORT CONFIGRET CM_Get_DevNode_Property(uint32_t dev_inst, const DEVPROPKEY *property_key, uint32_t *property_type, uint8_t *buffer, uint32_t *buffer_size, uint32_t flags)
{
    if (property_key == NULL || property_type == NULL || buffer_size == NULL || (buffer == NULL && *buffer_size != 0))
        return CR_INVALID_POINTER;
    if (flags != 0)
        return CR_INVALID_FLAG;
    json_t *devices = host_load("devices.json");
    json_t *properties = NULL;
    uint32_t index = 0;
    const char *id;
    json_t *p;
    json_object_foreach(devices, id, p)
    {
        if (++index == dev_inst)
        {
            properties = p;
            break;
        }
    }
    if (properties == NULL)
    {
        json_decref(devices);
        return CR_INVALID_DEVNODE;
    }
    json_t *value = NULL;
    for (size_t i = 0; i < sizeof property_names / sizeof property_names[0]; i++)
    {
        if (memcmp(&property_names[i].key, property_key, sizeof(DEVPROPKEY)) == 0)
        {
            value = host_object_get(properties, property_names[i].name);
            break;
        }
    }
    uint32_t type = 0, size = 0;
    CONFIGRET result = value == NULL ? CR_NO_SUCH_VALUE : encode(value, &type, &size, NULL);
    if (result == CR_SUCCESS)
    {
        *property_type = type;
        if (buffer == NULL || *buffer_size < size)
            result = CR_BUFFER_SMALL;
        else
            encode(value, &type, &size, buffer);
        *buffer_size = size;
    }
    json_decref(devices);
    return result;
}
