/* Stand-in for the CCD functions of user32.dll (QueryDisplayConfig and friends) on non-Windows
 * machines, over the display set of displays.c. Every display is one target; an active display
 * has one active path from its own source (a clone's path uses the primary's source), an inactive
 * one an inactive path (listed with QDC_ALL_PATHS only). Displays on one adapter id share an
 * adapter LUID; source ids count displays per adapter, target id = 4352 + n of \\.\DISPLAYn. */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include "user32.h"

#define QDC_ALL_PATHS 1
#define QDC_ONLY_ACTIVE_PATHS 2
#define QDC_DATABASE_CURRENT 4
#define SDC_USE_SUPPLIED_DISPLAY_CONFIG 0x20
#define SDC_VALIDATE 0x40
#define SDC_APPLY 0x80
#define IDX_INVALID 0xFFFFFFFFu
#define PATH_ACTIVE 1
#define MODE_SOURCE 1
#define MODE_TARGET 2

/* ---- identities ---- */

static int same_adapter(const struct display *a, const struct display *b) { return !strcasecmp(a->adapter, b->adapter); }

LUID display_adapter_luid(const struct display *display)
{
    const struct display *first = displays.items;
    while (!same_adapter(first, display)) first++;
    int rank = 0;   /* adapters seen before this one */
    for (const struct display *other = displays.items; other < first; other++) {
        const struct display *earlier = displays.items;
        while (!same_adapter(earlier, other)) earlier++;
        rank += earlier == other;
    }
    return (LUID){ 0x10000u + 0x100u * (DWORD)rank, 0 };
}

uint32_t display_source_id(const struct display *display)
{
    uint32_t id = 0;
    for (const struct display *other = displays.items; other < display; other++) id += same_adapter(other, display);
    return id;
}

uint32_t display_target_id(const struct display *display) { return 4352u + (uint32_t)display_number(display); }

static uint32_t hash(const char *text)
{
    uint32_t value = 2166136261u;
    for (; *text; text++) value = (value ^ (uint8_t)*text) * 16777619u;
    return value;
}

void display_monitor_path(const struct display *display, char *out, size_t size)
{
    snprintf(out, size, "\\\\?\\DISPLAY#%s#5&%x&0&UID%u#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}",
             display->edid, hash(display->adapter), display_target_id(display));
}

static int same_luid(LUID a, LUID b) { return a.LowPart == b.LowPart && a.HighPart == b.HighPart; }

static struct display *display_by_target(LUID adapter, uint32_t id)
{
    for (int i = 0; i < displays.count; i++)
        if (same_luid(display_adapter_luid(&displays.items[i]), adapter) && display_target_id(&displays.items[i]) == id) return &displays.items[i];
    return NULL;
}

static struct display *display_by_source(LUID adapter, uint32_t id)
{
    for (int i = 0; i < displays.count; i++)
        if (same_luid(display_adapter_luid(&displays.items[i]), adapter) && display_source_id(&displays.items[i]) == id) return &displays.items[i];
    return NULL;
}

static uint32_t output_technology(const struct display *display)
{
    return display->builtin ? 0x80000000u : !strncasecmp(display->adapter, "Root\\", 5) ? 17u /* INDIRECT_VIRTUAL */ : 5u /* HDMI */;
}

/* ---- QueryDisplayConfig ---- */

static int valid_query_flags(UINT32 flags)
{
    UINT32 kind = flags & 7;
    return (kind == QDC_ALL_PATHS || kind == QDC_ONLY_ACTIVE_PATHS || kind == QDC_DATABASE_CURRENT)
        && !(flags & ~(7u | 0x20u | 0x40u));  /* QDC_INCLUDE_HMD, QDC_VIRTUAL_REFRESH_RATE_AWARE */
}

