/* Stand-in for the maker's native libraries (WELTANO_CRYPTO, WELTANO_ASN1, WELTANO_UTIL, WELTANO_CRYPTO_UI,
   Weltano_SignSeal) and kernel32: shared types and helpers of libweltano.so, built on OpenSSL 3. */
#ifndef WELTANO_H
#define WELTANO_H

#include <stdint.h>
#include <stddef.h>
#include <openssl/evp.h>
#include <openssl/x509.h>
#include <openssl/cms.h>

#define WT_API __attribute__((visibility("default")))

/* Return codes: 1 = success; failures are negative (the callers pass them to WeltanoPKIGetErrorMsg). */
enum {
    WT_OK = 1,
    WT_ERR_PARAM = -1,          /* missing or malformed argument */
    WT_ERR_MEMORY = -2,
    WT_ERR_HANDLE = -3,         /* handle of the wrong kind */
    WT_ERR_NOTFOUND = -4,       /* no device, key pair or certificate found */
    WT_ERR_PIN = -5,            /* wrong PIN / password */
    WT_ERR_PIN_LOCKED = -6,
    WT_ERR_CERT = -7,           /* certificate cannot be decoded */
    WT_ERR_NOKEY = -8,          /* no private key for the certificate */
    WT_ERR_ALGO = -9,           /* unknown or unsupported algorithm */
    WT_ERR_STATE = -10,         /* call out of order */
    WT_ERR_SIGN = -11,          /* signature creation failed */
    WT_ERR_CALLBACK = -12,      /* the caller's sign callback failed */
    WT_ERR_ENCODE = -13,        /* ASN.1 encoding/decoding failed */
    WT_ERR_TSA = -14,           /* time-stamp request failed */
    WT_ERR_IO = -15,
    WT_ERR_VERIFY = -20,        /* signature does not verify */
    WT_ERR_CHAIN = -21,         /* certificate chain cannot be built / not trusted */
    WT_ERR_REVOKED = -22,
    WT_ERR_EXPIRED = -23,
    WT_ERR_DIGEST = -43         /* content digest does not match */
};

/* Type tags: the first field of every handle. */
enum {
    WT_T_CERT = 0x57430001, WT_T_KEYPAIR, WT_T_DEVICE, WT_T_DEVSET, WT_T_STORE, WT_T_HASH,
    WT_T_SIGNEDDATA, WT_T_TIMESTAMP, WT_T_SEAL, WT_T_STAMP, WT_T_SEALPICS, WT_T_ASN1
};

typedef struct { uint32_t magic; int refs; } wt_hdr;

/* Data blob as the C# mirror reads it (SignatureCreator.MergeSeals.cs): { data, int32 length }. */
typedef struct { unsigned char *data; int32_t length; } wt_blob;

typedef struct wt_keypair wt_keypair;

/* Certificate handle; keypair is the bound private key (a reference), or NULL. */
typedef struct {
    wt_hdr h;
    X509 *x509;
    wt_keypair *keypair;
} wt_cert;

/* Device: a folder devices/<serial>/ under the root (WELTANO_HOME). pseudo = hash-only soft device. */
typedef struct {
    wt_hdr h;
    char *dir, *serial, *label;
    int type, retries, pseudo;
    char *pin;
} wt_device;

/* Key pair: one PKCS#12 of a device (key, certificate, chain). */
struct wt_keypair {
    wt_hdr h;
    EVP_PKEY *pkey;
    X509 *x509;
    STACK_OF(X509) *chain;
    char *path;       /* the .p12 file */
    char *serial;     /* serial of the device that holds it */
};

typedef struct { wt_hdr h; int n; wt_device **items; } wt_devset;
typedef struct { wt_hdr h; int n; wt_cert **items; } wt_store;
typedef struct { wt_hdr h; EVP_MD_CTX *ctx; int algo; } wt_hash;

/* Signed-data handle (WeltanoPKIMsgNewSignedData): creation state here; the verification side keeps
   its own state behind vstate (freed with vstate_free). */
