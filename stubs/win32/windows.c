/* Stand-in for the window and cursor part of user32.dll on non-Windows machines. Windows are
 * entries in a table (no pixels) whose stored window procedure gets the messages that
 * messages.c delivers. WM_DISPLAYCHANGE goes to every top-level window (as on Windows,
 * message-only windows get no broadcast). A display change also lifts the cursor clip. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>
#include "user32.h"

#define MAX_CLASSES 64
#define HWND_MESSAGE ((HWND)-3)
#define WS_VISIBLE 0x10000000
#define WS_MINIMIZE 0x20000000

struct window_class { WCHAR name[256]; ATOM atom; WNDPROC proc; HINSTANCE instance; HANDLE background; };

static struct window_class classes[MAX_CLASSES];
static int class_count;
struct window windows[MAX_WINDOWS];
static uintptr_t last_hwnd = 0x7E000000;
static POINT cursor;
static int cursor_placed, clipped;
static RECT clip;
static HWND foreground;

pid_t current_thread(void) { return (pid_t)syscall(SYS_gettid); }

static int same_text(const WCHAR *a, const WCHAR *b)
{
    for (; *a && *b; a++, b++)
        if ((*a < 128 ? tolower(*a) : *a) != (*b < 128 ? tolower(*b) : *b)) return 0;
    return *a == *b;
}

static void copy_text(WCHAR *out, const WCHAR *in, size_t count)
{
    size_t n = 0;
    for (; in && in[n] && n + 1 < count; n++) out[n] = in[n];
    out[n] = 0;
}

struct window *find_window(HWND hwnd)
{
    for (int i = 0; hwnd && i < MAX_WINDOWS; i++)
        if (windows[i].hwnd == hwnd) return &windows[i];
    return NULL;
}

/* ---- classes and windows ---- */

WINAPI LRESULT DefWindowProcW(HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam);
WINAPI BOOL DestroyWindow(HWND hwnd);

/* Calls the window procedure outside the lock; 0 when the window is gone. */
LRESULT call_window(HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    pthread_mutex_lock(&user32_lock);
    struct window *window = find_window(hwnd);
    WNDPROC proc = window ? window->proc : NULL;
    pthread_mutex_unlock(&user32_lock);
    return proc ? proc(hwnd, message, wParam, lParam) : 0;
}

WINAPI ATOM RegisterClassExW(const WNDCLASSEXW *wc)
{
    if (!wc || wc->cbSize != sizeof *wc || !wc->lpfnWndProc || !wc->lpszClassName) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    pthread_mutex_lock(&user32_lock);
    DWORD error = class_count == MAX_CLASSES ? ERROR_NOT_ENOUGH_MEMORY : 0;
    for (int i = 0; i < class_count && !error; i++)
        if (same_text(classes[i].name, wc->lpszClassName) && classes[i].instance == wc->hInstance) error = ERROR_CLASS_ALREADY_EXISTS;
    ATOM atom = 0;
    if (!error) {
        struct window_class *entry = &classes[class_count];
        copy_text(entry->name, wc->lpszClassName, 256);
        entry->atom = atom = (ATOM)(0xC000 + class_count++);
        entry->proc = wc->lpfnWndProc;
        entry->instance = wc->hInstance;
        entry->background = wc->hbrBackground;
    }
    pthread_mutex_unlock(&user32_lock);
    if (error) set_last_error(error);
    return atom;
}