/* Builds (or, with NULL arrays, counts) the paths and modes, active paths first. */
static void build(UINT32 flags, DISPLAYCONFIG_PATH_INFO *paths, uint32_t *path_count, DISPLAYCONFIG_MODE_INFO *modes, uint32_t *mode_count)
{
    *path_count = *mode_count = 0;
    for (int pass = 0; pass < 2; pass++)
        for (int i = 0; i < displays.count; i++) {
            struct display *display = &displays.items[i];
            if (pass == 0 ? !display->active : display->active || (flags & 7) != QDC_ALL_PATHS) continue;
            DISPLAYCONFIG_PATH_INFO path = { 0 };
            path.targetInfo.adapterId = display_adapter_luid(display);
            path.targetInfo.id = display_target_id(display);
            path.targetInfo.outputTechnology = output_technology(display);
            path.targetInfo.targetAvailable = 1;
            path.sourceInfo.modeInfoIdx = path.targetInfo.modeInfoIdx = IDX_INVALID;
            struct display *source = display->clone && display_primary() ? display_primary() : display;
            path.sourceInfo.adapterId = display_adapter_luid(source);
            path.sourceInfo.id = display_source_id(source);
            if (display->active) {
                path.flags = PATH_ACTIVE;
                path.sourceInfo.statusFlags = path.targetInfo.statusFlags = 1;   /* IN_USE */
                path.targetInfo.rotation = path.targetInfo.scaling = path.targetInfo.scanLineOrdering = 1;
                path.targetInfo.refreshRate = (DISPLAYCONFIG_RATIONAL){ (uint32_t)display->current.hz, 1 };
                for (uint32_t m = 0; modes && m < *mode_count; m++)
                    if (modes[m].infoType == MODE_SOURCE && modes[m].id == path.sourceInfo.id && same_luid(modes[m].adapterId, path.sourceInfo.adapterId))
                        path.sourceInfo.modeInfoIdx = m;
                if (path.sourceInfo.modeInfoIdx == IDX_INVALID) {
                    if (modes)
                        modes[*mode_count] = (DISPLAYCONFIG_MODE_INFO){ MODE_SOURCE, path.sourceInfo.id, path.sourceInfo.adapterId, .sourceMode = {
                            (uint32_t)source->current.width, (uint32_t)source->current.height, 4 /* 32BPP */, { source->x, source->y } } };
                    path.sourceInfo.modeInfoIdx = (*mode_count)++;
                }
                if (modes) {
                    const struct display_mode *current = &display->current;
                    DISPLAYCONFIG_MODE_INFO *mode = &modes[*mode_count];
                    memset(mode, 0, sizeof *mode);
                    mode->infoType = MODE_TARGET;
                    mode->id = path.targetInfo.id;
                    mode->adapterId = path.targetInfo.adapterId;
                    mode->targetMode = (DISPLAYCONFIG_VIDEO_SIGNAL_INFO){
                        (uint64_t)current->width * (uint64_t)current->height * (uint64_t)current->hz,
                        { (uint32_t)(current->height * current->hz), 1 }, { (uint32_t)current->hz, 1 },
                        (uint32_t)current->width, (uint32_t)current->height, (uint32_t)current->width, (uint32_t)current->height, 255, 1 };
                }
                path.targetInfo.modeInfoIdx = (*mode_count)++;
            }
            if (paths) paths[*path_count] = path;
            (*path_count)++;
        }
}

WINAPI LONG GetDisplayConfigBufferSizes(UINT32 flags, UINT32 *path_count, UINT32 *mode_count)
{
    if (!path_count || !mode_count || !valid_query_flags(flags)) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    build(flags, NULL, path_count, NULL, mode_count);
    pthread_mutex_unlock(&user32_lock);
    return ERROR_SUCCESS;
}

WINAPI LONG QueryDisplayConfig(UINT32 flags, UINT32 *path_count, DISPLAYCONFIG_PATH_INFO *paths, UINT32 *mode_count,
                               DISPLAYCONFIG_MODE_INFO *modes, UINT32 *topology)
{
    if (!path_count || !mode_count || !paths || !modes || !valid_query_flags(flags)
        || ((flags & 7) == QDC_DATABASE_CURRENT) != (topology != NULL))
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    uint32_t needed_paths, needed_modes;
    build(flags, NULL, &needed_paths, NULL, &needed_modes);
    LONG result = ERROR_INSUFFICIENT_BUFFER;
    if (needed_paths <= *path_count && needed_modes <= *mode_count) {
        build(flags, paths, path_count, modes, mode_count);
        result = ERROR_SUCCESS;
    }
    if (topology && result == ERROR_SUCCESS) {
        int active = 0, clone = 0, active_builtin = 0, builtin = 0;
        for (int i = 0; i < displays.count; i++) {
            active += displays.items[i].active;
            clone |= displays.items[i].clone;
            builtin |= displays.items[i].builtin;
            active_builtin |= displays.items[i].active && displays.items[i].builtin;
        }
        *topology = clone ? 2 /* CLONE */ : active > 1 ? 4 /* EXTEND */ : active_builtin || !builtin ? 1 /* INTERNAL */ : 8 /* EXTERNAL */;
    }
    pthread_mutex_unlock(&user32_lock);
    return result;
}

