/* Stand-in for the certificate object of WELTANO_CRYPTO (group G4): decoding (DER, PEM, base64), encodings,
   subject/issuer attributes, key usage and the binding of a device key pair. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/pem.h>
#include <openssl/x509v3.h>
#include "weltano.h"

wt_cert *wt_cert_from_x509(X509 *x, wt_keypair *kp)
{
    wt_cert *c = wt_alloc(sizeof *c);
    if (!c) return NULL;
    c->h.magic = WT_T_CERT;
    c->h.refs = 1;
    X509_up_ref(x);
    c->x509 = x;
    if (kp) { kp->h.refs++; c->keypair = kp; }
    return c;
}

void wt_cert_unref(wt_cert *c)
{
    if (!c || --c->h.refs > 0) return;
    X509_free(c->x509);
    wt_keypair_unref(c->keypair);
    c->h.magic = 0;
    free(c);
}

/* DER, PEM, or base64 text of the DER (whitespace allowed). */
static X509 *decode_cert(const unsigned char *data, int len)
{
    if (!data || len <= 0) return NULL;
    const unsigned char *p = data;
    X509 *x = d2i_X509(NULL, &p, len);
    if (x) return x;
    BIO *b = BIO_new_mem_buf(data, len);
    x = PEM_read_bio_X509(b, NULL, NULL, NULL);
    BIO_free(b);
    if (x) return x;
    char *txt = malloc(len + 1);
    int n = 0, pad = 0;
    for (int i = 0; i < len; i++) {
        if (isspace(data[i])) continue;
        if (!isalnum(data[i]) && data[i] != '+' && data[i] != '/' && data[i] != '=') break;
        if (data[i] == '=') pad++;
        txt[n++] = data[i];
    }
    unsigned char *der = malloc(n + 1);
    int m = n % 4 == 0 ? EVP_DecodeBlock(der, (unsigned char *)txt, n) : -1;
    if (m > 0) {
        p = der;
        x = d2i_X509(NULL, &p, m - pad);
    }
    free(txt);
    free(der);
    return x;
}

WT_API wt_cert *WeltanoPKICertNewCert(const unsigned char *data, int len)
{
    X509 *x = decode_cert(data, len);
    if (!x) { wt_set_error(WT_ERR_CERT, "not a DER, PEM or base64 certificate"); return NULL; }
    wt_cert *c = wt_cert_from_x509(x, NULL);
    X509_free(x);
    return c;
}

WT_API int WeltanoPKICertFreeCert(void *cert)
{
    wt_cert *c = wt_check(cert, WT_T_CERT);
    if (!c) return wt_fail(WT_ERR_HANDLE, "not a certificate handle");
    wt_cert_unref(c);
    return WT_OK;
}

/* flag 1 = DER, 2 = PEM, 3 = base64 of the DER (one line). */
WT_API int WeltanoPKICertGetCertEncode(void *cert, int flag, void **buf, int *len)
{
    wt_cert *c = wt_check(cert, WT_T_CERT);
    if (!c || !buf || !len) return wt_fail(WT_ERR_PARAM, "certificate handle and outputs needed");
    unsigned char *der = NULL;
    int n = i2d_X509(c->x509, &der);
    if (n <= 0) return wt_fail(WT_ERR_ENCODE, "certificate encoding failed");
    int rv = WT_OK;
    if (flag == 1) {
        rv = wt_bufout(der, n, buf, len);
    } else if (flag == 2 || flag == 3) {
        char *b64 = wt_alloc(4 * ((n + 2) / 3) + 4);
        EVP_EncodeBlock((unsigned char *)b64, der, n);
        if (flag == 3) {
            *buf = wt_strout(b64);
        } else {
            BIO *b = BIO_new(BIO_s_mem());
            PEM_write_bio_X509(b, c->x509);
            BIO_write(b, "", 1);
            char *pem;
            BIO_get_mem_data(b, &pem);
            *buf = wt_strout(pem);
            BIO_free(b);
        }
        *len = (int)strlen(*buf);
        free(b64);
    } else {
        rv = wt_fail(WT_ERR_PARAM, "unknown encoding flag %d", flag);
    }
    OPENSSL_free(der);
    return rv;
}

/* First entry of nid in name as UTF-8, or NULL. */
char *wt_name_text(X509_NAME *name, int nid)
{
    int i = X509_NAME_get_index_by_NID(name, nid, -1);
    unsigned char *u = NULL;
    if (i < 0 || ASN1_STRING_to_UTF8(&u, X509_NAME_ENTRY_get_data(X509_NAME_get_entry(name, i))) < 0) return NULL;
    char *s = wt_strout((char *)u);
    OPENSSL_free(u);
    return s;
}

