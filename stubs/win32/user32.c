/* Stand-in for user32.dll on non-Windows machines: monitors, display devices and display
 * settings over the display set of displays.c, system metrics, MessageBeep (a line on stderr),
 * and the screen / window DCs with PrintWindow (a solid fill of a window of windows.c, the real
 * pixels of an X11 window through x11.c). Windows and messages are in windows.c, CCD in
 * displayconfig.c. Each active display that is not a clone is one monitor. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "user32.h"

#define MONITOR_DEFAULTTONULL 0
#define MONITOR_DEFAULTTOPRIMARY 1
#define ENUM_CURRENT_SETTINGS 0xFFFFFFFFu
#define ENUM_REGISTRY_SETTINGS 0xFFFFFFFEu
#define DM_POSITION 0x20
#define DM_BITSPERPEL 0x40000
#define DM_PELSWIDTH 0x80000
#define DM_PELSHEIGHT 0x100000
#define DM_DISPLAYFREQUENCY 0x400000
#define CDS_TEST 0x2
#define CDS_SET_PRIMARY 0x10
#define CDS_VIDEOPARAMETERS 0x20
#define CDS_KNOWN_FLAGS (0x1 | 0x2 | 0x4 | 0x8 | 0x10 | 0x20 | 0x100 | 0x200 | 0x10000000 | 0x20000000 | 0x40000000)
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_BADMODE -2
#define DISP_CHANGE_BADFLAGS -4
#define DISP_CHANGE_BADPARAM -5

/* ---- monitors ---- */

static HMONITOR monitor_handle(const struct display *display) { return 0x7D000000u + 16u * (unsigned)display_number(display); }

static struct display *display_of_monitor(HMONITOR monitor)
{
    for (int i = 0; i < displays.count; i++)
        if (display_on_desktop(&displays.items[i]) && monitor_handle(&displays.items[i]) == monitor) return &displays.items[i];
    return NULL;
}

/* Lock held. The monitor sharing the most area with rect, else per flags (the nearest for DEFAULTTONEAREST). */
static HMONITOR monitor_from_rect(const RECT *rect, DWORD flags)
{
    struct display *best = NULL, *nearest = NULL;
    long best_area = 0, nearest_gap = -1;
    for (int i = 0; i < displays.count; i++) {
        struct display *display = &displays.items[i];
        RECT r;
        if (!display_on_desktop(display)) continue;
        display_rect(display, &r);
        long width = (long)(rect->right < r.right ? rect->right : r.right) - (rect->left > r.left ? rect->left : r.left);
        long height = (long)(rect->bottom < r.bottom ? rect->bottom : r.bottom) - (rect->top > r.top ? rect->top : r.top);
        if (width > 0 && height > 0 && width * height > best_area) { best_area = width * height; best = display; }
        long gap = (width < 0 ? -width : 0) + (height < 0 ? -height : 0);
        if (nearest_gap < 0 || gap < nearest_gap) { nearest_gap = gap; nearest = display; }
    }
    if (!best && flags != MONITOR_DEFAULTTONULL) best = flags == MONITOR_DEFAULTTOPRIMARY ? display_primary() : nearest;
    return best ? monitor_handle(best) : 0;
}

WINAPI HMONITOR MonitorFromRect(const RECT *rect, DWORD flags)
{
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    HMONITOR monitor = monitor_from_rect(rect, flags);
    pthread_mutex_unlock(&user32_lock);
    return monitor;
}

WINAPI HMONITOR MonitorFromPoint(POINT point, DWORD flags)
{
    RECT rect = { point.x, point.y, point.x + 1, point.y + 1 };
    return MonitorFromRect(&rect, flags);
}

WINAPI HMONITOR MonitorFromWindow(HWND hwnd, DWORD flags)
{
    RECT rect;
    pthread_mutex_lock(&user32_lock);
    int known = window_info(hwnd, &rect, NULL);
    pthread_mutex_unlock(&user32_lock);
    if (known || x11_window_rect(hwnd, &rect)) return MonitorFromRect(&rect, flags);
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    struct display *primary = display_primary();
    HMONITOR monitor = flags != MONITOR_DEFAULTTONULL && primary ? monitor_handle(primary) : 0;
    pthread_mutex_unlock(&user32_lock);
    return monitor;
}

