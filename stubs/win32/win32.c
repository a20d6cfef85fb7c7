/*
 * Stand-in for the Windows gdi32/user32 entry points that CyneVex Agent calls, for running it
 * under Mono on Linux (mapped by the <dllmap> entries in App.config beside this file).
 * CreateRoundRectRgn gives a libgdiplus region (a plain rectangle: corners are not rounded),
 * which Mono's Region.FromHrgn copies and DeleteObject frees. There is no window manager to hand
 * a drag to and no foreground window to report, so the user32 calls do nothing and report none.
 */
#include <stdint.h>

typedef struct { float X, Y, Width, Height; } GpRectF;
extern int GdipCreateRegionRect(const GpRectF *rect, void **region);

void *CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height)
{
    GpRectF rect = { (float)left, (float)top, (float)(right - left), (float)(bottom - top) };
    void *region = 0;
    (void)width; (void)height;
    return GdipCreateRegionRect(&rect, &region) == 0 ? region : 0;
}

extern int GdipDeleteRegion(void *region);

/* The only GDI objects handed here are CreateRoundRectRgn's regions. */
int DeleteObject(void *object) { return object && GdipDeleteRegion(object) == 0; }

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

void *GetForegroundWindow(void) { return 0; }

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *process_id)
{
    (void)hwnd;
    if (process_id) *process_id = 0;
    return 0;
}
