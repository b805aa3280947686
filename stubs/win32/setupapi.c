/* Stand-in for setupapi.dll on non-Windows machines. A device information set lists the display
 * adapters of the display set of user32.dll.so (class {4d36e968-...}; one device per adapter id,
 * filtered by enumerator: "ROOT" finds Root\MttVDD only when a display in the set names it), with
 * their hardware ids. Elements can be created and given a hardware id in memory, but nothing can
 * be registered with the machine (ERROR_ACCESS_DENIED), and no driver properties exist. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "win32.h"

#define INVALID_HANDLE_VALUE ((HANDLE)-1)
#define DIGCF_ALLCLASSES 0x4
#define DIGCF_DEVICEINTERFACE 0x10
#define DICD_GENERATE_ID 0x1
#define SPDRP_DEVICEDESC 0x0
#define SPDRP_HARDWAREID 0x1
#define REG_SZ 1
#define REG_MULTI_SZ 7
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_CLASS_MISMATCH 0xE0000203u
#define ERROR_INVALID_REG_PROPERTY 0xE0000209u
#define SET_MAGIC 0x53455431u

typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
_Static_assert(sizeof(SP_DEVINFO_DATA) == 32, "SP_DEVINFO_DATA layout");

struct element { char instance[200], description[128]; WCHAR hardware[130]; DWORD hardware_bytes; GUID class_guid; };
struct device_set { uint32_t magic; GUID class_guid; int has_class, count; struct element items[MAX_DISPLAYS]; };

static const GUID display_class = { 0x4d36e968, 0xe325, 0x11ce, { 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 } };

static struct device_set *set_from(HANDLE handle)
{
    struct device_set *set = (struct device_set *)handle;
    if (handle >= 0x10000 && handle != INVALID_HANDLE_VALUE && set->magic == SET_MAGIC) return set;
    set_last_error(ERROR_INVALID_HANDLE);
    return NULL;
}

static struct element *element_from(HANDLE handle, const SP_DEVINFO_DATA *data)
{
    struct device_set *set = set_from(handle);
    if (!set) return NULL;
    if (!data || data->cbSize != sizeof *data || !data->Reserved || data->Reserved > (uintptr_t)set->count) {
        set_last_error(!data || data->cbSize != sizeof *data ? ERROR_INVALID_USER_BUFFER : ERROR_INVALID_PARAMETER);
        return NULL;
    }
    return &set->items[data->Reserved - 1];
}

static void set_hardware_id(struct element *element, const char *id)
{
    utf8_to_utf16(id, element->hardware, 128);
    DWORD length = 0;
    while (element->hardware[length]) length++;
    element->hardware[length + 1] = 0;                       /* REG_MULTI_SZ: a second terminator */
    element->hardware_bytes = (length + 2) * sizeof(WCHAR);
}

static struct device_set *new_set(const GUID *class_guid)
{
    struct device_set *set = calloc(1, sizeof *set);
    set->magic = SET_MAGIC;
    if (class_guid) { set->class_guid = *class_guid; set->has_class = 1; }
    return set;
}

WINAPI HANDLE SetupDiCreateDeviceInfoList(const GUID *class_guid, HWND parent)
{
    (void)parent;
    return (HANDLE)new_set(class_guid);
}

WINAPI HANDLE SetupDiGetClassDevsW(const GUID *class_guid, const WCHAR *enumerator, HWND parent, DWORD flags)
{
    (void)parent;
    if (!class_guid && !(flags & DIGCF_ALLCLASSES)) { set_last_error(ERROR_INVALID_PARAMETER); return INVALID_HANDLE_VALUE; }
    struct device_set *set = new_set(flags & DIGCF_ALLCLASSES ? NULL : class_guid);
    if (flags & DIGCF_DEVICEINTERFACE || (class_guid && !(flags & DIGCF_ALLCLASSES) && memcmp(class_guid, &display_class, sizeof display_class)))
        return (HANDLE)set;
    char wanted[64] = "";
    utf16_to_utf8(enumerator, wanted, sizeof wanted);
    struct display list[MAX_DISPLAYS];
    int count = stand_in_list_displays(list), root_count = 0;
    for (int i = 0; i < count; i++) {
        int seen = 0;
        for (int j = 0; j < i; j++) seen |= !strcasecmp(list[j].adapter, list[i].adapter);
        size_t prefix = strcspn(list[i].adapter, "\\");
        int root = prefix == 4 && !strncasecmp(list[i].adapter, "ROOT", 4);
        if (seen || (*wanted && (strlen(wanted) != prefix || strncasecmp(wanted, list[i].adapter, prefix)))) continue;
        struct element *element = &set->items[set->count++];
        element->class_guid = display_class;
        if (root) snprintf(element->instance, sizeof element->instance, "ROOT\\DISPLAY\\%04d", root_count++);
        else {
            snprintf(element->instance, sizeof element->instance, "%s\\3&%x&0&10", list[i].adapter, (unsigned)(i * 0x11583659u));
            for (char *c = element->instance; *c; c++) *c = (char)toupper((unsigned char)*c);
        }
        snprintf(element->description, sizeof element->description, "Stand-in display adapter");
        set_hardware_id(element, list[i].adapter);
    }
    return (HANDLE)set;
}

