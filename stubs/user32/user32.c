/*
 * Stand-in for the window calls of Windows' user32.dll that Mono does not answer itself
 * (GetWindowRect, SetForegroundWindow, BringWindowToTop), done on the X server: under Mono a
 * window handle is its X window. PciUpdater.exe.config maps these calls here.
 */
#include <X11/Xlib.h>

typedef struct { int left, top, right, bottom; } rect;

static int ignore_error(Display *display, XErrorEvent *error)
{
    return 0;
}

static Display *open_display(void)
{
    static Display *display;
    if (!display && (display = XOpenDisplay(NULL)))
        XSetErrorHandler(ignore_error);
    return display;
}

int GetWindowRect(void *window, rect *bounds)
{
    Display *display = open_display();
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!display || !XGetWindowAttributes(display, (Window)window, &attributes) ||
        !XTranslateCoordinates(display, (Window)window, attributes.root, 0, 0, &x, &y, &child))
        return 0;
    bounds->left = x;
    bounds->top = y;
    bounds->right = x + attributes.width;
    bounds->bottom = y + attributes.height;
    return 1;
}

int BringWindowToTop(void *window)
{
    Display *display = open_display();
    if (!display)
        return 0;
    XRaiseWindow(display, (Window)window);
    XSync(display, False);
    return 1;
}

int SetForegroundWindow(void *window)
{
    Display *display = open_display();
    if (!display || !BringWindowToTop(window))
        return 0;
    XSetInputFocus(display, (Window)window, RevertToParent, CurrentTime);
    XSync(display, False);
    return 1;
}
