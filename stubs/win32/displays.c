/* Stand-in for the display hardware behind user32.dll on non-Windows machines: the set of
 * connected displays that the monitor, display-settings and CCD functions report.
 *
 * The set is read from the text file named by the environment variable SELRIVIO_DISPLAYS and read
 * again whenever the file's modification time changes (checked on every call, and every 250 ms
 * by the watcher thread of windows.c); a change posts WM_DISPLAYCHANGE to the top-level windows,
 * so a try plugs displays in and out by editing the file. Changes made through the API (mode
 * switches, SetDisplayConfig) are written back to the file. Without the variable, or when the
 * file is missing or has no valid line, the default set below is used and changes stay in memory.
 *
 * One display per line, fields separated by '|'; blank lines and lines starting with '#' are skipped:
 *   device | friendly name | EDID id | flags | x,y | current mode | modes | adapter id
 *   device         GDI device name, \\.\DISPLAYn
 *   friendly name  EDID monitor name, as DisplayConfigGetDeviceInfo reports it
 *   EDID id        PNP manufacturer id and hex product code, e.g. BOE0A1B
 *   flags          any of: builtin (internal panel), primary, active (on the desktop; otherwise
 *                  connected but off), clone (active, showing the primary display's desktop)
 *   x,y            desktop position of the top-left corner
 *   current mode   WxH@Hz
 *   modes          WxH@Hz separated by spaces or commas
 *   adapter id     optional adapter hardware id, default PCI\VEN_1234&DEV_5678; Root\MttVDD
 *                  makes the display the virtual display driver's
 * The default set:
 *   \\.\DISPLAY1 | Built-in Display | BOE0A1B | builtin primary active | 0,0 | 1920x1080@60 | 1920x1080@60 1280x720@60
 *   \\.\DISPLAY2 | AR Glasses | ARG0001 | active | 1920,0 | 1920x1080@60 | 1920x1080@60 3840x1080@60 1280x720@60
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include "user32.h"

#define DEFAULT_ADAPTER "PCI\\VEN_1234&DEV_5678"

pthread_mutex_t user32_lock = PTHREAD_MUTEX_INITIALIZER;
struct display_set displays;

static const char *default_lines[] = {
    "\\\\.\\DISPLAY1 | Built-in Display | BOE0A1B | builtin primary active | 0,0 | 1920x1080@60 | 1920x1080@60 1280x720@60",
    "\\\\.\\DISPLAY2 | AR Glasses | ARG0001 | active | 1920,0 | 1920x1080@60 | 1920x1080@60 3840x1080@60 1280x720@60",
};

static int loaded, loaded_exists, loaded_from_file;
static char loaded_path[4096];
static struct stat loaded_stat;

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

static int parse_mode(const char *text, struct display_mode *mode)
{
    char rest;
    return sscanf(text, "%dx%d@%d%c", &mode->width, &mode->height, &mode->hz, &rest) == 3
        && mode->width > 0 && mode->height > 0 && mode->hz > 0;
}

static int parse_line(char *line, struct display *display)
{
    char *fields[8] = { 0 };
    int count = 0;
    for (char *field = line; field && count < 8; count++) {
        char *bar = strchr(field, '|');
        if (bar) *bar++ = 0;
        fields[count] = trim(field);
        field = bar;
    }
    if (count < 7) return 0;
    memset(display, 0, sizeof *display);
    if (!*fields[0] || strlen(fields[0]) >= sizeof display->device || strlen(fields[1]) >= sizeof display->name
        || strlen(fields[2]) != 7 || (fields[7] && strlen(fields[7]) >= sizeof display->adapter))
        return 0;
    for (int i = 0; i < 7; i++)
        if (i < 3 ? !isupper((unsigned char)fields[2][i]) : !isxdigit((unsigned char)fields[2][i])) return 0;
    strcpy(display->device, fields[0]);
    strcpy(display->name, fields[1]);
    strcpy(display->edid, fields[2]);
    strcpy(display->adapter, fields[7] && *fields[7] ? fields[7] : DEFAULT_ADAPTER);
    char *save;
    for (char *word = strtok_r(fields[3], " ,", &save); word; word = strtok_r(NULL, " ,", &save)) {
        if (!strcasecmp(word, "builtin")) display->builtin = 1;
        else if (!strcasecmp(word, "primary")) display->primary = 1;
        else if (!strcasecmp(word, "active")) display->active = 1;
        else if (!strcasecmp(word, "clone")) display->clone = display->active = 1;
        else return 0;
    }
    if (sscanf(fields[4], "%d , %d", &display->x, &display->y) != 2 || !parse_mode(fields[5], &display->current))
        return 0;
    for (char *word = strtok_r(fields[6], " ,", &save); word && display->mode_count < MAX_MODES; word = strtok_r(NULL, " ,", &save))
        if (!parse_mode(word, &display->modes[display->mode_count++])) return 0;
    if (display_find_mode(display, display->current.width, display->current.height, display->current.hz) < 0
        && display->mode_count < MAX_MODES)
        display->modes[display->mode_count++] = display->current;
    return 1;
}

static void add_line(const char *text, const char *path, int number)
{
    char line[1024];
    snprintf(line, sizeof line, "%s", text);
    char *start = trim(line);
    if (!*start || *start == '#') return;
    struct display display;
    if (displays.count < MAX_DISPLAYS && parse_line(start, &display) && !display_by_device(display.device))
        displays.items[displays.count++] = display;
    else if (path)
        fprintf(stderr, "[win32 stand-in] %s line %d ignored\n", path, number);
}

/* One primary at (0,0) among the active displays, clones on the primary, positions relative to it. */
static void normalize(void)
{
    struct display *primary = NULL;
    for (int i = 0; i < displays.count; i++) {
        struct display *display = &displays.items[i];
        if (display->primary && display_on_desktop(display) && !primary) primary = display;
        display->primary = 0;
    }
    for (int i = 0; i < displays.count && !primary; i++)
        if (display_on_desktop(&displays.items[i]) && displays.items[i].x == 0 && displays.items[i].y == 0)
            primary = &displays.items[i];
    for (int i = 0; i < displays.count && !primary; i++)
        if (display_on_desktop(&displays.items[i])) primary = &displays.items[i];
    if (!primary && displays.count) {
        primary = &displays.items[0];
        primary->active = 1;
        primary->clone = 0;
    }
    if (!primary) return;
    primary->primary = 1;
    int dx = primary->x, dy = primary->y;
    for (int i = 0; i < displays.count; i++) {
        struct display *display = &displays.items[i];
        display->x -= dx;
        display->y -= dy;
        if (display->clone) {
            display->x = primary->x;
            display->y = primary->y;
        }
    }
}

