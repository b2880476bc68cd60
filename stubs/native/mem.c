/* Stand-in for the memory, error and blob entry points of WELTANO_CRYPTO/WELTANO_UTIL (group G1). */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "weltano.h"

static __thread int last_code;
static __thread char last_msg[512];

static const struct { int code; const char *text; } messages[] = {
    { WT_ERR_PARAM, "invalid parameter" },
    { WT_ERR_MEMORY, "out of memory" },
    { WT_ERR_HANDLE, "invalid handle" },
    { WT_ERR_NOTFOUND, "no matching device, key pair or certificate found" },
    { WT_ERR_PIN, "wrong PIN or password" },
    { WT_ERR_PIN_LOCKED, "the PIN is locked" },
    { WT_ERR_CERT, "the certificate cannot be decoded" },
    { WT_ERR_NOKEY, "no private key for the certificate" },
    { WT_ERR_ALGO, "unsupported algorithm" },
    { WT_ERR_STATE, "call out of order" },
    { WT_ERR_SIGN, "signature creation failed" },
    { WT_ERR_CALLBACK, "the sign callback failed" },
    { WT_ERR_ENCODE, "ASN.1 encoding or decoding failed" },
    { WT_ERR_TSA, "time-stamp request failed" },
    { WT_ERR_IO, "file access failed" },
    { WT_ERR_VERIFY, "the signature does not verify" },
    { WT_ERR_CHAIN, "the certificate chain cannot be built or is not trusted" },
    { WT_ERR_REVOKED, "the certificate is revoked" },
    { WT_ERR_EXPIRED, "the certificate is not valid at that time" },
    { WT_ERR_DIGEST, "the document digest does not match the signature" },
};

void wt_set_error(int code, const char *fmt, ...)
{
    va_list ap;
    last_code = code;
    va_start(ap, fmt);
    vsnprintf(last_msg, sizeof last_msg, fmt ? fmt : "", ap);
    va_end(ap);
}

int wt_fail(int code, const char *fmt, ...)
{
    va_list ap;
    last_code = code;
    va_start(ap, fmt);
    vsnprintf(last_msg, sizeof last_msg, fmt ? fmt : "", ap);
    va_end(ap);
    return code;
}

void *wt_alloc(size_t n)
{
    return calloc(1, n ? n : 1);
}

char *wt_strout(const char *s)
{
    size_t n = strlen(s);
    char *p = calloc(1, n + 4);
    if (p) memcpy(p, s, n);
    return p;
}

int wt_bufout(const unsigned char *p, int n, void **out, int *outlen)
{
    unsigned char *b = malloc(n > 0 ? n : 1);
    if (!b) return wt_fail(WT_ERR_MEMORY, NULL);
    if (n > 0) memcpy(b, p, n);
    *out = b;
    *outlen = n;
    return WT_OK;
}

void *wt_check(void *h, uint32_t magic)
{
    return h && ((wt_hdr *)h)->magic == magic ? h : NULL;
}

char *wt_cstr(const unsigned char *p)
{
    size_t n = 0;
    if (!p) return NULL;
    while (p[n] >= 0x20 && p[n] != 0x7f) n++;
    char *s = malloc(n + 1);
    if (s) { memcpy(s, p, n); s[n] = 0; }
    return s;
}

const char *wt_home(void)
{
    const char *h = getenv("WELTANO_HOME");
    return h && *h ? h : "/var/lib/weltano";
}

WT_API void WeltanoPKICryptoFreeMemory(void *p) { free(p); }
WT_API void *WeltanoPKICryptoAllocMemory(int n) { return malloc(n > 0 ? n : 1); }
WT_API int WeltanoPKIGetLastError(void) { return last_code; }

WT_API char *WeltanoPKIGetErrorMsg(int code)
{
    char buf[700];
    const char *text = NULL;
    for (size_t i = 0; i < sizeof messages / sizeof *messages; i++)
        if (messages[i].code == code) text = messages[i].text;
    if (code == last_code && last_msg[0])
        snprintf(buf, sizeof buf, "%s%s%s", text ? text : "", text ? ": " : "", last_msg);
    else
        snprintf(buf, sizeof buf, "%s", text ? text : "");
    return wt_strout(buf);
}

WT_API void weltano_data_blob_free(wt_blob *b)
{
    if (!b) return;
    free(b->data);
    free(b);
}
