/* Stand-in for the certificate path and OCSP request entry points of WELTANO_CRYPTO (group G5): paths built
   by OpenSSL against the trust/ folder of the root (WELTANO_HOME), the role of the host's ROOT/CA stores. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/err.h>
#include <openssl/ocsp.h>
#include "weltano.h"

X509_STORE *wt_trust_store(void)
{
    X509_STORE *st = X509_STORE_new();
    char dir[4096], path[4400];
    snprintf(dir, sizeof dir, "%s/trust", wt_home());
    DIR *d = opendir(dir);
    for (struct dirent *e; st && d && (e = readdir(d));) {
        if (e->d_name[0] == '.') continue;
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        X509_STORE_load_file(st, path);
    }
    if (d) closedir(d);
    ERR_clear_error();
    return st;
}

int wt_verify_cert(X509 *x, STACK_OF(X509) *untrusted, STACK_OF(X509_CRL) *crls, int purpose, STACK_OF(X509) **chain)
{
    X509_STORE *st = wt_trust_store();
    X509_STORE_CTX *ctx = X509_STORE_CTX_new();
    int err = X509_V_ERR_UNSPECIFIED;
    if (chain) *chain = NULL;
    if (st && ctx && x && X509_STORE_CTX_init(ctx, st, x, untrusted)) {
        if (purpose) X509_STORE_CTX_set_purpose(ctx, purpose);
        if (crls) {
            X509_STORE_CTX_set0_crls(ctx, crls);
            X509_STORE_CTX_set_flags(ctx, X509_V_FLAG_CRL_CHECK);
        }
        err = X509_verify_cert(ctx) > 0 ? X509_V_OK : X509_STORE_CTX_get_error(ctx);
        if (chain) *chain = X509_STORE_CTX_get1_chain(ctx);
    }
    X509_STORE_CTX_free(ctx);
    X509_STORE_free(st);
    ERR_clear_error();
    return err;
}

/* path = array of *count certificate handles, leaf first, root last; freed with WeltanoPKICertFreeCertPath */
WT_API int WeltanoPKICertGetCertPath(void *cert, wt_cert ***path, int *count)
{
    wt_cert *c = wt_check(cert, WT_T_CERT);
    STACK_OF(X509) *chain = NULL;
    if (!c || !path || !count) return wt_fail(WT_ERR_PARAM, NULL);
    *path = NULL;
    *count = 0;
    int err = wt_verify_cert(c->x509, NULL, NULL, 0, &chain);
    if (err != X509_V_OK) {
        sk_X509_pop_free(chain, X509_free);
        return wt_fail(WT_ERR_CHAIN, "%s", X509_verify_cert_error_string(err));
    }
    int n = sk_X509_num(chain);
    *path = wt_alloc(n * sizeof **path);
    for (int i = 0; *path && i < n; i++) (*path)[i] = wt_cert_from_x509(sk_X509_value(chain, i), NULL);
    sk_X509_pop_free(chain, X509_free);
    if (!*path) return wt_fail(WT_ERR_MEMORY, NULL);
    *count = n;
    return WT_OK;
}

WT_API int WeltanoPKICertFreeCertPath(wt_cert **path, int count)
{
    for (int i = 0; path && i < count; i++) wt_cert_unref(path[i]);
    free(path);
    return WT_OK;
}

/* OCSP request of the revocation helper (UtilTool.GetRevInfo): CertID of cert under issuer, hash id (A) */
WT_API OCSP_CERTID *weltano_ocsp_certid_create(int hashAlgo, void *issuer, void *cert)
{
    wt_cert *i = wt_check(issuer, WT_T_CERT), *c = wt_check(cert, WT_T_CERT);
    const EVP_MD *md = wt_md_by_hashid(hashAlgo);
    if (!i || !c || !md) {
        wt_set_error(WT_ERR_PARAM, NULL);
        return NULL;
    }
    return OCSP_cert_to_id(md, c->x509, i->x509);
}

WT_API void weltano_ocsp_certid_destory(OCSP_CERTID *id) { OCSP_CERTID_free(id); }
WT_API OCSP_REQUEST *weltano_ocspreq_new(void) { return OCSP_REQUEST_new(); }
WT_API void weltano_ocspreq_free(OCSP_REQUEST *req) { OCSP_REQUEST_free(req); }

/* adds a copy: the caller still destroys its CertID */
WT_API int weltano_ocspreq_addcert(OCSP_REQUEST *req, OCSP_CERTID *id)
{
    OCSP_CERTID *dup = id ? OCSP_CERTID_dup(id) : NULL;
    if (!req || !dup || !OCSP_request_add0_id(req, dup)) {
        OCSP_CERTID_free(dup);
        return wt_fail(WT_ERR_PARAM, NULL);
    }
    return WT_OK;
}

/* DER of the request as a blob freed with weltano_data_blob_free */
WT_API wt_blob *weltano_ocspreq_encode(OCSP_REQUEST *req)
{
    unsigned char *der = NULL;
    int n = req ? i2d_OCSP_REQUEST(req, &der) : -1;
    wt_blob *b = n > 0 ? wt_alloc(sizeof *b) : NULL;
    if (b && wt_bufout(der, n, (void **)&b->data, &b->length) != WT_OK) {
        free(b);
        b = NULL;
    }
    OPENSSL_free(der);
    if (!b) wt_set_error(WT_ERR_ENCODE, "OCSP request");
    return b;
}
