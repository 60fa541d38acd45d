/* Stand-in for the JaltaRia sensor hub device (USB HID 0483:91D0 bootloader, 91D1 sensor, 91D2
   debug, or ACPI SMO91D0 over I2C), behind the stand-ins of hid.dll, setupapi.dll and
   kernel32.dll. It answers from the host description WINDOWS_HOST/sensorhub.json:
     { "Connection": "USB" | "I2C", "Status": "Started" | "Stopped" | "Disabled" | "Problem",
       "ProblemCode": n, "Mode": "Sensor" | "Debug" | "Bootloader", "Processor": "STM32L151",
       "FirmwareVersion": n, "BootloaderVersion": n, "ReportLength": 48..1024 (64 when absent),
       "LightSensor": "name",
       "Calibrated": ["Accelerometer", ...], "Angle": n, "Hysteresis": n, "ReferenceScreen": bool,
       "LidDetect": bool, "Raw": { "Accelerometer": [x, y, z], ..., "LightSensor": n },
       "Offsets" / "Sensitivity": { "<sensor>": [x, y, z] }, "Orientation": { "<sensor>": n },
       "LightCalibration": { "Coefficient": n, "Curve": [[a, b] x 10] }, "Sensors": [...] }
   Numbers may be written as strings ("0x0213"). "Sensors" is read by the managed Sensor API
   stand-in. The hub keeps in memory what the reports set (mode, settings, calibration) until
   WINDOWS_HOST names another folder. */
#include "sensorhub.h"
#include "host.h"

#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define MODE_BOOTLOADER 1
#define MODE_DEBUG 2
#define MODE_SENSOR 3
#define DN_DRIVER_LOADED 0x02
#define DN_STARTED 0x08
#define DN_HAS_PROBLEM 0x400
#define CM_PROB_DISABLED 22

const HUB_GUID hub_hid_guid = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

static const char *mode_names[] = { NULL, "Bootloader", "Debug", "Sensor" };
static const char *sensor_names[] = { NULL, "Accelerometer", "Gyrometer", "Magnetometer", "LightSensor" };

static json_t *hub;           /* the description, changed by what the reports set */
static char *hub_folder;      /* the WINDOWS_HOST it was loaded from */
static unsigned generation;   /* counts re-enumerations: a handle opened before one is stale */
static struct { int fd; unsigned generation; int collection; } handles[64];
static uint8_t reply[1024];
static size_t reply_length;

static json_t *hub_load(void)
{
    const char *folder = getenv("WINDOWS_HOST");
    if (folder == NULL)
        folder = "";
    if (hub_folder == NULL || strcmp(hub_folder, folder) != 0)
    {
        json_decref(hub);
        hub = host_load("sensorhub.json");
        if (hub != NULL && !json_is_object(hub))
        {
            json_decref(hub);
            hub = NULL;
        }
        free(hub_folder);
        hub_folder = strdup(folder);
        generation++;
        reply_length = 0;
    }
    return hub;
}

static long number(json_t *value, long fallback)
{
    if (json_is_integer(value))
        return (long)json_integer_value(value);
    if (json_is_real(value))
        return (long)json_real_value(value);
    if (json_is_string(value))
        return strtol(json_string_value(value), NULL, 0);
    if (json_is_boolean(value))
        return json_is_true(value);
    return fallback;
}

static const char *text(json_t *object, const char *name)
{
    json_t *value = host_object_get(object, name);
    return json_is_string(value) ? json_string_value(value) : NULL;
}

/* Sets object[name] (matching an existing member whatever its case). */
static void set(json_t *object, const char *name, json_t *value)
{
    const char *key;
    json_t *old;
    json_object_foreach(object, key, old)
    {
        if (strcasecmp(key, name) == 0)
        {
            json_object_set_new(object, key, value);
            return;
        }
    }
    json_object_set_new(object, name, value);
}

/* object[name] as an object, made when missing. */
static json_t *child(json_t *object, const char *name)
{
    json_t *value = host_object_get(object, name);
    if (!json_is_object(value))
    {
        value = json_object();
        set(object, name, value);
    }
    return value;
}

static int current_mode(void)
{
    const char *mode = text(hub, "Mode");
    for (int i = 1; i <= MODE_SENSOR; i++)
    {
        if (mode != NULL && strcasecmp(mode, mode_names[i]) == 0)
            return i;
    }
    return MODE_SENSOR;
}

static void switch_mode(int mode)
{
    set(hub, "Mode", json_string(mode_names[mode]));
    generation++;
}

