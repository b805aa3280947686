/* Stand-in for the part of user32.dll that reads windows the stand-in did not create, on
 * non-Windows machines: there the program's own windows (Avalonia's) are X11 windows, so their
 * rectangle (GetWindowRect) and pixels (PrintWindow) come from the X server through libX11,
 * loaded when first needed, on a connection of its own. Another process's window is found by its
 * title (FindWindowW), shown, raised and activated through the window manager, and pointer moves
 * and left-button presses reach the X server as real input through XTest (libXtst). */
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
typedef union {
    struct {
        int x, y, width, height, border_width, depth;
        void *visual;
        XID root;
        int class, bit_gravity, win_gravity, backing_store;
        unsigned long backing_planes, backing_pixel;
        int save_under;
        XID colormap;
        int map_installed, map_state;
    } window;                               /* the leading fields of Xlib's XWindowAttributes */
    char whole[512];
} XWindowAttributes;
typedef int (*XErrorHandler)(Display *, void *);
typedef struct {
    int type;
    unsigned long serial;
    int send_event;
    Display *display;
    XID window, message_type;
    int format;
    long data[5];
    long pad[12];                           /* to the size of Xlib's XEvent */
} XClientMessageEvent;

static struct {
    Display *(*XOpenDisplay)(const char *);
    XErrorHandler (*XSetErrorHandler)(XErrorHandler);
    int (*XGetWindowAttributes)(Display *, XID, XWindowAttributes *);
    int (*XTranslateCoordinates)(Display *, XID, XID, int, int, int *, int *, XID *);
    XImage *(*XGetImage)(Display *, XID, int, int, unsigned, unsigned, unsigned long, int);
    XID (*XDefaultRootWindow)(Display *);
    int (*XSync)(Display *, int);
    int (*XFree)(void *);
    XID (*XInternAtom)(Display *, const char *, int);
    int (*XGetWindowProperty)(Display *, XID, XID, long, long, int, XID, XID *, int *, unsigned long *, unsigned long *,
                              unsigned char **);
    int (*XQueryTree)(Display *, XID, XID *, XID *, XID **, unsigned *);
    int (*XMapRaised)(Display *, XID);
    int (*XSendEvent)(Display *, XID, int, long, XClientMessageEvent *);
    int (*XFlush)(Display *);
    int (*XTestFakeMotionEvent)(Display *, int, int, int, unsigned long);
    int (*XTestFakeButtonEvent)(Display *, unsigned, int, unsigned long);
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
                            "XGetImage", "XDefaultRootWindow", "XSync", "XFree", "XInternAtom", "XGetWindowProperty",
                            "XQueryTree", "XMapRaised", "XSendEvent", "XFlush" };
    void **slots = (void **)&x;
    for (size_t i = 0; i < sizeof names / sizeof *names; i++)
        if (!(slots[i] = dlsym(library, names[i]))) return 0;
    /* XTest is optional: without it pointer input stays with the stand-in's own cursor. */
    void *xtest = dlopen("libXtst.so.6", RTLD_NOW | RTLD_LOCAL);
    if (xtest) {
        x.XTestFakeMotionEvent = dlsym(xtest, "XTestFakeMotionEvent");
        x.XTestFakeButtonEvent = dlsym(xtest, "XTestFakeButtonEvent");
    }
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

/* Lock held, errors ignored. The first 32-bit value of a property, or -1 when it is missing. */
static long property_long(XID window, const char *name)
{
    XID type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    long value = -1;
    if (x.XGetWindowProperty(display, window, x.XInternAtom(display, name, 0), 0, 1, 0, 0 /* AnyPropertyType */, &type, &format,
                             &count, &after, &data) == 0 && data && format == 32 && count)
        value = *(long *)data;
    if (data) x.XFree(data);
    return value;
}

/* Lock held, errors ignored. A window at most three levels below the root (a window manager puts
 * each client in a frame) whose _NET_WM_NAME is the title. */
