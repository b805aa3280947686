/* Stand-in for the message-queue and hotkey part of user32.dll on non-Windows machines. Each
 * thread that creates a window, registers a hotkey or reads messages gets a queue; GetMessageW
 * blocks on it. SendMessageW calls the window procedure on the calling thread, whichever thread
 * owns the window.
 *
 * A watcher thread, started with the first window or hotkey, checks every 250 ms
 *  - the display file (displays.c), whose change posts WM_DISPLAYCHANGE to the top-level windows;
 *  - the hotkey press file named by SELRIVIO_HOTKEY_PRESS (default /tmp/selrivio-hotkeys): each
 *    line, such as "ctrl+alt+S", presses that combination, and WM_HOTKEY goes to the window or
 *    thread that registered it. The file is consumed.
 * RegisterHotKey fails with ERROR_HOTKEY_ALREADY_REGISTERED for a combination registered before
 * or listed in SELRIVIO_TAKEN_HOTKEYS (taken by another program), e.g. "ctrl+alt+S,ctrl+alt+P".
 * Keys: modifiers ctrl, alt, shift, win; a letter, digit, F1-F24, one of ;=,-./`[\]' or space,
 * enter, esc, tab, backspace, insert, delete, home, end, pageup, pagedown, left, up, right, down. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>
#include "user32.h"

#define MAX_HOTKEYS 64
#define HWND_BROADCAST ((HWND)0xFFFF)

struct message_node { MSG msg; struct message_node *next; };
struct queue { pid_t thread; struct message_node *head, *tail; struct queue *next; };
struct hotkey { HWND hwnd; pid_t thread; int id; UINT modifiers, vk; };

static struct queue *queues;
static pthread_cond_t queue_changed = PTHREAD_COND_INITIALIZER;
static pthread_key_t queue_key;
static pthread_once_t queue_key_once = PTHREAD_ONCE_INIT, watcher_once = PTHREAD_ONCE_INIT;
static struct hotkey hotkeys[MAX_HOTKEYS];
static int hotkey_count;

static struct queue *queue_of(pid_t thread)
{
    for (struct queue *queue = queues; queue; queue = queue->next)
        if (queue->thread == thread) return queue;
    return NULL;
}

/* Thread exit: its queue, windows and thread hotkeys go, as on Windows. */
static void thread_exit(void *unused)
{
    (void)unused;
    pid_t thread = current_thread();
    pthread_mutex_lock(&user32_lock);
    for (struct queue **link = &queues; *link; link = &(*link)->next) {
        if ((*link)->thread != thread) continue;
        struct queue *queue = *link;
        *link = queue->next;
        for (struct message_node *node = queue->head, *next; node; node = next) { next = node->next; free(node); }
        free(queue);
        break;
    }
    for (int i = 0; i < MAX_WINDOWS; i++)
        if (windows[i].hwnd && windows[i].thread == thread) {
            messages_forget_window(windows[i].hwnd);
            memset(&windows[i], 0, sizeof windows[i]);
        }
    for (int i = 0; i < hotkey_count; i++)
        if (!hotkeys[i].hwnd && hotkeys[i].thread == thread) hotkeys[i--] = hotkeys[--hotkey_count];
    pthread_mutex_unlock(&user32_lock);
}

static void create_queue_key(void) { pthread_key_create(&queue_key, thread_exit); }

struct queue *own_queue(void)
{
    pid_t thread = current_thread();
    struct queue *queue = queue_of(thread);
    if (queue) return queue;
    queue = calloc(1, sizeof *queue);
    queue->thread = thread;
    queue->next = queues;
    queues = queue;
    pthread_once(&queue_key_once, create_queue_key);
    pthread_setspecific(queue_key, queue);
    return queue;
}

