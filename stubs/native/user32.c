/* Stand-in for the two calls of Windows' user32.dll that 003 makes on its form: ShowWindow and
 * SetForegroundWindow. Under Mono a form's handle is its X11 client window; the calls act on the
 * top-level window holding it, on the display Mono draws on (libX11 is already loaded by Mono). */
#include <dlfcn.h>
#include <X11/Xlib.h>

static void *x11(const char *name)
{
    static void *lib;
    if (!lib)
        lib = dlopen("libX11.so.6", RTLD_LAZY);
    return lib ? dlsym(lib, name) : NULL;
}
#define X(f) ((__typeof__(f) *)x11(#f))

/* Opens the display and finds the child of the root window that holds hWnd. */
static Display *top_level(void *hWnd, Window *top)
{
    Display *dpy = X(XOpenDisplay)(NULL);
    Window w = (Window)hWnd, root, parent, *children;
    unsigned int n;
    if (!dpy)
        return NULL;
    for (*top = w; X(XQueryTree)(dpy, w, &root, &parent, &children, &n); w = parent) {
        if (children)
            X(XFree)(children);
        *top = w;
        if (parent == root || !parent)
            break;
    }
    return dpy;
}

/* Returns whether the window was visible before; a nCmdShow of 0 (SW_HIDE) hides it, any
 * other shows and raises it. */
int ShowWindow(void *hWnd, int nCmdShow)
{
    Window top;
    XWindowAttributes a;
    Display *dpy = top_level(hWnd, &top);
    if (!dpy)
        return 0;
    X(XGetWindowAttributes)(dpy, top, &a);
    if (nCmdShow == 0)
        X(XUnmapWindow)(dpy, top);
    else
        X(XMapRaised)(dpy, top);
    X(XCloseDisplay)(dpy);
    return a.map_state != IsUnmapped;
}

/* Raises the window and gives it the input focus once it is viewable. */
int SetForegroundWindow(void *hWnd)
{
    Window top;
    XWindowAttributes a;
    Display *dpy = top_level(hWnd, &top);
    if (!dpy)
        return 0;
    X(XRaiseWindow)(dpy, top);
    X(XSync)(dpy, False);
    X(XGetWindowAttributes)(dpy, top, &a);
    if (a.map_state == IsViewable)
        X(XSetInputFocus)(dpy, top, RevertToParent, CurrentTime);
    X(XCloseDisplay)(dpy);
    return a.map_state == IsViewable;
}
