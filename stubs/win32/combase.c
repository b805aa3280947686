/* Stand-in for api-ms-win-core-com-l1-1-0.dll (combase) on non-Windows machines: the WinRT
 * runtime that Windows.Data.Text (ThaiWrap) loads keeps the multithreaded apartment alive with
 * CoIncrementMTAUsage and lets it go in a finalizer with CoDecrementMTAUsage. There is no COM
 * here, so the cookie is only counted; activating a WinRT class still fails, and ThaiWrap's
 * own fallback takes over. */
#include "win32.h"

static long mta_usage;

WINAPI int32_t CoIncrementMTAUsage(void **cookie)
{
    if (!cookie) return 0x80070057; /* E_INVALIDARG */
    *cookie = (void *)(long)__atomic_add_fetch(&mta_usage, 1, __ATOMIC_SEQ_CST);
    return 0;
}

WINAPI int32_t CoDecrementMTAUsage(void *cookie)
{
    (void)cookie;
    __atomic_sub_fetch(&mta_usage, 1, __ATOMIC_SEQ_CST);
    return 0;
}
