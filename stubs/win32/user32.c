/* Stand-in for Windows user32.dll on Linux (libuser32.so): windows, cursor and keys come from the
   X server ($DISPLAY); the low-level keyboard hook is fed by the XRecord extension. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/Xproto.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <unistd.h>

typedef intptr_t nint;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef nint (*HOOKPROC)(int, nint, nint);
typedef int (*WNDENUMPROC)(nint, nint);
typedef struct { HOOKPROC proc; Display *ctl, *data; XRecordContext ctx; pthread_t th; volatile int stop; } Hook;

static Display *dpy;
static XErrorHandler prev_handler;
static char keys[32];           /* key state as of the last recorded event, while a hook runs */
static int hooks_live;
static char mouse_hook;         /* WH_MOUSE_LL: a handle that delivers nothing */

/* Errors on our own connection (e.g. a window gone mid-walk) are ignored; others go on. */
static int on_error(Display *d, XErrorEvent *e) { return d == dpy || !prev_handler ? 0 : prev_handler(d, e); }

static Display *disp(void)
{
    if (!dpy) { XInitThreads(); if ((dpy = XOpenDisplay(NULL))) prev_handler = XSetErrorHandler(on_error); }
    return dpy;
}

static unsigned char *prop(Window w, const char *name, Atom type, unsigned long *n)
{
    Atom t; int f; unsigned long after; unsigned char *data = NULL;
    *n = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1024, False, type,
                           &t, &f, n, &after, &data) != Success || !data) return NULL;
    if (t != type || f != 32 || !*n) { XFree(data); *n = 0; return NULL; }
    return data;
}

static const struct { int vk; KeySym ks; } table[] = {
    {0x1B, XK_Escape}, {0x20, XK_space}, {0x0D, XK_Return}, {0x2C, XK_Print}, {0x2D, XK_Insert},
    {0x2E, XK_Delete}, {0x24, XK_Home}, {0x23, XK_End}, {0x21, XK_Prior}, {0x22, XK_Next},
    {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down},
    {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R},
    {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xA5, XK_ISO_Level3_Shift}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R},
};

/* Windows virtual-key code of an X key code (0 when it has none). */
static int vk_of(int kc)
{
    KeySym ks = XkbKeycodeToKeysym(dpy, kc, 0, 0);
    if (ks >= XK_F1 && ks <= XK_F24) return 0x70 + (int)(ks - XK_F1);
    if (ks >= XK_a && ks <= XK_z) return 'A' + (int)(ks - XK_a);
    if (ks >= XK_A && ks <= XK_Z) return 'A' + (int)(ks - XK_A);
    if (ks >= XK_0 && ks <= XK_9) return '0' + (int)(ks - XK_0);
    for (size_t i = 0; i < sizeof table / sizeof *table; i++) if (table[i].ks == ks) return table[i].vk;
    return 0;
}

static void on_record(XPointer arg, XRecordInterceptData *r)
{
    Hook *h = (Hook *)arg;
    if (r->category == XRecordFromServer && r->data_len) {
        xEvent *e = (xEvent *)r->data;
        int type = e->u.u.type & 0x7f, kc = e->u.u.detail, vk = vk_of(kc);
        if (type == KeyPress || type == KeyRelease) {
            KBDLLHOOKSTRUCT k = { vk, kc - 8, type == KeyRelease ? 0x80 : 0, e->u.keyButtonPointer.time, 0 };
            if (vk) h->proc(0, type == KeyPress ? 0x100 : 0x101, (nint)&k);   /* WM_KEYDOWN / WM_KEYUP */
            if (type == KeyPress) keys[kc / 8] |= 1 << (kc % 8); else keys[kc / 8] &= ~(1 << (kc % 8));
        }
    }
    XRecordFreeData(r);
}

static void *run(void *arg)
{
    Hook *h = arg;
    int fd = ConnectionNumber(h->data);
    while (!h->stop) {
        fd_set s; FD_ZERO(&s); FD_SET(fd, &s);
        struct timeval tv = {0, 100000};
        select(fd + 1, &s, NULL, NULL, &tv);
        XRecordProcessReplies(h->data);
    }
    return NULL;
}

