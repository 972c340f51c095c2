/* Stands in for Windows' user32.dll under Mono on Linux: no window of another program, no key
   held, no hook or clipboard events; calls that must succeed for the caller to go on do. */
#include "gdiplus.h"
#include <stdint.h>

typedef void *HANDLE;

int RegisterHotKey(HANDLE window, int id, unsigned mods, unsigned key) { return 1; }
int UnregisterHotKey(HANDLE window, int id) { return 1; }
short GetAsyncKeyState(int key) { return 0; }
HANDLE GetForegroundWindow(void) { return 0; }
unsigned GetWindowThreadProcessId(HANDLE window, unsigned *process) { if (process) *process = 0; return 0; }
int GetGUIThreadInfo(unsigned thread, void *info) { return 0; }
unsigned GetClipboardSequenceNumber(void) { return 0; }
int GetClassNameW(HANDLE window, uint16_t *name, int length) { if (length > 0) name[0] = 0; return 0; }
intptr_t GetWindowLongPtrW(HANDLE window, int index) { return 0; }
/* Reports every event as inserted; there is no input queue to put them in. */
unsigned SendInput(unsigned count, void *inputs, int size) { return count; }
int UpdateLayeredWindow(HANDLE window, HANDLE screen, void *dest, void *size, HANDLE source, void *origin, int key, void *blend, int flags) { return 1; }
/* Non-null handles, as a real screen DC and monitor would be. */
HANDLE GetDC(HANDLE window) { return (HANDLE)1; }
int ReleaseDC(HANDLE window, HANDLE dc) { return 1; }
HANDLE MonitorFromWindow(HANDLE window, unsigned flags) { return (HANDLE)1; }
/* The declaration has no CharSet, so the ANSI name is the one looked up. */
HANDLE SetWindowsHookExA(int id, void *proc, HANDLE module, unsigned thread) { return (HANDLE)1; }
int UnhookWindowsHookEx(HANDLE hook) { return 1; }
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
