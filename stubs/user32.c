/* Stand-in for the two calls of Windows' user32.dll that PINGdBm.exe's splash makes, through Xlib
 * on the X display: FindWindow(class, title) finds a top-level window by its title (the only caller
 * passes no class), and IsWindowVisible(hwnd) is true for a mapped, viewable window. A handle is
 * the window's X id. Strings come as UTF-16, as Mono passes CharSet.Unicode. */
#include <X11/Xlib.h>
#include <stdint.h>
#include <string.h>

static Display *dpy;

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static void to_utf8(const uint16_t *s, char *out, size_t max)
{
    size_t n = 0;
    for (; s && *s && n + 4 < max; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static int titled(Window w, const char *want)
{
    Atom type; int format; unsigned long count, after; unsigned char *v = NULL; char *name = NULL; int same = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &count, &after, &v) == Success && v) {
        same = strcmp((char *)v, want) == 0;
        XFree(v);
    } else if (XFetchName(dpy, w, &name) && name) {
        same = strcmp(name, want) == 0;
        XFree(name);
    }
    return same;
}

void *FindWindow(const uint16_t *cls, const uint16_t *title)
{
    Window root, parent, *kids = NULL, found = 0;
    unsigned int n, i;
    char want[1024];
    (void)cls;
    if (!dpy && !(dpy = XOpenDisplay(NULL))) return NULL;
    to_utf8(title, want, sizeof want);
    /* A window that goes away while it is looked at must not end the process. */
    XErrorHandler before = XSetErrorHandler(ignore_error);
    if (XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n)) {
        for (i = 0; i < n && !found; i++)
            if (titled(kids[i], want)) found = kids[i];
        if (kids) XFree(kids);
    }
    XSync(dpy, False);
    XSetErrorHandler(before);
    return (void *)(uintptr_t)found;
}

int IsWindowVisible(void *h)
{
    XWindowAttributes a;
    int visible;
    if (!dpy) return 0;
    XErrorHandler before = XSetErrorHandler(ignore_error);
    visible = XGetWindowAttributes(dpy, (Window)(uintptr_t)h, &a) && a.map_state == IsViewable;
    XSync(dpy, False);
    XSetErrorHandler(before);
    return visible;
}
