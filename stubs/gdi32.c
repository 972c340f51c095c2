/* Stands in for Windows' gdi32.dll under Mono on Linux (Mono maps gdi32.dll to libgdiplus, which
   lacks these; MixVoice.exe.config maps it here): a memory DC only remembers its bitmap, which the
   user32 stand-in's UpdateLayeredWindow reads. */
#include "gdiplus.h"
#include <stdint.h>
#include <stdlib.h>

typedef void *HANDLE;

HANDLE CreateCompatibleDC(HANDLE dc) { return calloc(1, sizeof(struct memory_dc)); }
int DeleteDC(HANDLE dc) { free(dc); return 1; }
/* Returns the bitmap selected before, as Windows does; only bitmaps are ever selected here. */
HANDLE SelectObject(HANDLE dc, HANDLE object)
{
    struct memory_dc *memory = dc;
    HANDLE old = memory ? memory->bitmap : 0;
    if (memory) memory->bitmap = object;
    return old;
}

/* Mono's Bitmap.GetHbitmap hands out a libgdiplus image as the bitmap handle, so deleting the
   object disposes that image. */
int DeleteObject(HANDLE object) { dispose_image(object); return 1; }