static DWORD tick_count(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (DWORD)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

static void post(struct queue *queue, HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    struct message_node *node = calloc(1, sizeof *node);
    node->msg = (MSG){ hwnd, message, wParam, lParam, tick_count(), cursor_position() };
    if (queue->tail) queue->tail->next = node; else queue->head = node;
    queue->tail = node;
    pthread_cond_broadcast(&queue_changed);
}

int post_to_window(struct window *window, UINT message, WPARAM wParam, LPARAM lParam)
{
    struct queue *queue = queue_of(window->thread);
    if (queue) post(queue, window->hwnd, message, wParam, lParam);
    return queue != NULL;
}

/* Takes the first message that passes the filters (WM_QUIT passes any) out of the queue. */
static int take(struct queue *queue, HWND hwnd, UINT first, UINT last, int remove, MSG *out)
{
    struct message_node *previous = NULL;
    for (struct message_node *node = queue->head; node; previous = node, node = node->next) {
        MSG *msg = &node->msg;
        int wanted = msg->message == WM_QUIT
            || ((!hwnd || (hwnd == (HWND)-1 ? !msg->hwnd : msg->hwnd == hwnd))
                && ((!first && !last) || (msg->message >= first && msg->message <= last)));
        if (!wanted) continue;
        *out = *msg;
        if (remove) {
            if (previous) previous->next = node->next; else queue->head = node->next;
            if (queue->tail == node) queue->tail = previous;
            free(node);
        }
        return 1;
    }
    return 0;
}

/* Lock held: a destroyed window's hotkeys and queued messages go. */
void messages_forget_window(HWND hwnd)
{
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].hwnd == hwnd) hotkeys[i--] = hotkeys[--hotkey_count];
    for (struct queue *queue = queues; queue; queue = queue->next) {
        struct message_node *kept = NULL, **tail = &kept;
        for (struct message_node *node = queue->head, *next; node; node = next) {
            next = node->next;
            if (node->msg.hwnd == hwnd) { free(node); continue; }
            node->next = NULL;
            queue->tail = *tail = node;
            tail = &node->next;
        }
        queue->head = kept;
        if (!kept) queue->tail = NULL;
    }
}

/* ---- hotkeys and the watcher thread ---- */

static int parse_hotkey(const char *text, UINT *modifiers, UINT *vk)
{
    static const char punctuation[] = ";=,-./`[\\]'";
    static const UINT punctuation_keys[] = { 0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE };
    static const struct { const char *name; UINT vk; } names[] = {
        { "space", 0x20 }, { "enter", 0x0D }, { "esc", 0x1B }, { "escape", 0x1B }, { "tab", 0x09 },
        { "backspace", 0x08 }, { "insert", 0x2D }, { "delete", 0x2E }, { "home", 0x24 }, { "end", 0x23 },
        { "pageup", 0x21 }, { "pagedown", 0x22 }, { "left", 0x25 }, { "up", 0x26 }, { "right", 0x27 }, { "down", 0x28 },
    };
    char copy[128], *save;
    snprintf(copy, sizeof copy, "%s", text);
    *modifiers = *vk = 0;
    for (char *word = strtok_r(copy, "+ \t\r\n", &save); word; word = strtok_r(NULL, "+ \t\r\n", &save)) {
        if (*vk) return 0;
        if (!strcasecmp(word, "ctrl") || !strcasecmp(word, "control")) *modifiers |= 2;
        else if (!strcasecmp(word, "alt")) *modifiers |= 1;
        else if (!strcasecmp(word, "shift")) *modifiers |= 4;
        else if (!strcasecmp(word, "win")) *modifiers |= 8;
        else if (!word[1] && isalnum((unsigned char)word[0])) *vk = (UINT)toupper((unsigned char)word[0]);
        else if (!word[1] && strchr(punctuation, word[0])) *vk = punctuation_keys[strchr(punctuation, word[0]) - punctuation];
        else if (toupper((unsigned char)word[0]) == 'F' && atoi(word + 1) >= 1 && atoi(word + 1) <= 24) *vk = 0x6F + (UINT)atoi(word + 1);
        else {
            for (size_t i = 0; i < sizeof names / sizeof *names && !*vk; i++)
                if (!strcasecmp(word, names[i].name)) *vk = names[i].vk;
            if (!*vk) return 0;
        }
    }
    return *vk != 0;
}

static int taken_by_other_program(UINT modifiers, UINT vk)
{
    const char *list = getenv("SELRIVIO_TAKEN_HOTKEYS");
    char copy[1024], *save;
    snprintf(copy, sizeof copy, "%s", list ? list : "");
    for (char *item = strtok_r(copy, ",", &save); item; item = strtok_r(NULL, ",", &save)) {
        UINT taken_modifiers, taken_vk;
        if (parse_hotkey(item, &taken_modifiers, &taken_vk) && taken_modifiers == modifiers && taken_vk == vk) return 1;
    }
    return 0;
}

