/* Stand-in for the detached PKCS#7/CMS verification and inspection entry points of WELTANO_CRYPTO (group G8)
   and the time-stamp reads on a signed-data handle (G9): CMS with OpenSSL, revocation from the CRLs and OCSP
   answers embedded (adbe-revocationInfoArchival) or added.
   Verify levels (integer attribute 41): 1 content digest and signature value; 2 also the signer certificate
   chains to trust/ now; 3 and 4 also not revoked by the revocation data held (none held: not checked). */
#include <stdlib.h>
#include <string.h>
#include <openssl/err.h>
#include <openssl/ocsp.h>
#include "weltano.h"

typedef struct {
    CMS_ContentInfo *cms;
    CMS_SignerInfo *si;            /* signer 0 */
    X509 *signer;
    STACK_OF(X509) *certs;
    const EVP_MD *md;
    EVP_MD_CTX *mdctx;
    BIO *fed;                      /* the bytes fed, kept when the content is embedded (adbe.pkcs7.sha1) */
    STACK_OF(X509_CRL) *crls;
    OCSP_RESPONSE **ocsps;
    int nocsp, nrev;               /* nrev: revocation items held, embedded and added */
    int revchecked, revstatus;     /* 1 good, 2 revoked, 3 unknown, -1 error */
} vstate;

static void vs_free(void *p)
{
    vstate *vs = p;
    CMS_ContentInfo_free(vs->cms);
    X509_free(vs->signer);
    sk_X509_pop_free(vs->certs, X509_free);
    EVP_MD_CTX_free(vs->mdctx);
    BIO_free(vs->fed);
    sk_X509_CRL_pop_free(vs->crls, X509_CRL_free);
    for (int i = 0; i < vs->nocsp; i++) OCSP_RESPONSE_free(vs->ocsps[i]);
    free(vs->ocsps);
    free(vs);
}

static vstate *vs_of(void *h)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    if (sd && !sd->vstate) {
        vstate *vs = wt_alloc(sizeof *vs);
        if (!vs || !(vs->crls = sk_X509_CRL_new_null())) {
            free(vs);
            return NULL;
        }
        sd->vstate = vs;
        sd->vstate_free = vs_free;
    }
    return sd ? sd->vstate : NULL;
}

static int add_crl(vstate *vs, const unsigned char *p, long len)
{
    X509_CRL *crl = d2i_X509_CRL(NULL, &p, len);
    if (!crl || !sk_X509_CRL_push(vs->crls, crl)) {
        X509_CRL_free(crl);
        return wt_fail(WT_ERR_ENCODE, "CRL");
    }
    vs->nrev++;
    return WT_OK;
}

static int add_ocsp(vstate *vs, const unsigned char *p, long len)
{
    OCSP_RESPONSE *r = d2i_OCSP_RESPONSE(NULL, &p, len);
    OCSP_RESPONSE **a = r ? realloc(vs->ocsps, (vs->nocsp + 1) * sizeof *a) : NULL;
    if (!a) {
        OCSP_RESPONSE_free(r);
        return wt_fail(WT_ERR_ENCODE, "OCSP response");
    }
    vs->ocsps = a;
    vs->ocsps[vs->nocsp++] = r;
    vs->nrev++;
    return WT_OK;
}

/* adbe-revocationInfoArchival: SEQUENCE { crl [0] EXPLICIT SEQUENCE OF CRL OPTIONAL,
   ocsp [1] EXPLICIT SEQUENCE OF OCSPResponse OPTIONAL, otherRevInfo [2] ... OPTIONAL } */