WINAPI HWND CreateWindowExW(DWORD ex_style, const WCHAR *class_name, const WCHAR *title, DWORD style, int x, int y,
                            int width, int height, HWND parent, HANDLE menu, HINSTANCE instance, void *param)
{
    static const WCHAR system_classes[][8] = { u"STATIC", u"BUTTON", u"EDIT", u"Message" };
    pthread_mutex_lock(&user32_lock);
    struct window_class *found = NULL, system_class = { .proc = DefWindowProcW };
    for (int i = 0; i < class_count && !found; i++)
        if ((uintptr_t)class_name < 0x10000 ? classes[i].atom == (uintptr_t)class_name : same_text(classes[i].name, class_name))
            found = &classes[i];
    for (size_t i = 0; i < 4 && !found && (uintptr_t)class_name >= 0x10000; i++)
        if (same_text(system_classes[i], class_name)) { found = &system_class; copy_text(system_class.name, class_name, 256); }
    struct window *window = NULL;
    for (int i = 0; i < MAX_WINDOWS && !window; i++)
        if (!windows[i].hwnd) window = &windows[i];
    DWORD error = !found ? ERROR_CANNOT_FIND_WND_CLASS
        : parent && parent != HWND_MESSAGE && !find_window(parent) ? ERROR_INVALID_WINDOW_HANDLE
        : !window ? ERROR_NOT_ENOUGH_MEMORY : 0;
    if (error) {
        pthread_mutex_unlock(&user32_lock);
        set_last_error(error);
        return 0;
    }
    if (x == (int)0x80000000) x = y = 0;
    if (width == (int)0x80000000) { width = 640; height = 480; }
    memset(window, 0, sizeof *window);
    window->hwnd = last_hwnd += 8;
    window->parent = parent == HWND_MESSAGE ? 0 : parent;
    window->message_only = parent == HWND_MESSAGE;
    window->proc = found->proc;
    copy_text(window->class_name, found->name, 256);
    copy_text(window->title, title, 256);
    window->thread = current_thread();
    window->style = (LONG_PTR)(style & ~WS_VISIBLE);
    window->ex_style = (LONG_PTR)ex_style;
    window->id = (LONG_PTR)menu;
    window->instance = instance;
    window->background = found->background;
    window->rect = (RECT){ x, y, x + width, y + height };
    HWND hwnd = window->hwnd;
    own_queue();
    pthread_mutex_unlock(&user32_lock);
    watcher_start();

    CREATESTRUCTW create = { param, instance, menu, parent, height, width, y, x, (LONG)style, title, class_name, ex_style };
    if (!call_window(hwnd, WM_NCCREATE, 0, (LPARAM)&create) || call_window(hwnd, WM_CREATE, 0, (LPARAM)&create) == -1) {
        DestroyWindow(hwnd);
        return 0;
    }
    pthread_mutex_lock(&user32_lock);
    window = find_window(hwnd);
    if (window && (style & WS_VISIBLE) && !window->message_only) window->visible = 1;
    pthread_mutex_unlock(&user32_lock);
    return window ? hwnd : 0;
}

WINAPI BOOL DestroyWindow(HWND hwnd)
{
    pthread_mutex_lock(&user32_lock);
    struct window *window = find_window(hwnd);
    DWORD error = !window ? ERROR_INVALID_WINDOW_HANDLE : window->thread != current_thread() ? ERROR_ACCESS_DENIED : 0;
    HWND children[MAX_WINDOWS];
    int child_count = 0;
    for (int i = 0; i < MAX_WINDOWS && !error; i++)
        if (windows[i].hwnd && windows[i].parent == hwnd) children[child_count++] = windows[i].hwnd;
    pthread_mutex_unlock(&user32_lock);
    if (error) { set_last_error(error); return 0; }
    for (int i = 0; i < child_count; i++) DestroyWindow(children[i]);
    call_window(hwnd, WM_DESTROY, 0, 0);
    call_window(hwnd, WM_NCDESTROY, 0, 0);
    pthread_mutex_lock(&user32_lock);
    window = find_window(hwnd);
    if (window) memset(window, 0, sizeof *window);
    messages_forget_window(hwnd);
    if (foreground == hwnd) foreground = 0;
    pthread_mutex_unlock(&user32_lock);
    return 1;
}

WINAPI LRESULT DefWindowProcW(HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    (void)wParam; (void)lParam;
    if (message == WM_NCCREATE) return 1;
    if (message == WM_CLOSE) DestroyWindow(hwnd);
    return 0;
}
WINAPI LRESULT DefWindowProcA(HWND, UINT, WPARAM, LPARAM) __attribute__((alias("DefWindowProcW")));

