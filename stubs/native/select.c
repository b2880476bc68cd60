/* Stand-in for certificate selection, stores and filters of WELTANO_CRYPTO / WELTANO_CRYPTO_UI (group G3):
   no dialog; stores are folders under $WELTANO_HOME (store/<name>, trust/ for "root"), WELTANO_SELECT names the
   certificate to take when several match; the filter expressions are evaluated for real. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include "weltano.h"

static char *allow_type;   /* WeltanoPKICertSetAllowCertType: "ANY" or a list of key types / issuer names */

WT_API int WeltanoPKICertSetAllowCertType(const unsigned char *type)
{
    free(allow_type);
    allow_type = wt_cstr(type);
    return WT_OK;
}

static const char *key_type(X509 *x)
{
    EVP_PKEY *k = X509_get0_pubkey(x);
    if (!k) return "";
    if (EVP_PKEY_is_a(k, "RSA")) return "RSA";
    if (EVP_PKEY_is_a(k, "SM2")) return "SM2";
    char curve[64];
    if (EVP_PKEY_get_utf8_string_param(k, "group", curve, sizeof curve, NULL) && !strcasecmp(curve, "SM2")) return "SM2";
    return EVP_PKEY_is_a(k, "EC") ? "EC" : "";
}

static int contains(const char *hay, const char *needle) { return hay && strcasestr(hay, needle) != NULL; }

/* The restriction set by SetAllowCertType: empty or ANY = none; else items separated by '|' or ',', each a key
   type (RSA, SM2, EC) or part of the issuer's CN or O. */
static int allowed(X509 *x)
{
    if (!allow_type || !*allow_type || !strcasecmp(allow_type, "ANY")) return 1;
    char *list = strdup(allow_type), *save, *item;
    char *cn = wt_name_text(X509_get_issuer_name(x), NID_commonName), *o = wt_name_text(X509_get_issuer_name(x), NID_organizationName);
    int ok = 0;
    for (item = strtok_r(list, "|,", &save); item && !ok; item = strtok_r(NULL, "|,", &save)) {
        while (isspace((unsigned char)*item)) item++;
        ok = !strcasecmp(item, key_type(x)) || contains(cn, item) || contains(o, item) || !strcasecmp(item, "ANY");
    }
    free(list); free(cn); free(o);
    return ok;
}

/* ---- filter expressions: field op 'literal', op '=' (equal) or '~' (contains), &&, ||, parentheses ---- */
typedef struct { const char *p; wt_cert *c; int err; int haskey; } mctx;

static void ws(mctx *m) { while (*m->p == ' ' || *m->p == '\t') m->p++; }

static int has_key(mctx *m)
{
    if (m->haskey < 0) {
        wt_keypair *kp = m->c->keypair;
        if (!kp) kp = wt_find_keypair(m->c->x509, NULL);
        m->haskey = kp != NULL;
        if (kp != m->c->keypair) wt_keypair_unref(kp);
    }
    return m->haskey;
}

static char *field_value(mctx *m, const char *f)
{
    X509 *x = m->c->x509;
    if (!strcasecmp(f, "IssuerCN")) return wt_name_text(X509_get_issuer_name(x), NID_commonName);
    if (!strcasecmp(f, "IssuerO")) return wt_name_text(X509_get_issuer_name(x), NID_organizationName);
    if (!strcasecmp(f, "SubjectCN")) return wt_name_text(X509_get_subject_name(x), NID_commonName);
    if (!strcasecmp(f, "SubjectO")) return wt_name_text(X509_get_subject_name(x), NID_organizationName);
    if (!strcasecmp(f, "InValidity"))
        return strdup(X509_cmp_current_time(X509_get0_notBefore(x)) < 0 && X509_cmp_current_time(X509_get0_notAfter(x)) > 0 ? "True" : "False");
    if (!strcasecmp(f, "CheckPrivKey")) return strdup(has_key(m) ? "True" : "False");
    if (!strcasecmp(f, "CertType")) {
        int ku = wt_key_usage(x);
        return strdup((ku & 99) && !(ku & ~99) ? "Signature" : "Encrypt");
    }
    return NULL;
}

static int m_or(mctx *m, int eval);

static int m_prim(mctx *m, int eval)
{
    ws(m);
    if (*m->p == '(') {
        m->p++;
        int v = m_or(m, eval);
        ws(m);
        if (*m->p != ')') { m->err = 1; return 0; }
        m->p++;
        return v;
    }
    char field[32];
    int n = 0;
    while (isalnum((unsigned char)*m->p) && n < 31) field[n++] = *m->p++;
    field[n] = 0;
    ws(m);
    char op = *m->p;
    if (!n || (op != '=' && op != '~')) { m->err = 1; return 0; }
    m->p++;
    ws(m);
    if (*m->p != '\'') { m->err = 1; return 0; }
    const char *lit = ++m->p, *end = strchr(lit, '\'');
    if (!end) { m->err = 1; return 0; }
    m->p = end + 1;
    if (!eval) return 0;
    char *want = strndup(lit, end - lit), *have = field_value(m, field);
    int v = 0;
    if (!have && (strcasecmp(field, "IssuerCN") && strcasecmp(field, "IssuerO") && strcasecmp(field, "SubjectCN") && strcasecmp(field, "SubjectO")))
        m->err = 1;
    else if (op == '=')
        v = have && !strcasecmp(have, want);
    else
        v = !*want || contains(have, want);
    free(want); free(have);
    return v;
}