static void read_archival(vstate *vs)
{
    ASN1_OBJECT *oid = OBJ_txt2obj("1.2.840.113583.1.1.8", 1);
    ASN1_STRING *seq = CMS_signed_get0_data_by_OBJ(vs->si, oid, -3, V_ASN1_SEQUENCE);
    ASN1_OBJECT_free(oid);
    if (!seq) return;
    const unsigned char *p = seq->data, *end = p + seq->length, *q, *qend;
    long len;
    int tag, cls;
    if (ASN1_get_object(&p, &len, &tag, &cls, end - p) & 0x80) return;
    while (p < end) {
        if (ASN1_get_object(&p, &len, &tag, &cls, end - p) & 0x80 || cls != V_ASN1_CONTEXT_SPECIFIC) return;
        int which = tag;
        q = p;
        p += len;
        if (which > 1 || ASN1_get_object(&q, &len, &tag, &cls, p - q) & 0x80) continue;
        for (qend = q + len; q < qend;) {
            const unsigned char *item = q;
            long ilen;
            if (ASN1_get_object(&q, &ilen, &tag, &cls, qend - q) & 0x80) return;
            q += ilen;
            if ((which == 0 ? add_crl : add_ocsp)(vs, item, q - item) != WT_OK) return;
        }
    }
}

WT_API int WeltanoPKIGetDerEncodeLength(const unsigned char *buf, int bufLen, int *derLen)
{
    const unsigned char *p = buf;
    long len;
    int tag, cls;
    if (!buf || bufLen <= 0 || !derLen) return wt_fail(WT_ERR_PARAM, NULL);
    int r = ASN1_get_object(&p, &len, &tag, &cls, bufLen);
    if (r == 0x21) {   /* BER, indefinite length: the element ends at its end-of-contents octets */
        ASN1_TYPE *any;
        p = buf;
        if ((any = d2i_ASN1_TYPE(NULL, &p, bufLen)) != NULL) {
            ASN1_TYPE_free(any);
            *derLen = (int)(p - buf);
            return WT_OK;
        }
    }
    if (r & 0x80 || r == 0x21) {
        ERR_clear_error();
        return wt_fail(WT_ERR_ENCODE, "no complete DER element");
    }
    *derLen = (int)(p - buf + len);
    return WT_OK;
}

WT_API int WeltanoPKIMsgSignedDataAddCRL(void *h, const unsigned char *crl, int len)
{
    vstate *vs = vs_of(h);
    return !vs || !crl ? wt_fail(WT_ERR_PARAM, NULL) : add_crl(vs, crl, len);
}

WT_API int WeltanoPKIMsgSignedDataAddOCSP(void *h, int flag, void *ocspCert, const unsigned char *ocsp, int len)
{
    vstate *vs = vs_of(h);
    return !vs || !ocsp ? wt_fail(WT_ERR_PARAM, NULL) : add_ocsp(vs, ocsp, len);
}