/* Called by displays.c (lock held) whenever the display set changed. */
void windows_display_changed(void)
{
    struct display *primary = display_primary();
    LPARAM size = primary ? (LPARAM)(primary->current.width | primary->current.height << 16) : 0;
    for (int i = 0; i < MAX_WINDOWS; i++)
        if (windows[i].hwnd && !windows[i].parent && !windows[i].message_only) post_to_window(&windows[i], WM_DISPLAYCHANGE, 32, size);
    clipped = 0;
    cursor_keep_on_screen();
}

/* ---- window state ---- */

int window_info(HWND hwnd, RECT *rect, uint32_t *background)
{
    struct window *window = find_window(hwnd);
    if (!window) return 0;
    if (rect) *rect = window->rect;
    if (background) {
        struct gdi_object *brush = gdi_object_from(window->background, GDI_STOCK);
        *background = brush ? brush->color : 0xFFFFFF;
    }
    return 1;
}

#define WINDOW_CALL(type, failure, ...) \
    pthread_mutex_lock(&user32_lock); \
    struct window *window = find_window(hwnd); \
    type result = failure; \
    if (window) { __VA_ARGS__ } \
    pthread_mutex_unlock(&user32_lock); \
    if (!window) set_last_error(ERROR_INVALID_WINDOW_HANDLE); \
    return result;

WINAPI BOOL ShowWindow(HWND hwnd, int command)
{
    int shown = command ? x11_window_call(hwnd, X11_SHOW) : -1;
    if (shown >= 0) return shown;
    WINDOW_CALL(BOOL, 0, {
        result = window->visible;
        window->visible = command != 0 && !window->message_only;
        window->iconic = command == 2 || command == 6 || command == 7 || command == 11 ? 1 : command == 1 || command == 3 || command == 9 ? 0 : window->iconic;
    })
}

WINAPI BOOL IsWindowVisible(HWND hwnd)
{
    int visible = x11_window_call(hwnd, X11_VISIBLE);
    if (visible >= 0) return visible;
    WINDOW_CALL(BOOL, 0, { result = window->visible; })
}

WINAPI BOOL IsIconic(HWND hwnd)
{
    int iconic = x11_window_call(hwnd, X11_ICONIC);
    if (iconic >= 0) return iconic;
    WINDOW_CALL(BOOL, 0, { result = window->iconic; })
}

WINAPI BOOL SetForegroundWindow(HWND hwnd)
{
    int activated = x11_window_call(hwnd, X11_ACTIVATE);
    if (activated >= 0) return activated;
    WINDOW_CALL(BOOL, 0, { foreground = hwnd; result = 1; })
}
WINAPI BOOL SetWindowDisplayAffinity(HWND hwnd, DWORD affinity) { WINDOW_CALL(BOOL, 0, { window->affinity = affinity; result = 1; }) }

WINAPI DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *process)
{
    WINDOW_CALL(DWORD, 0, {
        result = (DWORD)window->thread;
        if (process) *process = (DWORD)getpid();
    })
}

WINAPI BOOL SetWindowPos(HWND hwnd, HWND insert_after, int x, int y, int width, int height, UINT flags)
{
    (void)insert_after;
    WINDOW_CALL(BOOL, 0, {
        RECT *rect = &window->rect;
        result = 1;
        if (!(flags & 1)) { rect->right = rect->left + width; rect->bottom = rect->top + height; }
        if (!(flags & 2)) { int w = rect->right - rect->left, h = rect->bottom - rect->top; *rect = (RECT){ x, y, x + w, y + h }; }
        if (flags & 0x40) window->visible = !window->message_only;
        if (flags & 0x80) window->visible = 0;
    })
}

WINAPI BOOL MoveWindow(HWND hwnd, int x, int y, int width, int height, BOOL repaint)
{
    (void)repaint;
    return SetWindowPos(hwnd, 0, x, y, width, height, 4);
}

WINAPI LONG_PTR GetWindowLongPtrW(HWND hwnd, int index)
{
    WINDOW_CALL(LONG_PTR, 0, {
        switch (index) {
        case -4: result = (LONG_PTR)window->proc; break;
        case -6: result = (LONG_PTR)window->instance; break;
        case -8: result = (LONG_PTR)window->parent; break;
        case -12: result = window->id; break;
        case -16: result = window->style | (window->visible ? WS_VISIBLE : 0) | (window->iconic ? WS_MINIMIZE : 0); break;
        case -20: result = window->ex_style; break;
        case -21: result = window->user_data; break;
        default: set_last_error(ERROR_INVALID_PARAMETER);
        }
    })
}

