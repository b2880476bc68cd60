/* Stand-in for the hashing entry points of WELTANO_CRYPTO (group G6) and the two digest numberings. */
#include <stdlib.h>
#include "weltano.h"

static const struct { int hashid, digestid; const char *name; } mds[] = {
    { 0x2000, 2, "SHA1" }, { 0x3000, 3, "SHA224" }, { 0x4000, 4, "SHA256" },
    { 0x5000, 5, "SHA384" }, { 0x6000, 6, "SHA512" }, { 0x7000, 25, "SM3" },
};

static const EVP_MD *md_named(const char *name)
{
    const EVP_MD *md = EVP_get_digestbyname(name);
    if (!md) wt_set_error(WT_ERR_ALGO, "digest %s not available", name);
    return md;
}

const EVP_MD *wt_md_by_hashid(int id)
{
    for (size_t i = 0; i < sizeof mds / sizeof *mds; i++)
        if (mds[i].hashid == id) return md_named(mds[i].name);
    wt_set_error(WT_ERR_ALGO, "unknown hash algorithm %d", id);
    return NULL;
}

const EVP_MD *wt_md_by_digestid(int id)
{
    for (size_t i = 0; i < sizeof mds / sizeof *mds; i++)
        if (mds[i].digestid == id) return md_named(mds[i].name);
    wt_set_error(WT_ERR_ALGO, "unknown digest algorithm %d", id);
    return NULL;
}

int wt_digestid_by_md(const EVP_MD *md)
{
    for (size_t i = 0; i < sizeof mds / sizeof *mds; i++)
        if (EVP_MD_is_a(md, mds[i].name)) return mds[i].digestid;
    return 0;
}

WT_API wt_hash *WeltanoPKICryptoGetHashHandle(int algo)
{
    const EVP_MD *md = wt_md_by_hashid(algo);
    if (!md) return NULL;
    wt_hash *h = wt_alloc(sizeof *h);
    h->h.magic = WT_T_HASH;
    h->h.refs = 1;
    h->algo = algo;
    h->ctx = EVP_MD_CTX_new();
    if (!EVP_DigestInit_ex(h->ctx, md, NULL)) {
        EVP_MD_CTX_free(h->ctx);
        free(h);
        wt_set_error(WT_ERR_ALGO, "digest %d cannot be started", algo);
        return NULL;
    }
    return h;
}

/* Every device hashes in software here. */
WT_API wt_hash *WeltanoPKICryptoNewHash(void *dev, int algo)
{
    if (!wt_check(dev, WT_T_DEVICE)) { wt_set_error(WT_ERR_HANDLE, "not a device"); return NULL; }
    return WeltanoPKICryptoGetHashHandle(algo);
}

WT_API int WeltanoPKICryptoHashUpdate(void *hash, const unsigned char *data, int len)
{
    wt_hash *h = wt_check(hash, WT_T_HASH);
    if (!h || !h->ctx || len < 0 || (len > 0 && !data)) return wt_fail(WT_ERR_PARAM, "hash handle and data needed");
    return EVP_DigestUpdate(h->ctx, data, len) ? WT_OK : wt_fail(WT_ERR_ALGO, "digest update failed");
}

WT_API int WeltanoPKICryptoHashFinal(void *hash, void **value, int *len)
{
    wt_hash *h = wt_check(hash, WT_T_HASH);
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int n;
    if (!h || !h->ctx) return wt_fail(WT_ERR_STATE, "hash already finished");
    int ok = EVP_DigestFinal_ex(h->ctx, md, &n);
    EVP_MD_CTX_free(h->ctx);
    h->ctx = NULL;
    return ok ? wt_bufout(md, n, value, len) : wt_fail(WT_ERR_ALGO, "digest failed");
}

WT_API int WeltanoPKICryptoFreeHash(void *hash)
{
    wt_hash *h = wt_check(hash, WT_T_HASH);
    if (!h) return wt_fail(WT_ERR_HANDLE, "not a hash handle");
    EVP_MD_CTX_free(h->ctx);
    h->h.magic = 0;
    free(h);
    return WT_OK;
}

WT_API int WeltanoPKICryptoHash(int algo, const unsigned char *data, int len, void **value, int *vlen)
{
    wt_hash *h = WeltanoPKICryptoGetHashHandle(algo);
    if (!h) return WT_ERR_ALGO;
    int rv = WeltanoPKICryptoHashUpdate(h, data, len);
    if (rv == WT_OK) rv = WeltanoPKICryptoHashFinal(h, value, vlen);
    WeltanoPKICryptoFreeHash(h);
    return rv;
}
