/* Stand-in for the devices (USB keys) and key pairs of WELTANO_CRYPTO (group G2): a device is a folder
   $WELTANO_HOME/devices/<serial>/ with device.ini (type, pin, retries, label) and one PKCS#12 per key pair. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/pkcs12.h>
#include "weltano.h"

#define MAX_RETRIES 6

static int by_name(const struct dirent **a, const struct dirent **b) { return strcmp((*a)->d_name, (*b)->d_name); }

static char *path2(const char *a, const char *b)
{
    char *p = malloc(strlen(a) + strlen(b) + 2);
    sprintf(p, "%s/%s", a, b);
    return p;
}

static void device_free(wt_device *d)
{
    if (!d || --d->h.refs > 0) return;
    free(d->dir); free(d->serial); free(d->label); free(d->pin);
    d->h.magic = 0;
    free(d);
}

static wt_device *device_load(const char *serial)
{
    char *devs = path2(wt_home(), "devices"), *dir = path2(devs, serial), *ini = path2(dir, "device.ini");
    free(devs);
    FILE *f = fopen(ini, "r");
    free(ini);
    if (!f) { free(dir); return NULL; }
    wt_device *d = wt_alloc(sizeof *d);
    d->h.magic = WT_T_DEVICE;
    d->h.refs = 1;
    d->dir = dir;
    d->serial = strdup(serial);
    d->retries = MAX_RETRIES;
    char line[512];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq++ = 0;
        if (!strcmp(line, "type")) d->type = atoi(eq);
        else if (!strcmp(line, "pin")) d->pin = strdup(eq);
        else if (!strcmp(line, "retries")) d->retries = atoi(eq);
        else if (!strcmp(line, "label")) d->label = strdup(eq);
    }
    fclose(f);
    if (!d->pin) d->pin = strdup("");
    return d;
}

static void device_save(wt_device *d)
{
    char *ini = path2(d->dir, "device.ini");
    FILE *f = fopen(ini, "w");
    free(ini);
    if (!f) return;
    fprintf(f, "type=%d\npin=%s\nretries=%d\nlabel=%s\n", d->type, d->pin, d->retries, d->label ? d->label : "");
    fclose(f);
}

/* Checks a PIN against the device: a wrong one costs a retry (written back), a right one restores them. */
static int device_check_pin(wt_device *d, const char *pin)
{
    if (d->retries <= 0) return wt_fail(WT_ERR_PIN_LOCKED, "the PIN of device %s is locked", d->serial);
    if (strcmp(pin, d->pin)) {
        d->retries--;
        device_save(d);
        return wt_fail(WT_ERR_PIN, "wrong PIN for device %s, %d retries left", d->serial, d->retries);
    }
    if (d->retries != MAX_RETRIES) { d->retries = MAX_RETRIES; device_save(d); }
    return WT_OK;
}

static wt_devset *devices_list(int type)
{
    wt_devset *s = wt_alloc(sizeof *s);
    s->h.magic = WT_T_DEVSET;
    s->h.refs = 1;
    char *devs = path2(wt_home(), "devices");
    struct dirent **ents;
    int n = scandir(devs, &ents, NULL, by_name);
    free(devs);
    s->items = wt_alloc(sizeof(wt_device *) * (n > 0 ? n : 1));
    for (int i = 0; i < n; i++) {
        wt_device *d = ents[i]->d_name[0] == '.' ? NULL : device_load(ents[i]->d_name);
        if (d && (type == -1 || d->type == type)) s->items[s->n++] = d;
        else device_free(d);
        free(ents[i]);
    }
    if (n > 0) free(ents);
    return s;
}