WT_API int WeltanoPKIMsgSignedDataDetachedVerifyInit(void *h, const unsigned char *sign, int len)
{
    vstate *vs = vs_of(h);
    const unsigned char *p = sign;
    X509_ALGOR *dig;
    if (!vs || !sign || len <= 0) return wt_fail(WT_ERR_PARAM, NULL);
    if (vs->cms) return wt_fail(WT_ERR_STATE, NULL);
    vs->cms = d2i_CMS_ContentInfo(NULL, &p, len);
    unsigned char *der = NULL;   /* DER only, as the maker's decoder: BER goes through SignedDataTransform */
    int derLen = vs->cms ? i2d_CMS_ContentInfo(vs->cms, &der) : 0;
    if (vs->cms && (derLen != p - sign || memcmp(der, sign, derLen) != 0)) {
        CMS_ContentInfo_free(vs->cms);
        vs->cms = NULL;
    }
    OPENSSL_free(der);
    STACK_OF(CMS_SignerInfo) *sis = vs->cms && OBJ_obj2nid(CMS_get0_type(vs->cms)) == NID_pkcs7_signed
        ? CMS_get0_SignerInfos(vs->cms) : NULL;
    if (sk_CMS_SignerInfo_num(sis) < 1) {
        ERR_clear_error();
        CMS_ContentInfo_free(vs->cms);
        vs->cms = NULL;
        return wt_fail(WT_ERR_ENCODE, "not a PKCS#7 signedData");
    }
    vs->si = sk_CMS_SignerInfo_value(sis, 0);
    CMS_SignerInfo_get0_algs(vs->si, NULL, NULL, &dig, NULL);
    vs->md = EVP_get_digestbyobj(dig->algorithm);
    vs->mdctx = EVP_MD_CTX_new();
    if (!vs->md || !vs->mdctx || !EVP_DigestInit_ex(vs->mdctx, vs->md, NULL))
        return wt_fail(WT_ERR_ALGO, "digest of the signature");
    vs->certs = CMS_get1_certs(vs->cms);
    for (int i = 0; !vs->signer && i < sk_X509_num(vs->certs); i++)
        if (CMS_SignerInfo_cert_cmp(vs->si, sk_X509_value(vs->certs, i)) == 0) {
            vs->signer = sk_X509_value(vs->certs, i);
            X509_up_ref(vs->signer);
            CMS_SignerInfo_set1_signer_cert(vs->si, vs->signer);
        }
    ASN1_OCTET_STRING **content = CMS_get0_content(vs->cms);
    if (content && *content) vs->fed = BIO_new(BIO_s_mem());
    read_archival(vs);
    ERR_clear_error();
    return WT_OK;
}

WT_API int WeltanoPKIMsgSignedDataDetachedVerifyUpdate(void *h, const unsigned char *tbs, int len)
{
    vstate *vs = vs_of(h);
    if (!vs || (!tbs && len > 0)) return wt_fail(WT_ERR_PARAM, NULL);
    if (!vs->mdctx) return wt_fail(WT_ERR_STATE, NULL);
    if (len > 0 && (!EVP_DigestUpdate(vs->mdctx, tbs, len) || (vs->fed && BIO_write(vs->fed, tbs, len) != len)))
        return wt_fail(WT_ERR_MEMORY, NULL);
    return WT_OK;
}

/* status of the signer certificate from the CRLs and OCSP answers held */
static void check_revocation(vstate *vs)
{
    STACK_OF(X509) *chain = NULL;
    int status = 0, err;
    if (vs->nrev == 0 || !vs->signer) return;
    if (sk_X509_CRL_num(vs->crls) > 0) {
        err = wt_verify_cert(vs->signer, vs->certs, vs->crls, 0, NULL);
        status = err == X509_V_OK ? 1 : err == X509_V_ERR_CERT_REVOKED ? 2 : err == X509_V_ERR_UNABLE_TO_GET_CRL ? 3 : -1;
    }
    wt_verify_cert(vs->signer, vs->certs, NULL, 0, &chain);
    X509 *issuer = sk_X509_num(chain) > 1 ? sk_X509_value(chain, 1) : NULL;
    OCSP_CERTID *id = issuer ? OCSP_cert_to_id(NULL, vs->signer, issuer) : NULL;
    X509_STORE *st = wt_trust_store();
    for (int i = 0; id && status != 2 && i < vs->nocsp; i++) {
        OCSP_BASICRESP *bs = OCSP_response_get1_basic(vs->ocsps[i]);
        int s = -1, reason;
        if (bs && OCSP_basic_verify(bs, vs->certs, st, 0) > 0
            && OCSP_resp_find_status(bs, id, &s, &reason, NULL, NULL, NULL))
            s = s == V_OCSP_CERTSTATUS_GOOD ? 1 : s == V_OCSP_CERTSTATUS_REVOKED ? 2 : 3;
        else
            s = -1;
        if (s == 2 || s == 1 || status == 0 || (status == -1 && s == 3)) status = s;
        OCSP_BASICRESP_free(bs);
    }
    X509_STORE_free(st);
    OCSP_CERTID_free(id);
    sk_X509_pop_free(chain, X509_free);
    ERR_clear_error();
    vs->revchecked = status != 0;
    vs->revstatus = status ? status : -1;
}

