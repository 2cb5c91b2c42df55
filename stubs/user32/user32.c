/* libuser32.so - a stand-in for Windows' user32.dll on Linux, answering from X11.
 * It implements exactly the entry points src/ScreenRuler/Native.cs imports. Mono loads it for
 * DllImport("user32.dll") when this directory is on LD_LIBRARY_PATH; under Mono a WinForms Handle is an X window id.
 * Build: make -C stubs/user32   (= gcc -shared -fPIC -O2 -o libuser32.so user32.c -lX11 -lXRes -lXext)
 * Deps:  libx11-dev libxres-dev libxext-dev
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/shape.h>

typedef uintptr_t HWND;
typedef int (*WNDENUMPROC)(HWND, intptr_t);
typedef struct { int left, top, right, bottom; } RECT;

static Display *dpy;
static Window root;
static int (*prev_handler)(Display *, XErrorEvent *);

/* errors on our own connection are about windows that are gone (BadWindow, BadMatch...): never fatal */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) return 0;
    return prev_handler ? prev_handler(d, e) : 0;
}

static Display *D(void)
{
    if (dpy) return dpy;
    XInitThreads();
    dpy = XOpenDisplay(NULL);
    if (!dpy) return NULL;
    root = DefaultRootWindow(dpy);
    prev_handler = XSetErrorHandler(on_error);
    return dpy;
}

static int attrs(HWND h, XWindowAttributes *a)
{
    return h && D() && XGetWindowAttributes(dpy, (Window)h, a);
}

/* outermost ancestor: the one whose parent is the root (under a window manager, its frame);
   0 for the root or a window that is gone */
static Window outermost(Window w)
{
    Window r, parent, *kids;
    unsigned int n;
    if (!w || !D() || w == root) return 0;
    for (;;)
    {
        if (!XQueryTree(dpy, w, &r, &parent, &kids, &n)) return 0;
        if (kids) XFree(kids);
        if (parent == root || !parent) return w;
        w = parent;
    }
}

/* whether w carries WM_STATE */
static int has_wm_state(Window w, Atom wm_state)
{
    Atom type = None;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, w, wm_state, 0, 0, False, AnyPropertyType, &type, &format, &n, &after, &data) == Success
        && data) XFree(data);
    return type != None;
}

/* the first descendant of w that carries WM_STATE, searched level by level as xprop finds a client window;
   0 where none has it */
static Window child_with_wm_state(Window w, Atom wm_state)
{
    Window r, parent, *kids = NULL, found = 0;
    unsigned int n, i;
    if (!XQueryTree(dpy, w, &r, &parent, &kids, &n)) return 0;
    for (i = 0; i < n && !found; i++)
        if (has_wm_state(kids[i], wm_state)) found = kids[i];
    for (i = 0; i < n && !found; i++) found = child_with_wm_state(kids[i], wm_state);
    if (kids) XFree(kids);
    return found;
}

/* the top-level window as Windows means it: the program's window in the outermost one t, that is t or its
   first descendant with WM_STATE, which a window manager sets on the windows it manages (the client in its
   frame); t itself where none has it. That last answer is kept for a second: the program asks every 40 ms,
   and without a window manager the whole tree of t is searched */
static Window client_of(Window t)
{
    static Window bare;
    static time_t bare_at;
    Window c;
    Atom wm_state;
    if (!t) return 0;
    if (t == bare && time(NULL) - bare_at < 1) return t;
    wm_state = XInternAtom(dpy, "WM_STATE", False);
    if (has_wm_state(t, wm_state)) return t;
    c = child_with_wm_state(t, wm_state);
    if (c) return c;
    bare = t;
    bare_at = time(NULL);
    return t;
}

/* top-level ancestor: the program's window that holds w; 0 for the root or a window that is gone */
static Window top_level(Window w)
{
    return client_of(outermost(w));
}

HWND GetForegroundWindow(void)
{
    Window focus, r, child;
    int revert, rx, ry, wx, wy;
    unsigned int mask;
    if (!D()) return 0;
    XGetInputFocus(dpy, &focus, &revert);
    if (focus != PointerRoot && focus != None && focus != root) return top_level(focus);
    /* focus follows the pointer (Xvfb without a window manager): the top-level under the pointer */
    if (!XQueryPointer(dpy, root, &r, &child, &rx, &ry, &wx, &wy, &mask)) return 0;
    return client_of(child);
}