nint SetWindowsHookExW(int id, HOOKPROC proc, nint mod, uint32_t tid)
{
    if (id == 14) return (nint)&mouse_hook;
    if (id != 13 || !disp()) return 0;
    Hook *h = calloc(1, sizeof *h);
    XRecordRange *rg = XRecordAllocRange();
    XRecordClientSpec all = XRecordAllClients;
    h->proc = proc;
    h->ctl = XOpenDisplay(NULL);
    h->data = XOpenDisplay(NULL);
    if (h->ctl && h->data && rg) {
        rg->device_events.first = KeyPress;
        rg->device_events.last = KeyRelease;
        h->ctx = XRecordCreateContext(h->ctl, 0, &all, 1, &rg, 1);
        XSync(h->ctl, False);
    }
    if (rg) XFree(rg);
    if (!h->ctx || !XRecordEnableContextAsync(h->data, h->ctx, on_record, (XPointer)h)) {
        if (h->ctx) XRecordFreeContext(h->ctl, h->ctx);
        if (h->ctl) XCloseDisplay(h->ctl);
        if (h->data) XCloseDisplay(h->data);
        free(h);
        return 0;
    }
    if (!hooks_live++) XQueryKeymap(dpy, keys);
    pthread_create(&h->th, NULL, run, h);
    return (nint)h;
}

int UnhookWindowsHookEx(nint hh)
{
    if (hh == (nint)&mouse_hook) return 1;
    if (!hh) return 0;
    Hook *h = (Hook *)hh;
    h->stop = 1;
    pthread_join(h->th, NULL);
    XRecordDisableContext(h->ctl, h->ctx);
    XRecordFreeContext(h->ctl, h->ctx);
    XCloseDisplay(h->ctl);      /* sends the disable, so the data connection gets its last reply */
    XCloseDisplay(h->data);
    hooks_live--;
    free(h);
    return 1;
}

nint CallNextHookEx(nint hh, int code, nint wp, nint lp) { return 0; }

/* 0x8000 when down; VK_SHIFT/VK_CONTROL/VK_MENU stand for either side. */
short GetAsyncKeyState(int vk)
{
    char km[32];
    if (!disp()) return 0;
    if (hooks_live) memcpy(km, keys, sizeof km); else XQueryKeymap(dpy, km);
    for (int kc = 8; kc < 256; kc++) {
        if (!(km[kc / 8] & (1 << (kc % 8)))) continue;
        int v = vk_of(kc);
        if (v && (v == vk || (v >= 0xA0 && v <= 0xA5 && vk == 0x10 + (v - 0xA0) / 2))) return (short)0x8000;
    }
    return 0;
}

int GetCursorPos(POINT *p)
{
    Window r, c; int rx = 0, ry = 0, wx, wy; unsigned int m;
    int ok = disp() && XQueryPointer(dpy, DefaultRootWindow(dpy), &r, &c, &rx, &ry, &wx, &wy, &m);
    p->x = rx; p->y = ry;
    return ok;
}

/* Top-level client windows from the top of the stacking order down; HWND = X window id. */
int EnumWindows(WNDENUMPROC cb, nint lp)
{
    Window root, parent, *list = NULL; unsigned long n; unsigned int nq;
    if (!disp()) return 0;
    root = DefaultRootWindow(dpy);
    list = (Window *)prop(root, "_NET_CLIENT_LIST_STACKING", XA_WINDOW, &n);
    if (!list && XQueryTree(dpy, root, &root, &parent, &list, &nq)) n = nq;
    for (unsigned long i = n; i-- > 0;) if (!cb((nint)list[i], lp)) break;
    if (list) XFree(list);
    return 1;
}

int IsWindowVisible(nint w)
{
    XWindowAttributes a;
    return disp() && XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
}