/* ids: 13 issuer CN (issuer DN when it has none), 16 signer name (subject CN), 17 C, 18 O, 19 OU, 20 CN,
   39 ST, 40 L (subject), 31 notAfter "YYYYMMDDHHMMSSZ". */
WT_API int WeltanoPKICertGetCertStringAttribute(void *cert, int id, char **value)
{
    wt_cert *c = wt_check(cert, WT_T_CERT);
    if (!c || !value) return wt_fail(WT_ERR_PARAM, "certificate handle and output needed");
    X509_NAME *subj = X509_get_subject_name(c->x509);
    char *s = NULL;
    switch (id) {
    case 13:
        s = wt_name_text(X509_get_issuer_name(c->x509), NID_commonName);
        if (!s) {
            char *dn = X509_NAME_oneline(X509_get_issuer_name(c->x509), NULL, 0);
            s = wt_strout(dn);
            OPENSSL_free(dn);
        }
        break;
    case 16: case 20: s = wt_name_text(subj, NID_commonName); break;
    case 17: s = wt_name_text(subj, NID_countryName); break;
    case 18: s = wt_name_text(subj, NID_organizationName); break;
    case 19: s = wt_name_text(subj, NID_organizationalUnitName); break;
    case 39: s = wt_name_text(subj, NID_stateOrProvinceName); break;
    case 40: s = wt_name_text(subj, NID_localityName); break;
    case 31: {
        struct tm tm;
        char buf[32];
        if (ASN1_TIME_to_tm(X509_get0_notAfter(c->x509), &tm)) {
            strftime(buf, sizeof buf, "%Y%m%d%H%M%SZ", &tm);
            s = wt_strout(buf);
        }
        break;
    }
    default:
        return wt_fail(WT_ERR_PARAM, "unknown certificate attribute %d", id);
    }
    if (!s) return wt_fail(WT_ERR_NOTFOUND, "the certificate has no attribute %d", id);
    *value = s;
    return WT_OK;
}

/* Key usage with bit n = X.509 KeyUsage bit n (1 digitalSignature, 2 nonRepudiation, ... 0x100 decipherOnly);
   no extension = every usage. */
int wt_key_usage(X509 *x)
{
    static const uint32_t ku[] = { KU_DIGITAL_SIGNATURE, KU_NON_REPUDIATION, KU_KEY_ENCIPHERMENT,
        KU_DATA_ENCIPHERMENT, KU_KEY_AGREEMENT, KU_KEY_CERT_SIGN, KU_CRL_SIGN, KU_ENCIPHER_ONLY, KU_DECIPHER_ONLY };
    uint32_t v = X509_get_key_usage(x);
    int r = 0;
    for (int i = 0; i < 9; i++)
        if (v & ku[i]) r |= 1 << i;
    return r;
}

/* id 6 = key usage. */
WT_API int WeltanoPKICertGetCertIntegerAttribute(void *cert, int id, int *value)
{
    wt_cert *c = wt_check(cert, WT_T_CERT);
    if (!c || !value) return wt_fail(WT_ERR_PARAM, "certificate handle and output needed");
    if (id != 6) return wt_fail(WT_ERR_PARAM, "unknown certificate attribute %d", id);
    *value = wt_key_usage(c->x509);
    return WT_OK;
}

/* The key pair that holds the certificate's private key, on whichever device has it. */
WT_API wt_keypair *WeltanoPKICertGetCertKeyPair(void *cert, int flag, int purpose, const unsigned char *pwd)
{
    wt_cert *c = wt_check(cert, WT_T_CERT);
    if (!c) { wt_set_error(WT_ERR_HANDLE, "not a certificate handle"); return NULL; }
    char *p = wt_cstr(pwd);
    wt_keypair *kp = wt_find_keypair(c->x509, p);
    free(p);
    return kp;
}

WT_API int WeltanoPKICertSetCertKeyPair(void *cert, void *keypair)
{
    wt_cert *c = wt_check(cert, WT_T_CERT);
    wt_keypair *kp = wt_check(keypair, WT_T_KEYPAIR);
    if (!c || !kp) return wt_fail(WT_ERR_HANDLE, "certificate and key pair handles needed");
    if (!X509_check_private_key(c->x509, kp->pkey)) return wt_fail(WT_ERR_NOKEY, "the key does not belong to the certificate");
    kp->h.refs++;
    wt_keypair_unref(c->keypair);
    c->keypair = kp;
    return WT_OK;
}