static XID find_titled(XID parent, const char *title, int depth)
{
    XID root, up, *children = NULL, found = 0;
    unsigned count = 0;
    if (!x.XQueryTree(display, parent, &root, &up, &children, &count)) return 0;
    for (unsigned i = 0; i < count && !found; i++) {
        XID type;
        int format;
        unsigned long length, after;
        unsigned char *name = NULL;
        if (x.XGetWindowProperty(display, children[i], x.XInternAtom(display, "_NET_WM_NAME", 0), 0, 1024, 0,
                                 x.XInternAtom(display, "UTF8_STRING", 0), &type, &format, &length, &after, &name) == 0
            && name && format == 8 && strlen((char *)name) == length && !strcmp((char *)name, title))
            found = children[i];
        if (name) x.XFree(name);
        if (!found && depth > 1) found = find_titled(children[i], title, depth - 1);
    }
    if (children) x.XFree(children);
    return found;
}

HWND x11_find_window(const WCHAR *title)
{
    char text[1024];
    utf16_to_utf8(title, text, sizeof text);
    pthread_mutex_lock(&x11_lock);
    XID found = 0;
    if (title && connect_x11()) {
        XErrorHandler previous = x.XSetErrorHandler(ignore_error);
        found = find_titled(x.XDefaultRootWindow(display), text, 3);
        x.XSync(display, 0);
        x.XSetErrorHandler(previous);
    }
    pthread_mutex_unlock(&x11_lock);
    return found;
}

/* IsIconic, IsWindowVisible, ShowWindow and SetForegroundWindow on an X window; -1 when hwnd is
 * none. Iconic is the window manager's WM_STATE IconicState (a minimised window is still visible,
 * as on Windows); showing maps and raises; activating asks the window manager. */
int x11_window_call(HWND hwnd, enum x11_call call)
{
    if (!hwnd || hwnd > 0x1FFFFFFF) return -1;
    pthread_mutex_lock(&x11_lock);
    int result = -1;
    XWindowAttributes attributes;
    if (connect_x11()) {
        XErrorHandler previous = x.XSetErrorHandler(ignore_error);
        if (x.XGetWindowAttributes(display, hwnd, &attributes)) {
            int iconic = property_long(hwnd, "WM_STATE") == 3;
            int visible = iconic || attributes.window.map_state != 0 /* IsUnmapped */;
            switch (call) {
            case X11_ICONIC: result = iconic; break;
            case X11_VISIBLE: result = visible; break;
            case X11_SHOW: result = visible; x.XMapRaised(display, hwnd); break;
            case X11_ACTIVATE: {
                XID root = x.XDefaultRootWindow(display);
                XClientMessageEvent event = { .type = 33 /* ClientMessage */, .send_event = 1, .display = display, .window = hwnd,
                                              .message_type = x.XInternAtom(display, "_NET_ACTIVE_WINDOW", 0), .format = 32,
                                              .data = { 1 /* from an application */, 0 /* CurrentTime */, 0 } };
                result = x.XSendEvent(display, root, 0, 0x180000 /* SubstructureRedirect | SubstructureNotify */, &event) != 0;
                break;
            }
            }
        }
        x.XSync(display, 0);
        x.XSetErrorHandler(previous);
    }
    pthread_mutex_unlock(&x11_lock);
    return result;
}

/* Real pointer input at the X server: a move to (x, y) on the root window, or a left-button press
 * (down) or release (up). Nothing happens without XTest or an X server. */
void x11_pointer(int pointer_x, int pointer_y, enum x11_pointer_event event)
{
    pthread_mutex_lock(&x11_lock);
    if (connect_x11() && x.XTestFakeMotionEvent && x.XTestFakeButtonEvent) {
        if (event == X11_MOVE) x.XTestFakeMotionEvent(display, -1 /* the current screen */, pointer_x, pointer_y, 0);
        else x.XTestFakeButtonEvent(display, 1, event == X11_LEFT_DOWN, 0);
        x.XFlush(display);
    }
    pthread_mutex_unlock(&x11_lock);
}
