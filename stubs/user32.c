/*
 * Stand-in for the one Windows user32.dll function the editor calls, PostMessage, for running
 * under Mono on X11, where a control's Handle is its X window. Built as libuser32.so beside
 * CsMapEditor.exe, where Mono finds it for "user32.dll".
 *
 * Only WM_MOUSEWHEEL (0x020A) is handled: it becomes a ButtonPress and ButtonRelease of button 4
 * (wheel delta > 0) or 5, sent with XSendEvent to the window hwnd, at the x and y in lParam's low
 * and high words as given. Returns nonzero when sent, 0 otherwise (other messages, no display).
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>

#define WM_MOUSEWHEEL 0x020A

int PostMessage(void *hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    if (msg != WM_MOUSEWHEEL) return 0;
    Display *dpy = XOpenDisplay(NULL);
    if (dpy == NULL) return 0;
    short delta = (short)((wParam >> 16) & 0xffff);
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xbutton.type = ButtonPress;
    ev.xbutton.display = dpy;
    ev.xbutton.window = (Window)(uintptr_t)hwnd;
    ev.xbutton.root = DefaultRootWindow(dpy);
    ev.xbutton.time = CurrentTime;
    ev.xbutton.x = ev.xbutton.x_root = (short)(lParam & 0xffff);
    ev.xbutton.y = ev.xbutton.y_root = (short)((lParam >> 16) & 0xffff);
    ev.xbutton.button = delta > 0 ? Button4 : Button5;
    ev.xbutton.same_screen = True;
    int sent = XSendEvent(dpy, ev.xbutton.window, True, ButtonPressMask, &ev) != 0;
    ev.xbutton.type = ButtonRelease;
    ev.xbutton.state = ev.xbutton.button == Button4 ? Button4Mask : Button5Mask;
    sent = XSendEvent(dpy, ev.xbutton.window, True, ButtonReleaseMask, &ev) != 0 && sent;
    XFlush(dpy);
    XCloseDisplay(dpy);
    return sent;
}
