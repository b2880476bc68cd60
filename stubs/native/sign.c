/* Stand-in for the signed-data creation of WELTANO_CRYPTO (group G7): detached CMS SignedData over streamed
   content, signed with the certificate's device key (RSA or SM2) or by the caller's hash/tbs callback, with
   signed attributes (contentType, signingTime, messageDigest, adbe revocation archival, the caller's own) and,
   with a TSA URL, an RFC 3161 time-stamp token as unsigned attribute. */
#include <stdlib.h>
#include <string.h>
#include <openssl/ec.h>
#include <openssl/err.h>
#include <openssl/http.h>
#include <openssl/pkcs7.h>
#include <openssl/rand.h>
#include <openssl/sha.h>
#include <openssl/ts.h>
#include "weltano.h"

#define SD_ATTR_ATTACHMENT 2
#define SD_ATTR_DIGEST 3

WT_API wt_signeddata *WeltanoPKIMsgNewSignedData(int op)
{
    wt_signeddata *sd = wt_alloc(sizeof *sd);
    sd->h.magic = WT_T_SIGNEDDATA;
    sd->h.refs = 1;
    sd->op = op;
    sd->extra_attrs = sk_X509_ATTRIBUTE_new_null();
    return sd;
}

WT_API int WeltanoPKIMsgFreeSignedData(void *h)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    if (!sd) return wt_fail(WT_ERR_HANDLE, "not a signed-data handle");
    wt_cert_unref(sd->cert);
    sk_X509_ATTRIBUTE_pop_free(sd->extra_attrs, X509_ATTRIBUTE_free);
    EVP_MD_CTX_free(sd->md);
    if (sd->vstate && sd->vstate_free) sd->vstate_free(sd->vstate);
    sd->h.magic = 0;
    free(sd);
    return WT_OK;
}

/* Ids seen: 2 detached (always so here), 3 digest (numbering B), 7 data type; any other id is kept. */
WT_API int WeltanoPKIMsgSignedDataSetIntegerAttribute(void *h, int id, int index, int value)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    if (!sd || id < 0 || id >= WT_SD_MAXATTR) return wt_fail(WT_ERR_PARAM, "signed-data handle and attribute id needed");
    if (id == SD_ATTR_DIGEST && !wt_md_by_digestid(value)) return WT_ERR_ALGO;
    sd->ints[id] = value;
    sd->intset[id] = 1;
    return WT_OK;
}

WT_API int WeltanoPKIMsgSignedDataSetSignCallback(void *h, wt_sign_cb cb, void *ctx)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    if (!sd) return wt_fail(WT_ERR_HANDLE, "not a signed-data handle");
    sd->hash_cb = cb;
    sd->hash_cb_ctx = ctx;
    return WT_OK;
}

WT_API int WeltanoPKIMsgSignedDataSetSignTbsCallback(void *h, wt_sign_cb cb, void *ctx)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    if (!sd) return wt_fail(WT_ERR_HANDLE, "not a signed-data handle");
    sd->tbs_cb = cb;
    sd->tbs_cb_ctx = ctx;
    return WT_OK;
}

/* Without a callback the certificate must carry its key, or a device must hold it (opened with pwd). */
WT_API int WeltanoPKIMsgSignedDataSetSignCert(void *h, void *cert, const unsigned char *pwd)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    wt_cert *c = wt_check(cert, WT_T_CERT);
    if (!sd || !c) return wt_fail(WT_ERR_HANDLE, "signed-data and certificate handles needed");
    if (!c->keypair && !sd->hash_cb && !sd->tbs_cb) {
        char *p = wt_cstr(pwd);
        c->keypair = wt_find_keypair(c->x509, p);
        free(p);
        if (!c->keypair) return WeltanoPKIGetLastError() < 0 ? WeltanoPKIGetLastError() : WT_ERR_NOKEY;
    }
    c->h.refs++;
    wt_cert_unref(sd->cert);
    sd->cert = c;
    return WT_OK;
}