WINAPI BOOL GetMonitorInfoW(HMONITOR monitor, MONITORINFOEXW *info)
{
    if (!info || (info->cbSize != offsetof(MONITORINFOEXW, szDevice) && info->cbSize != sizeof *info)) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    struct display *display = display_of_monitor(monitor);
    if (display) {
        display_rect(display, &info->rcMonitor);
        info->rcWork = info->rcMonitor;
        info->dwFlags = display->primary ? 1 : 0;   /* MONITORINFOF_PRIMARY */
        if (info->cbSize == sizeof *info) utf8_to_utf16(display->device, info->szDevice, 32);
    }
    pthread_mutex_unlock(&user32_lock);
    if (!display) set_last_error(ERROR_INVALID_MONITOR_HANDLE);
    return display != NULL;
}

/* MONITORINFO and MONITORINFOEXA (szDevice as 32 chars). */
WINAPI BOOL GetMonitorInfoA(HMONITOR monitor, MONITORINFOEXW *info)
{
    const DWORD basic = offsetof(MONITORINFOEXW, szDevice);
    if (!info || (info->cbSize != basic && info->cbSize != basic + 32)) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    MONITORINFOEXW wide = { .cbSize = sizeof wide };
    if (!GetMonitorInfoW(monitor, &wide)) return 0;
    memcpy((char *)info + sizeof(DWORD), (char *)&wide + sizeof(DWORD), basic - sizeof(DWORD));
    if (info->cbSize > basic) utf16_to_utf8(wide.szDevice, (char *)info + basic, 32);
    return 1;
}

typedef BOOL (*MONITORENUMPROC)(HMONITOR, HDC, RECT *, LPARAM);

WINAPI BOOL EnumDisplayMonitors(HDC hdc, const RECT *clip, MONITORENUMPROC callback, LPARAM lParam)
{
    HMONITOR monitors[MAX_DISPLAYS];
    RECT rects[MAX_DISPLAYS];
    int count = 0;
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    for (int i = 0; i < displays.count; i++) {
        if (!display_on_desktop(&displays.items[i])) continue;
        RECT *rect = &rects[count];
        display_rect(&displays.items[i], rect);
        if (clip) {
            if (clip->left > rect->left) rect->left = clip->left;
            if (clip->top > rect->top) rect->top = clip->top;
            if (clip->right < rect->right) rect->right = clip->right;
            if (clip->bottom < rect->bottom) rect->bottom = clip->bottom;
            if (rect->left >= rect->right || rect->top >= rect->bottom) continue;
        }
        monitors[count++] = monitor_handle(&displays.items[i]);
    }
    pthread_mutex_unlock(&user32_lock);
    for (int i = 0; i < count; i++)
        if (!callback(monitors[i], hdc, &rects[i], lParam)) break;
    return 1;
}

/* ---- display devices and settings ---- */

WINAPI BOOL EnumDisplayDevicesW(const WCHAR *device, DWORD index, DISPLAY_DEVICEW *info, DWORD flags)
{
    if (!info || info->cb < offsetof(DISPLAY_DEVICEW, DeviceID)) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    char name[64] = "", text[128] = "", id[300] = "", key[200] = "";
    DWORD state = 0;
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    struct display *found = NULL;
    if (!device) {
        if (index < (DWORD)displays.count) {
            found = &displays.items[index];
            snprintf(name, sizeof name, "%s", found->device);
            snprintf(text, sizeof text, "Stand-in display adapter");
            snprintf(id, sizeof id, "%s", found->adapter);
            snprintf(key, sizeof key, "\\Registry\\Machine\\System\\CurrentControlSet\\Control\\Video\\{6A2B8F10-0000-0000-0000-%012d}\\0000", display_number(found));
            state = (display_on_desktop(found) ? 1u : 0u) | (found->primary ? 4u : 0u);   /* ATTACHED_TO_DESKTOP, PRIMARY_DEVICE */
        }
    } else {
        /* The monitors on that source: its own display, then (on the primary) the clones. */
        struct display *source = display_by_device_w(device);
        DWORD seen = 0;
        for (int i = -1; source && !source->clone && i < displays.count && !found; i++) {
            struct display *candidate = i < 0 ? source : &displays.items[i];
            if (i >= 0 && !(candidate->clone && source->primary)) continue;
            if (seen++ != index) continue;
            found = candidate;
            int number = display_number(found) - 1;
            snprintf(name, sizeof name, "%s\\Monitor%u", source->device, index);
            snprintf(text, sizeof text, "%s", found->name);
            if (flags & 1)   /* EDD_GET_DEVICE_INTERFACE_NAME */
                display_monitor_path(found, id, sizeof id);
            else
                snprintf(id, sizeof id, "MONITOR\\%s\\{4d36e96e-e325-11ce-bfc1-08002be10318}\\%04d", found->edid, number);
            snprintf(key, sizeof key, "\\Registry\\Machine\\System\\CurrentControlSet\\Control\\Class\\{4d36e96e-e325-11ce-bfc1-08002be10318}\\%04d", number);
            state = found->active ? 3u : 2u;   /* ACTIVE | ATTACHED */
        }
    }
    pthread_mutex_unlock(&user32_lock);
    if (!found) return 0;
    DWORD size = info->cb;
    memset((char *)info + sizeof size, 0, (size < sizeof *info ? size : sizeof *info) - sizeof size);
    utf8_to_utf16(name, info->DeviceName, 32);
    utf8_to_utf16(text, info->DeviceString, 128);
    info->StateFlags = state;
    if (size >= sizeof *info) {
        utf8_to_utf16(id, info->DeviceID, 128);
        utf8_to_utf16(key, info->DeviceKey, 128);
    }
    return 1;
}

