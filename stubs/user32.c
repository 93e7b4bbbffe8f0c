/* Stand-in for Windows' window manager library (user32.dll) for Mono's DllImport on Linux.
   Only what the project calls: ReleaseCapture and SendMessage(W/A). Nothing is done; SendMessage
   returns 0 and leaves any pointed-to data (e.g. the POINT of EM_GETSCROLLPOS 0x04DD) as it is. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessageW(intptr_t hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

intptr_t SendMessage(intptr_t hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    return SendMessageW(hWnd, msg, wParam, lParam);
}

intptr_t SendMessageA(intptr_t hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    return SendMessageW(hWnd, msg, wParam, lParam);
}