hub_view hub_current(void)
{
    hub_view view = { 0 };
    if (hub_load() == NULL)
        return view;
    const char *connection = text(hub, "Connection");
    const char *status = text(hub, "Status");
    view.mode = current_mode();
    view.i2c = connection != NULL && strcasecmp(connection, "I2C") == 0;
    view.status = DN_DRIVER_LOADED | DN_STARTED;
    if (status != NULL && strcasecmp(status, "Stopped") == 0)
        view.status = DN_DRIVER_LOADED;
    else if (status != NULL && strcasecmp(status, "Disabled") == 0)
    {
        view.status = DN_HAS_PROBLEM;
        view.problem = CM_PROB_DISABLED;
    }
    else if (status != NULL && strcasecmp(status, "Problem") == 0)
    {
        view.status = DN_HAS_PROBLEM;
        view.problem = (uint32_t)number(host_object_get(hub, "ProblemCode"), 10);
    }
    view.started = (view.status & DN_STARTED) != 0;
    /* Only a started hub exposes its HID collections: one in bootloader mode, two (sensors and
       the control node, Col02) in debug and sensor mode. */
    view.interfaces = view.started ? (view.mode == MODE_BOOTLOADER ? 1 : 2) : 0;
    return view;
}

static unsigned product(int mode)
{
    return mode == MODE_BOOTLOADER ? 0x91D0 : mode == MODE_DEBUG ? 0x91D2 : 0x91D1;
}

static unsigned version(int mode)
{
    return (unsigned)number(host_object_get(hub, mode == MODE_BOOTLOADER ? "BootloaderVersion" : "FirmwareVersion"), 0);
}

void hub_interface_path(const hub_view *view, size_t index, char *out, size_t size)
{
    char collection[8] = "";
    if (view->mode != MODE_BOOTLOADER)
        snprintf(collection, sizeof collection, "&col%02u", (unsigned)index + 1);
    if (view->i2c)
        snprintf(out, size, "\\\\?\\hid#smo91d0%s#5&1c0ffee&0&%04u#{4d1e55b2-f16f-11cf-88cb-001111000030}", collection, (unsigned)index);
    else
        snprintf(out, size, "\\\\?\\hid#vid_0483&pid_%04x%s#7&2d3a1c5e&0&%04u#{4d1e55b2-f16f-11cf-88cb-001111000030}", product(view->mode), collection, (unsigned)index);
}

size_t hub_hardware_ids(const hub_view *view, char *out, size_t size)
{
    char ids[160];
    int n;
    if (view->i2c)
        n = snprintf(ids, sizeof ids, "ACPI\\SMO91D0%c*SMO91D0%c", 0, 0);
    else
        n = snprintf(ids, sizeof ids, "USB\\VID_0483&PID_%04X&REV_%04X%cUSB\\VID_0483&PID_%04X%c", product(view->mode), version(view->mode), 0, product(view->mode), 0);
    ids[n] = '\0';
    if (out != NULL && size >= (size_t)n + 1)
        memcpy(out, ids, n + 1);
    return n + 1;
}

int hub_open(const char *path)
{
    hub_view view = hub_current();
    char candidate[256];
    for (size_t i = 0; i < view.interfaces; i++)
    {
        hub_interface_path(&view, i, candidate, sizeof candidate);
        if (strcasecmp(candidate, path) != 0)
            continue;
        /* A real descriptor, so that SafeFileHandle can close it as it closes any. */
        int fd = open("/dev/null", O_RDWR | O_CLOEXEC);
        for (size_t h = 0; fd >= 0 && h < sizeof handles / sizeof handles[0]; h++)
        {
            if (handles[h].fd == fd || handles[h].fd == 0)
            {
                handles[h].fd = fd;
                handles[h].generation = generation;
                handles[h].collection = (int)i + 1;
                return fd;
            }
        }
        if (fd >= 0)
            close(fd);
        return -1;
    }
    return -1;
}

int hub_collection(intptr_t handle)
{
    if (hub_load() == NULL)
        return 0;
    for (size_t h = 0; h < sizeof handles / sizeof handles[0]; h++)
    {
        if (handles[h].fd != 0 && handles[h].fd == handle)
            return handles[h].generation == generation ? handles[h].collection : 0;
    }
    return 0;
}

int hub_attributes(intptr_t handle, uint16_t *vendor, uint16_t *product_id, uint16_t *version_number)
{
    if (hub_collection(handle) == 0)
        return 0;
    int mode = current_mode();
    *vendor = 0x0483;
    *product_id = (uint16_t)product(mode);
    *version_number = (uint16_t)version(mode);
    return 1;
}

