/* Stand-in for the Windows HID library, hid.dll, for the JaltaRia sensor hub: the calls answer
   from the simulated hub of sensorhub.c, which reads WINDOWS_HOST/sensorhub.json. Only the
   calls JaltaRia makes. */
#include "sensorhub.h"

#include <stdlib.h>
#include <string.h>

#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA 0xC0110001

typedef struct
{
    uint32_t Size;
    uint16_t VendorID;
    uint16_t ProductID;
    uint16_t VersionNumber;
} HIDD_ATTRIBUTES;

typedef struct
{
    uint16_t Usage;
    uint16_t UsagePage;
    uint16_t InputReportByteLength;
    uint16_t OutputReportByteLength;
    uint16_t FeatureReportByteLength;
    uint16_t Reserved[27];
} HIDP_CAPS;

typedef struct
{
    uint32_t magic;
    int collection;
} preparsed_data;

HUB_EXPORT void HidD_GetHidGuid(HUB_GUID *guid)
{
    *guid = hub_hid_guid;
}

HUB_EXPORT uint8_t HidD_GetAttributes(intptr_t device, HIDD_ATTRIBUTES *attributes)
{
    return (uint8_t)hub_attributes(device, &attributes->VendorID, &attributes->ProductID, &attributes->VersionNumber);
}

HUB_EXPORT uint8_t HidD_GetPreparsedData(intptr_t device, preparsed_data **data)
{
    int collection = hub_collection(device);
    if (collection == 0)
        return 0;
    *data = malloc(sizeof **data);
    (*data)->magic = 0x48696450;
    (*data)->collection = collection;
    return 1;
}

HUB_EXPORT uint8_t HidD_FreePreparsedData(preparsed_data *data)
{
    free(data);
    return 1;
}

HUB_EXPORT uint32_t HidP_GetCaps(preparsed_data *data, HIDP_CAPS *caps)
{
    if (data == NULL || data->magic != 0x48696450)
        return HIDP_STATUS_INVALID_PREPARSED_DATA;
    memset(caps, 0, sizeof *caps);
    /* Collection 1 holds the sensors (usage page 0x20), collection 2 the vendor control node. */
    caps->UsagePage = data->collection == 1 ? 0x20 : 0xFF00;
    caps->Usage = 1;
    caps->InputReportByteLength = (uint16_t)hub_report_length();
    caps->OutputReportByteLength = (uint16_t)hub_report_length();
    return HIDP_STATUS_SUCCESS;
}

HUB_EXPORT uint8_t HidD_SetOutputReport(intptr_t device, const uint8_t *report, uint32_t length)
{
    return (uint8_t)hub_set_output_report(device, report, length);
}

HUB_EXPORT uint8_t HidD_GetInputReport(intptr_t device, uint8_t *report, uint32_t length)
{
    return (uint8_t)hub_get_input_report(device, report, length);
}
