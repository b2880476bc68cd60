/* Stand-in for the SES e-seal entry points of WELTANO_CRYPTO (group G11): SES_Signature of GM/T 0031
   (format 1) and GB/T 38540 (format 2), decoded with OpenSSL ASN.1 templates, verified over OpenSSL 3. */
#include <stdlib.h>
#include <string.h>
#include <openssl/asn1t.h>
#include <openssl/objects.h>
#include "weltano.h"

#define SM2_DEFAULT_ID "1234567812345678"

int WeltanoPKIMsgFreeTimeStamp(void *ts);   /* timestamp.c */

typedef struct {
    ASN1_OBJECT *extnID;
    ASN1_BOOLEAN critical;
    ASN1_OCTET_STRING *extnValue;
} SES_EXTDATA;
DEFINE_STACK_OF(SES_EXTDATA)
ASN1_SEQUENCE(SES_EXTDATA) = {
    ASN1_SIMPLE(SES_EXTDATA, extnID, ASN1_OBJECT),
    ASN1_OPT(SES_EXTDATA, critical, ASN1_FBOOLEAN),
    ASN1_SIMPLE(SES_EXTDATA, extnValue, ASN1_OCTET_STRING)
} ASN1_SEQUENCE_END(SES_EXTDATA)

/* ES_Header: ID "ES", version, vendor id */
typedef struct {
    ASN1_IA5STRING *id;
    ASN1_INTEGER *version;
    ASN1_IA5STRING *vid;
} SES_HEADER;
ASN1_SEQUENCE(SES_HEADER) = {
    ASN1_SIMPLE(SES_HEADER, id, ASN1_IA5STRING),
    ASN1_SIMPLE(SES_HEADER, version, ASN1_INTEGER),
    ASN1_SIMPLE(SES_HEADER, vid, ASN1_IA5STRING)
} ASN1_SEQUENCE_END(SES_HEADER)

/* SES_ESPropertyInfo: certListType is present in format 2 only; the certificate list holds certificates
   (OCTET STRING) or, in format 2, certificate digests; the dates are UTCTime (1) or GeneralizedTime (2). */
typedef struct {
    ASN1_INTEGER *type;
    ASN1_UTF8STRING *name;
    ASN1_INTEGER *certListType;
    STACK_OF(ASN1_TYPE) *certList;
    ASN1_TIME *createDate, *validStart, *validEnd;
} SES_PROPERTY;
ASN1_SEQUENCE(SES_PROPERTY) = {
    ASN1_SIMPLE(SES_PROPERTY, type, ASN1_INTEGER),
    ASN1_SIMPLE(SES_PROPERTY, name, ASN1_UTF8STRING),
    ASN1_OPT(SES_PROPERTY, certListType, ASN1_INTEGER),
    ASN1_SEQUENCE_OF(SES_PROPERTY, certList, ASN1_ANY),
    ASN1_SIMPLE(SES_PROPERTY, createDate, ASN1_TIME),
    ASN1_SIMPLE(SES_PROPERTY, validStart, ASN1_TIME),
    ASN1_SIMPLE(SES_PROPERTY, validEnd, ASN1_TIME)
} ASN1_SEQUENCE_END(SES_PROPERTY)

/* SES_ESPictrueInfo: picture type ("PNG", ...), data, size in millimetres */
typedef struct {
    ASN1_IA5STRING *type;
    ASN1_OCTET_STRING *data;
    ASN1_INTEGER *width, *height;
} SES_PICTURE;
ASN1_SEQUENCE(SES_PICTURE) = {
    ASN1_SIMPLE(SES_PICTURE, type, ASN1_IA5STRING),
    ASN1_SIMPLE(SES_PICTURE, data, ASN1_OCTET_STRING),
    ASN1_SIMPLE(SES_PICTURE, width, ASN1_INTEGER),
    ASN1_SIMPLE(SES_PICTURE, height, ASN1_INTEGER)
} ASN1_SEQUENCE_END(SES_PICTURE)

