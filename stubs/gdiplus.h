/* Shared by the gdi32 and user32 stand-ins: under Mono, bitmap and icon handles are libgdiplus
   images, so freeing the handle disposes that image, and a layered window's pixels are read from
   it. */
#include <dlfcn.h>

/* A memory DC of the gdi32 stand-in: the bitmap last selected into it. */
struct memory_dc { void *bitmap; };

/* Mono has already loaded libgdiplus for System.Drawing; NULL where it has not. */
static void *gdiplus_function(const char *name)
{
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    void *function = gdiplus ? dlsym(gdiplus, name) : 0;
    if (gdiplus) dlclose(gdiplus);
    return function;
}

static void dispose_image(void *image)
{
    int (*dispose)(void *) = (int (*)(void *))gdiplus_function("GdipDisposeImage");
    if (image && dispose) dispose(image);
}