HWND GetAncestor(HWND h, unsigned int flags)
{
    (void)flags;   /* only GA_ROOT is used */
    return top_level((Window)h);
}

int IsWindow(HWND h)
{
    XWindowAttributes a;
    return attrs(h, &a);
}

int IsWindowVisible(HWND h)
{
    XWindowAttributes a;
    return attrs(h, &a) && a.map_state == IsViewable;
}

int IsIconic(HWND h)
{
    Atom type;
    int format, iconic = 0;
    unsigned long n, after;
    unsigned char *data = NULL;
    if (!h || !D()) return 0;
    Atom wm_state = XInternAtom(dpy, "WM_STATE", False);
    if (XGetWindowProperty(dpy, (Window)h, wm_state, 0, 2, False, wm_state, &type, &format, &n, &after, &data) == Success
        && data && n >= 1 && format == 32)
        iconic = ((long *)data)[0] == IconicState;
    if (data) XFree(data);
    return iconic;
}

int GetWindowRect(HWND h, RECT *rc)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!attrs(h, &a) || !XTranslateCoordinates(dpy, (Window)h, root, 0, 0, &x, &y, &child)) return 0;
    rc->left = x; rc->top = y; rc->right = x + a.width; rc->bottom = y + a.height;
    return 1;
}

/* UTF-8 -> UTF-16, at most max-1 units, zero-terminated; returns the units written */
static int to_utf16(const unsigned char *s, uint16_t *out, int max)
{
    int n = 0;
    if (max <= 0) return 0;
    while (*s)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            if (n + 2 > max - 1) break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (c >> 10));
            out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        }
        else
        {
            if (n + 1 > max - 1) break;
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
    return n;
}

int GetWindowTextW(HWND h, uint16_t *buf, int max)
{
    Atom type;
    int format, len = 0;
    unsigned long n, after;
    unsigned char *data = NULL;
    XTextProperty tp;
    char **list;
    int count;
    if (max > 0) buf[0] = 0;
    if (!h || !D()) return 0;
    Atom utf8 = XInternAtom(dpy, "UTF8_STRING", False);
    if (XGetWindowProperty(dpy, (Window)h, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False, utf8,
                           &type, &format, &n, &after, &data) == Success && data && n > 0 && format == 8)
        len = to_utf16(data, buf, max);
    if (data) XFree(data);
    if (len) return len;
    if (XGetWMName(dpy, (Window)h, &tp) && tp.value)
    {
        if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &count) >= Success && count > 0)
        {
            len = to_utf16((unsigned char *)list[0], buf, max);
            XFreeStringList(list);
        }
        XFree(tp.value);
    }
    return len;
}

/* _NET_WM_WINDOW_TYPE of the window, or None */
static Atom window_type(Window w)
{
    Atom type, t = None;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_WINDOW_TYPE", False), 0, 1, False, XA_ATOM,
                           &type, &format, &n, &after, &data) == Success && data && n == 1 && format == 32)
        t = (Atom)((long *)data)[0];
    if (data) XFree(data);
    return t;
}

/* a dock (panel, tray) is the taskbar and a desktop window is the desktop, as Windows' shell classes;
   any other window answers with the class of WM_CLASS */
