/*
 * Stand-in for Windows' user32.dll, for running EvdaLin.exe under Mono off Windows.
 * The build compiles it into libuser32.so beside EvdaLin.exe; Mono looks there first.
 * It holds only the entry points the launcher calls (LauncherForm, Program, GameCover)
 * and answers as a desktop with no other windows: no window is found, none is moved,
 * and the DPI is the plain 96.
 */
#include <stdint.h>

typedef int BOOL;
typedef void *HWND;
typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);
typedef struct { int32_t left, top, right, bottom; } RECT;

int SetProcessDpiAwarenessContext(intptr_t value) { (void)value; return 1; }
unsigned int GetDpiForWindow(HWND hwnd) { (void)hwnd; return 96; }
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessage(HWND hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}
BOOL SetForegroundWindow(HWND hwnd) { return hwnd != 0; }

/* No other window exists, so the callback is never called. */
BOOL EnumWindows(WNDENUMPROC callback, intptr_t lparam) { (void)callback; (void)lparam; return 1; }
unsigned int GetWindowThreadProcessId(HWND hwnd, unsigned int *pid)
{
    (void)hwnd;
    if (pid) *pid = 0;
    return 0;
}
BOOL IsWindowVisible(HWND hwnd) { (void)hwnd; return 0; }
BOOL IsWindow(HWND hwnd) { (void)hwnd; return 0; }
int GetWindowLong(HWND hwnd, int index) { (void)hwnd; (void)index; return 0; }
BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    (void)hwnd;
    if (rect) rect->left = rect->top = rect->right = rect->bottom = 0;
    return 0;
}