static int is_sm2(X509 *x)
{
    EVP_PKEY *k = X509_get0_pubkey(x);
    char curve[32];
    return k && (EVP_PKEY_is_a(k, "SM2") ||
        (EVP_PKEY_get_utf8_string_param(k, "group", curve, sizeof curve, NULL) && !strcmp(curve, "SM2")));
}

static void attr_add(STACK_OF(X509_ATTRIBUTE) *sk, X509_ATTRIBUTE *a) { if (a) sk_X509_ATTRIBUTE_push(sk, a); }

/* oid: dotted text; value: DER of the attribute's SET OF values. */
WT_API int WeltanoPKIMsgSignedDataAddSignedAttribute(void *h, int index, const unsigned char *oid,
                                                     const unsigned char *value, int len)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    if (!sd || !oid || !value || len < 2 || value[0] != 0x31) return wt_fail(WT_ERR_PARAM, "attribute type and SET value needed");
    if (sd->stage) return wt_fail(WT_ERR_STATE, "signed attributes are fixed once signing begins");
    char *txt = wt_cstr(oid);
    ASN1_OBJECT *obj = OBJ_txt2obj(txt, 1);
    free(txt);
    unsigned char *objder = NULL;
    int on = obj ? i2d_ASN1_OBJECT(obj, &objder) : 0;
    ASN1_OBJECT_free(obj);
    if (on <= 0) return wt_fail(WT_ERR_PARAM, "bad attribute type");
    /* SEQUENCE { type, values } decoded as an X509_ATTRIBUTE */
    int body = on + len, hl = ASN1_object_size(1, body, V_ASN1_SEQUENCE) - body;
    unsigned char *der = malloc(hl + body), *p = der;
    ASN1_put_object(&p, 1, body, V_ASN1_SEQUENCE, V_ASN1_UNIVERSAL);
    memcpy(p, objder, on);
    memcpy(p + on, value, len);
    OPENSSL_free(objder);
    const unsigned char *q = der;
    X509_ATTRIBUTE *a = d2i_X509_ATTRIBUTE(NULL, &q, hl + body);
    free(der);
    if (!a) return wt_fail(WT_ERR_ENCODE, "the attribute value is not a DER SET");
    attr_add(sd->extra_attrs, a);
    return WT_OK;
}

static int der_seq(const unsigned char **items, const int *lens, int n, unsigned char **out)
{
    int body = 0;
    for (int i = 0; i < n; i++) body += lens[i];
    int total = ASN1_object_size(1, body, V_ASN1_SEQUENCE);
    unsigned char *p = *out = malloc(total);
    ASN1_put_object(&p, 1, body, V_ASN1_SEQUENCE, V_ASN1_UNIVERSAL);
    for (int i = 0; i < n; i++) { memcpy(p, items[i], lens[i]); p += lens[i]; }
    return total;
}

static int der_explicit(int tag, unsigned char *inner, int n, unsigned char **out)
{
    int total = ASN1_object_size(1, n, tag);
    unsigned char *p = *out = malloc(total);
    ASN1_put_object(&p, 1, n, tag, V_ASN1_CONTEXT_SPECIFIC);
    memcpy(p, inner, n);
    free(inner);
    return total;
}

