/* Stand-in for Windows GDI (gdi32.dll), which is not here: the entries PelviLio's QGdi32 (Qgdi32.cs)
   calls, as plain no-ops, so its drawing calls run to the end. Nothing is drawn. PelviLio.dll.config
   maps gdi32.dll to this library under Mono. */
#include <stdint.h>

typedef int BOOL;
typedef void* HANDLE;

#define API __attribute__((visibility("default")))

/* a GDI object handle: non-zero, never dereferenced */
static HANDLE Handle(void) { return (HANDLE)(intptr_t)1; }

API BOOL Ellipse(HANDLE hdc, int x1, int y1, int x2, int y2) { return 1; }
API BOOL Rectangle(HANDLE hdc, int x1, int y1, int x2, int y2) { return 1; }
API HANDLE MoveToEx(HANDLE hdc, int x, int y, void* lpPoint) { return Handle(); }
API BOOL LineTo(HANDLE hdc, int x, int y) { return 1; }
API HANDLE CreatePen(int style, int width, int color) { return Handle(); }
API HANDLE CreateSolidBrush(int style, int color) { return Handle(); }
API BOOL DeleteObject(HANDLE obj) { return 1; }
API HANDLE SelectObject(HANDLE hdc, HANDLE obj) { return Handle(); }
API HANDLE GetStockObject(int style) { return Handle(); }
API int SetROP2(HANDLE hdc, int mode) { return 13; /* R2_COPYPEN, GDI's default */ }
API int SetBkMode(HANDLE hdc, int mode) { return 2; /* OPAQUE, GDI's default */ }
