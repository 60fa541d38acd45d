/* Shared by the C stand-ins of hid.dll, setupapi.dll and kernel32.dll that JaltaRia calls: the
   simulated sensor hub of the host description WINDOWS_HOST/sensorhub.json (see sensorhub.c). */
#ifndef SENSORHUB_H
#define SENSORHUB_H

#include <stddef.h>
#include <stdint.h>
#include <jansson.h>

#define HUB_EXPORT __attribute__((visibility("default")))

typedef struct
{
    uint32_t data1;
    uint16_t data2;
    uint16_t data3;
    uint8_t data4[8];
} HUB_GUID;

/* GUID_DEVINTERFACE_HID, the interface class HidD_GetHidGuid answers. */
HUB_EXPORT extern const HUB_GUID hub_hid_guid;

/* What the hub shows at one moment: its mode and connection, and how many HID collections
   (interfaces) it exposes then. mode is 0 when no hub is described. */
typedef struct
{
    int mode;
    int i2c;
    int started;
    uint32_t status;
    uint32_t problem;
    size_t interfaces;
} hub_view;

HUB_EXPORT hub_view hub_current(void);

/* The device path of interface index (0-based) of a hub seen as view. */
HUB_EXPORT void hub_interface_path(const hub_view *view, size_t index, char *out, size_t size);

/* The hardware IDs of the hub's device node as a REG_MULTI_SZ in UTF-8 ('\0' separated,
   ending with two '\0'); returns its length with the terminators. */
HUB_EXPORT size_t hub_hardware_ids(const hub_view *view, char *out, size_t size);

/* Opens the interface named by path; returns a file descriptor, or -1 when no such interface
   is present now. */
HUB_EXPORT int hub_open(const char *path);

/* The collection (1-based) behind an open handle, or 0 when the handle is none of the hub's
   or the hub has re-enumerated since it was opened. */
HUB_EXPORT int hub_collection(intptr_t handle);

/* HID attributes of the hub behind handle; returns 0 when the handle is not the hub's. */
HUB_EXPORT int hub_attributes(intptr_t handle, uint16_t *vendor, uint16_t *product, uint16_t *version);

/* The report length (input and output) of the hub's collections. */
HUB_EXPORT int hub_report_length(void);

/* The hub takes an output report / hands out the reply to the last one. 1 on success. */
HUB_EXPORT int hub_set_output_report(intptr_t handle, const uint8_t *report, size_t length);
HUB_EXPORT int hub_get_input_report(intptr_t handle, uint8_t *report, size_t length);

#endif