WINAPI BOOL EnumDisplaySettingsExW(const WCHAR *device, DWORD mode_number, DEVMODEW *mode, DWORD flags)
{
    (void)flags;
    if (!mode || mode->dmSize < offsetof(DEVMODEW, dmICMMethod)) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    struct display *display = display_by_device_w(device);
    const struct display_mode *chosen = !display ? NULL
        : mode_number == ENUM_CURRENT_SETTINGS ? (display->active ? &display->current : NULL)
        : mode_number == ENUM_REGISTRY_SETTINGS ? &display->current
        : mode_number < (DWORD)display->mode_count ? &display->modes[mode_number] : NULL;
    if (chosen) {
        WORD size = mode->dmSize;
        memset(mode, 0, size < sizeof *mode ? size : sizeof *mode);
        utf8_to_utf16(display->device, mode->dmDeviceName, 32);
        mode->dmSpecVersion = 0x0401;
        mode->dmSize = size;
        mode->dmFields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY | 0x200000 /* DM_DISPLAYFLAGS */;
        if (mode_number >= ENUM_REGISTRY_SETTINGS) {
            mode->dmFields |= DM_POSITION | 0x80 /* DM_DISPLAYORIENTATION */;
            mode->dmPosition = (POINT){ display->x, display->y };
        }
        mode->dmBitsPerPel = 32;
        mode->dmPelsWidth = (DWORD)chosen->width;
        mode->dmPelsHeight = (DWORD)chosen->height;
        mode->dmDisplayFrequency = (DWORD)chosen->hz;
    }
    pthread_mutex_unlock(&user32_lock);
    return chosen != NULL;
}

WINAPI BOOL EnumDisplaySettingsW(const WCHAR *device, DWORD mode_number, DEVMODEW *mode)
{
    return EnumDisplaySettingsExW(device, mode_number, mode, 0);
}

WINAPI LONG ChangeDisplaySettingsExW(const WCHAR *device, const DEVMODEW *mode, HWND hwnd, DWORD flags, void *parameter)
{
    if ((flags & ~CDS_KNOWN_FLAGS) || (parameter && !(flags & CDS_VIDEOPARAMETERS))) return DISP_CHANGE_BADFLAGS;
    if (hwnd) return DISP_CHANGE_BADPARAM;
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    struct display *display = display_by_device_w(device);
    LONG result = DISP_CHANGE_SUCCESSFUL;
    int found = -1;
    if (!display) result = DISP_CHANGE_BADPARAM;
    else if (!mode) flags |= CDS_TEST;   /* back to the stored settings: they are the ones in force */
    else {
        int width = mode->dmFields & DM_PELSWIDTH ? (int)mode->dmPelsWidth : display->current.width;
        int height = mode->dmFields & DM_PELSHEIGHT ? (int)mode->dmPelsHeight : display->current.height;
        int hz = mode->dmFields & DM_DISPLAYFREQUENCY && mode->dmDisplayFrequency > 1 ? (int)mode->dmDisplayFrequency : 0;
        found = display_find_mode(display, width, height, hz);
        if (found < 0 || (mode->dmFields & DM_BITSPERPEL && mode->dmBitsPerPel && mode->dmBitsPerPel != 32)) result = DISP_CHANGE_BADMODE;
    }
    if (result == DISP_CHANGE_SUCCESSFUL && !(flags & CDS_TEST)) {
        display->current = display->modes[found];
        if (mode->dmFields & DM_POSITION && display_on_desktop(display)) {
            display->x = mode->dmPosition.x;
            display->y = mode->dmPosition.y;
        }
        if (flags & CDS_SET_PRIMARY && display_on_desktop(display)) {
            for (int i = 0; i < displays.count; i++) displays.items[i].primary = 0;
            display->primary = 1;
        }
        displays_commit();
    }
    pthread_mutex_unlock(&user32_lock);
    return result;
}

