/* Stand-in for the part of user32.dll that reads windows the stand-in did not create, on
 * non-Windows machines: there the program's own windows (Avalonia's) are X11 windows, so their
 * rectangle (GetWindowRect) and pixels (PrintWindow) come from the X server through libX11,
 * loaded when first needed, on a connection of its own. */
#include <dlfcn.h>
#include <string.h>
#include "user32.h"

typedef struct Display Display;
typedef unsigned long XID;
typedef struct {
    int width, height, xoffset, format;
    char *data;
    int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
} XImage;                                   /* the leading fields of Xlib's XImage */
typedef union { struct { int x, y, width, height; } window; char whole[512]; } XWindowAttributes;
typedef int (*XErrorHandler)(Display *, void *);

static struct {
    Display *(*XOpenDisplay)(const char *);
    XErrorHandler (*XSetErrorHandler)(XErrorHandler);
    int (*XGetWindowAttributes)(Display *, XID, XWindowAttributes *);
    int (*XTranslateCoordinates)(Display *, XID, XID, int, int, int *, int *, XID *);
    XImage *(*XGetImage)(Display *, XID, int, int, unsigned, unsigned, unsigned long, int);
    XID (*XDefaultRootWindow)(Display *);
    int (*XSync)(Display *, int);
    int (*XFree)(void *);
} x;
static Display *display;
static pthread_mutex_t x11_lock = PTHREAD_MUTEX_INITIALIZER;

static int ignore_error(Display *unused, void *event) { (void)unused; (void)event; return 0; }

/* Lock held. Opens the connection once; 0 when there is no libX11 or no X server. */
static int connect_x11(void)
{
    static int tried;
    if (tried) return display != NULL;
    tried = 1;
    void *library = dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL);
    if (!library) return 0;
    const char *names[] = { "XOpenDisplay", "XSetErrorHandler", "XGetWindowAttributes", "XTranslateCoordinates",
                            "XGetImage", "XDefaultRootWindow", "XSync", "XFree" };
    void **slots = (void **)&x;
    for (size_t i = 0; i < sizeof names / sizeof *names; i++)
        if (!(slots[i] = dlsym(library, names[i]))) return 0;
    display = x.XOpenDisplay(NULL);
    return display != NULL;
}

/* Lock held, errors ignored. The window's size and its top-left corner on the root window. */
static int geometry(XID window, RECT *rect)
{
    XWindowAttributes attributes;
    XID child;
    int left, top;
    if (!x.XGetWindowAttributes(display, window, &attributes)
        || !x.XTranslateCoordinates(display, window, x.XDefaultRootWindow(display), 0, 0, &left, &top, &child))
        return 0;
    *rect = (RECT){ left, top, left + attributes.window.width, top + attributes.window.height };
    return 1;
}

int x11_window_rect(HWND hwnd, RECT *rect)
{
    if (!hwnd || hwnd > 0x1FFFFFFF) return 0;
    pthread_mutex_lock(&x11_lock);
    int found = 0;
    if (connect_x11()) {
        XErrorHandler previous = x.XSetErrorHandler(ignore_error);
        found = geometry(hwnd, rect);
        x.XSync(display, 0);
        x.XSetErrorHandler(previous);
    }
    pthread_mutex_unlock(&x11_lock);
    return found;
}

/* Copies the window's pixels into a 32-bit DIB (the part that fits, from the top-left). */
int x11_window_capture(HWND hwnd, struct gdi_object *bitmap)
{
    if (!hwnd || hwnd > 0x1FFFFFFF || bitmap->bits_per_pixel != 32) return 0;
    pthread_mutex_lock(&x11_lock);
    int copied = 0;
    if (connect_x11()) {
        XErrorHandler previous = x.XSetErrorHandler(ignore_error);
        RECT rect;
        XImage *image = NULL;
        if (geometry(hwnd, &rect)) {
            int width = rect.right - rect.left < bitmap->width ? rect.right - rect.left : bitmap->width;
            int height = rect.bottom - rect.top < bitmap->height ? rect.bottom - rect.top : bitmap->height;
            if (width > 0 && height > 0) image = x.XGetImage(display, hwnd, 0, 0, (unsigned)width, (unsigned)height, ~0UL, 2 /* ZPixmap */);
        }
        x.XSync(display, 0);
        x.XSetErrorHandler(previous);
        if (image && image->bits_per_pixel == 32 && image->byte_order == 0 /* LSBFirst: B, G, R, X */) {
            for (int y = 0; y < image->height; y++) {
                int row = bitmap->bottom_up ? bitmap->height - 1 - y : y;
                memcpy(bitmap->bits + (size_t)row * (size_t)bitmap->stride, image->data + (size_t)y * (size_t)image->bytes_per_line,
                       (size_t)image->width * 4);
            }
            copied = 1;
        }
        if (image) {
            x.XFree(image->data);
            x.XFree(image);
        }
    }
    pthread_mutex_unlock(&x11_lock);
    return copied;
}