WINAPI LONG_PTR SetWindowLongPtrW(HWND hwnd, int index, LONG_PTR value)
{
    WINDOW_CALL(LONG_PTR, 0, {
        LONG_PTR *field = index == -12 ? &window->id : index == -16 ? &window->style : index == -20 ? &window->ex_style
            : index == -21 ? &window->user_data : index == -4 ? (LONG_PTR *)&window->proc : NULL;
        if (field) { result = *field; *field = value; }
        else set_last_error(ERROR_INVALID_PARAMETER);
    })
}
WINAPI LONG_PTR GetWindowLongPtrA(HWND, int) __attribute__((alias("GetWindowLongPtrW")));
WINAPI LONG_PTR SetWindowLongPtrA(HWND, int, LONG_PTR) __attribute__((alias("SetWindowLongPtrW")));

WINAPI BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    pthread_mutex_lock(&user32_lock);
    int found = window_info(hwnd, rect, NULL);
    pthread_mutex_unlock(&user32_lock);
    if (found || x11_window_rect(hwnd, rect)) return 1;
    set_last_error(ERROR_INVALID_WINDOW_HANDLE);
    return 0;
}

WINAPI HWND FindWindowW(const WCHAR *class_name, const WCHAR *title)
{
    HWND found = 0;
    pthread_mutex_lock(&user32_lock);
    for (int i = 0; i < MAX_WINDOWS && !found; i++)
        if (windows[i].hwnd && !windows[i].message_only && (!class_name || same_text(windows[i].class_name, class_name))
            && (!title || same_text(windows[i].title, title)))
            found = windows[i].hwnd;
    pthread_mutex_unlock(&user32_lock);
    /* Another process's window (or this one's Avalonia window) is an X window. */
    return found || !title ? found : x11_find_window(title);
}

typedef BOOL (*WNDENUMPROC)(HWND, LPARAM);

WINAPI BOOL EnumWindows(WNDENUMPROC callback, LPARAM lParam)
{
    HWND list[MAX_WINDOWS];
    int count = 0;
    pthread_mutex_lock(&user32_lock);
    for (int i = 0; i < MAX_WINDOWS; i++)
        if (windows[i].hwnd && !windows[i].parent && !windows[i].message_only) list[count++] = windows[i].hwnd;
    pthread_mutex_unlock(&user32_lock);
    for (int i = 0; i < count; i++)
        if (!callback(list[i], lParam)) return 0;
    return 1;
}

WINAPI BOOL GetGUIThreadInfo(DWORD thread, GUITHREADINFO *info)
{
    if (!info || info->cbSize != sizeof *info) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    pthread_mutex_lock(&user32_lock);
    struct window *window = find_window(foreground);
    memset((char *)info + sizeof info->cbSize, 0, sizeof *info - sizeof info->cbSize);
    if (window && (!thread || (pid_t)thread == window->thread)) info->hwndActive = info->hwndFocus = foreground;
    pthread_mutex_unlock(&user32_lock);
    return 1;
}

/* ---- cursor ---- */

POINT cursor_position(void) { return cursor; }

static void clamp(const RECT *rect, LONG *x, LONG *y)
{
    if (*x < rect->left) *x = rect->left;
    if (*x >= rect->right) *x = rect->right - 1;
    if (*y < rect->top) *y = rect->top;
    if (*y >= rect->bottom) *y = rect->bottom - 1;
}

