/* Stand-in for the Windows Setup API, setupapi.dll, for the JaltaRia sensor hub: device
   information sets list the simulated hub of sensorhub.c (WINDOWS_HOST/sensorhub.json), its HID
   interfaces (DIGCF_DEVICEINTERFACE with the HID class) or its device node (DIGCF_ALLCLASSES).
   Only the calls JaltaRia makes, with the W names Windows exports; they return BOOL. */
#include "sensorhub.h"
#include "host.h"

#include <errno.h>
#include <stdlib.h>
#include <string.h>

#define DIGCF_ALLCLASSES 0x04
#define DIGCF_DEVICEINTERFACE 0x10
#define SPDRP_HARDWAREID 0x01
#define REG_MULTI_SZ 7
#define CR_SUCCESS 0x00
#define CR_INVALID_DEVNODE 0x05
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784

typedef struct
{
    uint32_t cbSize;
    HUB_GUID InterfaceClassGuid;
    uint32_t Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct
{
    uint32_t cbSize;
    uint16_t DevicePath[1];
} SP_DEVICE_INTERFACE_DETAIL_DATA_W;

typedef struct
{
    uint32_t cbSize;
    HUB_GUID ClassGuid;
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

/* A device information set: the hub as it was when the set was made. */
typedef struct
{
    int interfaces;
    hub_view view;
} device_set;

static hub_view devnode;

static int32_t fail(int error)
{
    errno = error;
    return 0;
}

HUB_EXPORT device_set *SetupDiGetClassDevsW(const HUB_GUID *class_guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    device_set *set = calloc(1, sizeof *set);
    set->view = hub_current();
    set->interfaces = (flags & DIGCF_DEVICEINTERFACE) != 0;
    if (set->interfaces && (class_guid == NULL || memcmp(class_guid, &hub_hid_guid, sizeof hub_hid_guid) != 0))
        set->view.interfaces = 0;
    if (!set->interfaces && (flags & DIGCF_ALLCLASSES) == 0)
        set->view.mode = 0;
    return set;
}

HUB_EXPORT int32_t SetupDiDestroyDeviceInfoList(device_set *set)
{
    free(set);
    return 1;
}

HUB_EXPORT int32_t SetupDiEnumDeviceInterfaces(device_set *set, SP_DEVINFO_DATA *device, const HUB_GUID *class_guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (data == NULL || data->cbSize != sizeof *data)
        return fail(ERROR_INVALID_USER_BUFFER);
    if (!set->interfaces || index >= set->view.interfaces)
        return fail(ERROR_NO_MORE_ITEMS);
    data->InterfaceClassGuid = hub_hid_guid;
    data->Flags = 1;
    data->Reserved = index;
    return 1;
}

HUB_EXPORT int32_t SetupDiGetDeviceInterfaceDetailW(device_set *set, const SP_DEVICE_INTERFACE_DATA *data, SP_DEVICE_INTERFACE_DETAIL_DATA_W *detail, uint32_t size, uint32_t *required, SP_DEVINFO_DATA *device)
{
    char path[256];
    if (data == NULL || data->Reserved >= set->view.interfaces)
        return fail(ERROR_INVALID_PARAMETER);
    hub_interface_path(&set->view, data->Reserved, path, sizeof path);
    uint32_t needed = (uint32_t)(offsetof(SP_DEVICE_INTERFACE_DETAIL_DATA_W, DevicePath) + (host_utf8_to_utf16(path, NULL) + 1) * 2);
    if (required != NULL)
        *required = needed;
    if (detail == NULL || size < needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    if (detail->cbSize != sizeof *detail)
        return fail(ERROR_INVALID_USER_BUFFER);
    detail->DevicePath[host_utf8_to_utf16(path, detail->DevicePath)] = 0;
    return 1;
}

HUB_EXPORT int32_t SetupDiEnumDeviceInfo(device_set *set, uint32_t index, SP_DEVINFO_DATA *device)
{
    if (device == NULL || device->cbSize != sizeof *device)
        return fail(ERROR_INVALID_USER_BUFFER);
    /* The hub's one device node, DevInst 1. */
    if (set->interfaces || set->view.mode == 0 || index > 0)
        return fail(ERROR_NO_MORE_ITEMS);
    memset(&device->ClassGuid, 0, sizeof device->ClassGuid);
    device->DevInst = 1;
    devnode = set->view;
    return 1;
}

HUB_EXPORT int32_t SetupDiGetDeviceRegistryPropertyW(device_set *set, const SP_DEVINFO_DATA *device, uint32_t property, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    char ids[160];
    uint16_t wide[160];
    if (device == NULL || device->DevInst != 1 || set->view.mode == 0 || property != SPDRP_HARDWAREID)
        return fail(ERROR_INVALID_PARAMETER);
    size_t length = hub_hardware_ids(&set->view, ids, sizeof ids);
    for (size_t i = 0; i < length; i++)
        wide[i] = (uint8_t)ids[i];
    if (type != NULL)
        *type = REG_MULTI_SZ;
    if (required != NULL)
        *required = (uint32_t)(length * 2);
    if (buffer == NULL || size < length * 2)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buffer, wide, length * 2);
    return 1;
}

/* setupapi.dll exports the configuration manager's CM_Get_DevNode_Status too. */
HUB_EXPORT uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t devinst, uint32_t flags)
{
    if (devinst != 1 || devnode.mode == 0)
        return CR_INVALID_DEVNODE;
    *status = devnode.status;
    *problem = devnode.problem;
    return CR_SUCCESS;
}
