/*
 * Stand-in for shcore.dll, built off Windows as libshcore.so beside the launcher. The monitor
 * DPI query fails with E_NOTIMPL and zeroed outputs, so the launcher takes its own 96 DPI.
 */
#include <stdint.h>

#define E_NOTIMPL ((int32_t)0x80004001u)

int32_t GetDpiForMonitor(void *monitor, int32_t type, uint32_t *x, uint32_t *y)
{
    (void)monitor; (void)type;
    if (x) *x = 0;
    if (y) *y = 0;
    return E_NOTIMPL;
}