/* adbe-revocationInfoArchival (1.2.840.113583.1.1.8): SEQUENCE { [0] SEQUENCE OF CRL, [1] SEQUENCE OF OCSPResponse } */
WT_API int WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival(void *h, int index, const unsigned char **crls, const int *crlLens,
    int nCrl, const unsigned char **ocsps, const int *ocspLens, int nOcsp)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    if (!sd || nCrl < 0 || nOcsp < 0 || nCrl + nOcsp == 0) return wt_fail(WT_ERR_PARAM, "revocation data needed");
    if (sd->stage) return wt_fail(WT_ERR_STATE, "signed attributes are fixed once signing begins");
    const unsigned char *parts[2];
    int plens[2], np = 0;
    unsigned char *buf[2] = { NULL, NULL }, *inner;
    if (nCrl > 0) { int n = der_seq(crls, crlLens, nCrl, &inner); plens[np] = der_explicit(0, inner, n, &buf[np]); parts[np] = buf[np]; np++; }
    if (nOcsp > 0) { int n = der_seq(ocsps, ocspLens, nOcsp, &inner); plens[np] = der_explicit(1, inner, n, &buf[np]); parts[np] = buf[np]; np++; }
    unsigned char *seq;
    int n = der_seq(parts, plens, np, &seq);
    ASN1_OBJECT *obj = OBJ_txt2obj("1.2.840.113583.1.1.8", 1);
    attr_add(sd->extra_attrs, X509_ATTRIBUTE_create_by_OBJ(NULL, obj, V_ASN1_SEQUENCE, seq, n));
    ASN1_OBJECT_free(obj);
    free(buf[0]); free(buf[1]); free(seq);
    return WT_OK;
}

static const EVP_MD *sd_md(wt_signeddata *sd)
{
    if (sd->intset[SD_ATTR_DIGEST]) return wt_md_by_digestid(sd->ints[SD_ATTR_DIGEST]);
    return EVP_get_digestbyname(sd->cert && is_sm2(sd->cert->x509) ? "SM3" : "SHA256");
}

static void null_out(void **data, int *len) { if (data) *data = NULL; if (len) *len = 0; }

WT_API int WeltanoPKIMsgSignedDataSignInit(void *h, void **data, int *len)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    null_out(data, len);
    if (!sd || !sd->cert) return wt_fail(WT_ERR_STATE, "no signing certificate set");
    const EVP_MD *md = sd_md(sd);
    if (!md) return WT_ERR_ALGO;
    EVP_MD_CTX_free(sd->md);
    sd->md = EVP_MD_CTX_new();
    if (!EVP_DigestInit_ex(sd->md, md, NULL)) return wt_fail(WT_ERR_ALGO, "digest cannot be started");
    sd->stage = 1;
    return WT_OK;
}

WT_API int WeltanoPKIMsgSignedDataSignUpdate(void *h, const unsigned char *plain, int n, void **data, int *len)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    null_out(data, len);
    if (!sd || sd->stage != 1) return wt_fail(WT_ERR_STATE, "SignInit first");
    if (n < 0 || (n > 0 && !plain)) return wt_fail(WT_ERR_PARAM, "data needed");
    return EVP_DigestUpdate(sd->md, plain, n) ? WT_OK : wt_fail(WT_ERR_ALGO, "digest failed");
}

/* Z (GM/T 0003) of an SM2 public key, fed into ctx; with the empty signer ID that OpenSSL 3's
   EVP_DigestSign/Verify and CMS use, so that a callback's signature verifies as a device key's does. */
static int sm2_z(EVP_MD_CTX *ctx, EVP_PKEY *pk)
{
    static const unsigned char entl[2] = { 0x00, 0x00 };
    unsigned char pub[65], buf[32], z[32];
    unsigned int zlen = 0;
    size_t publen = 0;
    EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_sm2);
    BIGNUM *a = BN_new(), *b = BN_new(), *x = BN_new(), *y = BN_new();
    EVP_MD_CTX *zc = EVP_MD_CTX_new();
    int ok = g && EVP_PKEY_get_octet_string_param(pk, "encoded-pub-key", pub, sizeof pub, &publen) && publen == 65
        && EC_GROUP_get_curve(g, NULL, a, b, NULL) && EC_POINT_get_affine_coordinates(g, EC_GROUP_get0_generator(g), x, y, NULL)
        && EVP_DigestInit_ex(zc, EVP_sm3(), NULL) && EVP_DigestUpdate(zc, entl, 2);
    BIGNUM *v[] = { a, b, x, y };
    for (int i = 0; ok && i < 4; i++) ok = BN_bn2binpad(v[i], buf, 32) == 32 && EVP_DigestUpdate(zc, buf, 32);
    ok = ok && EVP_DigestUpdate(zc, pub + 1, 64) && EVP_DigestFinal_ex(zc, z, &zlen) && EVP_DigestUpdate(ctx, z, zlen);
    EVP_MD_CTX_free(zc);
    BN_free(a); BN_free(b); BN_free(x); BN_free(y); EC_GROUP_free(g);
    return ok;
}

