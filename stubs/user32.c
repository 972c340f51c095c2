/* Stands in for Windows' user32.dll under Mono on Linux: no window of another program and no
   clipboard events; keys (the low-level keyboard hook, GetAsyncKeyState) follow the X server's
   keyboard, and a layered window's bitmap is put into its X window; calls that must succeed for
   the caller to go on do. */
#include "gdiplus.h"
#include <stdint.h>
#include <stdlib.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>

typedef void *HANDLE;

/* The stand-in's own X connection, opened on first use and returned locked (NULL, unlocked, where
   no display can be opened): the hook thread and the program's threads share it. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static KeyCode codes[256];
/* The virtual keys the recording-key rules read, modifiers first so that keys pressed together
   reach the hook after the modifiers. */
static const unsigned char watched[] = "\xA2\xA3\xA4\xA5\xA0\xA1\x5B\x5C\x20\x1B" "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
static const struct { unsigned char key; KeySym symbol; } named[] = {
    {0xA2, XK_Control_L}, {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xA0, XK_Shift_L},
    {0xA1, XK_Shift_R}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x1B, XK_Escape}};

static Display *open_display(void)
{
    pthread_mutex_lock(&lock);
    if (!display && (display = XOpenDisplay(NULL)))
        for (const unsigned char *key = watched; *key; key++) {
            /* Space, digits and capital letters are their own X symbols once lowered. */
            KeySym symbol = *key >= 'A' && *key <= 'Z' ? *key + 32 : *key;
            for (unsigned i = 0; i < sizeof named / sizeof *named; i++) if (named[i].key == *key) symbol = named[i].symbol;
            codes[*key] = XKeysymToKeycode(display, symbol);
        }
    if (!display) pthread_mutex_unlock(&lock);
    return display;
}

/* Which watched virtual keys are down now; 0 where there is no display. */
static int keyboard(char down[256])
{
    char map[32];
    if (!open_display()) return 0;
    XQueryKeymap(display, map);
    pthread_mutex_unlock(&lock);
    for (const unsigned char *key = watched; *key; key++) down[*key] = codes[*key] && map[codes[*key] / 8] >> codes[*key] % 8 & 1;
    return 1;
}

typedef intptr_t (*HOOKPROC)(int code, intptr_t message, void *data);
struct hook { HOOKPROC procedure; pthread_t thread; volatile int stop; };

/* Polls the keyboard every 10 ms and reports each change as Windows reports a key event: releases
   first, then presses. X has no way to hold a key back from other programs, so the procedure's
   answer is not used. */
static void *follow(void *argument)
{
    struct hook *hook = argument;
    char was[256] = {0}, now[256] = {0};
    keyboard(was);
    while (!hook->stop) {
        usleep(10000);
        if (!keyboard(now)) continue;
        for (int pressed = 0; pressed < 2; pressed++)
            for (const unsigned char *key = watched; *key; key++) {
                if (now[*key] == was[*key] || now[*key] != pressed) continue;
                was[*key] = now[*key];
                struct timespec clock;
                clock_gettime(CLOCK_MONOTONIC, &clock);
                /* KBDLLHOOKSTRUCT: flags 0x80 for a release, no injected flag; the time in ms. */
                struct { uint32_t key, scan, flags, time; uintptr_t extra; } event = {*key, 0, pressed ? 0 : 0x80, (uint32_t)(clock.tv_sec * 1000 + clock.tv_nsec / 1000000), 0};
                /* Alt and keys pressed while Alt is down come as WM_SYS* messages, unless Control is down. */
                int system = (*key == 0xA4 || *key == 0xA5 || now[0xA4] || now[0xA5]) && !now[0xA2] && !now[0xA3];
                hook->procedure(0, (pressed ? 0x100 : 0x101) + (system ? 4 : 0), &event);
            }
    }
    return 0;
}

int RegisterHotKey(HANDLE window, int id, unsigned mods, unsigned key) { return 1; }
int UnregisterHotKey(HANDLE window, int id) { return 1; }
/* 0x10, 0x11 and 0x12 (Shift, Control, Alt) stand for either side. */
short GetAsyncKeyState(int key)
{
    char down[256] = {0};
    int side = key == 0x10 ? 0xA0 : key == 0x11 ? 0xA2 : key == 0x12 ? 0xA4 : 0;
    if (key < 0 || key > 255 || !keyboard(down)) return 0;
    return (side ? down[side] || down[side + 1] : down[key]) ? (short)0x8000 : 0;
}
HANDLE GetForegroundWindow(void) { return 0; }
unsigned GetWindowThreadProcessId(HANDLE window, unsigned *process) { if (process) *process = 0; return 0; }
int GetGUIThreadInfo(unsigned thread, void *info) { return 0; }
unsigned GetClipboardSequenceNumber(void) { return 0; }
int GetClassNameW(HANDLE window, uint16_t *name, int length) { if (length > 0) name[0] = 0; return 0; }
intptr_t GetWindowLongPtrW(HANDLE window, int index) { return 0; }
/* Reports every event as inserted; there is no input queue to put them in. */
unsigned SendInput(unsigned count, void *inputs, int size) { return count; }
/* Puts the bitmap selected into source into the window (its X id under Mono), blended over black:
   without a compositor nothing shows through. The caller has already moved and sized the window. */