/* Lock held: the cursor stays inside the clip rectangle and on a display (the nearest one). */
void cursor_keep_on_screen(void)
{
    displays_refresh();
    struct display *primary = display_primary();
    if (!cursor_placed && primary) {
        cursor = (POINT){ primary->x + primary->current.width / 2, primary->y + primary->current.height / 2 };
        cursor_placed = 1;
    }
    if (clipped) clamp(&clip, &cursor.x, &cursor.y);
    POINT nearest = cursor;
    long best = -1;
    for (int i = 0; i < displays.count && best; i++) {
        RECT rect;
        POINT point = cursor;
        if (!display_on_desktop(&displays.items[i])) continue;
        display_rect(&displays.items[i], &rect);
        clamp(&rect, &point.x, &point.y);
        long distance = labs((long)point.x - cursor.x) + labs((long)point.y - cursor.y);
        if (best < 0 || distance < best) { best = distance; nearest = point; }
    }
    cursor = nearest;
}

WINAPI BOOL GetCursorPos(POINT *point)
{
    if (!point) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    pthread_mutex_lock(&user32_lock);
    cursor_keep_on_screen();
    *point = cursor;
    pthread_mutex_unlock(&user32_lock);
    return 1;
}

WINAPI BOOL SetCursorPos(int x, int y)
{
    pthread_mutex_lock(&user32_lock);
    cursor = (POINT){ x, y };
    cursor_placed = 1;
    cursor_keep_on_screen();
    pthread_mutex_unlock(&user32_lock);
    x11_pointer(x, y, X11_MOVE);
    return 1;
}

WINAPI BOOL ClipCursor(const RECT *rect)
{
    pthread_mutex_lock(&user32_lock);
    clipped = rect != NULL;
    if (rect) clip = *rect;
    cursor_keep_on_screen();
    pthread_mutex_unlock(&user32_lock);
    return 1;
}

WINAPI BOOL GetClipCursor(RECT *rect)
{
    if (!rect) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    if (clipped) *rect = clip;
    else {
        *rect = (RECT){ 0, 0, 0, 0 };
        for (int i = 0; i < displays.count; i++) {
            RECT r;
            if (!display_on_desktop(&displays.items[i])) continue;
            display_rect(&displays.items[i], &r);
            if (r.left < rect->left) rect->left = r.left;
            if (r.top < rect->top) rect->top = r.top;
            if (r.right > rect->right) rect->right = r.right;
            if (r.bottom > rect->bottom) rect->bottom = r.bottom;
        }
    }
    pthread_mutex_unlock(&user32_lock);
    return 1;
}

/* SendInput: relative mouse moves move the stand-in's cursor, left-button presses and releases
 * reach the X server; every event is reported on stderr and accepted, as Windows does when
 * nothing blocks the input. INPUT is 40 bytes on x64:
 * type (4), padding (4), then MOUSEINPUT dx, dy, mouseData, dwFlags, time, dwExtraInfo. */
WINAPI UINT SendInput(UINT count, const unsigned char *inputs, int size)
{
    if (!inputs || size != 40) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    for (UINT i = 0; i < count; i++)
    {
        const unsigned char *input = inputs + (size_t)i * 40;
        DWORD type = *(const DWORD *)input;
        LONG dx = *(const LONG *)(input + 8), dy = *(const LONG *)(input + 12);
        DWORD flags = *(const DWORD *)(input + 20);
        fprintf(stderr, "[win32 stand-in] SendInput type=%u flags=0x%X\n", type, flags);
        if (type == 0 && (flags & 0x0001) && !(flags & 0x8000))
        {
            pthread_mutex_lock(&user32_lock);
            cursor.x += dx; cursor.y += dy;
            cursor_keep_on_screen();
            pthread_mutex_unlock(&user32_lock);
        }
        if (type == 0 && (flags & 0x0002)) x11_pointer(0, 0, X11_LEFT_DOWN);
        if (type == 0 && (flags & 0x0004)) x11_pointer(0, 0, X11_LEFT_UP);
    }
    return count;
}

/* mouse_event: one mouse input, as SendInput takes it. */
WINAPI void mouse_event(DWORD flags, LONG dx, LONG dy, DWORD data, uintptr_t extra)
{
    unsigned char input[40] = { 0 };
    memcpy(input + 8, &dx, 4);
    memcpy(input + 12, &dy, 4);
    memcpy(input + 16, &data, 4);
    memcpy(input + 20, &flags, 4);
    memcpy(input + 32, &extra, 8);
    SendInput(1, input, 40);
}