typedef struct {
    SES_HEADER *header;
    ASN1_IA5STRING *esID;
    SES_PROPERTY *property;
    SES_PICTURE *picture;
    STACK_OF(SES_EXTDATA) *extDatas;
} SES_SEALINFO;
ASN1_SEQUENCE(SES_SEALINFO) = {
    ASN1_SIMPLE(SES_SEALINFO, header, SES_HEADER),
    ASN1_SIMPLE(SES_SEALINFO, esID, ASN1_IA5STRING),
    ASN1_SIMPLE(SES_SEALINFO, property, SES_PROPERTY),
    ASN1_SIMPLE(SES_SEALINFO, picture, SES_PICTURE),
    ASN1_SEQUENCE_OF_OPT(SES_SEALINFO, extDatas, SES_EXTDATA)
} ASN1_SEQUENCE_END(SES_SEALINFO)

/* GM/T 0031 SESeal: seal info and the maker's SES_SignInfo */
typedef struct {
    ASN1_OCTET_STRING *cert;
    ASN1_OBJECT *signatureAlgorithm;
    ASN1_BIT_STRING *signData;
} SES_SIGNINFO;
ASN1_SEQUENCE(SES_SIGNINFO) = {
    ASN1_SIMPLE(SES_SIGNINFO, cert, ASN1_OCTET_STRING),
    ASN1_SIMPLE(SES_SIGNINFO, signatureAlgorithm, ASN1_OBJECT),
    ASN1_SIMPLE(SES_SIGNINFO, signData, ASN1_BIT_STRING)
} ASN1_SEQUENCE_END(SES_SIGNINFO)

typedef struct {
    SES_SEALINFO *sealInfo;
    SES_SIGNINFO *signInfo;
} SES_SEAL1;
ASN1_SEQUENCE(SES_SEAL1) = {
    ASN1_SIMPLE(SES_SEAL1, sealInfo, SES_SEALINFO),
    ASN1_SIMPLE(SES_SEAL1, signInfo, SES_SIGNINFO)
} ASN1_SEQUENCE_END(SES_SEAL1)

/* GB/T 38540 SESeal: seal info, maker certificate, algorithm, signature */
typedef struct {
    SES_SEALINFO *sealInfo;
    ASN1_OCTET_STRING *cert;
    ASN1_OBJECT *signAlgID;
    ASN1_BIT_STRING *signedValue;
} SES_SEAL2;
ASN1_SEQUENCE(SES_SEAL2) = {
    ASN1_SIMPLE(SES_SEAL2, sealInfo, SES_SEALINFO),
    ASN1_SIMPLE(SES_SEAL2, cert, ASN1_OCTET_STRING),
    ASN1_SIMPLE(SES_SEAL2, signAlgID, ASN1_OBJECT),
    ASN1_SIMPLE(SES_SEAL2, signedValue, ASN1_BIT_STRING)
} ASN1_SEQUENCE_END(SES_SEAL2)

/* GM/T 0031 SES_Signature ::= SEQUENCE { toSign TBS_Sign, signature BIT STRING } */
typedef struct {
    ASN1_INTEGER *version;
    SES_SEAL1 *eseal;
    ASN1_BIT_STRING *timeInfo;
    ASN1_BIT_STRING *dataHash;
    ASN1_IA5STRING *propertyInfo;
    ASN1_OCTET_STRING *cert;
    ASN1_OBJECT *signatureAlgorithm;
} SES_TBS1;
ASN1_SEQUENCE(SES_TBS1) = {
    ASN1_SIMPLE(SES_TBS1, version, ASN1_INTEGER),
    ASN1_SIMPLE(SES_TBS1, eseal, SES_SEAL1),
    ASN1_SIMPLE(SES_TBS1, timeInfo, ASN1_BIT_STRING),
    ASN1_SIMPLE(SES_TBS1, dataHash, ASN1_BIT_STRING),
    ASN1_SIMPLE(SES_TBS1, propertyInfo, ASN1_IA5STRING),
    ASN1_SIMPLE(SES_TBS1, cert, ASN1_OCTET_STRING),
    ASN1_SIMPLE(SES_TBS1, signatureAlgorithm, ASN1_OBJECT)
} ASN1_SEQUENCE_END(SES_TBS1)