int IsIconic(nint w)
{
    unsigned long n; int iconic = 0;
    if (!disp()) return 0;
    Atom wm_state = XInternAtom(dpy, "WM_STATE", False), hidden = XInternAtom(dpy, "_NET_WM_STATE_HIDDEN", False);
    long *s = (long *)prop(w, "WM_STATE", wm_state, &n);
    if (s) { iconic = s[0] == IconicState; XFree(s); }
    Atom *st = (Atom *)prop(w, "_NET_WM_STATE", XA_ATOM, &n);
    for (unsigned long i = 0; st && i < n; i++) if (st[i] == hidden) iconic = 1;
    if (st) XFree(st);
    return iconic;
}

/* _NET_WM_PID, else the X-Resource extension's pid of the window's client (Mono's forms set no
   _NET_WM_PID). */
uint32_t GetWindowThreadProcessId(nint w, uint32_t *pid)
{
    unsigned long n; uint32_t v = 0; long num = 0; XResClientIdValue *ids = NULL;
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    long *p = disp() ? (long *)prop(w, "_NET_WM_PID", XA_CARDINAL, &n) : NULL;
    if (p) { v = (uint32_t)p[0]; XFree(p); }
    else if (dpy && XResQueryClientIds(dpy, 1, &spec, &num, &ids) == Success) {
        for (long i = 0; i < num; i++) if (XResGetClientPid(&ids[i]) > 0) v = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(num, ids);
    }
    if (pid) *pid = v;
    return v;
}

/* Root-relative geometry of the window, border included. */
int GetWindowRect(nint w, RECT *r)
{
    XWindowAttributes a; Window child; int x, y;
    if (!w || !disp() || !XGetWindowAttributes(dpy, w, &a)
        || !XTranslateCoordinates(dpy, w, a.root, 0, 0, &x, &y, &child)) return 0;
    x -= a.border_width; y -= a.border_width;
    r->left = x; r->top = y; r->right = x + a.width + 2 * a.border_width; r->bottom = y + a.height + 2 * a.border_width;
    return 1;
}

/* The class part of WM_CLASS, as UTF-16. */
int GetClassNameW(nint w, uint16_t *buf, int max)
{
    XClassHint h = {0}; int n = 0;
    if (max <= 0 || !disp() || !XGetClassHint(dpy, w, &h)) return 0;
    for (const char *c = h.res_class ? h.res_class : ""; *c && n < max - 1; c++) buf[n++] = (unsigned char)*c;
    buf[n] = 0;
    XFree(h.res_name); XFree(h.res_class);
    return n;
}

nint FindWindowExW(nint parent, nint after, const uint16_t *cls, const uint16_t *title) { return 0; }
int SetWindowRgn(nint w, nint rgn, int redraw) { return 1; }
int ReleaseCapture(void) { return 1; }
/* WM_NCLBUTTONDOWN on HTCAPTION: the top-level X window (with WM hints) follows the pointer until
   the left button is released. Other messages answer 0. */
nint SendMessageW(nint w, int msg, nint wp, nint lp)
{
    Window root, parent, *kids, child, top = w; unsigned int n, mask; int px, py, rx, ry, x, y, wx, wy;
    XWMHints *hints;
    if (msg != 0xA1 || wp != 2 || !w || !disp()) return 0;
    while (!(hints = XGetWMHints(dpy, top)) && XQueryTree(dpy, top, &root, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == root) break;
        top = parent;
    }
    if (hints) XFree(hints);
    root = DefaultRootWindow(dpy);
    if (!XTranslateCoordinates(dpy, top, root, 0, 0, &x, &y, &child)
        || !XQueryPointer(dpy, root, &root, &child, &px, &py, &wx, &wy, &mask)) return 0;
    while (XQueryPointer(dpy, root, &root, &child, &rx, &ry, &wx, &wy, &mask) && (mask & Button1Mask)) {
        XMoveWindow(dpy, top, x + rx - px, y + ry - py);
        XFlush(dpy);
        usleep(10000);
    }
    return 0;
}
nint MonitorFromPoint(POINT pt, uint32_t flags) { return 1; }
