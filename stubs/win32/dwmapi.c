/*
 * Stand-in for dwmapi.dll, built off Windows as libdwmapi.so beside the launcher. There is no
 * desktop window manager: the attribute query fails with E_NOTIMPL and a zeroed output, so the
 * callers use the form's own Bounds instead of the DWM frame.
 */
#include <stdint.h>
#include <string.h>

#define E_NOTIMPL ((int32_t)0x80004001u)

int32_t DwmGetWindowAttribute(void *hwnd, int32_t attr, void *value, int32_t size)
{
    (void)hwnd; (void)attr;
    if (value && size > 0) memset(value, 0, (size_t)size);
    return E_NOTIMPL;
}
