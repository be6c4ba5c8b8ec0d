/*
 * Stand-in for Windows' user32.dll under Mono on X11: built to stubs/bin/libuser32.so, which Mono
 * takes for DllImport("user32.dll") when stubs/bin is on LD_LIBRARY_PATH. Windows are X windows;
 * key state, pointer, window names and process ids come from Xlib and XRes, PrintWindow draws
 * XGetImage into the libgdiplus Graphics behind the HDC. There are no global hotkeys here.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int x, y; } POINT;
static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Window clipboardOwner;
static unsigned int clipboardSequence;

static Display *open_display(void) {
  pthread_mutex_lock(&lock);
  if (!dpy) { XInitThreads(); dpy = XOpenDisplay(NULL); }
  if (!dpy) pthread_mutex_unlock(&lock);
  return dpy;
}
static void done(void) { pthread_mutex_unlock(&lock); }

int SetProcessDPIAware(void) { return 1; }
int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int key) { return 0; }
int UnregisterHotKey(void *window, int id) { return 1; }

static int key_down(Display *d, const char keys[32], KeySym a, KeySym b) {
  KeyCode c1 = XKeysymToKeycode(d, a), c2 = b ? XKeysymToKeycode(d, b) : 0;
  return (c1 && (keys[c1 / 8] >> (c1 % 8) & 1)) || (c2 && (keys[c2 / 8] >> (c2 % 8) & 1));
}

short GetAsyncKeyState(int vk) {
  Display *d = open_display(); int down = 0;
  if (!d) return 0;
  if (vk == 0x01) {
    Window r, c; int rx, ry, wx, wy; unsigned int mask = 0;
    XQueryPointer(d, DefaultRootWindow(d), &r, &c, &rx, &ry, &wx, &wy, &mask);
    down = (mask & Button1Mask) != 0;
  } else {
    char keys[32]; XQueryKeymap(d, keys);
    if (vk == 0x10) down = key_down(d, keys, XK_Shift_L, XK_Shift_R);
    else if (vk == 0x11) down = key_down(d, keys, XK_Control_L, XK_Control_R);
    else if (vk == 0x12) down = key_down(d, keys, XK_Alt_L, XK_Alt_R);
    else if (vk == 0x1B) down = key_down(d, keys, XK_Escape, 0);
  }
  done();
  return down ? (short)0x8000 : 0;
}

/* The top-level window under the pointer, else the focus window. */
uintptr_t GetForegroundWindow(void) {
  Display *d = open_display(); Window r, c = None; int rx, ry, wx, wy, revert; unsigned int mask;
  if (!d) return 0;
  XQueryPointer(d, DefaultRootWindow(d), &r, &c, &rx, &ry, &wx, &wy, &mask);
  if (c == None) { XGetInputFocus(d, &c, &revert); if (c == PointerRoot) c = None; }
  done();
  return c;
}

uintptr_t WindowFromPoint(POINT p) {
  Display *d = open_display(); Window c = None; int x, y;
  if (!d) return 0;
  XTranslateCoordinates(d, DefaultRootWindow(d), DefaultRootWindow(d), p.x, p.y, &x, &y, &c);
  done();
  return c;
}

static unsigned int pid_of(Display *d, Window w) {
  XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK }; XResClientIdValue *values = NULL;
  long count = 0; unsigned int pid = 0; int event, error;
  if (!w || !XResQueryExtension(d, &event, &error)) return 0;
  if (XResQueryClientIds(d, 1, &spec, &count, &values) == Success) {
    for (long i = 0; i < count; i++) { pid_t p = XResGetClientPid(&values[i]); if (p > 0) pid = p; }
    XResClientIdsDestroy(count, values);
  }
  return pid;
}

unsigned int GetWindowThreadProcessId(uintptr_t window, unsigned int *pid) {
  Display *d = open_display(); unsigned int p = 0;
  if (d) { p = pid_of(d, window); done(); }
  if (pid) *pid = p;
  return p;
}

/* The X PRIMARY selection's owner; the UI Automation stand-in reads the selection through it. */
uintptr_t PrimarySelectionOwner(void) {
  Display *d = open_display(); Window w;
  if (!d) return 0;
  w = XGetSelectionOwner(d, XA_PRIMARY); done();
  return w;
}

int GetWindowText(uintptr_t window, uint16_t *text, int count) {
  Display *d = open_display(); char *name = NULL; int n = 0;
  if (count > 0) text[0] = 0;
  if (!d) return 0;
  if (window && XFetchName(d, window, &name) && name) {
    for (unsigned char *s = (unsigned char *)name; *s && n < count - 1; ) {
      unsigned int c = *s++;
      if (c >= 0xE0 && s[0] && s[1]) { c = (c & 0x0F) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F); s += 2; }
      else if (c >= 0xC0 && s[0]) { c = (c & 0x1F) << 6 | (s[0] & 0x3F); s++; }
      text[n++] = (uint16_t)c;
    }
    text[n] = 0; XFree(name);
  }
  done();
  return n;
}

uintptr_t GetClipboardOwner(void) {
  Display *d = open_display(); Window w;
  if (!d) return 0;
  w = XGetSelectionOwner(d, XInternAtom(d, "CLIPBOARD", False)); done();
  return w;
}

/* X keeps no sequence number: count the changes of the clipboard's owner seen so far. */
unsigned int GetClipboardSequenceNumber(void) {
  uintptr_t owner = GetClipboardOwner();
  pthread_mutex_lock(&lock);
  if (owner != clipboardOwner) { clipboardOwner = owner; clipboardSequence++; }
  unsigned int n = clipboardSequence; pthread_mutex_unlock(&lock);
  return n;
}

int GdipGetDC(void *graphics, void **hdc);
int GdipReleaseDC(void *graphics, void *hdc);
int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipDrawImageI(void *graphics, void *image, int x, int y);
int GdipDisposeImage(void *image);

/* libgdiplus hands out the Graphics itself as the HDC and keeps it busy until it is released. */
int PrintWindow(uintptr_t window, void *hdc, unsigned int flags) {
  Display *d = open_display(); XWindowAttributes a; XImage *image; void *bitmap = NULL, *again = NULL; int ok = 0;
  if (!d) return 0;
  XSync(d, False);
  if (window && XGetWindowAttributes(d, window, &a) && a.width > 0 && a.height > 0
      && (image = XGetImage(d, window, 0, 0, a.width, a.height, AllPlanes, ZPixmap))) {
    if (image->bits_per_pixel == 32) {
      for (int i = 0; i < a.width * a.height; i++) ((uint32_t *)image->data)[i] |= 0xFF000000u;
      GdipReleaseDC(hdc, hdc);
      if (GdipCreateBitmapFromScan0(a.width, a.height, image->bytes_per_line, 0x0026200A, (unsigned char *)image->data, &bitmap) == 0) {
        ok = GdipDrawImageI(hdc, bitmap, 0, 0) == 0; GdipDisposeImage(bitmap);
      }
      GdipGetDC(hdc, &again);
    }
    XDestroyImage(image);
  }
  done();
  return ok;
}