typedef struct {
    SES_TBS1 *toSign;
    ASN1_BIT_STRING *signature;
} SES_SIG1;
ASN1_SEQUENCE(SES_SIG1) = {
    ASN1_SIMPLE(SES_SIG1, toSign, SES_TBS1),
    ASN1_SIMPLE(SES_SIG1, signature, ASN1_BIT_STRING)
} ASN1_SEQUENCE_END(SES_SIG1)
IMPLEMENT_ASN1_FUNCTIONS(SES_SIG1)

/* GB/T 38540 SES_Signature ::= SEQUENCE { toSign TBS_Sign, cert, signatureAlgID, signature,
   timeStamp [0] BIT STRING OPTIONAL } */
typedef struct {
    ASN1_INTEGER *version;
    SES_SEAL2 *eseal;
    ASN1_GENERALIZEDTIME *timeInfo;
    ASN1_BIT_STRING *dataHash;
    ASN1_IA5STRING *propertyInfo;
    STACK_OF(SES_EXTDATA) *extDatas;
} SES_TBS2;
ASN1_SEQUENCE(SES_TBS2) = {
    ASN1_SIMPLE(SES_TBS2, version, ASN1_INTEGER),
    ASN1_SIMPLE(SES_TBS2, eseal, SES_SEAL2),
    ASN1_SIMPLE(SES_TBS2, timeInfo, ASN1_GENERALIZEDTIME),
    ASN1_SIMPLE(SES_TBS2, dataHash, ASN1_BIT_STRING),
    ASN1_SIMPLE(SES_TBS2, propertyInfo, ASN1_IA5STRING),
    ASN1_SEQUENCE_OF_OPT(SES_TBS2, extDatas, SES_EXTDATA)
} ASN1_SEQUENCE_END(SES_TBS2)

typedef struct {
    SES_TBS2 *toSign;
    ASN1_OCTET_STRING *cert;
    ASN1_OBJECT *signatureAlgID;
    ASN1_BIT_STRING *signature;
    ASN1_BIT_STRING *timeStamp;
} SES_SIG2;
ASN1_SEQUENCE(SES_SIG2) = {
    ASN1_SIMPLE(SES_SIG2, toSign, SES_TBS2),
    ASN1_SIMPLE(SES_SIG2, cert, ASN1_OCTET_STRING),
    ASN1_SIMPLE(SES_SIG2, signatureAlgID, ASN1_OBJECT),
    ASN1_SIMPLE(SES_SIG2, signature, ASN1_BIT_STRING),
    ASN1_EXP_OPT(SES_SIG2, timeStamp, ASN1_BIT_STRING, 0)
} ASN1_SEQUENCE_END(SES_SIG2)
IMPLEMENT_ASN1_FUNCTIONS(SES_SIG2)

/* Seal handle: the decoded SES_Signature and the pieces the getters hand out. */
typedef struct {
    wt_hdr h;
    int format;                    /* 1 GM/T 0031, 2 GB/T 38540 */
    unsigned char *der;
    int derlen;
    SES_SIG1 *s1;
    SES_SIG2 *s2;
    const unsigned char *tbs;      /* the DER of TBS_Sign inside der */
    long tbslen;
    X509 *signer, *maker;
    SES_SEALINFO *sealInfo;
    ASN1_OBJECT *alg, *makerAlg;
    ASN1_BIT_STRING *sig, *makerSig, *dataHash, *timeStamp;
    unsigned char *makerTbs;       /* SEQUENCE { sealInfo, cert, algorithm } the maker signed */
    int makerTbsLen;
    char time[32];                 /* GeneralizedTime text of the signing time */
} wt_seal;

static X509 *cert_of(const ASN1_OCTET_STRING *o)
{
    const unsigned char *p = o->data;
    return d2i_X509(NULL, &p, o->length);
}