int GetClassNameW(HWND h, uint16_t *buf, int max)
{
    XClassHint ch;
    Atom t;
    int len = 0;
    if (max > 0) buf[0] = 0;
    if (!h || !D()) return 0;
    t = window_type((Window)h);
    if (t != None && t == XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_DOCK", False))
        return to_utf16((const unsigned char *)"Shell_TrayWnd", buf, max);
    if (t != None && t == XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_DESKTOP", False))
        return to_utf16((const unsigned char *)"Progman", buf, max);
    if (!XGetClassHint(dpy, (Window)h, &ch)) return 0;
    if (ch.res_class) len = to_utf16((unsigned char *)ch.res_class, buf, max);
    XFree(ch.res_name);
    XFree(ch.res_class);
    return len;
}

/* Mono sets no _NET_WM_PID, so ask the server which client owns the window */
unsigned int GetWindowThreadProcessId(HWND h, unsigned int *pid)
{
    XResClientIdSpec spec = { (XID)h, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0, i;
    unsigned int p = 0;
    if (h && D() && XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success)
    {
        for (i = 0; i < n; i++)
            if (XResGetClientIdType(&ids[i]) == XRES_CLIENT_ID_PID) p = (unsigned int)XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    if (pid) *pid = p;
    return p;   /* no threads in X: the pid stands in for the thread id */
}

HWND GetShellWindow(void) { return 0; }

/* raises the outermost window (the frame), focuses h; where focus follows the pointer (no window manager)
   it stays so, or nothing else could come in front again */
int SetForegroundWindow(HWND h)
{
    XWindowAttributes a;
    Window t = outermost((Window)h), f;
    int rv;
    if (!t) return 0;
    XRaiseWindow(dpy, t);
    XGetInputFocus(dpy, &f, &rv);
    if (f != PointerRoot && f != None && f != root && attrs(h, &a) && a.map_state == IsViewable)
        XSetInputFocus(dpy, (Window)h, RevertToPointerRoot, CurrentTime);
    XSync(dpy, False);
    return 1;
}

int AllowSetForegroundWindow(int pid) { (void)pid; return 1; }

/* only the z-order part: HWND_TOP (0) and HWND_TOPMOST (-1) raise the outermost window (the frame) */
int SetWindowPos(HWND h, intptr_t after, int x, int y, int cx, int cy, unsigned int flags)
{
    (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    Window t = outermost((Window)h);
    if (!t) return 0;
    if (after == 0 || after == -1) XRaiseWindow(dpy, t);
    XSync(dpy, False);
    return 1;
}

/* a plain stand-in: there are no global hotkeys here, so none registers */
int RegisterHotKey(HWND h, int id, unsigned int mods, unsigned int vk) { (void)h; (void)id; (void)mods; (void)vk; return 0; }
int UnregisterHotKey(HWND h, int id) { (void)h; (void)id; return 1; }

/* the root's children, topmost first (XQueryTree lists them bottom to top), each as its program's window */
int EnumWindows(WNDENUMPROC cb, intptr_t lparam)
{
    Window r, parent, *kids = NULL;
    unsigned int n;
    int i;
    if (!D() || !XQueryTree(dpy, root, &r, &parent, &kids, &n)) return 0;
    for (i = (int)n - 1; i >= 0; i--)
        if (!cb(client_of(kids[i]), lparam)) break;
    if (kids) XFree(kids);
    return 1;
}

/* Get/SetWindowLongW: one value per window and index; GWL_EXSTYLE's WS_EX_TRANSPARENT also acts, below */
static struct { HWND h; int index, value; } *longs;
static int nlongs;

static int find_long(HWND h, int index)
{
    int i;
    for (i = 0; i < nlongs; i++)
        if (longs[i].h == h && longs[i].index == index) return i;
    return -1;
}

int GetWindowLongW(HWND h, int index)
{
    int i = find_long(h, index);
    return i < 0 ? 0 : longs[i].value;
}

int SetWindowLongW(HWND h, int index, int value)
{
    int i = find_long(h, index), old;
    Window t;
    if (i < 0)
    {
        void *p = realloc(longs, (nlongs + 1) * sizeof *longs);
        if (!p) return 0;
        longs = p;
        i = nlongs++;
        longs[i].h = h; longs[i].index = index; longs[i].value = 0;
    }
    old = longs[i].value;
    longs[i].value = value;
    /* WS_EX_TRANSPARENT: an empty input shape on the outermost window lets the clicks through to the window
       beneath; cleared, the default input shape comes back */
    t = index == -20 ? outermost((Window)h) : 0;
    if (t)
    {
        if (value & 0x20) XShapeCombineRectangles(dpy, t, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
        else XShapeCombineMask(dpy, t, ShapeInput, 0, 0, None, ShapeSet);
        XSync(dpy, False);
    }
    return old;
}
