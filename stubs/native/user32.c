/* Stand-in for the two calls of Windows' user32.dll that 003 makes on its form: ShowWindow and
 * SetForegroundWindow. Under Mono a form's handle is its X11 client window; the calls map, raise
 * and focus the top-level window holding it, through the libX11 that Mono has already loaded. */
#include <dlfcn.h>
#include <stddef.h>

typedef unsigned long Window;
typedef int (*x_fn)();

static x_fn x11(const char *name)
{
    static void *lib;
    if (!lib)
        lib = dlopen("libX11.so.6", RTLD_LAZY);
    return (x_fn)dlsym(lib, name);
}

/* Opens the display and finds the child of the root window that holds hWnd. */
static void *top_level(void *hWnd, Window *top)
{
    void *dpy = ((void *(*)(const char *))x11("XOpenDisplay"))(NULL);
    Window w = (Window)hWnd, root, parent, *children;
    unsigned int n;
    for (*top = w; dpy && x11("XQueryTree")(dpy, w, &root, &parent, &children, &n); w = parent) {
        if (children)
            x11("XFree")(children);
        *top = w;
        if (parent == root || !parent)
            break;
    }
    return dpy;
}

/* Shows and raises the window (the program passes SW_RESTORE); nonzero once done. */
int ShowWindow(void *hWnd, int nCmdShow)
{
    Window top;
    void *dpy = top_level(hWnd, &top);
    if (!dpy)
        return 0;
    x11("XMapRaised")(dpy, top);
    x11("XCloseDisplay")(dpy);
    return 1;
}

/* Raises the window and gives it the input focus; nonzero once done. */
int SetForegroundWindow(void *hWnd)
{
    Window top;
    void *dpy = top_level(hWnd, &top);
    if (!dpy)
        return 0;
    x11("XRaiseWindow")(dpy, top);
    x11("XSetInputFocus")(dpy, top, 2 /* RevertToParent */, 0L /* CurrentTime */);
    x11("XCloseDisplay")(dpy);
    return 1;
}