/* The signature over tbs (DER signed attributes): the device key, the tbs callback (gets tbs) or the hash
   callback (gets the digest of tbs; for SM2 the digest of Z || tbs). Callback algo = digest id (numbering B). */
static int sign_tbs(wt_signeddata *sd, const EVP_MD *md, const unsigned char *tbs, int tbslen, unsigned char **sig, int *siglen)
{
    X509 *x = sd->cert->x509;
    int sm2 = is_sm2(x), algo = wt_digestid_by_md(md);
    if (sd->tbs_cb || sd->hash_cb) {
        void *out = NULL;
        int outlen = 0, rv;
        if (sd->tbs_cb) {
            rv = sd->tbs_cb(sd->tbs_cb_ctx, sd->cert, algo, NULL, tbs, tbslen, &out, &outlen);
        } else {
            unsigned char d[EVP_MAX_MD_SIZE];
            unsigned int dn;
            EVP_MD_CTX *c = EVP_MD_CTX_new();
            int ok = EVP_DigestInit_ex(c, md, NULL) && (!sm2 || sm2_z(c, X509_get0_pubkey(x)))
                && EVP_DigestUpdate(c, tbs, tbslen) && EVP_DigestFinal_ex(c, d, &dn);
            EVP_MD_CTX_free(c);
            if (!ok) return wt_fail(WT_ERR_ALGO, "digest of the signed attributes failed");
            rv = sd->hash_cb(sd->hash_cb_ctx, sd->cert, algo, NULL, d, (int)dn, &out, &outlen);
        }
        if (rv != 1 || !out || outlen <= 0) { free(out); return wt_fail(WT_ERR_CALLBACK, "the sign callback returned %d", rv); }
        *sig = out;
        *siglen = outlen;
        return WT_OK;
    }
    if (!sd->cert->keypair) return wt_fail(WT_ERR_NOKEY, "the certificate has no private key");
    EVP_MD_CTX *c = EVP_MD_CTX_new();
    size_t n = 0;
    int ok = EVP_DigestSignInit(c, NULL, md, NULL, sd->cert->keypair->pkey) > 0
        && EVP_DigestSign(c, NULL, &n, tbs, tbslen) > 0 && (*sig = malloc(n))
        && EVP_DigestSign(c, *sig, &n, tbs, tbslen) > 0;
    EVP_MD_CTX_free(c);
    if (!ok) return wt_fail(WT_ERR_SIGN, "signing failed: %s", ERR_reason_error_string(ERR_get_error()));
    *siglen = (int)n;
    return WT_OK;
}

