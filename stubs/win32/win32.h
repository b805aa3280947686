/* Stand-in for the Windows headers on non-Windows machines: the types, 64-bit struct layouts and
 * constants the Win32 stand-in libraries need, taken from the mingw-w64 headers (wingdi.h,
 * winuser.h, setupapi.h), plus what those libraries share with each other. */
#ifndef SELRIVIO_WIN32_H
#define SELRIVIO_WIN32_H

#include <errno.h>
#include <stddef.h>
#include <stdint.h>

#define WINAPI __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef uint32_t UINT32;
typedef uint16_t WORD;
typedef uint16_t WCHAR;
typedef uint16_t ATOM;
typedef uint64_t WPARAM;
typedef int64_t LPARAM;
typedef int64_t LRESULT;
typedef int64_t LONG_PTR;
typedef uintptr_t HANDLE;
typedef uintptr_t HWND;
typedef uintptr_t HMONITOR;
typedef uintptr_t HDC;
typedef uintptr_t HGDIOBJ;
typedef uintptr_t HINSTANCE;

typedef struct { LONG x, y; } POINT;
typedef struct { LONG left, top, right, bottom; } RECT;
typedef struct { DWORD LowPart; LONG HighPart; } LUID;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef LRESULT (*WNDPROC)(HWND, UINT, WPARAM, LPARAM);

typedef struct {
    HWND hwnd;
    UINT message;
    WPARAM wParam;
    LPARAM lParam;
    DWORD time;
    POINT pt;
} MSG;

typedef struct {
    UINT cbSize, style;
    WNDPROC lpfnWndProc;
    int cbClsExtra, cbWndExtra;
    HINSTANCE hInstance;
    HANDLE hIcon, hCursor, hbrBackground;
    const WCHAR *lpszMenuName, *lpszClassName;
    HANDLE hIconSm;
} WNDCLASSEXW;

typedef struct {
    void *lpCreateParams;
    HINSTANCE hInstance;
    HANDLE hMenu;
    HWND hwndParent;
    int cy, cx, y, x;
    LONG style;
    const WCHAR *lpszName, *lpszClass;
    DWORD dwExStyle;
} CREATESTRUCTW;

typedef struct {
    DWORD cbSize, flags;
    HWND hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
    RECT rcCaret;
} GUITHREADINFO;

typedef struct {
    DWORD cbSize;
    RECT rcMonitor, rcWork;
    DWORD dwFlags;
    WCHAR szDevice[32];
} MONITORINFOEXW;

typedef struct {
    DWORD cb;
    WCHAR DeviceName[32];
    WCHAR DeviceString[128];
    DWORD StateFlags;
    WCHAR DeviceID[128];
    WCHAR DeviceKey[128];
} DISPLAY_DEVICEW;

typedef struct {
    WCHAR dmDeviceName[32];
    WORD dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    POINT dmPosition;
    DWORD dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    WORD dmLogPixels;
    DWORD dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    DWORD dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
    DWORD dmPanningWidth, dmPanningHeight;
} DEVMODEW;
_Static_assert(sizeof(DEVMODEW) == 220, "DEVMODEW layout");

/* ---- CCD (wingdi.h) ---- */
typedef struct { uint32_t Numerator, Denominator; } DISPLAYCONFIG_RATIONAL;
typedef struct {
    LUID adapterId;
    uint32_t id, modeInfoIdx, statusFlags;
} DISPLAYCONFIG_PATH_SOURCE_INFO;
typedef struct {
    LUID adapterId;
    uint32_t id, modeInfoIdx, outputTechnology, rotation, scaling;
    DISPLAYCONFIG_RATIONAL refreshRate;
    uint32_t scanLineOrdering;
    BOOL targetAvailable;
    uint32_t statusFlags;
} DISPLAYCONFIG_PATH_TARGET_INFO;
typedef struct {
    DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
    DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
    uint32_t flags;
} DISPLAYCONFIG_PATH_INFO;
_Static_assert(sizeof(DISPLAYCONFIG_PATH_INFO) == 72, "DISPLAYCONFIG_PATH_INFO layout");
typedef struct {
    uint64_t pixelRate;
    DISPLAYCONFIG_RATIONAL hSyncFreq, vSyncFreq;
    uint32_t activeWidth, activeHeight, totalWidth, totalHeight;
    uint32_t videoStandard, scanLineOrdering;
} DISPLAYCONFIG_VIDEO_SIGNAL_INFO;
typedef struct {
    uint32_t infoType, id;
    LUID adapterId;
    union {
        DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetMode;
        struct { uint32_t width, height, pixelFormat; POINT position; } sourceMode;
    };
} DISPLAYCONFIG_MODE_INFO;
_Static_assert(sizeof(DISPLAYCONFIG_MODE_INFO) == 64, "DISPLAYCONFIG_MODE_INFO layout");
typedef struct {
    uint32_t type, size;
    LUID adapterId;
    uint32_t id;
} DISPLAYCONFIG_DEVICE_INFO_HEADER;
typedef struct {
    DISPLAYCONFIG_DEVICE_INFO_HEADER header;
    WCHAR viewGdiDeviceName[32];
} DISPLAYCONFIG_SOURCE_DEVICE_NAME;
typedef struct {
    DISPLAYCONFIG_DEVICE_INFO_HEADER header;
    uint32_t flags, outputTechnology;
    uint16_t edidManufactureId, edidProductCodeId;
    uint32_t connectorInstance;
    WCHAR monitorFriendlyDeviceName[64];
    WCHAR monitorDevicePath[128];
} DISPLAYCONFIG_TARGET_DEVICE_NAME;
_Static_assert(sizeof(DISPLAYCONFIG_TARGET_DEVICE_NAME) == 420, "DISPLAYCONFIG_TARGET_DEVICE_NAME layout");
typedef struct {
    DISPLAYCONFIG_DEVICE_INFO_HEADER header;
    WCHAR adapterDevicePath[128];
} DISPLAYCONFIG_ADAPTER_NAME;