int hub_report_length(void)
{
    return (int)number(host_object_get(hub, "ReportLength"), 64);
}

static void put32(uint8_t *p, uint32_t value)
{
    p[0] = (uint8_t)value;
    p[1] = (uint8_t)(value >> 8);
    p[2] = (uint8_t)(value >> 16);
    p[3] = (uint8_t)(value >> 24);
}

static uint32_t get32(const uint8_t *p)
{
    return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

/* The control node of sensor mode, report 0x0E: [id, command, argument, argument, data...];
   the reply echoes the four header bytes and carries its data from byte 4. */
static int control_node(const uint8_t *report, uint8_t *answer, size_t length)
{
    const char *name;
    memcpy(answer, report, 4);
    if (report[1] == 0x20 && report[2] == 98 && report[3] == 97)
    {
        unsigned value = version(MODE_BOOTLOADER);
        answer[4] = (uint8_t)value;
        answer[5] = (uint8_t)(value >> 8);
        return 1;
    }
    if (report[1] == 31 && report[2] == 0xFF && report[3] == 0xF1)
    {
        /* The family and part after "STM32", e.g. "L151": byte 4 is the family letter. */
        name = text(hub, "Processor");
        if (name == NULL)
            return 1;
        if (strncasecmp(name, "STM32", 5) == 0)
            name += 5;
        strncpy((char *)answer + 4, name, length - 5);
        return 1;
    }
    if (report[1] == 0x88 && report[2] == 4 && report[3] == 4)
    {
        name = text(hub, "LightSensor");
        strncpy((char *)answer + 4, name != NULL ? name : "", length - 5);
        return 1;
    }
    if (report[1] == 99 && report[2] == 98 && report[3] == 97)
    {
        switch_mode(MODE_BOOTLOADER);
        return 1;
    }
    if (report[1] == 99 && report[2] == 100 && report[3] == 101)
    {
        switch_mode(MODE_DEBUG);
        return 1;
    }
    if (report[1] != 0x30)
        return 0;
    if (report[2] >= 0x31 && report[2] <= 0x34 && report[3] == 1)
    {
        /* Zero-level calibration status of the sensor type in the low bits. */
        json_t *calibrated = host_object_get(hub, "Calibrated");
        size_t i;
        json_t *item;
        json_array_foreach(calibrated, i, item)
        {
            if (json_is_string(item) && strcasecmp(json_string_value(item), sensor_names[report[2] & 7]) == 0)
                answer[4] = 1;
        }
        return 1;
    }
    int value = report[4] | (report[5] << 8);
    long stored;
    if (report[2] == 0x39)
    {
        switch (report[3])
        {
        case 186: set(hub, "Angle", json_integer(value)); return 1;
        case 202: set(hub, "Hysteresis", json_integer(value)); return 1;
        case 173: set(hub, "ReferenceScreen", json_false()); return 1;
        case 218: set(hub, "ReferenceScreen", json_true()); return 1;
        case 221: answer[4] = (uint8_t)number(host_object_get(hub, "ReferenceScreen"), 0); return 1;
        case 171:
        case 172:
            stored = number(host_object_get(hub, report[3] == 171 ? "Angle" : "Hysteresis"), 0);
            answer[4] = (uint8_t)stored;
            answer[5] = (uint8_t)(stored >> 8);
            return 1;
        }
    }
    if (report[2] == 0x3A)
    {
        switch (report[3])
        {
        case 171: set(hub, "LidDetect", json_true()); return 1;
        case 186: set(hub, "LidDetect", json_false()); return 1;
        case 0xAA: answer[4] = (uint8_t)number(host_object_get(hub, "LidDetect"), 0); return 1;
        }
    }
    return 0;
}

/* Motion sensor calibration of debug mode, report 4: command byte, what it reads or writes. */
static const struct
{
    uint8_t command;
    const char *key;
    int count;
    int write;
    int sensor;
} motion_commands[] = {
    { 0x01, "Offsets", 3, 1, 1 }, { 0x02, "Offsets", 3, 1, 2 }, { 0x03, "Offsets", 3, 1, 3 },
    { 0x11, "Orientation", 1, 1, 1 }, { 0x12, "Orientation", 1, 1, 2 }, { 0x23, "Orientation", 1, 1, 3 },
    { 0x31, "Sensitivity", 3, 1, 1 }, { 0x32, "Sensitivity", 3, 1, 2 }, { 0x33, "Sensitivity", 3, 1, 3 },
    { 0x81, "Offsets", 3, 0, 1 }, { 0x82, "Offsets", 3, 0, 2 }, { 0x83, "Offsets", 3, 0, 3 },
    { 0x91, "Orientation", 1, 0, 1 }, { 0x92, "Orientation", 1, 0, 2 }, { 0x93, "Orientation", 1, 0, 3 },
    { 0xA1, "Sensitivity", 3, 0, 1 }, { 0xA2, "Sensitivity", 3, 0, 2 }, { 0xA3, "Sensitivity", 3, 0, 3 },
    { 0xC1, "Raw", 3, 0, 1 }, { 0xC2, "Raw", 3, 0, 2 }, { 0xC3, "Raw", 3, 0, 3 },
};

/* Debug mode: report 3 leaves it, report 4 calibrates the motion sensors, report 5 the light
   sensor. The reply echoes bytes 0 to 2 and carries its data from byte 3. */
static int debug_node(const uint8_t *report, uint8_t *answer)
{
    memcpy(answer, report, 3);
    if (report[0] == 3 && report[1] == 0x6E && (report[2] == 0x6F || report[2] == 0x6D))
    {
        switch_mode(report[2] == 0x6F ? MODE_SENSOR : MODE_BOOTLOADER);
        return 1;
    }
    if (report[0] == 4)
    {
        for (size_t c = 0; c < sizeof motion_commands / sizeof motion_commands[0]; c++)
        {
            if (motion_commands[c].command != report[1])
                continue;
            json_t *values = child(hub, motion_commands[c].key);
            const char *sensor = sensor_names[motion_commands[c].sensor];
            json_t *stored = host_object_get(values, sensor);
            for (int i = 0; i < motion_commands[c].count; i++)
            {
                if (motion_commands[c].write && motion_commands[c].count == 1)
                    set(values, sensor, json_integer((int32_t)get32(report + 3)));
                else if (motion_commands[c].write)
                {
                    if (i == 0)
                        set(values, sensor, stored = json_array());
                    json_array_append_new(stored, json_integer((int32_t)get32(report + 3 + 4 * i)));
                }
                else
                    put32(answer + 3 + 4 * i, (uint32_t)number(motion_commands[c].count == 1 ? stored : json_array_get(stored, i), 0));
            }
            return 1;
        }
        return 0;
    }
    if (report[0] == 5 && report[1] == 0x01)
    {
        json_t *calibration = json_object();
        json_t *curve = json_array();
        json_object_set_new(calibration, "Coefficient", json_integer(get32(report + 3)));
        for (int i = 0; i < 10; i++)
            json_array_append_new(curve, json_pack("[ii]", report[7 + 4 * i] | (report[8 + 4 * i] << 8), report[9 + 4 * i] | (report[10 + 4 * i] << 8)));
        json_object_set_new(calibration, "Curve", curve);
        set(hub, "LightCalibration", calibration);
        return 1;
    }
    if (report[0] == 5 && report[1] == 0x81)
    {
        json_t *calibration = host_object_get(hub, "LightCalibration");
        json_t *curve = host_object_get(calibration, "Curve");
        put32(answer + 3, (uint32_t)number(host_object_get(calibration, "Coefficient"), 0));
        for (int i = 0; i < 20; i++)
        {
            long value = number(json_array_get(json_array_get(curve, i / 2), i % 2), 0);
            answer[7 + 2 * i] = (uint8_t)value;
            answer[8 + 2 * i] = (uint8_t)(value >> 8);
        }
        return 1;
    }
    if (report[0] == 5 && report[1] == 0xC1)
    {
        put32(answer + 3, (uint32_t)number(host_object_get(host_object_get(hub, "Raw"), "LightSensor"), 0));
        return 1;
    }
    return 0;
}

int hub_set_output_report(intptr_t handle, const uint8_t *report, size_t length)
{
    int collection = hub_collection(handle);
    int mode = current_mode();
    uint8_t answer[sizeof reply] = { 0 };
    int ok = 0;
    /* Windows refuses a buffer that is not the collection's output report length. */
    if (collection != 2 || length != (size_t)hub_report_length() || length < 48 || length > sizeof reply)
        return 0;
    if (mode == MODE_SENSOR && report[0] == 0x0E)
        ok = control_node(report, answer, length);
    else if (mode == MODE_DEBUG)
        ok = debug_node(report, answer);
    if (ok)
    {
        memcpy(reply, answer, length);
        reply_length = length;
    }
    return ok;
}

int hub_get_input_report(intptr_t handle, uint8_t *report, size_t length)
{
    if (hub_collection(handle) != 2 || length != reply_length || reply[0] != report[0])
        return 0;
    memcpy(report, reply, length);
    return 1;
}