WT_API int WeltanoPKIMsgSignedDataDetachedVerifyFinal(void *h)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    vstate *vs = vs_of(h);
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int mdlen = 0;
    if (!vs) return wt_fail(WT_ERR_HANDLE, NULL);
    if (!vs->mdctx || !EVP_DigestFinal_ex(vs->mdctx, md, &mdlen)) return wt_fail(WT_ERR_STATE, NULL);
    EVP_MD_CTX_free(vs->mdctx);
    vs->mdctx = NULL;
    int level = sd->intset[41] ? sd->ints[41] : 1;
    if (!vs->signer) return wt_fail(WT_ERR_CERT, "the signer certificate is not in the signature");
    if (vs->fed) {             /* embedded content: it must be what was fed */
        ASN1_OCTET_STRING *content = *CMS_get0_content(vs->cms);
        unsigned char *fed;
        long n = BIO_get_mem_data(vs->fed, &fed);
        if (n != content->length || memcmp(fed, content->data, n)) return wt_fail(WT_ERR_DIGEST, NULL);
    }
    if (CMS_signed_get_attr_count(vs->si) > 0) {
        ASN1_OCTET_STRING *digest = CMS_signed_get0_data_by_OBJ(vs->si, OBJ_nid2obj(NID_pkcs9_messageDigest), -3,
                                                                V_ASN1_OCTET_STRING);
        if (!digest || digest->length != (int)mdlen || memcmp(digest->data, md, mdlen))
            return wt_fail(WT_ERR_DIGEST, NULL);
        if (CMS_SignerInfo_verify(vs->si) <= 0) {
            ERR_clear_error();
            return wt_fail(WT_ERR_VERIFY, NULL);
        }
    } else {                   /* no signed attributes: the signature is over the content digest */
        ASN1_OCTET_STRING *sig = CMS_SignerInfo_get0_signature(vs->si);
        EVP_PKEY_CTX *pc = EVP_PKEY_CTX_new(X509_get0_pubkey(vs->signer), NULL);
        int ok = pc && EVP_PKEY_verify_init(pc) > 0 && EVP_PKEY_CTX_set_signature_md(pc, vs->md) > 0
                 && EVP_PKEY_verify(pc, sig->data, sig->length, md, mdlen) == 1;
        EVP_PKEY_CTX_free(pc);
        ERR_clear_error();
        if (!ok) return wt_fail(WT_ERR_DIGEST, NULL);
    }
    check_revocation(vs);
    if (level >= 2) {
        int err = wt_verify_cert(vs->signer, vs->certs, NULL, 0, NULL);
        if (err == X509_V_ERR_CERT_HAS_EXPIRED || err == X509_V_ERR_CERT_NOT_YET_VALID)
            return wt_fail(WT_ERR_EXPIRED, NULL);
        if (err != X509_V_OK) return wt_fail(WT_ERR_CHAIN, "%s", X509_verify_cert_error_string(err));
    }
    if (level >= 3 && vs->revstatus == 2) return wt_fail(WT_ERR_REVOKED, NULL);
    return WT_OK;
}

static X509_ATTRIBUTE *timestamp_attr(vstate *vs)
{
    int i = vs && vs->si ? CMS_unsigned_get_attr_by_NID(vs->si, NID_id_smime_aa_timeStampToken, -1) : -1;
    return i >= 0 ? CMS_unsigned_get_attr(vs->si, i) : NULL;
}

/* ids: 3 digest (numbering B), 15 time stamps, 20 signed attributes of signer 0, 68 revocation items held,
   43 revocation checked, 44 revocation status; others: the value set with SetIntegerAttribute */
