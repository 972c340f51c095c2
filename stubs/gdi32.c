/* Stands in for Windows' gdi32.dll under Mono on Linux (Mono maps gdi32.dll to libgdiplus, which
   lacks these; MixVoice.exe.config maps it here): memory DCs are plain tokens. */
#include "gdiplus.h"
#include <stdint.h>

typedef void *HANDLE;

HANDLE CreateCompatibleDC(HANDLE dc) { return (HANDLE)1; }
int DeleteDC(HANDLE dc) { return 1; }
HANDLE SelectObject(HANDLE dc, HANDLE object) { return 0; }

/* Mono's Bitmap.GetHbitmap hands out a libgdiplus image as the bitmap handle, so deleting the
   object disposes that image. */
int DeleteObject(HANDLE object) { dispose_image(object); return 1; }