static int m_and(mctx *m, int eval)
{
    int v = m_prim(m, eval);
    for (ws(m); !m->err && m->p[0] == '&' && m->p[1] == '&'; ws(m)) {
        m->p += 2;
        v = m_prim(m, eval && v) && v;
    }
    return v;
}

static int m_or(mctx *m, int eval)
{
    int v = m_and(m, eval);
    for (ws(m); !m->err && m->p[0] == '|' && m->p[1] == '|'; ws(m)) {
        m->p += 2;
        v = m_and(m, eval && !v) || v;
    }
    return v;
}

/* 1 match, 0 no match, WT_ERR_PARAM on a malformed expression. Whatever follows a complete expression is ignored
   (callers pass byte arrays without a terminating NUL). */
static int match(wt_cert *c, const char *expr)
{
    mctx m = { expr, c, 0, -1 };
    ws(&m);
    if (!*m.p) return 1;
    int v = m_or(&m, 1);
    return m.err ? wt_fail(WT_ERR_PARAM, "malformed certificate filter near \"%.20s\"", m.p) : v;
}

WT_API int WeltanoPKICertMatch(void *cert, const unsigned char *expr)
{
    wt_cert *c = wt_check(cert, WT_T_CERT);
    if (!c || !expr) return wt_fail(WT_ERR_PARAM, "certificate and expression needed");
    return match(c, (const char *)expr);
}

/* ---- stores ---- */
static int by_name(const struct dirent **a, const struct dirent **b) { return strcmp((*a)->d_name, (*b)->d_name); }

static void store_add(wt_store *s, X509 *x, wt_keypair *kp)
{
    s->items = realloc(s->items, sizeof(wt_cert *) * (s->n + 1));
    s->items[s->n++] = wt_cert_from_x509(x, kp);
}

static void store_load_dir(wt_store *s, const char *dir)
{
    struct dirent **ents;
    int n = scandir(dir, &ents, NULL, by_name);
    for (int i = 0; i < n; i++) {
        char path[4096];
        snprintf(path, sizeof path, "%s/%s", dir, ents[i]->d_name);
        BIO *b = ents[i]->d_name[0] == '.' ? NULL : BIO_new_file(path, "rb");
        free(ents[i]);
        if (!b) continue;
        X509 *x = d2i_X509_bio(b, NULL);
        if (x) {
            store_add(s, x, NULL);
            X509_free(x);
        } else {
            BIO_reset(b);
            while ((x = PEM_read_bio_X509(b, NULL, NULL, NULL))) { store_add(s, x, NULL); X509_free(x); }
            ERR_clear_error();
        }
        BIO_free(b);
    }
    if (n > 0) free(ents);
}

static wt_store *store_new(void)
{
    wt_store *s = wt_alloc(sizeof *s);
    s->h.magic = WT_T_STORE;
    s->h.refs = 1;
    return s;
}

/* name "my" (or any other) = store/<name>; "root" or "ca" = trust/. */
WT_API wt_store *WeltanoPKICertOpenStore(int type, const unsigned char *name)
{
    char *n = wt_cstr(name), dir[4096];
    if (!n || !*n || strchr(n, '/')) { free(n); wt_set_error(WT_ERR_PARAM, "store name needed"); return NULL; }
    if (!strcasecmp(n, "root") || !strcasecmp(n, "ca")) snprintf(dir, sizeof dir, "%s/trust", wt_home());
    else snprintf(dir, sizeof dir, "%s/store/%s", wt_home(), n);
    free(n);
    wt_store *s = store_new();
    store_load_dir(s, dir);
    return s;
}

WT_API int WeltanoPKICertCloseStore(void *store)
{
    wt_store *s = wt_check(store, WT_T_STORE);
    if (!s) return wt_fail(WT_ERR_HANDLE, "not a store");
    for (int i = 0; i < s->n; i++) wt_cert_unref(s->items[i]);
    s->h.magic = 0;
    free(s->items); free(s);
    return WT_OK;
}

WT_API int WeltanoPKICertGetStoreCertCount(void *store)
{
    wt_store *s = wt_check(store, WT_T_STORE);
    return s ? s->n : wt_fail(WT_ERR_HANDLE, "not a store");
}

WT_API wt_cert *WeltanoPKICertGetStoreCert(void *store, int i)
{
    wt_store *s = wt_check(store, WT_T_STORE);
    if (!s || i < 0 || i >= s->n) { wt_set_error(WT_ERR_PARAM, "no certificate %d", i); return NULL; }
    s->items[i]->h.refs++;
    return s->items[i];
}