/* ---- SetDisplayConfig ---- */

/* Places each newly active display (no position given: x == INT32_MIN) right of the desktop. */
static void place_new_displays(void)
{
    int right = 0;
    for (int i = 0; i < displays.count; i++)
        if (display_on_desktop(&displays.items[i]) && displays.items[i].x != INT32_MIN && displays.items[i].x + displays.items[i].current.width > right)
            right = displays.items[i].x + displays.items[i].current.width;
    for (int i = 0; i < displays.count; i++)
        if (displays.items[i].x == INT32_MIN) {
            displays.items[i].x = right;
            displays.items[i].y = 0;
            right += displays.items[i].current.width;
        }
}

static LONG apply_topology(UINT32 topology)
{
    int wanted = 0;
    for (int i = 0; i < displays.count; i++) {
        struct display *display = &displays.items[i];
        int active = topology == 1 ? display->builtin : topology == 8 ? !display->builtin : 1;
        if (active && (!display_on_desktop(display) || topology != 4)) display->x = INT32_MIN;
        display->active = active;
        display->clone = topology == 2 && active && !display->primary;
        wanted += active;
    }
    if (!wanted) return ERROR_BAD_CONFIGURATION;
    struct display *primary = display_primary();
    if (primary && primary->active && primary->x == INT32_MIN) primary->x = primary->y = 0;
    place_new_displays();
    return ERROR_SUCCESS;
}

static LONG apply_supplied(UINT32 path_count, const DISPLAYCONFIG_PATH_INFO *paths, UINT32 mode_count, const DISPLAYCONFIG_MODE_INFO *modes)
{
    int active[MAX_DISPLAYS] = { 0 }, any = 0;
    struct display before[MAX_DISPLAYS];
    memcpy(before, displays.items, sizeof before);
    for (UINT32 p = 0; p < path_count; p++) {
        const DISPLAYCONFIG_PATH_INFO *path = &paths[p];
        if (!(path->flags & PATH_ACTIVE)) continue;
        struct display *target = display_by_target(path->targetInfo.adapterId, path->targetInfo.id);
        struct display *source = display_by_source(path->sourceInfo.adapterId, path->sourceInfo.id);
        if (!target || !source || active[target - displays.items]) return ERROR_INVALID_PARAMETER;
        active[target - displays.items] = any = 1;
        target->clone = source != target;
        uint32_t index = path->sourceInfo.modeInfoIdx;
        if (index == IDX_INVALID) {
            if (!display_on_desktop(&before[target - displays.items])) target->x = INT32_MIN;
            continue;
        }
        if (!modes || index >= mode_count || modes[index].infoType != MODE_SOURCE) return ERROR_INVALID_PARAMETER;
        uint32_t target_index = path->targetInfo.modeInfoIdx;
        const DISPLAYCONFIG_RATIONAL *rate = modes && target_index < mode_count && modes[target_index].infoType == MODE_TARGET
            ? &modes[target_index].targetMode.vSyncFreq : &path->targetInfo.refreshRate;
        int hz = rate->Denominator ? (int)(rate->Numerator / rate->Denominator) : 0;
        int found = display_find_mode(source, (int)modes[index].sourceMode.width, (int)modes[index].sourceMode.height, hz);
        if (found < 0) found = display_find_mode(source, (int)modes[index].sourceMode.width, (int)modes[index].sourceMode.height, 0);
        if (found < 0) return ERROR_BAD_CONFIGURATION;
        if (source == target) {
            target->current = target->modes[found];
            target->x = modes[index].sourceMode.position.x;
            target->y = modes[index].sourceMode.position.y;
        }
    }
    if (!any) return ERROR_INVALID_PARAMETER;
    for (int i = 0; i < displays.count; i++) {
        displays.items[i].active = active[i];
        displays.items[i].clone &= active[i];
        displays.items[i].primary = 0;   /* the source at (0,0) becomes primary */
    }
    place_new_displays();
    return ERROR_SUCCESS;
}

