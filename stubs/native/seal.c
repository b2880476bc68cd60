/* Stand-in for Weltano_SignSeal (group G12), the seal pictures held on a device: the files seals/<id>.png of
   the device folder, named by seals/<id>.name (UTF-8; the id when missing). */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "weltano.h"

typedef struct {
    int id;
    char *name;
    unsigned char *png;
    int pngLen;
} wt_sealpic;

/* The handle owns the names and pictures it hands out (the caller reads them before FreeHandle). */
typedef struct {
    wt_hdr h;
    int n;
    wt_sealpic *items;
} wt_sealpics;

static unsigned char *read_file(const char *path, int *len)
{
    FILE *f = fopen(path, "rb");
    unsigned char *buf = NULL;
    long n;
    if (!f) return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (n = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0
            && (buf = malloc(n + 4)) != NULL) {
        if (fread(buf, 1, n, f) != (size_t)n) {
            free(buf);
            buf = NULL;
        } else {
            memset(buf + n, 0, 4);
            *len = (int)n;
        }
    }
    fclose(f);
    return buf;
}

static int by_id(const void *a, const void *b)
{
    return ((const wt_sealpic *)a)->id - ((const wt_sealpic *)b)->id;
}

WT_API void *WeltanoSealCreateHandle(void *device)
{
    wt_device *d = wt_check(device, WT_T_DEVICE);
    wt_sealpics *h;
    char path[4096];
    DIR *dir;
    struct dirent *e;
    if (!d) {
        wt_set_error(WT_ERR_HANDLE, "not a device handle");
        return NULL;
    }
    h = wt_alloc(sizeof *h);
    h->h.magic = WT_T_SEALPICS;
    h->h.refs = 1;
    snprintf(path, sizeof path, "%s/seals", d->dir ? d->dir : "");
    if (d->dir && (dir = opendir(path)) != NULL) {
        while ((e = readdir(dir)) != NULL) {
            char *end;
            long id = strtol(e->d_name, &end, 10);
            wt_sealpic p = { 0 };
            int len = 0;
            if (end == e->d_name || strcmp(end, ".png") != 0)
                continue;
            snprintf(path, sizeof path, "%s/seals/%s", d->dir, e->d_name);
            if (!(p.png = read_file(path, &p.pngLen)))
                continue;
            p.id = (int)id;
            snprintf(path, sizeof path, "%s/seals/%ld.name", d->dir, id);
            if ((p.name = (char *)read_file(path, &len)) != NULL) {
                while (len > 0 && (p.name[len - 1] == '\n' || p.name[len - 1] == '\r'))
                    p.name[--len] = 0;
            } else {
                snprintf(path, sizeof path, "%ld", id);
                p.name = wt_strout(path);
            }
            h->items = realloc(h->items, (h->n + 1) * sizeof *h->items);
            h->items[h->n++] = p;
        }
        closedir(dir);
        qsort(h->items, h->n, sizeof *h->items, by_id);
    }
    return h;
}

WT_API int WeltanoSealFreeHandle(void *handle)
{
    wt_sealpics *h = wt_check(handle, WT_T_SEALPICS);
    int i;
    if (!h) return wt_fail(WT_ERR_HANDLE, "not a seal handle");
    for (i = 0; i < h->n; i++) {
        free(h->items[i].name);
        free(h->items[i].png);
    }
    free(h->items);
    h->h.magic = 0;
    free(h);
    return WT_OK;
}

WT_API int WeltanoSealGetCount(void *handle, int *count)
{
    wt_sealpics *h = wt_check(handle, WT_T_SEALPICS);
    if (!h || !count) return wt_fail(WT_ERR_PARAM, NULL);
    *count = h->n;
    return WT_OK;
}

WT_API int WeltanoSealGetInfor(void *handle, int index, int *sealId, char **name, int *nameLen)
{
    wt_sealpics *h = wt_check(handle, WT_T_SEALPICS);
    if (!h || !sealId || !name || !nameLen) return wt_fail(WT_ERR_PARAM, NULL);
    if (index < 0 || index >= h->n) return wt_fail(WT_ERR_NOTFOUND, "no seal %d", index);
    *sealId = h->items[index].id;
    *name = h->items[index].name;
    *nameLen = (int)strlen(h->items[index].name);
    return WT_OK;
}

WT_API int WeltanoSealGetPicture(void *handle, int sealId, unsigned char **picture, int *len)
{
    wt_sealpics *h = wt_check(handle, WT_T_SEALPICS);
    int i;
    if (!h || !picture || !len) return wt_fail(WT_ERR_PARAM, NULL);
    for (i = 0; i < h->n; i++)
        if (h->items[i].id == sealId) {
            *picture = h->items[i].png;
            *len = h->items[i].pngLen;
            return WT_OK;
        }
    return wt_fail(WT_ERR_NOTFOUND, "no seal with id %d", sealId);
}