/* The device's PKCS#12 files, sorted; returns the count. */
static int device_p12s(wt_device *d, char ***files)
{
    struct dirent **ents;
    int n = scandir(d->dir, &ents, NULL, by_name), m = 0;
    *files = wt_alloc(sizeof(char *) * (n > 0 ? n : 1));
    for (int i = 0; i < n; i++) {
        size_t l = strlen(ents[i]->d_name);
        if (l > 4 && !strcmp(ents[i]->d_name + l - 4, ".p12")) (*files)[m++] = path2(d->dir, ents[i]->d_name);
        free(ents[i]);
    }
    if (n > 0) free(ents);
    return m;
}

static wt_keypair *keypair_load(wt_device *d, const char *file, const char *pin)
{
    FILE *f = fopen(file, "rb");
    if (!f) { wt_set_error(WT_ERR_IO, "cannot open %s", file); return NULL; }
    PKCS12 *p12 = d2i_PKCS12_fp(f, NULL);
    fclose(f);
    EVP_PKEY *pkey = NULL;
    X509 *x = NULL;
    STACK_OF(X509) *ca = NULL;
    if (!p12 || !PKCS12_parse(p12, pin, &pkey, &x, &ca) || !pkey || !x) {
        PKCS12_free(p12);
        EVP_PKEY_free(pkey); X509_free(x); sk_X509_pop_free(ca, X509_free);
        wt_set_error(WT_ERR_PIN, "cannot open the key pair %s", file);
        return NULL;
    }
    PKCS12_free(p12);
    wt_keypair *kp = wt_alloc(sizeof *kp);
    kp->h.magic = WT_T_KEYPAIR;
    kp->h.refs = 1;
    kp->pkey = pkey;
    kp->x509 = x;
    kp->chain = ca;
    kp->path = strdup(file);
    kp->serial = strdup(d->serial);
    return kp;
}

void wt_keypair_unref(wt_keypair *kp)
{
    if (!kp || --kp->h.refs > 0) return;
    EVP_PKEY_free(kp->pkey);
    X509_free(kp->x509);
    sk_X509_pop_free(kp->chain, X509_free);
    free(kp->path); free(kp->serial);
    kp->h.magic = 0;
    free(kp);
}

/* Every device's key pairs are opened (with pwd, or the device's own PIN when pwd is NULL) until one holds x. */
wt_keypair *wt_find_keypair(X509 *x, const char *pwd)
{
    wt_devset *s = devices_list(-1);
    wt_keypair *found = NULL;
    int pinerr = 0;
    for (int i = 0; i < s->n && !found; i++) {
        char **files;
        int n = device_p12s(s->items[i], &files);
        for (int j = 0; j < n; j++) {
            if (!found) {
                wt_keypair *kp = keypair_load(s->items[i], files[j], s->items[i]->pin);
                if (kp && !X509_cmp(kp->x509, x)) {
                    if (pwd && device_check_pin(s->items[i], pwd) != WT_OK) pinerr = 1;
                    else found = kp, kp = NULL;
                }
                wt_keypair_unref(kp);
            }
            free(files[j]);
        }
        free(files);
    }
    for (int i = 0; i < s->n; i++) device_free(s->items[i]);
    free(s->items); free(s);
    if (!found && !pinerr) wt_set_error(WT_ERR_NOKEY, "no device holds the private key of the certificate");
    return found;
}

WT_API wt_devset *WeltanoPKICryptoGetAllDevices(int type, int flag) { return devices_list(type); }

WT_API int WeltanoPKICryptoGetDeviceCount(void *set)
{
    wt_devset *s = wt_check(set, WT_T_DEVSET);
    return s ? s->n : wt_fail(WT_ERR_HANDLE, "not a device set");
}

WT_API wt_device *WeltanoPKICryptoGetDevice(void *set, int i)
{
    wt_devset *s = wt_check(set, WT_T_DEVSET);
    if (!s || i < 0 || i >= s->n) { wt_set_error(WT_ERR_PARAM, "no device %d", i); return NULL; }
    s->items[i]->h.refs++;
    return s->items[i];
}