/* ---- error codes ---- */
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_FLAGS 1004
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_CANNOT_FIND_WND_CLASS 1407
#define ERROR_WINDOW_OF_OTHER_THREAD 1408
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_CLASS_ALREADY_EXISTS 1410
#define ERROR_HOTKEY_NOT_REGISTERED 1419
#define ERROR_INVALID_THREAD_ID 1444
#define ERROR_INVALID_MONITOR_HANDLE 1461
#define ERROR_BAD_CONFIGURATION 1610

/* .NET reads errno after a [DllImport(SetLastError = true)] call on Unix, so the last error lives there. */
static inline void set_last_error(uint32_t code) { errno = (int)code; }

/* ---- shared between the libraries: displays (user32.dll.so exports these) ---- */
#define MAX_DISPLAYS 16
#define MAX_MODES 32

struct display_mode { int width, height, hz; };

struct display {
    char device[32];        /* GDI name, e.g. \\.\DISPLAY1 */
    char name[64];          /* EDID friendly name */
    char edid[8];           /* PNP manufacturer id + product code, e.g. BOE0A1B */
    char adapter[128];      /* adapter hardware id, e.g. PCI\VEN_8086&DEV_9A49 or Root\MttVDD */
    int builtin, primary, active, clone;
    int x, y;
    struct display_mode current;
    struct display_mode modes[MAX_MODES];
    int mode_count;
};

/* A copy of the display named device (UTF-8; NULL or "" = the primary one). Returns 0 when there is none. */
WINAPI int stand_in_find_display(const char *device, struct display *out);
/* Copies of every connected display; returns the count. */
WINAPI int stand_in_list_displays(struct display out[MAX_DISPLAYS]);

/* ---- shared GDI objects: handles are pointers to these ---- */
#define GDI_MAGIC 0x47444931u
enum gdi_kind { GDI_DISPLAY_DC, GDI_WINDOW_DC, GDI_MEMORY_DC, GDI_BITMAP, GDI_STOCK };

struct gdi_object {
    uint32_t magic;
    enum gdi_kind kind;
    char device[32];        /* display DCs: the display ("" = whole screen) */
    HWND hwnd;              /* window DCs */
    struct gdi_object *bitmap, *brush;  /* memory DCs: selected objects */
    int width, height, bits_per_pixel, stride, bottom_up, selected;  /* bitmaps */
    uint8_t *bits;
    int stock_index;        /* stock objects */
    uint32_t color;         /* stock brushes: 0x00RRGGBB */
};

static inline struct gdi_object *gdi_object_from(uintptr_t handle, enum gdi_kind kind)
{
    struct gdi_object *object = (struct gdi_object *)handle;
    return handle >= 0x10000 && object->magic == GDI_MAGIC && object->kind == kind ? object : NULL;
}

/* UTF-16 <-> UTF-8 (BMP only is enough for device and window names). */
static inline void utf16_to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        WCHAR c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    if (size) out[n] = 0;
}

static inline void utf8_to_utf16(const char *in, WCHAR *out, size_t count)
{
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)in;
    while (s && *s && n + 1 < count) {
        if (*s < 0x80) out[n++] = *s++;
        else if ((*s & 0xE0) == 0xC0 && s[1]) { out[n++] = (WCHAR)((s[0] & 0x1F) << 6 | (s[1] & 0x3F)); s += 2; }
        else if ((*s & 0xF0) == 0xE0 && s[1] && s[2]) { out[n++] = (WCHAR)((s[0] & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F)); s += 3; }
        else s++;
    }
    if (count) out[n] = 0;
}

#endif
