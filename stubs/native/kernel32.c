/* Stand-in for the kernel32 calls of ImageCVProcess (LoadLibraryEx, GetProcAddress, FreeLibrary over
   dlopen/dlsym/dlclose) and for the image utility it loads by the registry value ImageCVProcessPath (point it at
   this library): WeltanoCVPDFUtilGetImageBitmapARGBStream gives the SM3 hash (lowercase hex text) of a PNG
   picture's pixels as 8-bit A,R,G,B, row by row from the top. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <png.h>
#include "weltano.h"

WT_API void *LoadLibraryEx(const char *path, int file, int flags)
{
    return path && *path ? dlopen(path, RTLD_NOW) : NULL;
}

WT_API void *GetProcAddress(void *module, const char *name) { return module && name ? dlsym(module, name) : NULL; }

WT_API int FreeLibrary(void *module) { return module && dlclose(module) == 0; }

/* 1 and the hash text in *data (WeltanoCVPDFUtilFreeMem), or 0 when buf is not a PNG picture. */
WT_API int WeltanoCVPDFUtilGetImageBitmapARGBStream(const unsigned char *buf, int len, char **data, int *datalen)
{
    png_image img;
    memset(&img, 0, sizeof img);
    img.version = PNG_IMAGE_VERSION;
    if (!buf || len <= 0 || !png_image_begin_read_from_memory(&img, buf, len)) return 0;
    img.format = PNG_FORMAT_ARGB;
    unsigned char *px = malloc(PNG_IMAGE_SIZE(img)), md[EVP_MAX_MD_SIZE];
    unsigned int n = 0;
    int ok = px && png_image_finish_read(&img, NULL, px, 0, NULL)
        && EVP_Digest(px, PNG_IMAGE_SIZE(img), md, &n, EVP_get_digestbyname("SM3"), NULL);
    png_image_free(&img);
    free(px);
    if (!ok) return 0;
    char hex[2 * EVP_MAX_MD_SIZE + 1];
    for (unsigned int i = 0; i < n; i++) sprintf(hex + 2 * i, "%02x", md[i]);
    *data = wt_strout(hex);
    *datalen = (int)strlen(hex);
    return 1;
}

WT_API void WeltanoCVPDFUtilFreeMem(void *p) { free(p); }