/* DER of SEQUENCE { a, b, c } from the three given encodings */
static int seq3(unsigned char *a, int al, unsigned char *b, int bl, unsigned char *c, int cl, unsigned char **out)
{
    int n = al + bl + cl, total = ASN1_object_size(1, n, V_ASN1_SEQUENCE);
    unsigned char *buf = malloc(total), *p = buf;
    if (!buf || al <= 0 || bl <= 0 || cl <= 0) {
        free(buf);
        return -1;
    }
    ASN1_put_object(&p, 1, n, V_ASN1_SEQUENCE, V_ASN1_UNIVERSAL);
    memcpy(p, a, al); p += al;
    memcpy(p, b, bl); p += bl;
    memcpy(p, c, cl);
    *out = buf;
    return total;
}

static int maker_tbs(wt_seal *s, ASN1_OCTET_STRING *cert, ASN1_OBJECT *alg)
{
    unsigned char *a = NULL, *b = NULL, *c = NULL;
    int al = ASN1_item_i2d((ASN1_VALUE *)s->sealInfo, &a, ASN1_ITEM_rptr(SES_SEALINFO));
    int bl = i2d_ASN1_OCTET_STRING(cert, &b);
    int cl = i2d_ASN1_OBJECT(alg, &c);
    s->makerTbsLen = seq3(a, al, b, bl, c, cl, &s->makerTbs);
    OPENSSL_free(a);
    OPENSSL_free(b);
    OPENSSL_free(c);
    return s->makerTbsLen > 0;
}

static void seal_free(wt_seal *s)
{
    SES_SIG1_free(s->s1);
    SES_SIG2_free(s->s2);
    X509_free(s->signer);
    X509_free(s->maker);
    free(s->makerTbs);
    free(s->der);
    s->h.magic = 0;
    free(s);
}

/* Signing time as GeneralizedTime text; format 1 keeps it as text in a BIT STRING (UTC or generalized). */
static int set_time(wt_seal *s, const unsigned char *p, int n)
{
    char text[32];
    ASN1_TIME *t = ASN1_TIME_new();
    ASN1_GENERALIZEDTIME *g = NULL;
    int ok = 0;
    if (t && n > 0 && n < (int)sizeof text) {
        memcpy(text, p, n);
        text[n] = 0;
        if (ASN1_TIME_set_string(t, text) && (g = ASN1_TIME_to_generalizedtime(t, NULL)) != NULL
                && g->length < (int)sizeof s->time) {
            memcpy(s->time, g->data, g->length);
            s->time[g->length] = 0;
            ok = 1;
        }
    }
    ASN1_GENERALIZEDTIME_free(g);
    ASN1_TIME_free(t);
    return ok;
}

