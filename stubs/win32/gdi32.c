/* Stand-in for gdi32.dll on non-Windows machines: display DCs over the display set of user32.dll.so,
 * gamma ramps stored per display (identity until set; as on Windows without the GdiIcmGammaRange
 * registry value, which cannot be set here, a ramp straying more than half the range from identity,
 * such as an all-black one, is refused), device caps, memory DCs with DIB sections
 * in plain memory, and stock objects. Handles are pointers to struct gdi_object (win32.h). */
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "win32.h"
#include <pthread.h>

typedef struct {
    DWORD biSize;
    LONG biWidth, biHeight;
    WORD biPlanes, biBitCount;
    DWORD biCompression, biSizeImage;
    LONG biXPelsPerMeter, biYPelsPerMeter;
    DWORD biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

#define DEFAULT_BITMAP 21   /* the 1x1 bitmap a new memory DC starts with */

static struct gdi_object stock[22];
static pthread_once_t stock_once = PTHREAD_ONCE_INIT;
static pthread_mutex_t gamma_lock = PTHREAD_MUTEX_INITIALIZER;
static struct { char device[32]; WORD ramp[768]; } ramps[MAX_DISPLAYS];
static int ramp_count;

static void create_stock(void)
{
    static const uint32_t colors[] = { 0xFFFFFF, 0xC0C0C0, 0x808080, 0x404040, 0x000000 };
    for (int i = 0; i < 22; i++)
        stock[i] = (struct gdi_object){ .magic = i == 9 || i == 20 ? 0 : GDI_MAGIC, .kind = GDI_STOCK, .stock_index = i,
                                        .color = i < 5 ? colors[i] : 0xFFFFFF };
}

static struct gdi_object *new_object(enum gdi_kind kind)
{
    struct gdi_object *object = calloc(1, sizeof *object);
    object->magic = GDI_MAGIC;
    object->kind = kind;
    return object;
}

/* The display a DC draws on: its own, or the primary one. */
static int display_of(HDC hdc, struct display *display)
{
    struct gdi_object *dc = gdi_object_from(hdc, GDI_DISPLAY_DC);
    if (!dc && !gdi_object_from(hdc, GDI_WINDOW_DC) && !gdi_object_from(hdc, GDI_MEMORY_DC)) return 0;
    return stand_in_find_display(dc ? dc->device : NULL, display);
}

WINAPI HDC CreateDCW(const WCHAR *driver, const WCHAR *device, const WCHAR *port, const void *mode)
{
    (void)port; (void)mode;
    char name[64] = "", driver_name[64] = "";
    struct display display;
    utf16_to_utf8(device, name, sizeof name);
    utf16_to_utf8(driver, driver_name, sizeof driver_name);
    if (*name ? !stand_in_find_display(name, &display) || !display.active || display.clone : strcasecmp(driver_name, "DISPLAY")) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    struct gdi_object *dc = new_object(GDI_DISPLAY_DC);
    strcpy(dc->device, *name ? display.device : "");
    return (HDC)dc;
}

WINAPI HDC CreateCompatibleDC(HDC hdc)
{
    (void)hdc;
    pthread_once(&stock_once, create_stock);
    struct gdi_object *dc = new_object(GDI_MEMORY_DC);
    dc->bitmap = &stock[DEFAULT_BITMAP];
    return (HDC)dc;
}

WINAPI BOOL DeleteDC(HDC hdc)
{
    struct gdi_object *dc = gdi_object_from(hdc, GDI_MEMORY_DC);
    if (!dc) dc = gdi_object_from(hdc, GDI_DISPLAY_DC);
    if (!dc) { set_last_error(ERROR_INVALID_HANDLE); return 0; }
    if (dc->bitmap) dc->bitmap->selected = 0;
    dc->magic = 0;
    free(dc);
    return 1;
}

WINAPI HGDIOBJ GetStockObject(int index)
{
    pthread_once(&stock_once, create_stock);
    return index >= 0 && index <= 19 && stock[index].magic ? (HGDIOBJ)&stock[index] : 0;
}

WINAPI uintptr_t CreateDIBSection(HDC hdc, const BITMAPINFOHEADER *info, UINT usage, void **bits, HANDLE section, DWORD offset)
{
    (void)hdc; (void)offset;
    if (bits) *bits = NULL;
    if (!info || info->biSize < sizeof *info || info->biWidth <= 0 || !info->biHeight || info->biPlanes != 1 || usage > 1 || section
        || (info->biBitCount != 24 && info->biBitCount != 32) || (info->biCompression != 0 && !(info->biCompression == 3 && info->biBitCount == 32))) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    struct gdi_object *bitmap = new_object(GDI_BITMAP);
    bitmap->width = info->biWidth;
    bitmap->height = info->biHeight < 0 ? -info->biHeight : info->biHeight;
    bitmap->bottom_up = info->biHeight > 0;
    bitmap->bits_per_pixel = info->biBitCount;
    bitmap->stride = (bitmap->width * bitmap->bits_per_pixel + 31) / 32 * 4;
    bitmap->bits = calloc((size_t)bitmap->stride, (size_t)bitmap->height);
    if (!bitmap->bits) {
        free(bitmap);
        set_last_error(ERROR_NOT_ENOUGH_MEMORY);
        return 0;
    }
    if (bits) *bits = bitmap->bits;
    return (uintptr_t)bitmap;
}

WINAPI HGDIOBJ SelectObject(HDC hdc, HGDIOBJ handle)
{
    pthread_once(&stock_once, create_stock);
    struct gdi_object *dc = gdi_object_from(hdc, GDI_MEMORY_DC);
    if (!dc && !(dc = gdi_object_from(hdc, GDI_DISPLAY_DC))) dc = gdi_object_from(hdc, GDI_WINDOW_DC);
    struct gdi_object *object = gdi_object_from(handle, GDI_BITMAP), *stock_object = gdi_object_from(handle, GDI_STOCK);
    if (!dc || (!object && !stock_object)) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    struct gdi_object *previous;
    if (object || stock_object->stock_index == DEFAULT_BITMAP) {
        if (dc->kind != GDI_MEMORY_DC || (object && object->selected && dc->bitmap != object)) return 0;
        previous = dc->bitmap;
        previous->selected = 0;
        dc->bitmap = object ? object : stock_object;
        dc->bitmap->selected = object != NULL;
    } else {
        previous = dc->brush ? dc->brush : &stock[0];
        dc->brush = stock_object;
    }
    return (HGDIOBJ)previous;
}

WINAPI BOOL DeleteObject(HGDIOBJ handle)
{
    struct gdi_object *bitmap = gdi_object_from(handle, GDI_BITMAP);
    if (gdi_object_from(handle, GDI_STOCK)) return 1;
    if (!bitmap || bitmap->selected) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    free(bitmap->bits);
    bitmap->magic = 0;
    free(bitmap);
    return 1;
}

WINAPI int GetDeviceCaps(HDC hdc, int index)
{
    struct display display;
    if (!display_of(hdc, &display)) return 0;
    switch (index) {
    case 2: return 1;                                    /* TECHNOLOGY: DT_RASDISPLAY */
    case 4: return display.current.width * 254 / 960;    /* HORZSIZE in mm at 96 DPI */
    case 6: return display.current.height * 254 / 960;   /* VERTSIZE */
    case 8: case 118: return display.current.width;      /* HORZRES, DESKTOPHORZRES */
    case 10: case 117: return display.current.height;    /* VERTRES, DESKTOPVERTRES */
    case 12: return 32;                                  /* BITSPIXEL */
    case 14: return 1;                                   /* PLANES */
    case 24: return -1;                                  /* NUMCOLORS */
    case 38: return 0x7E99;                              /* RASTERCAPS */
    case 88: case 90: return 96;                         /* LOGPIXELSX, LOGPIXELSY */
    case 108: return 24;                                 /* COLORRES */
    case 116: return display.current.hz;                 /* VREFRESH */
    case 121: return 2;                                  /* COLORMGMTCAPS: CM_GAMMA_RAMP */
    }
    return 0;
}

/* Lock held: the stored ramp of a display, created as the identity ramp. */
static WORD *ramp_of(const char *device)
{
    for (int i = 0; i < ramp_count; i++)
        if (!strcasecmp(ramps[i].device, device)) return ramps[i].ramp;
    if (ramp_count == MAX_DISPLAYS) return NULL;
    strcpy(ramps[ramp_count].device, device);
    for (int i = 0; i < 768; i++) ramps[ramp_count].ramp[i] = (WORD)(i % 256 * 257);
    return ramps[ramp_count++].ramp;
}

static BOOL gamma_ramp(HDC hdc, WORD *ramp, int set)
{
    struct display display;
    if (!ramp || gdi_object_from(hdc, GDI_MEMORY_DC) || !display_of(hdc, &display)) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    for (int i = 0; set && i < 768; i++)
        if (abs((int)ramp[i] - i % 256 * 257) > 32768) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    pthread_mutex_lock(&gamma_lock);
    WORD *stored = ramp_of(display.device);
    if (stored) memcpy(set ? stored : ramp, set ? ramp : stored, 768 * sizeof(WORD));
    pthread_mutex_unlock(&gamma_lock);
    return stored != NULL;
}

WINAPI BOOL GetDeviceGammaRamp(HDC hdc, WORD *ramp) { return gamma_ramp(hdc, ramp, 0); }
WINAPI BOOL SetDeviceGammaRamp(HDC hdc, WORD *ramp) { return gamma_ramp(hdc, ramp, 1); }