WINAPI BOOL SetupDiCreateDeviceInfoW(HANDLE handle, const WCHAR *name, const GUID *class_guid, const WCHAR *description,
                                     HWND parent, DWORD flags, SP_DEVINFO_DATA *data)
{
    (void)parent;
    struct device_set *set = set_from(handle);
    if (!set) return 0;
    if (!name || !class_guid || (data && data->cbSize != sizeof *data) || set->count == MAX_DISPLAYS) {
        set_last_error(data && data->cbSize != sizeof *data ? ERROR_INVALID_USER_BUFFER : ERROR_INVALID_PARAMETER);
        return 0;
    }
    if (set->has_class && memcmp(class_guid, &set->class_guid, sizeof *class_guid)) { set_last_error(ERROR_CLASS_MISMATCH); return 0; }
    struct element *element = &set->items[set->count];
    memset(element, 0, sizeof *element);
    char text[128];
    utf16_to_utf8(name, text, sizeof text);
    if (flags & DICD_GENERATE_ID) {
        for (char *c = text; *c; c++) *c = (char)toupper((unsigned char)*c);
        snprintf(element->instance, sizeof element->instance, "ROOT\\%s\\%04d", text, set->count);
    } else snprintf(element->instance, sizeof element->instance, "%s", text);
    utf16_to_utf8(description, element->description, sizeof element->description);
    element->class_guid = *class_guid;
    set->count++;
    if (data) *data = (SP_DEVINFO_DATA){ sizeof *data, *class_guid, (DWORD)set->count, (uintptr_t)set->count };
    return 1;
}

WINAPI BOOL SetupDiEnumDeviceInfo(HANDLE handle, DWORD index, SP_DEVINFO_DATA *data)
{
    struct device_set *set = set_from(handle);
    if (!set) return 0;
    if (!data || data->cbSize != sizeof *data) { set_last_error(ERROR_INVALID_USER_BUFFER); return 0; }
    if (index >= (DWORD)set->count) { set_last_error(ERROR_NO_MORE_ITEMS); return 0; }
    *data = (SP_DEVINFO_DATA){ sizeof *data, set->items[index].class_guid, index + 1, index + 1 };
    return 1;
}

static BOOL give(const void *value, DWORD bytes, void *buffer, DWORD size, DWORD *required)
{
    if (required) *required = bytes;
    if (size < bytes || !buffer) { set_last_error(ERROR_INSUFFICIENT_BUFFER); return 0; }
    memcpy(buffer, value, bytes);
    return 1;
}

WINAPI BOOL SetupDiGetDeviceRegistryPropertyW(HANDLE handle, SP_DEVINFO_DATA *data, DWORD property, DWORD *type, void *buffer,
                                              DWORD size, DWORD *required)
{
    struct element *element = element_from(handle, data);
    if (!element) return 0;
    WCHAR description[128];
    if (property == SPDRP_HARDWAREID && element->hardware_bytes) {
        if (type) *type = REG_MULTI_SZ;
        return give(element->hardware, element->hardware_bytes, buffer, size, required);
    }
    if (property == SPDRP_DEVICEDESC && *element->description) {
        utf8_to_utf16(element->description, description, 128);
        DWORD length = 0;
        while (description[length]) length++;
        if (type) *type = REG_SZ;
        return give(description, (length + 1) * sizeof(WCHAR), buffer, size, required);
    }
    set_last_error(property > 0x25 ? ERROR_INVALID_REG_PROPERTY : ERROR_INVALID_DATA);
    return 0;
}

WINAPI BOOL SetupDiSetDeviceRegistryPropertyW(HANDLE handle, SP_DEVINFO_DATA *data, DWORD property, const uint8_t *buffer, DWORD size)
{
    struct element *element = element_from(handle, data);
    if (!element) return 0;
    if (property != SPDRP_HARDWAREID) { set_last_error(ERROR_INVALID_REG_PROPERTY); return 0; }
    if (!buffer || size < 2 * sizeof(WCHAR) || size > sizeof element->hardware) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    memset(element->hardware, 0, sizeof element->hardware);
    memcpy(element->hardware, buffer, size);
    element->hardware_bytes = size;
    return 1;
}

WINAPI BOOL SetupDiGetDeviceInstanceIdW(HANDLE handle, SP_DEVINFO_DATA *data, WCHAR *buffer, DWORD size, DWORD *required)
{
    struct element *element = element_from(handle, data);
    if (!element) return 0;
    DWORD length = (DWORD)strlen(element->instance) + 1;
    if (required) *required = length;
    if (!buffer || size < length) { set_last_error(ERROR_INSUFFICIENT_BUFFER); return 0; }
    utf8_to_utf16(element->instance, buffer, length);
    return 1;
}

WINAPI BOOL SetupDiGetDevicePropertyW(HANDLE handle, SP_DEVINFO_DATA *data, const void *key, DWORD *type, void *buffer,
                                      DWORD size, DWORD *required, DWORD flags)
{
    (void)type; (void)buffer; (void)size;
    if (!element_from(handle, data)) return 0;
    if (flags) { set_last_error(ERROR_INVALID_FLAGS); return 0; }
    if (!key) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    if (required) *required = 0;
    set_last_error(ERROR_NOT_FOUND);   /* no driver is installed for any of these devices */
    return 0;
}

WINAPI BOOL SetupDiCallClassInstaller(DWORD function, HANDLE handle, SP_DEVINFO_DATA *data)
{
    (void)function;
    if (!set_from(handle) || (data && !element_from(handle, data))) return 0;
    set_last_error(ERROR_ACCESS_DENIED);   /* devices cannot be registered or changed on this machine */
    return 0;
}

WINAPI BOOL SetupDiDestroyDeviceInfoList(HANDLE handle)
{
    struct device_set *set = set_from(handle);
    if (!set) return 0;
    set->magic = 0;
    free(set);
    return 1;
}