static void press(const char *line)
{
    UINT modifiers, vk;
    if (!parse_hotkey(line, &modifiers, &vk)) {
        fprintf(stderr, "[win32 stand-in] hotkey %s: not understood\n", line);
        return;
    }
    int delivered = 0;
    pthread_mutex_lock(&user32_lock);
    for (int i = 0; i < hotkey_count && !delivered; i++) {
        struct hotkey *hotkey = &hotkeys[i];
        if ((hotkey->modifiers & 0xF) != modifiers || hotkey->vk != vk) continue;
        struct window *window = find_window(hotkey->hwnd);
        LPARAM lParam = (LPARAM)(modifiers | vk << 16);
        if (window) delivered = post_to_window(window, WM_HOTKEY, (WPARAM)hotkey->id, lParam);
        else if (queue_of(hotkey->thread)) { post(queue_of(hotkey->thread), 0, WM_HOTKEY, (WPARAM)hotkey->id, lParam); delivered = 1; }
    }
    pthread_mutex_unlock(&user32_lock);
    if (!delivered) fprintf(stderr, "[win32 stand-in] hotkey %s: not registered\n", line);
}

static void read_hotkey_presses(void)
{
    const char *path = getenv("SELRIVIO_HOTKEY_PRESS");
    if (!path || !*path) path = "/tmp/selrivio-hotkeys";
    char taken[4200], line[128];
    snprintf(taken, sizeof taken, "%s.%d", path, (int)getpid());
    pthread_mutex_lock(&user32_lock);
    int registered = hotkey_count > 0;   /* presses are left to a process that has hotkeys */
    pthread_mutex_unlock(&user32_lock);
    if (!registered || rename(path, taken) != 0) return;
    FILE *file = fopen(taken, "r");
    while (file && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (*line) press(line);
    }
    if (file) fclose(file);
    unlink(taken);
}

static void *watch(void *unused)
{
    (void)unused;
    for (;;) {
        pthread_mutex_lock(&user32_lock);
        displays_refresh();
        pthread_mutex_unlock(&user32_lock);
        read_hotkey_presses();
        usleep(250000);
    }
    return NULL;
}

static void start_watcher(void)
{
    pthread_t thread;
    if (pthread_create(&thread, NULL, watch, NULL) == 0) pthread_detach(thread);
}

void watcher_start(void) { pthread_once(&watcher_once, start_watcher); }

WINAPI BOOL RegisterHotKey(HWND hwnd, int id, UINT modifiers, UINT vk)
{
    pthread_mutex_lock(&user32_lock);
    struct window *window = find_window(hwnd);
    DWORD error = hwnd && !window ? ERROR_INVALID_WINDOW_HANDLE
        : window && window->thread != current_thread() ? ERROR_WINDOW_OF_OTHER_THREAD
        : hotkey_count == MAX_HOTKEYS ? ERROR_NOT_ENOUGH_MEMORY
        : taken_by_other_program(modifiers & 0xF, vk) ? ERROR_HOTKEY_ALREADY_REGISTERED : 0;
    for (int i = 0; i < hotkey_count && !error; i++)
        if ((hotkeys[i].modifiers & 0xF) == (modifiers & 0xF) && hotkeys[i].vk == vk) error = ERROR_HOTKEY_ALREADY_REGISTERED;
    if (!error) {
        hotkeys[hotkey_count++] = (struct hotkey){ hwnd, current_thread(), id, modifiers, vk };
        own_queue();
    }
    pthread_mutex_unlock(&user32_lock);
    if (error) { set_last_error(error); return 0; }
    watcher_start();
    return 1;
}

WINAPI BOOL UnregisterHotKey(HWND hwnd, int id)
{
    pthread_mutex_lock(&user32_lock);
    DWORD error = hwnd && !find_window(hwnd) ? ERROR_INVALID_WINDOW_HANDLE : ERROR_HOTKEY_NOT_REGISTERED;
    for (int i = 0; i < hotkey_count && error == ERROR_HOTKEY_NOT_REGISTERED; i++)
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id && (hwnd || hotkeys[i].thread == current_thread())) {
            hotkeys[i] = hotkeys[--hotkey_count];
            error = 0;
        }
    pthread_mutex_unlock(&user32_lock);
    if (error) { set_last_error(error); return 0; }
    return 1;
}