/* ---- selection ---- */
/* The string value of "key" in the JSON text (the last one when it occurs more than once), or NULL. */
static char *json_str(const char *json, const char *key)
{
    char pat[64], *found = NULL;
    snprintf(pat, sizeof pat, "\"%s\"", key);
    for (const char *p = strstr(json, pat); p; p = strstr(p + 1, pat)) {
        const char *q = p + strlen(pat);
        while (isspace((unsigned char)*q)) q++;
        if (*q++ != ':') continue;
        while (isspace((unsigned char)*q)) q++;
        if (*q != '"') continue;
        const char *e = strchr(++q, '"');
        if (!e) break;
        free(found);
        found = strndup(q, e - q);
    }
    return found;
}

/* The part of a byte array up to the brace that closes the first one (callers pass no NUL). */
static char *json_text(const unsigned char *p)
{
    int depth = 0, instr = 0;
    size_t n = 0;
    for (;; n++) {
        unsigned char ch = p[n];
        if (!ch) break;
        if (instr) { if (ch == '\\' && p[n + 1]) n++; else if (ch == '"') instr = 0; continue; }
        if (ch == '"') instr = 1;
        else if (ch == '{') depth++;
        else if (ch == '}' && --depth == 0) { n++; break; }
    }
    return strndup((const char *)p, n);
}

static int names_cert(const char *want, wt_cert *c)
{
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int n;
    char hex[2 * EVP_MAX_MD_SIZE + 1], *cn = wt_name_text(X509_get_subject_name(c->x509), NID_commonName);
    X509_digest(c->x509, EVP_sha1(), md, &n);
    for (unsigned int i = 0; i < n; i++) sprintf(hex + 2 * i, "%02x", md[i]);
    int hit = !strcasecmp(want, hex) || (cn && !strcmp(want, cn)) || (c->keypair && !strcmp(want, c->keypair->serial));
    free(cn);
    return hit;
}

/* type: JSON {"UIFlag", "Type":"signature", "Method":"device"|"store", "Value"}; expr: a filter expression.
   Takes the single match, or the one WELTANO_SELECT names (device serial, SHA-1 thumbprint or subject CN), or
   else the first; the certificate carries its private key when a device holds it. */
WT_API int WeltanoPKISelectCert(const unsigned char *type, const unsigned char *expr, wt_cert **out)
{
    if (!out) return wt_fail(WT_ERR_PARAM, "output needed");
    *out = NULL;
    char *json = type ? json_text(type) : strdup("{}");
    char *method = json_str(json, "Method"), *usage = json_str(json, "Type");
    wt_store *cands = store_new();
    if (method && !strcasecmp(method, "store")) {
        char *name = json_str(json, "Value"), dir[4096];
        snprintf(dir, sizeof dir, "%s/store/%s", wt_home(), name ? name : "my");
        store_load_dir(cands, dir);
        free(name);
    } else {
        wt_devset *s = WeltanoPKICryptoGetAllDevices(-1, 0);
        for (int i = 0; i < s->n; i++)
            for (int j = 0, n = WeltanoPKICryptoGetKeypairCount(s->items[i]); j < n; j++) {
                wt_keypair *kp = WeltanoPKICryptoGetKeypair(s->items[i], j);
                if (kp) store_add(cands, kp->x509, kp);
                wt_keypair_unref(kp);
            }
        WeltanoPKICryptoFreeDevices(s);
    }
    const char *want = getenv("WELTANO_SELECT");
    int rv = WT_OK, nmatch = 0;
    wt_cert *pick = NULL;
    for (int i = 0; i < cands->n && rv == WT_OK; i++) {
        wt_cert *c = cands->items[i];
        if (!allowed(c->x509)) continue;
        if (usage && !strcasecmp(usage, "signature") && !(wt_key_usage(c->x509) & 3)) continue;
        int m = expr ? match(c, (const char *)expr) : 1;
        if (m < 0) rv = m;
        if (m != 1) continue;
        nmatch++;
        /* a store certificate is named by the serial of the device that holds its key, too */
        if (want && *want && !pick && !c->keypair) c->keypair = wt_find_keypair(c->x509, NULL);
        if (want && *want ? names_cert(want, c) && !pick : !pick) pick = c;
    }
    if (rv == WT_OK && pick) {
        if (!pick->keypair) {
            wt_keypair *kp = wt_find_keypair(pick->x509, NULL);
            pick->keypair = kp;
        }
        pick->h.refs++;
        *out = pick;
    } else if (rv == WT_OK) {
        rv = wt_fail(WT_ERR_NOTFOUND, nmatch ? "no matching certificate is named %s" : "no matching certificate found%s",
                     nmatch ? want : "");
    }
    WeltanoPKICertCloseStore(cands);
    free(json); free(method); free(usage);
    return rv;
}

WT_API int WeltanoPKIUIDisplayCert(void *parent, void *cert)
{
    wt_cert *c = wt_check(cert, WT_T_CERT);
    if (!c) return wt_fail(WT_ERR_HANDLE, "not a certificate");
    X509_print_fp(stderr, c->x509);
    return WT_OK;
}
