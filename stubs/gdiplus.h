/* Shared by the gdi32 and user32 stand-ins: under Mono, bitmap and icon handles are libgdiplus
   images, so freeing the handle disposes that image. */
#include <dlfcn.h>

static void dispose_image(void *image)
{
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    int (*dispose)(void *) = gdiplus ? (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage") : 0;
    if (image && dispose) dispose(image);
    if (gdiplus) dlclose(gdiplus);
}