static void load(const char *path, int exists)
{
    displays.count = 0;
    FILE *file = exists ? fopen(path, "r") : NULL;
    if (file) {
        char line[1024];
        for (int number = 1; fgets(line, sizeof line, file); number++) add_line(line, path, number);
        fclose(file);
    }
    loaded_from_file = displays.count > 0;
    if (!displays.count)
        for (size_t i = 0; i < sizeof default_lines / sizeof *default_lines; i++) add_line(default_lines[i], NULL, 0);
    normalize();
}

void displays_refresh(void)
{
    int saved_errno = errno;
    const char *path = getenv("SELRIVIO_DISPLAYS");
    if (!path) path = "";
    struct stat now;
    int exists = *path && stat(path, &now) == 0;
    int same = loaded && !strcmp(path, loaded_path) && exists == loaded_exists
        && (!exists || (now.st_mtim.tv_sec == loaded_stat.st_mtim.tv_sec && now.st_mtim.tv_nsec == loaded_stat.st_mtim.tv_nsec
                        && now.st_size == loaded_stat.st_size && now.st_ino == loaded_stat.st_ino));
    if (!same) {
        int first = !loaded;
        load(path, exists);
        loaded = 1;
        loaded_exists = exists;
        snprintf(loaded_path, sizeof loaded_path, "%s", path);
        if (exists) loaded_stat = now;
        if (!first) windows_display_changed();
    }
    errno = saved_errno;
}