int UpdateLayeredWindow(HANDLE window, HANDLE screen, void *dest, void *size, HANDLE source, void *origin, int key, void *blend, int flags)
{
    /* libgdiplus's BitmapData has private fields after the public ones. */
    struct { unsigned width, height; int stride, format; uint8_t *scan0; uintptr_t reserved; char private[128]; } data;
    int (*lock_bits)(void *, const int *, unsigned, int, void *) = (int (*)(void *, const int *, unsigned, int, void *))gdiplus_function("GdipBitmapLockBits");
    int (*unlock_bits)(void *, void *) = (int (*)(void *, void *))gdiplus_function("GdipBitmapUnlockBits");
    const int *extent = size, *from = origin;
    int area[4] = {from[0], from[1], extent[0], extent[1]}, drawn = 0;
    /* ImageLockModeRead, PixelFormat32bppARGB. */
    if (!source || !lock_bits || !unlock_bits || lock_bits(((struct memory_dc *)source)->bitmap, area, 1, 0x26200A, &data)) return 0;
    uint32_t *pixels = malloc((size_t)data.width * data.height * 4);
    unsigned alpha = ((uint8_t *)blend)[2];
    for (unsigned y = 0; pixels && y < data.height; y++)
        for (unsigned x = 0; x < data.width; x++) {
            uint32_t argb = ((uint32_t *)(data.scan0 + y * data.stride))[x], weight = (argb >> 24) * alpha, mixed = 0;
            for (int shift = 0; shift < 24; shift += 8) mixed |= ((argb >> shift & 255) * weight / 65025) << shift;
            pixels[y * data.width + x] = mixed;
        }
    unlock_bits(((struct memory_dc *)source)->bitmap, &data);
    if (pixels && open_display()) {
        int number = DefaultScreen(display);
        XImage *image = XCreateImage(display, DefaultVisual(display, number), DefaultDepth(display, number), ZPixmap, 0, (char *)pixels, data.width, data.height, 32, 0);
        if (image) {
            XPutImage(display, (Window)window, DefaultGC(display, number), image, 0, 0, 0, 0, data.width, data.height);
            XFlush(display);
            XDestroyImage(image);
            drawn = 1;
        }
        pthread_mutex_unlock(&lock);
    }
    if (!drawn) free(pixels);
    return drawn;
}
/* Non-null handles, as a real screen DC and monitor would be. */
HANDLE GetDC(HANDLE window) { return (HANDLE)1; }
int ReleaseDC(HANDLE window, HANDLE dc) { return 1; }
HANDLE MonitorFromWindow(HANDLE window, unsigned flags) { return (HANDLE)1; }
/* The declaration has no CharSet, so the ANSI name is the one looked up. Only the low-level
   keyboard hook (13) is offered, and only where the X display can be opened. */
HANDLE SetWindowsHookExA(int id, void *proc, HANDLE module, unsigned thread)
{
    struct hook *hook;
    if (id != 13 || !open_display()) return 0;
    pthread_mutex_unlock(&lock);
    if (!(hook = calloc(1, sizeof *hook))) return 0;
    hook->procedure = (HOOKPROC)proc;
    if (pthread_create(&hook->thread, NULL, follow, hook)) { free(hook); return 0; }
    return hook;
}
int UnhookWindowsHookEx(HANDLE handle)
{
    struct hook *hook = handle;
    if (!hook) return 0;
    hook->stop = 1;
    pthread_join(hook->thread, NULL);
    free(hook);
    return 1;
}
intptr_t CallNextHookEx(HANDLE hook, int code, intptr_t message, intptr_t data) { return 0; }
int OpenClipboard(HANDLE owner) { return 1; }
int CloseClipboard(void) { return 1; }
int EmptyClipboard(void) { return 1; }
HANDLE SetClipboardData(unsigned format, HANDLE data) { return data; }
HANDLE GetClipboardOwner(void) { return 0; }
HANDLE GetOpenClipboardWindow(void) { return 0; }

/* Mono's Bitmap.GetHicon hands out a libgdiplus image as the icon handle, so destroying the icon
   disposes that image. */
int DestroyIcon(HANDLE icon) { dispose_image(icon); return 1; }