WT_API void *WeltanoPKISESSealDecode(const unsigned char *data, int len)
{
    wt_seal *s;
    const unsigned char *p;
    long l;
    int tag, cls;
    if (!data || len <= 0) {
        wt_set_error(WT_ERR_PARAM, "no seal data");
        return NULL;
    }
    s = wt_alloc(sizeof *s);
    s->h.magic = WT_T_SEAL;
    s->h.refs = 1;
    s->der = malloc(len);
    memcpy(s->der, data, len);
    s->derlen = len;

    p = s->der;
    if ((s->s2 = d2i_SES_SIG2(NULL, &p, len)) != NULL && p == s->der + len) {
        SES_TBS2 *t = s->s2->toSign;
        s->format = 2;
        s->signer = cert_of(s->s2->cert);
        s->maker = cert_of(t->eseal->cert);
        s->sealInfo = t->eseal->sealInfo;
        s->alg = s->s2->signatureAlgID;
        s->sig = s->s2->signature;
        s->makerAlg = t->eseal->signAlgID;
        s->makerSig = t->eseal->signedValue;
        s->dataHash = t->dataHash;
        s->timeStamp = s->s2->timeStamp;
        set_time(s, t->timeInfo->data, t->timeInfo->length);
        maker_tbs(s, t->eseal->cert, t->eseal->signAlgID);
    } else {
        SES_SIG2_free(s->s2);
        s->s2 = NULL;
        p = s->der;
        if ((s->s1 = d2i_SES_SIG1(NULL, &p, len)) != NULL && p == s->der + len) {
            SES_TBS1 *t = s->s1->toSign;
            s->format = 1;
            s->signer = cert_of(t->cert);
            s->maker = cert_of(t->eseal->signInfo->cert);
            s->sealInfo = t->eseal->sealInfo;
            s->alg = t->signatureAlgorithm;
            s->sig = s->s1->signature;
            s->makerAlg = t->eseal->signInfo->signatureAlgorithm;
            s->makerSig = t->eseal->signInfo->signData;
            s->dataHash = t->dataHash;
            set_time(s, t->timeInfo->data, t->timeInfo->length);
            maker_tbs(s, t->eseal->signInfo->cert, s->makerAlg);
        }
    }
    if (!s->format || !s->signer || !s->maker || !s->makerTbs || !s->time[0]) {
        seal_free(s);
        wt_set_error(WT_ERR_ENCODE, "invalid e-seal data format");
        return NULL;
    }
    /* TBS_Sign is the first element of the outer SEQUENCE */
    p = s->der;
    ASN1_get_object(&p, &l, &tag, &cls, len);
    s->tbs = p;
    ASN1_get_object(&p, &l, &tag, &cls, len - (p - s->der));
    s->tbslen = (p - s->tbs) + l;
    return s;
}

WT_API int WeltanoPKISESFreeSeal(void *seal)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    if (!s) return wt_fail(WT_ERR_HANDLE, "not a seal handle");
    seal_free(s);
    return WT_OK;
}

/* The seal's format; the verifier passes the seal handle itself. */
WT_API int WeltanoPKISESStampGetFormat(void *seal)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    return s ? s->format : wt_fail(WT_ERR_HANDLE, "not a seal handle");
}

static int verify_sig(X509 *x, ASN1_OBJECT *alg, const unsigned char *tbs, size_t n, const ASN1_BIT_STRING *sig)
{
    int mdnid, pknid, ok;
    const EVP_MD *md;
    EVP_PKEY *pk = X509_get0_pubkey(x);
    EVP_MD_CTX *m;
    EVP_PKEY_CTX *pc;
    if (!pk || !OBJ_find_sigid_algs(OBJ_obj2nid(alg), &mdnid, &pknid) || !(md = EVP_get_digestbynid(mdnid)))
        return wt_fail(WT_ERR_ALGO, "unsupported signature algorithm");
    m = EVP_MD_CTX_new();
    pc = EVP_PKEY_CTX_new_from_pkey(NULL, pk, NULL);
    if (EVP_PKEY_is_a(pk, "SM2"))
        EVP_PKEY_CTX_set1_id(pc, SM2_DEFAULT_ID, strlen(SM2_DEFAULT_ID));
    EVP_MD_CTX_set_pkey_ctx(m, pc);
    ok = EVP_DigestVerifyInit(m, NULL, md, NULL, pk) == 1
        && EVP_DigestVerify(m, sig->data, sig->length, tbs, n) == 1;
    EVP_MD_CTX_free(m);
    EVP_PKEY_CTX_free(pc);
    return ok ? WT_OK : wt_fail(WT_ERR_VERIFY, "the e-seal signature does not verify");
}

static int valid_at(X509 *x, const char *when)
{
    ASN1_TIME *t = ASN1_TIME_new();
    struct tm tm;
    time_t tt;
    int ok = t && ASN1_TIME_set_string(t, when) && ASN1_TIME_to_tm(t, &tm);
    ASN1_TIME_free(t);
    if (!ok) return wt_fail(WT_ERR_PARAM, "bad time");
    tt = timegm(&tm);
    if (X509_cmp_time(X509_get0_notBefore(x), &tt) > 0 || X509_cmp_time(X509_get0_notAfter(x), &tt) < 0)
        return wt_fail(WT_ERR_EXPIRED, "certificate not valid at %s", when);
    return WT_OK;
}