/* RFC 3161 request over the signature value, POSTed to url; the token goes in as unsigned attribute. */
static int add_timestamp(CMS_SignerInfo *si, const char *url)
{
    ASN1_OCTET_STRING *sigval = CMS_SignerInfo_get0_signature(si);
    unsigned char d[32], nonce[8];
    SHA256(ASN1_STRING_get0_data(sigval), ASN1_STRING_length(sigval), d);
    RAND_bytes(nonce, sizeof nonce);
    TS_REQ *req = TS_REQ_new();
    TS_MSG_IMPRINT *mi = TS_MSG_IMPRINT_new();
    X509_ALGOR *alg = X509_ALGOR_new();
    ASN1_INTEGER *n = ASN1_INTEGER_new();
    BIGNUM *bn = BN_bin2bn(nonce, sizeof nonce, NULL);
    X509_ALGOR_set_md(alg, EVP_sha256());
    TS_MSG_IMPRINT_set_algo(mi, alg);
    TS_MSG_IMPRINT_set_msg(mi, d, sizeof d);
    BN_to_ASN1_INTEGER(bn, n);
    TS_REQ_set_version(req, 1);
    TS_REQ_set_msg_imprint(req, mi);
    TS_REQ_set_nonce(req, n);
    TS_REQ_set_cert_req(req, 1);
    BIO *rq = BIO_new(BIO_s_mem());
    i2d_TS_REQ_bio(rq, req);
    TS_REQ_free(req); TS_MSG_IMPRINT_free(mi); X509_ALGOR_free(alg); ASN1_INTEGER_free(n); BN_free(bn);
    char *host = NULL, *port = NULL, *path = NULL;
    int ssl = 0, rv = WT_ERR_TSA;
    BIO *rsp = NULL;
    if (OSSL_HTTP_parse_url(url, &ssl, NULL, &host, &port, NULL, &path, NULL, NULL))
        rsp = OSSL_HTTP_transfer(NULL, host, port, path, ssl, NULL, NULL, NULL, NULL, NULL, NULL, 0, NULL,
                                 "application/timestamp-query", rq, "application/timestamp-reply", 1, 0, 30, 0);
    TS_RESP *resp = rsp ? d2i_TS_RESP_bio(rsp, NULL) : NULL;
    PKCS7 *token = resp ? TS_RESP_get_token(resp) : NULL;
    long status = resp ? ASN1_INTEGER_get(TS_STATUS_INFO_get0_status(TS_RESP_get_status_info(resp))) : -1;
    unsigned char *der = NULL;
    int len = token && status <= 1 ? i2d_PKCS7(token, &der) : 0;
    if (len > 0 && CMS_unsigned_add1_attr_by_NID(si, NID_id_smime_aa_timeStampToken, V_ASN1_SEQUENCE, der, len))
        rv = WT_OK;
    else
        wt_set_error(WT_ERR_TSA, "no time-stamp token from %s (status %ld)", url, status);
    OPENSSL_free(der);
    TS_RESP_free(resp);
    BIO_free(rsp); BIO_free(rq);
    OPENSSL_free(host); OPENSSL_free(port); OPENSSL_free(path);
    return rv;
}

