/* Stands in for User32.dll (the calls of ProcessManager): the window manager here is a host
 * this program cannot reach, so there is never a foreground window and nothing to show. */
#include "standin.h"
#include <string.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

EXPORT void *GetForegroundWindow(void) { return 0; }
EXPORT int GetWindowRect(void *hwnd, RECT *rect) { (void)hwnd; if (rect) memset(rect, 0, sizeof *rect); return 1; }
EXPORT int IsIconic(void *hwnd) { (void)hwnd; return 0; }
EXPORT int ShowWindow(void *hwnd, int nCmdShow) { (void)hwnd; (void)nCmdShow; return 0; }
EXPORT int SetForegroundWindow(void *hwnd) { (void)hwnd; return 0; }
