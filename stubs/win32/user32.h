/* Stand-in for user32.dll on non-Windows machines: what the files of user32.dll.so share. */
#ifndef SELRIVIO_USER32_H
#define SELRIVIO_USER32_H

#include <pthread.h>
#include <sys/types.h>
#include "win32.h"

#define WM_DESTROY 0x0002
#define WM_CLOSE 0x0010
#define WM_QUIT 0x0012
#define WM_DISPLAYCHANGE 0x007E
#define WM_NCCREATE 0x0081
#define WM_NCDESTROY 0x0082
#define WM_CREATE 0x0001
#define WM_HOTKEY 0x0312

/* One lock guards all state of user32.dll.so; no callback into the caller runs while it is held. */
extern pthread_mutex_t user32_lock;

struct display_set { int count; struct display items[MAX_DISPLAYS]; };
extern struct display_set displays;

/* displays.c (lock held) */
void displays_refresh(void);
void displays_commit(void);
struct display *display_by_device(const char *device);
struct display *display_by_device_w(const WCHAR *device);
struct display *display_primary(void);
int display_number(const struct display *display);
int display_find_mode(const struct display *display, int width, int height, int hz);
void display_rect(const struct display *display, RECT *rect);
/* An active display with a desktop of its own (clones share the primary's). */
static inline int display_on_desktop(const struct display *display) { return display->active && !display->clone; }

#define MAX_WINDOWS 256
struct window {
    HWND hwnd, parent;
    WNDPROC proc;
    WCHAR class_name[256], title[256];
    pid_t thread;
    LONG_PTR style, ex_style, user_data, id;
    HINSTANCE instance;
    HANDLE background;
    RECT rect;
    int visible, iconic, message_only;
    DWORD affinity;
};
extern struct window windows[MAX_WINDOWS];

/* windows.c (lock held, except call_window, which calls the window procedure outside it) */
pid_t current_thread(void);
struct window *find_window(HWND hwnd);
LRESULT call_window(HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam);
POINT cursor_position(void);
void windows_display_changed(void);
/* Rectangle and background colour (0x00RRGGBB) of a window this library created; 0 if it is none. */
int window_info(HWND hwnd, RECT *rect, uint32_t *background);
void cursor_keep_on_screen(void);

/* messages.c (lock held, except watcher_start) */
struct queue *own_queue(void);
int post_to_window(struct window *window, UINT message, WPARAM wParam, LPARAM lParam);
void messages_forget_window(HWND hwnd);
void watcher_start(void);

/* displayconfig.c (lock held) */
LUID display_adapter_luid(const struct display *display);
uint32_t display_source_id(const struct display *display);
uint32_t display_target_id(const struct display *display);
void display_monitor_path(const struct display *display, char *out, size_t size);

/* x11.c (no lock needed) */
int x11_window_rect(HWND hwnd, RECT *rect);
int x11_window_capture(HWND hwnd, struct gdi_object *bitmap);
HWND x11_find_window(const WCHAR *title);
enum x11_call { X11_ICONIC, X11_VISIBLE, X11_SHOW, X11_ACTIVATE };
int x11_window_call(HWND hwnd, enum x11_call call);
enum x11_pointer_event { X11_MOVE, X11_LEFT_DOWN, X11_LEFT_UP };
void x11_pointer(int x, int y, enum x11_pointer_event event);

#endif
