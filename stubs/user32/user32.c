/*
 * A stand-in for the two functions of Windows' user32.dll that BrareLin calls
 * (GetForegroundWindow, GetWindowThreadProcessId), written for this project. Built as
 * libuser32.so, which Mono loads for "user32.dll" on Linux. The answers come from the X
 * server named by DISPLAY: the active window the window manager names (_NET_ACTIVE_WINDOW)
 * or else the window holding the input focus; and the process that owns a window: the id
 * its owner stamped on it (_NET_WM_PID, looked up from the window towards the root), else
 * the process the X server knows for the client that made the window (X-Resource extension,
 * for toolkits that stamp nothing, as Mono's WinForms).
 */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/XRes.h>

static Display *display;
static int failed;

/* Xlib reports errors through one handler per process; ours only notes them. */
static int note_error(Display *d, XErrorEvent *e)
{
    (void)d;
    (void)e;
    failed = 1;
    return 0;
}

/* The connection, opened on first use; NULL when there is no X server. */
static Display *connection(void)
{
    if (display == NULL)
        display = XOpenDisplay(NULL);
    return display;
}

/* One CARDINAL or WINDOW value of a window property; 0 when the window has none. */
static unsigned long read_property(Display *d, Window w, const char *name, Atom type)
{
    Atom property = XInternAtom(d, name, True);
    Atom actual;
    int format;
    unsigned long count, after, value = 0;
    unsigned char *data = NULL;
    if (property == None)
        return 0;
    if (XGetWindowProperty(d, w, property, 0, 1, False, type, &actual, &format, &count, &after, &data) == Success
        && data != NULL && actual == type && format == 32 && count == 1)
        value = *(unsigned long *)data;
    if (data != NULL)
        XFree(data);
    return value;
}

/* The process of the client that made the window, as the X server knows it; 0 when unknown. */
static unsigned long client_pid(Display *d, Window w)
{
    int event, error;
    long count = 0;
    unsigned long pid = 0;
    XResClientIdSpec spec;
    XResClientIdValue *ids = NULL;
    if (!XResQueryExtension(d, &event, &error))
        return 0;
    spec.client = w;
    spec.mask = XRES_CLIENT_ID_PID_MASK;
    if (XResQueryClientIds(d, 1, &spec, &count, &ids) == Success)
    {
        for (long i = 0; i < count; i++)
        {
            pid_t p = XResGetClientPid(&ids[i]);
            if (p > 0)
                pid = (unsigned long)p;
        }
        XResClientIdsDestroy(count, ids);
    }
    return pid;
}

/* The foreground window: the window manager's active window, else the focus window; 0 when none. */
void *GetForegroundWindow(void)
{
    Display *d = connection();
    Window focus = 0;
    int revert;
    XErrorHandler previous;
    if (d == NULL)
        return NULL;
    previous = XSetErrorHandler(note_error);
    failed = 0;
    focus = read_property(d, DefaultRootWindow(d), "_NET_ACTIVE_WINDOW", XA_WINDOW);
    if (focus == 0)
    {
        XGetInputFocus(d, &focus, &revert);
        /* None and PointerRoot name no window. */
        if (focus == None || focus == PointerRoot)
            focus = 0;
    }
    XSync(d, False);
    XSetErrorHandler(previous);
    return failed ? NULL : (void *)(uintptr_t)focus;
}

/*
 * The id of the process that owns the window (its _NET_WM_PID, or that of the nearest ancestor
 * that has one, else the process of the client that made it) goes to *processId. Answers the thread id, which on Linux is the id of the
 * process's main thread, the process id itself; 0 and *processId = 0 when the window is not
 * known or names no process.
 */
uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *processId)
{
    Display *d = connection();
    Window w = (Window)(uintptr_t)hWnd;
    unsigned long pid = 0;
    XErrorHandler previous;
    if (processId != NULL)
        *processId = 0;
    if (d == NULL || w == 0)
        return 0;
    previous = XSetErrorHandler(note_error);
    failed = 0;
    while (w != 0 && !failed)
    {
        Window root, parent, *children = NULL;
        unsigned int count;
        pid = read_property(d, w, "_NET_WM_PID", XA_CARDINAL);
        if (pid != 0 || !XQueryTree(d, w, &root, &parent, &children, &count))
            break;
        if (children != NULL)
            XFree(children);
        w = parent == root ? 0 : parent;
    }
    if (pid == 0 && !failed)
        pid = client_pid(d, (Window)(uintptr_t)hWnd);
    XSync(d, False);
    XSetErrorHandler(previous);
    if (failed)
        pid = 0;
    if (processId != NULL)
        *processId = (uint32_t)pid;
    return (uint32_t)pid;
}