#define WT_SD_MAXATTR 128
typedef int (*wt_sign_cb)(void *ctx, void *cert, int algo, void *param, const unsigned char *hash, int hashLen,
                          void **sig, int *sigLen);
typedef struct {
    wt_hdr h;
    int op;                        /* 1 sign, 0 verify */
    int ints[WT_SD_MAXATTR];       /* integer attributes by id (index 0) */
    int intset[WT_SD_MAXATTR];
    wt_cert *cert;                 /* signing certificate */
    wt_sign_cb hash_cb, tbs_cb;
    void *hash_cb_ctx, *tbs_cb_ctx;
    STACK_OF(X509_ATTRIBUTE) *extra_attrs;   /* signed attributes added by the caller */
    EVP_MD_CTX *md;                /* content digest while signing */
    int stage;                     /* 0 new, 1 after SignInit, 2 done */
    void *vstate;
    void (*vstate_free)(void *);
} wt_signeddata;

/* helpers (mem.c) */
void wt_set_error(int code, const char *fmt, ...);
int wt_fail(int code, const char *fmt, ...);          /* sets the error, returns code */
void *wt_alloc(size_t n);                              /* zeroed malloc */
char *wt_strout(const char *s);                        /* malloc'd copy with 4 trailing NULs */
int wt_bufout(const unsigned char *p, int n, void **out, int *outlen);   /* malloc'd copy */
void *wt_check(void *h, uint32_t magic);               /* h if it carries the tag, else NULL */
char *wt_cstr(const unsigned char *p);                 /* malloc'd text from a possibly unterminated byte[]: stops at NUL or a non-printable byte */
const char *wt_home(void);                             /* the root folder (WELTANO_HOME) */

/* certificates and key pairs (cert.c, device.c) */
wt_cert *wt_cert_from_x509(X509 *x, wt_keypair *kp);  /* takes an own reference to x and kp */
void wt_cert_unref(wt_cert *c);
void wt_keypair_unref(wt_keypair *kp);
char *wt_name_text(X509_NAME *name, int nid);          /* first entry of nid as UTF-8 (wt_strout), or NULL */
int wt_key_usage(X509 *x);                             /* key usage, bit n = X.509 KeyUsage bit n */
wt_keypair *wt_find_keypair(X509 *x, const char *pwd); /* searches every device's PKCS#12 for x */
const EVP_MD *wt_md_by_hashid(int id);                 /* numbering (A): 0x2000 SHA-1 ... 0x7000 SM3 */
const EVP_MD *wt_md_by_digestid(int id);               /* numbering (B): 2 SHA-1 ... 25 SM3 */
int wt_digestid_by_md(const EVP_MD *md);

/* entry points used across files */
int WeltanoPKIGetLastError(void);
wt_devset *WeltanoPKICryptoGetAllDevices(int type, int flag);
int WeltanoPKICryptoFreeDevices(void *set);
int WeltanoPKICryptoGetKeypairCount(void *dev);
wt_keypair *WeltanoPKICryptoGetKeypair(void *dev, int index);

/* time-stamp tokens and trust (timestamp.c, certpath.c) */
typedef struct wt_timestamp wt_timestamp;              /* handle WT_T_TIMESTAMP: an RFC 3161 token */
wt_timestamp *wt_timestamp_new(const unsigned char *der, int len);   /* NULL if not a time-stamp token */
int wt_timestamp_verify(wt_timestamp *ts, const unsigned char *data, int n, int level);
                                                       /* token signature and message imprint over data;
                                                          level >= 2 also the TSA certificate's chain; 1 or < 0 */
int WeltanoPKIMsgFreeTimeStamp(void *ts);
X509_STORE *wt_trust_store(void);                      /* a new store of the root's trust/ certificates */
int wt_verify_cert(X509 *x, STACK_OF(X509) *untrusted, STACK_OF(X509_CRL) *crls, int purpose,
                   STACK_OF(X509) **chain);            /* x against trust/, now; crls: also their check;
                                                          purpose 0 = any; X509_V_OK or the X509_V_ERR_ code;
                                                          *chain (if asked): the path found, leaf first */

#endif