WT_API int WeltanoPKICryptoFreeDevices(void *set)
{
    wt_devset *s = wt_check(set, WT_T_DEVSET);
    if (!s) return wt_fail(WT_ERR_HANDLE, "not a device set");
    for (int i = 0; i < s->n; i++) device_free(s->items[i]);
    s->h.magic = 0;
    free(s->items); free(s);
    return WT_OK;
}

WT_API int WeltanoPKICryptoFreeDevice(void *dev)
{
    wt_device *d = wt_check(dev, WT_T_DEVICE);
    if (!d) return wt_fail(WT_ERR_HANDLE, "not a device");
    device_free(d);
    return WT_OK;
}

WT_API wt_device *WeltanoPKICryptoGetPseudoDevice(void)
{
    wt_device *d = wt_alloc(sizeof *d);
    d->h.magic = WT_T_DEVICE;
    d->h.refs = 1;
    d->pseudo = 1;
    d->serial = strdup("pseudo");
    d->pin = strdup("");
    d->dir = strdup("");
    d->type = -1;
    return d;
}

WT_API int WeltanoPKICryptoGetType(void *dev)
{
    wt_device *d = wt_check(dev, WT_T_DEVICE);
    return d ? d->type : wt_fail(WT_ERR_HANDLE, "not a device");
}

WT_API int WeltanoPKICryptoGetPwdRetryNum(void *dev, int type, int *retries)
{
    wt_device *d = wt_check(dev, WT_T_DEVICE);
    if (!d || !retries) return wt_fail(WT_ERR_HANDLE, "not a device");
    *retries = d->retries;
    return WT_OK;
}

WT_API int WeltanoPKICryptoVerifyPwd(void *dev, int type, const unsigned char *pin, int *retries)
{
    wt_device *d = wt_check(dev, WT_T_DEVICE);
    if (!d || !pin) return wt_fail(WT_ERR_PARAM, "device and PIN needed");
    char *p = wt_cstr(pin);
    int rv = device_check_pin(d, p);
    free(p);
    if (retries) *retries = d->retries;
    return rv;
}

WT_API int WeltanoPKICryptoGetKeypairCount(void *dev)
{
    wt_device *d = wt_check(dev, WT_T_DEVICE);
    if (!d) return wt_fail(WT_ERR_HANDLE, "not a device");
    char **files;
    int n = device_p12s(d, &files);
    for (int i = 0; i < n; i++) free(files[i]);
    free(files);
    return n;
}

WT_API wt_keypair *WeltanoPKICryptoGetKeypair(void *dev, int index)
{
    wt_device *d = wt_check(dev, WT_T_DEVICE);
    if (!d) { wt_set_error(WT_ERR_HANDLE, "not a device"); return NULL; }
    char **files;
    int n = device_p12s(d, &files);
    wt_keypair *kp = index >= 0 && index < n ? keypair_load(d, files[index], d->pin) : NULL;
    for (int i = 0; i < n; i++) free(files[i]);
    free(files);
    return kp;
}

WT_API int WeltanoPKICryptoFreeKeypair(void *keypair)
{
    wt_keypair *kp = wt_check(keypair, WT_T_KEYPAIR);
    if (!kp) return wt_fail(WT_ERR_HANDLE, "not a key pair");
    wt_keypair_unref(kp);
    return WT_OK;
}

WT_API int WeltanoPKICryptoGetCertificateCount(void *keypair)
{
    return wt_check(keypair, WT_T_KEYPAIR) ? 1 : wt_fail(WT_ERR_HANDLE, "not a key pair");
}

WT_API int WeltanoPKICryptoGetCertificate(void *keypair, int index, wt_cert **cert)
{
    wt_keypair *kp = wt_check(keypair, WT_T_KEYPAIR);
    if (!kp || index != 0) return wt_fail(WT_ERR_PARAM, "no certificate %d", index);
    *cert = wt_cert_from_x509(kp->x509, kp);
    return WT_OK;
}
