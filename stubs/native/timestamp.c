/* Stand-in for the RFC 3161 time-stamp token entry points of WELTANO_CRYPTO (group G9): a token is read
   and checked as CMS (which also covers TSAs whose keys OpenSSL's TS code can't verify). */
#include <stdlib.h>
#include <string.h>
#include <openssl/err.h>
#include <openssl/ts.h>
#include "weltano.h"

struct wt_timestamp {
    wt_hdr h;
    unsigned char *der;
    int len;
    CMS_ContentInfo *cms;
    TS_TST_INFO *tst;
    X509 *tsa;
    STACK_OF(X509) *certs;
};

WT_API int WeltanoPKIMsgFreeTimeStamp(void *h)
{
    wt_timestamp *ts = wt_check(h, WT_T_TIMESTAMP);
    if (!ts) return wt_fail(WT_ERR_HANDLE, NULL);
    ts->h.magic = 0;
    free(ts->der);
    CMS_ContentInfo_free(ts->cms);
    TS_TST_INFO_free(ts->tst);
    X509_free(ts->tsa);
    sk_X509_pop_free(ts->certs, X509_free);
    free(ts);
    return WT_OK;
}

wt_timestamp *wt_timestamp_new(const unsigned char *der, int len)
{
    const unsigned char *p = der;
    wt_timestamp *ts = wt_alloc(sizeof *ts);
    if (!ts || !der || len <= 0) goto bad;
    ts->h.magic = WT_T_TIMESTAMP;
    ts->h.refs = 1;
    if (wt_bufout(der, len, (void **)&ts->der, &ts->len) != WT_OK) goto bad;
    ts->cms = d2i_CMS_ContentInfo(NULL, &p, len);
    if (!ts->cms || OBJ_obj2nid(CMS_get0_eContentType(ts->cms)) != NID_id_smime_ct_TSTInfo) goto bad;
    ASN1_OCTET_STRING **content = CMS_get0_content(ts->cms);
    if (!content || !*content) goto bad;
    p = (*content)->data;
    ts->tst = d2i_TS_TST_INFO(NULL, &p, (*content)->length);
    STACK_OF(CMS_SignerInfo) *sis = CMS_get0_SignerInfos(ts->cms);
    ts->certs = CMS_get1_certs(ts->cms);
    if (!ts->tst || sk_CMS_SignerInfo_num(sis) < 1) goto bad;
    for (int i = 0; i < sk_X509_num(ts->certs); i++)
        if (CMS_SignerInfo_cert_cmp(sk_CMS_SignerInfo_value(sis, 0), sk_X509_value(ts->certs, i)) == 0) {
            ts->tsa = sk_X509_value(ts->certs, i);
            X509_up_ref(ts->tsa);
        }
    return ts;
bad:
    ERR_clear_error();
    wt_set_error(WT_ERR_ENCODE, "not a time-stamp token");
    if (ts && ts->h.magic) WeltanoPKIMsgFreeTimeStamp(ts);
    else free(ts);
    return NULL;
}

int wt_timestamp_verify(wt_timestamp *ts, const unsigned char *data, int n, int level)
{
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int mdlen = 0;
    if (!ts) return wt_fail(WT_ERR_HANDLE, NULL);
    if (!ts->tsa) return wt_fail(WT_ERR_CERT, "the token carries no TSA certificate");
    if (CMS_verify(ts->cms, NULL, NULL, NULL, NULL, CMS_NO_SIGNER_CERT_VERIFY | CMS_BINARY) <= 0) {
        ERR_clear_error();
        return wt_fail(WT_ERR_VERIFY, "time-stamp token");
    }
    TS_MSG_IMPRINT *mi = TS_TST_INFO_get_msg_imprint(ts->tst);
    const EVP_MD *alg = EVP_get_digestbyobj(TS_MSG_IMPRINT_get_algo(mi)->algorithm);
    ASN1_OCTET_STRING *imprint = TS_MSG_IMPRINT_get_msg(mi);
    if (!alg || !EVP_Digest(data, n, md, &mdlen, alg, NULL)
        || (int)mdlen != imprint->length || memcmp(md, imprint->data, mdlen))
        return wt_fail(WT_ERR_DIGEST, "the time stamp is not over this signature");
    if (level >= 2) {
        int err = wt_verify_cert(ts->tsa, ts->certs, NULL, X509_PURPOSE_TIMESTAMP_SIGN, NULL);
        if (err != X509_V_OK) return wt_fail(WT_ERR_CHAIN, "TSA: %s", X509_verify_cert_error_string(err));
    }
    return WT_OK;
}

WT_API int WeltanoPKIMsgTimeStampGetTimeStampToken(void *h, void **token, int *len)
{
    wt_timestamp *ts = wt_check(h, WT_T_TIMESTAMP);
    if (!ts || !token || !len) return wt_fail(WT_ERR_PARAM, NULL);
    return wt_bufout(ts->der, ts->len, token, len);
}

WT_API wt_cert *WeltanoPKIMsgTimeStampGetTSACert(void *h)
{
    wt_timestamp *ts = wt_check(h, WT_T_TIMESTAMP);
    return ts && ts->tsa ? wt_cert_from_x509(ts->tsa, NULL) : NULL;
}

/* genTime as in the token: "YYYYMMDDHHMMSS[.f...]Z" */
WT_API char *WeltanoPKIMsgTimeStampGetTime(void *h)
{
    wt_timestamp *ts = wt_check(h, WT_T_TIMESTAMP);
    const ASN1_GENERALIZEDTIME *t = ts ? TS_TST_INFO_get_time(ts->tst) : NULL;
    return t ? wt_strout((const char *)ASN1_STRING_get0_data(t)) : NULL;
}
