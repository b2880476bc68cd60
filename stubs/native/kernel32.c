/* Stand-in for the kernel32 calls of ImageCVProcess (LoadLibraryEx, GetProcAddress, FreeLibrary over
   dlopen/dlsym/dlclose) and for the image utility it loads by the registry value ImageCVProcessPath (point it at
   this library): WeltanoCVPDFUtilGetImageBitmapARGBStream gives the SM3 hash (lowercase hex text) of a PNG
   or BMP picture's pixels as 8-bit A,R,G,B, row by row from the top. */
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

static unsigned rd(const unsigned char *p, int n) { unsigned v = 0; while (n--) v = v << 8 | p[n]; return v; }

/* The A,R,G,B pixels of an uncompressed 24- or 32-bit BMP picture (the cross-page pieces), or NULL. A 32-bit
   picture whose alpha bytes are all 0 is opaque. */
static unsigned char *bmp_argb(const unsigned char *buf, int len, size_t *size)
{
    if (len < 54 || buf[0] != 'B' || buf[1] != 'M') return NULL;
    unsigned off = rd(buf + 10, 4), bpp = rd(buf + 28, 2), comp = rd(buf + 30, 4);
    int w = (int)rd(buf + 18, 4), h = (int)rd(buf + 22, 4), up = h > 0;
    if (h < 0) h = -h;
    if ((bpp != 24 && bpp != 32) || (comp != 0 && comp != 3) || w <= 0 || h <= 0) return NULL;
    size_t stride = ((size_t)w * bpp / 8 + 3) & ~(size_t)3;
    if (off + stride * h > (size_t)len) return NULL;
    unsigned char *px = malloc((size_t)w * h * 4);
    int anyAlpha = 0;
    for (int y = 0; px && y < h; y++)
        for (int x = 0; x < w; x++) {
            const unsigned char *s = buf + off + stride * (up ? h - 1 - y : y) + (size_t)x * (bpp / 8);
            unsigned char *d = px + ((size_t)y * w + x) * 4;
            d[0] = bpp == 32 ? s[3] : 255; d[1] = s[2]; d[2] = s[1]; d[3] = s[0];
            anyAlpha |= d[0];
        }
    if (px && !anyAlpha) for (size_t i = 0; i < (size_t)w * h; i++) px[i * 4] = 255;
    *size = (size_t)w * h * 4;
    return px;
}

/* 1 and the hash text in *data (WeltanoCVPDFUtilFreeMem), or 0 when buf is not a PNG or BMP picture. */
WT_API int WeltanoCVPDFUtilGetImageBitmapARGBStream(const unsigned char *buf, int len, char **data, int *datalen)
{
    if (!buf || len <= 0) return 0;
    unsigned char *px = NULL, md[EVP_MAX_MD_SIZE];
    unsigned int n = 0;
    size_t size = 0;
    png_image img;
    memset(&img, 0, sizeof img);
    img.version = PNG_IMAGE_VERSION;
    if (png_image_begin_read_from_memory(&img, buf, len)) {
        img.format = PNG_FORMAT_ARGB;
        size = PNG_IMAGE_SIZE(img);
        px = malloc(size);
        if (px && !png_image_finish_read(&img, NULL, px, 0, NULL)) { free(px); px = NULL; }
        png_image_free(&img);
    } else
        px = bmp_argb(buf, len, &size);
    int ok = px && EVP_Digest(px, size, md, &n, EVP_get_digestbyname("SM3"), NULL);
    free(px);
    if (!ok) return 0;
    char hex[2 * EVP_MAX_MD_SIZE + 1];
    for (unsigned int i = 0; i < n; i++) sprintf(hex + 2 * i, "%02x", md[i]);
    *data = wt_strout(hex);
    *datalen = (int)strlen(hex);
    return 1;
}

WT_API void WeltanoCVPDFUtilFreeMem(void *p) { free(p); }