WT_API int WeltanoPKIMsgSignedDataGetIntegerAttribute(void *h, int id, int index, int *value)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    vstate *vs = vs_of(h);
    if (!vs || !value) return wt_fail(WT_ERR_PARAM, NULL);
    if (!vs->si && (id == 3 || id == 15 || id == 20)) return wt_fail(WT_ERR_STATE, NULL);
    switch (id) {
    case 3: *value = wt_digestid_by_md(vs->md); break;
    case 15: *value = timestamp_attr(vs) ? X509_ATTRIBUTE_count(timestamp_attr(vs)) : 0; break;
    case 20: *value = CMS_signed_get_attr_count(vs->si); break;
    case 68: *value = vs->nrev; break;
    case 43: *value = vs->revchecked; break;
    case 44: *value = vs->revstatus; break;
    default:
        if (id < 0 || id >= WT_SD_MAXATTR || !sd->intset[id]) return wt_fail(WT_ERR_PARAM, "attribute %d", id);
        *value = sd->ints[id];
    }
    return WT_OK;
}

/* oid: dotted text; value: DER of the attribute's SET OF values */
WT_API int WeltanoPKIMsgSignedDataGetSignedAttribute(void *h, int index, int attrIndex, char **oid,
                                                     void **value, int *len)
{
    vstate *vs = vs_of(h);
    X509_ATTRIBUTE *a = vs && vs->si && index == 0 ? CMS_signed_get_attr(vs->si, attrIndex) : NULL;
    unsigned char *der = NULL;
    const unsigned char *p;
    char txt[128];
    long l;
    int tag, cls, n;
    if (!a || !oid || !value || !len) return wt_fail(WT_ERR_PARAM, NULL);
    if ((n = i2d_X509_ATTRIBUTE(a, &der)) <= 0) return wt_fail(WT_ERR_ENCODE, NULL);
    p = der;
    ASN1_get_object(&p, &l, &tag, &cls, n);                 /* SEQUENCE */
    ASN1_get_object(&p, &l, &tag, &cls, der + n - p);       /* type */
    p += l;
    OBJ_obj2txt(txt, sizeof txt, X509_ATTRIBUTE_get0_object(a), 1);
    int r = wt_bufout(p, (int)(der + n - p), value, len);
    OPENSSL_free(der);
    if (r == WT_OK && !(*oid = wt_strout(txt))) {
        free(*value);
        return wt_fail(WT_ERR_MEMORY, NULL);
    }
    return r;
}

WT_API wt_cert *WeltanoPKIMsgSignedDataGetSignCert(void *h, int index)
{
    vstate *vs = vs_of(h);
    return vs && vs->signer && index == 0 ? wt_cert_from_x509(vs->signer, NULL) : NULL;
}

WT_API wt_timestamp *WeltanoPKIMsgSignedDataGetTimeStampHandle(void *h, int index)
{
    ASN1_TYPE *t = index == 0 ? X509_ATTRIBUTE_get0_type(timestamp_attr(vs_of(h)), 0) : NULL;
    if (!t || t->type != V_ASN1_SEQUENCE) return NULL;
    return wt_timestamp_new(t->value.sequence->data, t->value.sequence->length);
}

/* the token over signer 0's signature value, at the level of attribute 41 */
WT_API int WeltanoPKIMsgSignedDataVerifyTimeStamp(void *h, int index, void *tsaCert)
{
    wt_signeddata *sd = wt_check(h, WT_T_SIGNEDDATA);
    wt_timestamp *ts = WeltanoPKIMsgSignedDataGetTimeStampHandle(h, index);
    if (!ts) return wt_fail(WT_ERR_PARAM, "no time stamp");
    ASN1_OCTET_STRING *sig = CMS_SignerInfo_get0_signature(((vstate *)sd->vstate)->si);
    int r = wt_timestamp_verify(ts, sig->data, sig->length, sd->intset[41] ? sd->ints[41] : 1);
    WeltanoPKIMsgFreeTimeStamp(ts);
    return r;
}
