/* Stand-in for the parts of Windows' user32, gdi32 and opengl32 (WGL) that JollySaver calls, over Xlib
 * and GLX, so that the saver runs under Mono and Xvfb. It is not part of the product. Built as
 * libuser32.so; libgdi32.so and libopengl32.so are links to it, so that all three names share one
 * X connection. A window handle is an X window id, and so is a device context. The OpenGL 1.1
 * functions come from libGL, which this library links. */
#include <GL/glx.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <string.h>

typedef struct { int l, t, r, b; } RECT;

static Display *dpy;

static Display *X(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* The window's attributes; 0 when the window is gone. The error goes to a handler of our own
 * for the call, not to Mono's. */
static int attributes(void *hwnd, XWindowAttributes *a)
{
    XSync(X(), False);
    XErrorHandler old = XSetErrorHandler(ignore_error);
    int ok = XGetWindowAttributes(X(), (Window)hwnd, a);
    XSync(X(), False);
    XSetErrorHandler(old);
    return ok;
}

/* ---- user32 ---- */
void *GetDC(void *hwnd) { return hwnd; }
int IsWindow(void *hwnd) { XWindowAttributes a; return attributes(hwnd, &a) != 0; }
int SetProcessDpiAwarenessContext(void *ctx) { (void)ctx; return 1; }
int SetProcessDPIAware(void) { return 1; }
/* Window styles have no X counterpart: SetParent already makes the window a child. */
int SetWindowLong(void *hwnd, int index, int value) { (void)hwnd; (void)index; (void)value; return 0; }

int GetClientRect(void *hwnd, RECT *rc)
{
    XWindowAttributes a;
    if (!attributes(hwnd, &a)) return 0;
    rc->l = rc->t = 0; rc->r = a.width; rc->b = a.height;
    return 1;
}

/* A Mono form's handle is its client area, inside a frame window of Mono's own that Mono keeps
 * placing in screen coordinates. On Windows the form is one window and moves as a whole: here the
 * frame goes into the new parent too, so nothing is left behind, and the client area is put above
 * it at 0,0, where Mono keeps it for a borderless form. */
void *SetParent(void *child, void *parent)
{
    Window root, old = 0, *kids = NULL;
    unsigned n;
    if (XQueryTree(X(), (Window)child, &root, &old, &kids, &n) && kids) XFree(kids);
    if (old && old != root) XReparentWindow(X(), old, (Window)parent, 0, 0);
    XReparentWindow(X(), (Window)child, (Window)parent, 0, 0);
    XSync(X(), False);
    return (void *)old;
}

/* ---- gdi32: the pixel format is the window's own visual ---- */
int ChoosePixelFormat(void *dc, const void *pfd)
{
    XWindowAttributes a;
    (void)pfd;
    return attributes(dc, &a) ? (int)XVisualIDFromVisual(a.visual) : 0;
}

int SetPixelFormat(void *dc, int format, const void *pfd)
{
    (void)pfd;
    return ChoosePixelFormat(dc, NULL) == format;
}

int SwapBuffers(void *dc)
{
    glXSwapBuffers(X(), (GLXDrawable)dc);
    return 1;
}

/* ---- opengl32: WGL ---- */
void *wglCreateContext(void *dc)
{
    XWindowAttributes a;
    XVisualInfo want, *vi;
    int n;
    if (!attributes(dc, &a)) return NULL;
    want.visualid = XVisualIDFromVisual(a.visual);
    vi = XGetVisualInfo(X(), VisualIDMask, &want, &n);
    if (!vi) return NULL;
    GLXContext ctx = glXCreateContext(X(), vi, NULL, True);
    XFree(vi);
    return ctx;
}

int wglMakeCurrent(void *dc, void *ctx)
{
    return glXMakeCurrent(X(), (GLXDrawable)dc, (GLXContext)ctx);
}

/* GL entry points from GLX; no WGL extension is provided (no swap control, no DX interop). */
void *wglGetProcAddress(const char *name)
{
    if (strncmp(name, "wgl", 3) == 0) return NULL;
    return (void *)glXGetProcAddressARB((const GLubyte *)name);
}
