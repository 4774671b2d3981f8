/*
 * Stand-in for user32.dll, built off Windows as libuser32.so beside the launcher (Mono looks
 * there first). It answers as a desktop with no other windows: no window is found, visible or in
 * front, no key is down, the cursor sits at 0,0, and moves, z-order and menu calls succeed
 * without changing anything. Each export has the signature of the launcher's [DllImport].
 */
#include <stdint.h>
#include <string.h>

typedef int BOOL;                /* Win32 BOOL: 4 bytes, what Mono marshals a C# bool to */
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { uint8_t op, flags, alpha, format; } BLENDFUNCTION;
typedef BOOL (*WNDENUMPROC)(void *hwnd, intptr_t lparam);
typedef void (*WINEVENTPROC)(void *hook, uint32_t ev, void *hwnd, int32_t id_object,
                             int32_t id_child, uint32_t thread, uint32_t time);

/* ---- Windows: none to find ---- */

/* There are no other top-level windows, so the callback is never called. */
BOOL EnumWindows(WNDENUMPROC cb, intptr_t lparam) { (void)cb; (void)lparam; return 1; }

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    (void)hwnd;
    if (pid) *pid = 0;
    return 0;
}

BOOL IsWindow(void *hwnd) { (void)hwnd; return 0; }
BOOL IsWindowVisible(void *hwnd) { (void)hwnd; return 0; }
BOOL IsIconic(void *hwnd) { (void)hwnd; return 0; }
BOOL IsZoomed(void *hwnd) { (void)hwnd; return 0; }
void *GetWindow(void *hwnd, uint32_t cmd) { (void)hwnd; (void)cmd; return 0; }
void *GetForegroundWindow(void) { return 0; }
void *WindowFromPoint(POINT p) { (void)p; return 0; }
int32_t GetWindowLong(void *hwnd, int32_t index) { (void)hwnd; (void)index; return 0; }

/* The desktop default, 96 DPI (100 %), so callers that scale by dpi / 96 keep their sizes. */
uint32_t GetDpiForWindow(void *hwnd) { (void)hwnd; return 96; }

BOOL GetWindowRect(void *hwnd, RECT *r)
{
    (void)hwnd;
    if (r) memset(r, 0, sizeof *r);
    return 0;
}

BOOL GetClientRect(void *hwnd, RECT *r)
{
    (void)hwnd;
    if (r) memset(r, 0, sizeof *r);
    return 0;
}

/* Fails and leaves the caller's point as it was. */
BOOL ClientToScreen(void *hwnd, POINT *p) { (void)hwnd; (void)p; return 0; }

/* ---- Menus, moves and z-order: succeed, change nothing ---- */

void *GetMenu(void *hwnd) { (void)hwnd; return 0; }
BOOL SetMenu(void *hwnd, void *menu) { (void)hwnd; (void)menu; return 1; }
BOOL DrawMenuBar(void *hwnd) { (void)hwnd; return 1; }

BOOL SetWindowPos(void *hwnd, void *after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}

BOOL SetForegroundWindow(void *hwnd) { (void)hwnd; return 0; }
BOOL ShowWindow(void *hwnd, int32_t cmd) { (void)hwnd; (void)cmd; return 0; }
BOOL ReleaseCapture(void) { return 1; }

/* No window gets the message; the answer is 0. */
intptr_t SendMessage(void *hwnd, int32_t msg, intptr_t w, intptr_t l)
{
    (void)hwnd; (void)msg; (void)w; (void)l;
    return 0;
}

/* ---- Input: nothing pressed, cursor at 0,0, synthetic input goes nowhere ---- */

int16_t GetAsyncKeyState(int32_t key) { (void)key; return 0; }

BOOL GetCursorPos(POINT *p)
{
    if (p) p->x = p->y = 0;
    return 1;
}

BOOL SetCursorPos(int32_t x, int32_t y) { (void)x; (void)y; return 1; }

void keybd_event(uint8_t key, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    (void)key; (void)scan; (void)flags; (void)extra;
}

void mouse_event(uint32_t flags, uint32_t dx, uint32_t dy, uint32_t data, uintptr_t extra)
{
    (void)flags; (void)dx; (void)dy; (void)data; (void)extra;
}

/* ---- WinEvent hooks: accepted, never fire ---- */

void *SetWinEventHook(uint32_t min, uint32_t max, void *module, WINEVENTPROC proc,
                      uint32_t pid, uint32_t thread, uint32_t flags)
{
    (void)min; (void)max; (void)module; (void)proc; (void)pid; (void)thread; (void)flags;
    return (void *)(intptr_t)1;
}

BOOL UnhookWinEvent(void *hook) { (void)hook; return 1; }

/* ---- Monitors and drawing: fail, so callers take their own fallbacks ---- */

void *MonitorFromPoint(POINT p, uint32_t flags) { (void)p; (void)flags; return (void *)(intptr_t)1; }

void *GetDC(void *hwnd) { (void)hwnd; return 0; }
int32_t ReleaseDC(void *hwnd, void *dc) { (void)hwnd; (void)dc; return 0; }

BOOL UpdateLayeredWindow(void *hwnd, void *dst, POINT *ppt_dst, SIZE *psize, void *src,
                         POINT *ppt_src, int32_t key, BLENDFUNCTION *blend, int32_t flags)
{
    (void)hwnd; (void)dst; (void)ppt_dst; (void)psize; (void)src; (void)ppt_src;
    (void)key; (void)blend; (void)flags;
    return 0;
}

BOOL PrintWindow(void *hwnd, void *dc, uint32_t flags) { (void)hwnd; (void)dc; (void)flags; return 0; }