/* After the API changed the set: keep it consistent, write it back to the file, tell the windows. */
void displays_commit(void)
{
    int saved_errno = errno;
    normalize();
    if (loaded_from_file) {
        char temporary[4200];
        snprintf(temporary, sizeof temporary, "%s.tmp", loaded_path);
        FILE *file = fopen(temporary, "w");
        if (file) {
            fprintf(file, "# device | friendly name | EDID id | flags | x,y | current mode | modes | adapter id\n");
            for (int i = 0; i < displays.count; i++) {
                struct display *d = &displays.items[i];
                fprintf(file, "%s | %s | %s |%s%s%s%s | %d,%d | %dx%d@%d |", d->device, d->name, d->edid,
                        d->builtin ? " builtin" : "", d->primary ? " primary" : "", d->active && !d->clone ? " active" : "",
                        d->clone ? " clone" : "", d->x, d->y, d->current.width, d->current.height, d->current.hz);
                for (int m = 0; m < d->mode_count; m++)
                    fprintf(file, " %dx%d@%d", d->modes[m].width, d->modes[m].height, d->modes[m].hz);
                fprintf(file, " | %s\n", d->adapter);
            }
            if (fclose(file) == 0 && rename(temporary, loaded_path) == 0) stat(loaded_path, &loaded_stat);
        }
    }
    windows_display_changed();
    errno = saved_errno;
}

struct display *display_by_device(const char *device)
{
    if (!device || !*device) return display_primary();
    for (int i = 0; i < displays.count; i++)
        if (!strcasecmp(displays.items[i].device, device)) return &displays.items[i];
    return NULL;
}

struct display *display_by_device_w(const WCHAR *device)
{
    char name[128];
    utf16_to_utf8(device, name, sizeof name);
    return display_by_device(name);
}

struct display *display_primary(void)
{
    for (int i = 0; i < displays.count; i++)
        if (displays.items[i].primary) return &displays.items[i];
    return NULL;
}

/* n of \\.\DISPLAYn (the position in the set when the name has no number). */
int display_number(const struct display *display)
{
    const char *end = display->device + strlen(display->device), *digits = end;
    while (digits > display->device && isdigit((unsigned char)digits[-1])) digits--;
    return digits < end ? atoi(digits) : (int)(display - displays.items) + 1;
}

/* Index of the mode WxH (at hz, or any rate when hz is 0), preferring the current rate; -1 if none. */
int display_find_mode(const struct display *display, int width, int height, int hz)
{
    int found = -1;
    for (int i = 0; i < display->mode_count; i++) {
        const struct display_mode *mode = &display->modes[i];
        if (mode->width != width || mode->height != height || (hz && mode->hz != hz)) continue;
        if (found < 0 || mode->hz == display->current.hz) found = i;
    }
    return found;
}

void display_rect(const struct display *display, RECT *rect)
{
    rect->left = display->x;
    rect->top = display->y;
    rect->right = display->x + display->current.width;
    rect->bottom = display->y + display->current.height;
}

WINAPI int stand_in_find_display(const char *device, struct display *out)
{
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    struct display *display = display_by_device(device);
    if (display) *out = *display;
    pthread_mutex_unlock(&user32_lock);
    return display != NULL;
}

WINAPI int stand_in_list_displays(struct display out[MAX_DISPLAYS])
{
    pthread_mutex_lock(&user32_lock);
    displays_refresh();
    memcpy(out, displays.items, sizeof displays.items);
    int count = displays.count;
    pthread_mutex_unlock(&user32_lock);
    return count;
}