/* ---- messages ---- */

WINAPI BOOL PostMessageW(HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    pthread_mutex_lock(&user32_lock);
    struct window *window = find_window(hwnd);
    int posted = 1;
    if (!hwnd) post(own_queue(), 0, message, wParam, lParam);
    else if (hwnd == HWND_BROADCAST) {
        for (int i = 0; i < MAX_WINDOWS; i++)
            if (windows[i].hwnd && !windows[i].parent && !windows[i].message_only) post_to_window(&windows[i], message, wParam, lParam);
    } else posted = window && post_to_window(window, message, wParam, lParam);
    pthread_mutex_unlock(&user32_lock);
    if (!posted) set_last_error(ERROR_INVALID_WINDOW_HANDLE);
    return posted;
}

WINAPI BOOL PostThreadMessageW(DWORD thread, UINT message, WPARAM wParam, LPARAM lParam)
{
    pthread_mutex_lock(&user32_lock);
    struct queue *queue = queue_of((pid_t)thread);
    if (queue) post(queue, 0, message, wParam, lParam);
    pthread_mutex_unlock(&user32_lock);
    if (!queue) set_last_error(ERROR_INVALID_THREAD_ID);
    return queue != NULL;
}

WINAPI void PostQuitMessage(int exit_code)
{
    pthread_mutex_lock(&user32_lock);
    post(own_queue(), 0, WM_QUIT, (WPARAM)exit_code, 0);
    pthread_mutex_unlock(&user32_lock);
}

WINAPI BOOL GetMessageW(MSG *msg, HWND hwnd, UINT first, UINT last)
{
    pthread_mutex_lock(&user32_lock);
    if (hwnd && hwnd != (HWND)-1 && !find_window(hwnd)) {
        pthread_mutex_unlock(&user32_lock);
        set_last_error(ERROR_INVALID_WINDOW_HANDLE);
        return -1;
    }
    struct queue *queue = own_queue();
    while (!take(queue, hwnd, first, last, 1, msg)) pthread_cond_wait(&queue_changed, &user32_lock);
    pthread_mutex_unlock(&user32_lock);
    return msg->message != WM_QUIT;
}

WINAPI BOOL PeekMessageW(MSG *msg, HWND hwnd, UINT first, UINT last, UINT remove)
{
    pthread_mutex_lock(&user32_lock);
    int found = take(own_queue(), hwnd, first, last, remove & 1, msg);
    pthread_mutex_unlock(&user32_lock);
    return found;
}

WINAPI BOOL TranslateMessage(const MSG *msg) { (void)msg; return 0; }

WINAPI LRESULT DispatchMessageW(const MSG *msg)
{
    return msg && msg->hwnd ? call_window(msg->hwnd, msg->message, msg->wParam, msg->lParam) : 0;
}

WINAPI LRESULT SendMessageW(HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    pthread_mutex_lock(&user32_lock);
    int exists = find_window(hwnd) != NULL;
    pthread_mutex_unlock(&user32_lock);
    if (!exists) { set_last_error(ERROR_INVALID_WINDOW_HANDLE); return 0; }
    return call_window(hwnd, message, wParam, lParam);
}

/* The A forms of the functions without strings are the same functions. */
WINAPI BOOL PostMessageA(HWND, UINT, WPARAM, LPARAM) __attribute__((alias("PostMessageW")));
WINAPI BOOL PostThreadMessageA(DWORD, UINT, WPARAM, LPARAM) __attribute__((alias("PostThreadMessageW")));
WINAPI BOOL GetMessageA(MSG *, HWND, UINT, UINT) __attribute__((alias("GetMessageW")));
WINAPI BOOL PeekMessageA(MSG *, HWND, UINT, UINT, UINT) __attribute__((alias("PeekMessageW")));
WINAPI LRESULT DispatchMessageA(const MSG *) __attribute__((alias("DispatchMessageW")));
WINAPI LRESULT SendMessageA(HWND, UINT, WPARAM, LPARAM) __attribute__((alias("SendMessageW")));