WINAPI LONG SetDisplayConfig(UINT32 path_count, DISPLAYCONFIG_PATH_INFO *paths, UINT32 mode_count, DISPLAYCONFIG_MODE_INFO *modes, UINT32 flags)
{
    UINT32 topology = flags & 0x1F;
    int supplied = (flags & SDC_USE_SUPPLIED_DISPLAY_CONFIG) != 0;
    if (!(flags & (SDC_APPLY | SDC_VALIDATE))
        || (supplied ? topology || !paths || !path_count
                     : (topology != 1 && topology != 2 && topology != 4 && topology != 8) || paths || modes || path_count || mode_count))
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    struct display_set saved = displays;
    LONG result = supplied ? apply_supplied(path_count, paths, mode_count, modes) : apply_topology(topology);
    if (result != ERROR_SUCCESS || !(flags & SDC_APPLY)) displays = saved;
    else displays_commit();
    pthread_mutex_unlock(&user32_lock);
    return result;
}

/* ---- DisplayConfigGetDeviceInfo ---- */

WINAPI LONG DisplayConfigGetDeviceInfo(DISPLAYCONFIG_DEVICE_INFO_HEADER *header)
{
    if (!header) return ERROR_INVALID_PARAMETER;
    static const uint32_t sizes[] = { 0, sizeof(DISPLAYCONFIG_SOURCE_DEVICE_NAME), sizeof(DISPLAYCONFIG_TARGET_DEVICE_NAME), 0,
                                      sizeof(DISPLAYCONFIG_ADAPTER_NAME) };
    if (header->type > 4 || !sizes[header->type]) return header->type >= 3 && header->type <= 13 ? ERROR_NOT_SUPPORTED : ERROR_INVALID_PARAMETER;
    if (header->size != sizes[header->type]) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    struct display *display = NULL;
    char text[300];
    if (header->type == 1 && (display = display_by_source(header->adapterId, header->id))) {
        utf8_to_utf16(display->device, ((DISPLAYCONFIG_SOURCE_DEVICE_NAME *)header)->viewGdiDeviceName, 32);
    } else if (header->type == 2 && (display = display_by_target(header->adapterId, header->id))) {
        DISPLAYCONFIG_TARGET_DEVICE_NAME *name = (DISPLAYCONFIG_TARGET_DEVICE_NAME *)header;
        uint16_t letters = (uint16_t)((display->edid[0] - '@') << 10 | (display->edid[1] - '@') << 5 | (display->edid[2] - '@'));
        name->flags = 1 | 4;   /* friendlyNameFromEdid, edidIdsValid */
        name->outputTechnology = output_technology(display);
        name->edidManufactureId = (uint16_t)(letters >> 8 | letters << 8);   /* as Windows hands it over: byte-swapped */
        unsigned product = 0;
        sscanf(display->edid + 3, "%4x", &product);
        name->edidProductCodeId = (uint16_t)product;
        name->connectorInstance = display_source_id(display);
        utf8_to_utf16(display->name, name->monitorFriendlyDeviceName, 64);
        display_monitor_path(display, text, sizeof text);
        utf8_to_utf16(text, name->monitorDevicePath, 128);
    } else if (header->type == 4) {
        for (int i = 0; i < displays.count && !display; i++)
            if (same_luid(display_adapter_luid(&displays.items[i]), header->adapterId)) display = &displays.items[i];
        if (display) {
            char path[200];
            snprintf(path, sizeof path, "%s", display->adapter);
            for (char *c = path; *c; c++) if (*c == '\\') *c = '#';
            snprintf(text, sizeof text, "\\\\?\\%s#0000#{5b45201d-f2f2-4f3b-85bb-30ff1f953599}", path);
            utf8_to_utf16(text, ((DISPLAYCONFIG_ADAPTER_NAME *)header)->adapterDevicePath, 128);
        }
    }
    pthread_mutex_unlock(&user32_lock);
    return display ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}