/* 1 when the signer's signature over TBS_Sign and the maker's signature over the seal verify and the
   signer certificate is valid at time (the text from SealGetTime; NULL = the seal's own time). */
WT_API int WeltanoPKISESSealVerify(void *seal, const char *time)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    int rv;
    if (!s) return wt_fail(WT_ERR_HANDLE, "not a seal handle");
    if ((rv = verify_sig(s->maker, s->makerAlg, s->makerTbs, s->makerTbsLen, s->makerSig)) != WT_OK)
        return rv;
    if ((rv = verify_sig(s->signer, s->alg, s->tbs, s->tbslen, s->sig)) != WT_OK)
        return rv;
    return valid_at(s->signer, time && *time ? time : s->time);
}

WT_API int WeltanoPKISESSealGetTime(void *seal, char **time)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    if (!s || !time) return wt_fail(WT_ERR_PARAM, NULL);
    *time = wt_strout(s->time);
    return WT_OK;
}

WT_API void *WeltanoPKISESSealGetSignCert(void *seal)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    return s ? wt_cert_from_x509(s->signer, NULL) : NULL;
}

WT_API int WeltanoPKISESSealHasTimeStamp(void *seal)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    return s && s->timeStamp && s->timeStamp->length > 0;
}

/* 1 when the seal's time-stamp token verifies over its signature value (the TSA certificate is the token's). */
WT_API int WeltanoPKISESSealVerifyTimeStamp(void *seal, void *tsaCert)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    wt_timestamp *ts;
    int rv;
    if (!s) return wt_fail(WT_ERR_HANDLE, "not a seal handle");
    if (!WeltanoPKISESSealHasTimeStamp(s)) return wt_fail(WT_ERR_NOTFOUND, "the e-seal has no time stamp");
    if (!(ts = wt_timestamp_new(s->timeStamp->data, s->timeStamp->length)))
        return wt_fail(WT_ERR_ENCODE, "the e-seal's time stamp is not a time-stamp token");
    rv = wt_timestamp_verify(ts, s->sig->data, s->sig->length, 1);
    WeltanoPKIMsgFreeTimeStamp(ts);
    return rv;
}

WT_API void *WeltanoPKISESGetTimeStampHandle(void *seal)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    if (!s || !WeltanoPKISESSealHasTimeStamp(s)) return NULL;
    return wt_timestamp_new(s->timeStamp->data, s->timeStamp->length);
}

/* The signature algorithm as an OpenSSL NID; only fed to GetHashAlgorithmFromSignAlgorithm. */
WT_API int WeltanoPKISESSealGetSignAlgorithm(void *seal, int *algo)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    if (!s || !algo) return wt_fail(WT_ERR_PARAM, NULL);
    *algo = OBJ_obj2nid(s->alg);
    return WT_OK;
}

/* The hash id (0x2000 SHA-1 ... 0x7000 SM3) of a signature algorithm NID. */
WT_API int WeltanoPKISESSealGetHashAlgorithmFromSignAlgorithm(int algo)
{
    int mdnid, pknid, id;
    const EVP_MD *md;
    if (OBJ_find_sigid_algs(algo, &mdnid, &pknid))
        for (id = 0x1000; id <= 0x7000; id += 0x1000)
            if ((md = wt_md_by_hashid(id)) != NULL && EVP_MD_get_type(md) == mdnid)
                return id;
    return wt_fail(WT_ERR_ALGO, "unknown signature algorithm %d", algo);
}

WT_API int WeltanoPKISESSealGetDataHash(void *seal, void **hash, int *len)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    if (!s || !hash || !len) return wt_fail(WT_ERR_PARAM, NULL);
    return wt_bufout(s->dataHash->data, s->dataHash->length, hash, len);
}

WT_API int WeltanoPKISESSealGetEncode(void *seal, void **der, int *len)
{
    wt_seal *s = wt_check(seal, WT_T_SEAL);
    if (!s || !der || !len) return wt_fail(WT_ERR_PARAM, NULL);
    return wt_bufout(s->der, s->derlen, der, len);
}
