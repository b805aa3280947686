/* Stand-in for newdev.dll on non-Windows machines: no driver can be installed here, so
 * UpdateDriverForPlugAndPlayDevicesW always fails, with the error Windows would give first:
 * a missing INF file, no present device with that hardware id, or no right to install. */
#include <strings.h>
#include <unistd.h>
#include "win32.h"

#define ERROR_NO_SUCH_DEVINST 0xE000020Bu

WINAPI BOOL UpdateDriverForPlugAndPlayDevicesW(HWND parent, const WCHAR *hardware_id, const WCHAR *inf_path, DWORD flags, BOOL *reboot)
{
    (void)parent;
    char path[4096], id[128];
    struct display list[MAX_DISPLAYS];
    if (reboot) *reboot = 0;
    if (!hardware_id || !inf_path) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    if (flags & ~7u) { set_last_error(ERROR_INVALID_FLAGS); return 0; }
    utf16_to_utf8(inf_path, path, sizeof path);
    utf16_to_utf8(hardware_id, id, sizeof id);
    if (access(path, R_OK) != 0) { set_last_error(ERROR_FILE_NOT_FOUND); return 0; }
    int count = stand_in_list_displays(list), present = 0;
    for (int i = 0; i < count; i++) present |= !strcasecmp(list[i].adapter, id);
    set_last_error(present ? ERROR_ACCESS_DENIED : ERROR_NO_SUCH_DEVINST);
    return 0;
}
