/* Stand-in for kernel32.dll on non-Windows machines: thread ids (the Linux thread id, the same
 * one user32.dll.so keys its message queues by), module handles, the last error (errno, which
 * .NET reads for SetLastError = true), the UTF-8 code page, and the thread execution state.
 * There are no kernel objects, so waiting on or closing a handle fails. */
#include <dlfcn.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>
#include "win32.h"

#define CP_ACP 0
#define CP_UTF8 65001
#define WAIT_FAILED 0xFFFFFFFFu
#define ES_CONTINUOUS 0x80000000u

WINAPI DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }

WINAPI DWORD GetLastError(void) { return (DWORD)errno; }

WINAPI void SetLastError(DWORD code) { set_last_error(code); }

/* NULL: the program itself; a name: a library already loaded under that name (name.so tried too). */
WINAPI HINSTANCE GetModuleHandleW(const WCHAR *name)
{
    char text[512], with_suffix[520];
    if (!name) return (HINSTANCE)dlopen(NULL, RTLD_NOW);
    utf16_to_utf8(name, text, sizeof text);
    void *module = dlopen(text, RTLD_NOW | RTLD_NOLOAD);
    if (!module) {
        strcpy(with_suffix, text);
        strcat(with_suffix, ".so");
        module = dlopen(with_suffix, RTLD_NOW | RTLD_NOLOAD);
    }
    if (module) dlclose(module);   /* no new reference is kept, as on Windows */
    else set_last_error(ERROR_MOD_NOT_FOUND);
    return (HINSTANCE)module;
}

WINAPI DWORD WaitForSingleObject(HANDLE handle, DWORD milliseconds)
{
    (void)handle; (void)milliseconds;
    set_last_error(ERROR_INVALID_HANDLE);
    return WAIT_FAILED;
}

WINAPI BOOL CloseHandle(HANDLE handle)
{
    (void)handle;
    set_last_error(ERROR_INVALID_HANDLE);
    return 0;
}

/* The process code page: Linux processes here run in UTF-8. */
WINAPI UINT GetACP(void) { return CP_UTF8; }

WINAPI int WideCharToMultiByte(UINT code_page, DWORD flags, const WCHAR *text, int length, char *out, int out_size,
                               const char *default_char, BOOL *used_default)
{
    (void)flags;
    if ((code_page != CP_ACP && code_page != CP_UTF8) || !text || !length || out_size < 0 || (code_page == CP_UTF8 && (default_char || used_default))) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    if (used_default) *used_default = 0;
    int count = length;
    if (length < 0) for (count = 1; text[count - 1]; count++);   /* -1: through the terminating NUL */
    int needed = 0;
    char buffer[4];
    for (int i = 0; i < count; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (uint32_t)(text[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        int size = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (size == 1) buffer[0] = (char)c;
        else if (size == 2) { buffer[0] = (char)(0xC0 | c >> 6); buffer[1] = (char)(0x80 | (c & 0x3F)); }
        else if (size == 3) { buffer[0] = (char)(0xE0 | c >> 12); buffer[1] = (char)(0x80 | (c >> 6 & 0x3F)); buffer[2] = (char)(0x80 | (c & 0x3F)); }
        else { buffer[0] = (char)(0xF0 | c >> 18); buffer[1] = (char)(0x80 | (c >> 12 & 0x3F)); buffer[2] = (char)(0x80 | (c >> 6 & 0x3F)); buffer[3] = (char)(0x80 | (c & 0x3F)); }
        if (out_size) {
            if (needed + size > out_size) { set_last_error(ERROR_INSUFFICIENT_BUFFER); return 0; }
            memcpy(out + needed, buffer, (size_t)size);
        }
        needed += size;
    }
    return needed;
}

/* The thread's continuous state; the previous state is returned. */
WINAPI DWORD SetThreadExecutionState(DWORD flags)
{
    static __thread DWORD state = ES_CONTINUOUS;
    if (flags & ~(ES_CONTINUOUS | 0x1u | 0x2u | 0x4u | 0x40u)) return 0;
    DWORD previous = state;
    if (flags & ES_CONTINUOUS) state = flags;
    return previous;
}