/* Builds the detached SignedData from the content digest; url != NULL adds a time stamp. */
static int sign_final(wt_signeddata *sd, const char *url, void **data, int *len)
{
    null_out(data, len);
    if (!sd || sd->stage != 1) return wt_fail(WT_ERR_STATE, "SignInit first");
    sd->stage = 2;
    const EVP_MD *md = EVP_MD_CTX_get0_md(sd->md);
    unsigned char dig[EVP_MAX_MD_SIZE], *tbs = NULL, *sig = NULL, *der = NULL;
    unsigned int dn;
    int rv = WT_ERR_SIGN, tbslen, siglen = 0;
    X509 *x = sd->cert->x509;
    if (!EVP_DigestFinal_ex(sd->md, dig, &dn)) return wt_fail(WT_ERR_ALGO, "digest failed");
    CMS_ContentInfo *cms = CMS_sign(NULL, NULL, NULL, NULL, CMS_PARTIAL | CMS_DETACHED | CMS_BINARY);
    CMS_SignerInfo *si = cms ? CMS_add1_signer(cms, x, X509_get0_pubkey(x), md, CMS_PARTIAL | CMS_NOSMIMECAP | CMS_BINARY) : NULL;
    STACK_OF(X509_ATTRIBUTE) *attrs = sk_X509_ATTRIBUTE_new_null();
    ASN1_TIME *now = X509_gmtime_adj(NULL, 0);
    if (!si || !CMS_set_detached(cms, 1)
        || !CMS_signed_add1_attr_by_NID(si, NID_pkcs9_contentType, V_ASN1_OBJECT, OBJ_nid2obj(NID_pkcs7_data), -1)
        || !CMS_signed_add1_attr_by_NID(si, NID_pkcs9_signingTime, V_ASN1_UTCTIME, now, -1)
        || !CMS_signed_add1_attr_by_NID(si, NID_pkcs9_messageDigest, V_ASN1_OCTET_STRING, dig, dn)) {
        wt_set_error(WT_ERR_SIGN, "the SignerInfo cannot be built");
        goto done;
    }
    for (int i = 0; i < sk_X509_ATTRIBUTE_num(sd->extra_attrs); i++)
        if (!CMS_signed_add1_attr(si, sk_X509_ATTRIBUTE_value(sd->extra_attrs, i))) { wt_set_error(WT_ERR_SIGN, "attribute"); goto done; }
    if (sd->cert->keypair)
        for (int i = 0; i < sk_X509_num(sd->cert->keypair->chain); i++) CMS_add1_cert(cms, sk_X509_value(sd->cert->keypair->chain, i));
    for (int i = 0; i < CMS_signed_get_attr_count(si); i++) sk_X509_ATTRIBUTE_push(attrs, CMS_signed_get_attr(si, i));
    tbslen = ASN1_item_i2d((ASN1_VALUE *)attrs, &tbs, ASN1_ITEM_rptr(PKCS7_ATTR_SIGN));
    if (tbslen <= 0) { wt_set_error(WT_ERR_ENCODE, "signed attributes cannot be encoded"); goto done; }
    if ((rv = sign_tbs(sd, md, tbs, tbslen, &sig, &siglen)) != WT_OK) goto done;
    ASN1_STRING_set(CMS_SignerInfo_get0_signature(si), sig, siglen);
    if (is_sm2(x)) {
        X509_ALGOR *psig;
        CMS_SignerInfo_get0_algs(si, NULL, NULL, NULL, &psig);
        X509_ALGOR_set0(psig, OBJ_nid2obj(NID_SM2_with_SM3), V_ASN1_UNDEF, NULL);
    }
    if (url && (rv = add_timestamp(si, url)) != WT_OK) goto done;
    int n = i2d_CMS_ContentInfo(cms, &der);
    rv = n > 0 ? wt_bufout(der, n, data, len) : wt_fail(WT_ERR_ENCODE, "SignedData cannot be encoded");
done:
    sk_X509_ATTRIBUTE_free(attrs);
    ASN1_TIME_free(now);
    CMS_ContentInfo_free(cms);
    OPENSSL_free(tbs); OPENSSL_free(der);
    free(sig);
    return rv;
}

WT_API int WeltanoPKIMsgSignedDataSignFinal(void *h, void **data, int *len)
{
    return sign_final(wt_check(h, WT_T_SIGNEDDATA), NULL, data, len);
}

WT_API int WeltanoPKIMsgSignedDataSignWithTimeStampFinal(void *h, const unsigned char *tsa, void **data, int *len)
{
    char *url = wt_cstr(tsa);
    int rv = url && *url ? sign_final(wt_check(h, WT_T_SIGNEDDATA), url, data, len) : wt_fail(WT_ERR_PARAM, "TSA URL needed");
    free(url);
    return rv;
}

static int sign_once(void *h, const char *url, const unsigned char *tbs, int n, void **data, int *len)
{
    void *d;
    int l, rv = WeltanoPKIMsgSignedDataSignInit(h, &d, &l);
    if (rv == WT_OK) rv = WeltanoPKIMsgSignedDataSignUpdate(h, tbs, n, &d, &l);
    return rv == WT_OK ? sign_final(h, url, data, len) : rv;
}

WT_API int WeltanoPKIMsgSignedDataSign(void *h, const unsigned char *tbs, int n, void **data, int *len)
{
    return sign_once(h, NULL, tbs, n, data, len);
}

WT_API int WeltanoPKIMsgSignedDataSignWithTimeStamp(void *h, const unsigned char *tsa, const unsigned char *tbs, int n, void **data, int *len)
{
    char *url = wt_cstr(tsa);
    int rv = url && *url ? sign_once(h, url, tbs, n, data, len) : wt_fail(WT_ERR_PARAM, "TSA URL needed");
    free(url);
    return rv;
}