WINAPI LONG ChangeDisplaySettingsW(const DEVMODEW *mode, DWORD flags)
{
    return ChangeDisplaySettingsExW(NULL, mode, 0, flags, NULL);
}

WINAPI int GetSystemMetrics(int index)
{
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    struct display *primary = display_primary();
    RECT screen = { 0, 0, 0, 0 };
    int monitors = 0;
    for (int i = 0; i < displays.count; i++) {
        RECT r;
        if (!display_on_desktop(&displays.items[i])) continue;
        display_rect(&displays.items[i], &r);
        if (!monitors++) screen = r;
        if (r.left < screen.left) screen.left = r.left;
        if (r.top < screen.top) screen.top = r.top;
        if (r.right > screen.right) screen.right = r.right;
        if (r.bottom > screen.bottom) screen.bottom = r.bottom;
    }
    int value = 0;
    switch (index) {
    case 0: case 16: value = primary ? primary->current.width : 0; break;    /* SM_CXSCREEN, SM_CXFULLSCREEN */
    case 1: case 17: value = primary ? primary->current.height : 0; break;   /* SM_CYSCREEN, SM_CYFULLSCREEN */
    case 76: value = screen.left; break;                 /* SM_XVIRTUALSCREEN */
    case 77: value = screen.top; break;                  /* SM_YVIRTUALSCREEN */
    case 78: value = screen.right - screen.left; break;  /* SM_CXVIRTUALSCREEN */
    case 79: value = screen.bottom - screen.top; break;  /* SM_CYVIRTUALSCREEN */
    case 80: value = monitors; break;                    /* SM_CMONITORS */
    case 81: value = 1; break;                           /* SM_SAMEDISPLAYFORMAT */
    case 13: case 14: value = 32; break;                 /* SM_CXCURSOR, SM_CYCURSOR */
    case 43: value = 3; break;                           /* SM_CMOUSEBUTTONS */
    }
    pthread_mutex_unlock(&user32_lock);
    return value;
}

WINAPI BOOL MessageBeep(UINT type)
{
    fprintf(stderr, "[win32 stand-in] MessageBeep(0x%X)\n", type);
    return 1;
}

/* ---- DCs ---- */

WINAPI HDC GetDC(HWND hwnd)
{
    RECT rect;
    pthread_mutex_lock(&user32_lock);
    int known = !hwnd || window_info(hwnd, NULL, NULL);
    pthread_mutex_unlock(&user32_lock);
    if (!known && !x11_window_rect(hwnd, &rect)) { set_last_error(ERROR_INVALID_WINDOW_HANDLE); return 0; }
    struct gdi_object *dc = calloc(1, sizeof *dc);
    dc->magic = GDI_MAGIC;
    dc->kind = hwnd ? GDI_WINDOW_DC : GDI_DISPLAY_DC;
    dc->hwnd = hwnd;
    return (HDC)dc;
}

WINAPI int ReleaseDC(HWND hwnd, HDC hdc)
{
    struct gdi_object *dc = gdi_object_from(hdc, hwnd ? GDI_WINDOW_DC : GDI_DISPLAY_DC);
    if (!dc || dc->hwnd != hwnd) return 0;
    dc->magic = 0;
    free(dc);
    return 1;
}

WINAPI BOOL PrintWindow(HWND hwnd, HDC hdc, UINT flags)
{
    (void)flags;
    struct gdi_object *dc = gdi_object_from(hdc, GDI_MEMORY_DC);
    struct gdi_object *bitmap = dc ? gdi_object_from((uintptr_t)dc->bitmap, GDI_BITMAP) : NULL;
    if (!bitmap) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    uint32_t color;
    pthread_mutex_lock(&user32_lock);
    int known = window_info(hwnd, NULL, &color);
    pthread_mutex_unlock(&user32_lock);
    if (!known) {
        if (x11_window_capture(hwnd, bitmap)) return 1;
        set_last_error(ERROR_INVALID_WINDOW_HANDLE);
        return 0;
    }
    int bytes = bitmap->bits_per_pixel / 8;
    for (int y = 0; y < bitmap->height; y++)
        for (int x = 0; x < bitmap->width; x++) {
            uint8_t *pixel = bitmap->bits + (size_t)y * (size_t)bitmap->stride + (size_t)(x * bytes);
            pixel[0] = (uint8_t)color;
            pixel[1] = (uint8_t)(color >> 8);
            pixel[2] = (uint8_t)(color >> 16);
            if (bytes == 4) pixel[3] = 0;
        }
    return 1;
}
