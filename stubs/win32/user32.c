/* A stand-in for Windows' user32.dll, built as libuser32.so beside ModernPlayer.exe on every OS but
 * Windows, where Mono finds it for [DllImport("user32.dll")]. It holds only GetSystemMetrics, for the
 * width (0) and height (1) of the X screen that $DISPLAY names. */
#include <X11/Xlib.h>

int GetSystemMetrics(int index)
{
    Display *display = XOpenDisplay(NULL);
    if (!display) return 0;
    Screen *screen = DefaultScreenOfDisplay(display);
    int value = index == 0 ? WidthOfScreen(screen) : index == 1 ? HeightOfScreen(screen) : 0;
    XCloseDisplay(display);
    return value;
}
