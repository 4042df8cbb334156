/*
 * Stand-in, off Windows only, for the user32, shell32 and kernel32 calls that src/Win.cs
 * imports. Mono reaches it through the dllmaps in stubs/App.config. Each call
 * answers from this machine: the X server (focus window, its _NET_WM_PID, idle time from
 * the MIT-SCREEN-SAVER extension) and /proc. A process "handle" is its pid.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/scrnsaver.h>
#include <iconv.h>
#include <malloc.h>
#include <uchar.h>
#include <stdint.h>
#include <stdio.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

static Display *dpy;

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* The display is opened once; a window that goes away between two calls gives an X error,
 * which is ignored while our calls run and does not reach the handler of Windows Forms. */
static Display *open_display(XErrorHandler *old)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (dpy) *old = XSetErrorHandler(ignore_error);
    return dpy;
}

static void close_call(XErrorHandler old)
{
    XSync(dpy, False);
    XSetErrorHandler(old);
}

void *GetForegroundWindow(void)
{
    XErrorHandler old;
    Window w = None;
    int revert;
    if (!open_display(&old)) return NULL;
    XGetInputFocus(dpy, &w, &revert);
    if (w == PointerRoot || w == DefaultRootWindow(dpy)) w = None;
    close_call(old);
    return (void *)(uintptr_t)w;
}

static unsigned long window_pid(Window w)
{
    Atom prop = XInternAtom(dpy, "_NET_WM_PID", False), type;
    while (w != None) {
        int format;
        unsigned long n, after, pid = 0;
        unsigned char *data = NULL;
        Window root, parent, *kids = NULL;
        unsigned int nkids;
        if (XGetWindowProperty(dpy, w, prop, 0, 1, False, XA_CARDINAL, &type, &format, &n, &after, &data) == Success && data) {
            if (n == 1 && format == 32) pid = *(unsigned long *)data;
            XFree(data);
            if (pid) return pid;
        }
        if (!XQueryTree(dpy, w, &root, &parent, &kids, &nkids)) return 0;
        if (kids) XFree(kids);
        w = parent == root ? None : parent;
    }
    return 0;
}

uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid)
{
    XErrorHandler old;
    *pid = 0;
    if (!h || !open_display(&old)) return 0;
    *pid = (uint32_t)window_pid((Window)(uintptr_t)h);
    close_call(old);
    return *pid; /* on Linux the main thread's id is the pid */
}

int GetLastInputInfo(LASTINPUTINFO *p)
{
    XErrorHandler old;
    XScreenSaverInfo *info;
    int event, error, ok = 0;
    struct timespec now;
    if (!open_display(&old)) return 0;
    if (XScreenSaverQueryExtension(dpy, &event, &error) && (info = XScreenSaverAllocInfo())) {
        if (XScreenSaverQueryInfo(dpy, DefaultRootWindow(dpy), info)) {
            /* Mono's Environment.TickCount is CLOCK_MONOTONIC in milliseconds. */
            clock_gettime(CLOCK_MONOTONIC, &now);
            p->dwTime = (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000 - info->idle);
            ok = 1;
        }
        XFree(info);
    }
    close_call(old);
    return ok;
}

int SetProcessDPIAware(void) { return 1; }

/* 2 (QUNS_BUSY) when the focus window, with its border, covers the whole screen, else 5 (QUNS_ACCEPTS_NOTIFICATIONS). */
int SHQueryUserNotificationState(int *state)
{
    XErrorHandler old;
    XWindowAttributes a;
    Window w = (Window)(uintptr_t)GetForegroundWindow(), child;
    int x, y;
    if (!open_display(&old)) return 1;
    *state = 5;
    if (w != None && XGetWindowAttributes(dpy, w, &a) &&
        XTranslateCoordinates(dpy, w, a.root, 0, 0, &x, &y, &child) &&
        x - a.border_width <= 0 && y - a.border_width <= 0 &&
        x + a.width + a.border_width >= DisplayWidth(dpy, DefaultScreen(dpy)) &&
        y + a.height + a.border_width >= DisplayHeight(dpy, DefaultScreen(dpy)))
        *state = 2;
    close_call(old);
    return 0;
}

void *OpenProcess(uint32_t rights, int inherit, int pid)
{
    char path[64];
    (void)rights; (void)inherit;
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

int CloseHandle(void *h) { (void)h; return 1; }

/* The path of /proc/<pid>/exe, as UTF-16; size goes in as the buffer's length and comes back
 * as the characters written, without the terminating zero. */
int QueryFullProcessImageName(void *h, int flags, char16_t *name, int *size)
{
    char link[64], path[4096], *in = path, *out = (char *)name;
    size_t inleft, outleft = (size_t)(*size - 1) * sizeof(char16_t);
    ssize_t n;
    iconv_t cd;
    (void)flags;
    if (*size < 1) return 0;
    snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)h);
    if ((n = readlink(link, path, sizeof path)) <= 0) return 0;
    inleft = (size_t)n;
    if ((cd = iconv_open("UTF-16LE", "UTF-8")) == (iconv_t)-1) return 0;
    n = iconv(cd, &in, &inleft, &out, &outleft);
    iconv_close(cd);
    if (n < 0) return 0;
    *size = (int)((char16_t *)out - name);
    name[*size] = 0;
    return 1;
}

int SetProcessWorkingSetSize(void *p, intptr_t min, intptr_t max)
{
    (void)p; (void)min; (void)max;
    malloc_trim(0);
    return 1;
}
