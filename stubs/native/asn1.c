/* Stand-in for the generic ASN.1 helpers of WELTANO_ASN1 / WELTANO_CRYPTO (group G10): a small value model
   (type 9 = OCTET STRING, read also from UTF8String; 26 = SET OF; items of a decoded SET are "any" values). */
#include <stdlib.h>
#include <string.h>
#include <openssl/asn1.h>
#include "weltano.h"

#define A_STRING 9
#define A_SET 26
#define A_ANY 0

typedef struct wt_asn1 {
    uint32_t magic;
    int type;
    unsigned char *data;       /* string bytes, or the DER of an any value */
    int len;
    int n;
    struct wt_asn1 **items;    /* SET elements */
    struct wt_asn1 *obj;       /* an any value's decoded object, owned by it */
} wt_asn1;

static wt_asn1 *val_new(int type, const unsigned char *p, int len)
{
    wt_asn1 *v = wt_alloc(sizeof *v);
    v->magic = WT_T_ASN1;
    v->type = type;
    v->data = malloc(len > 0 ? len : 1);
    if (len > 0) memcpy(v->data, p, len);
    v->len = len;
    return v;
}

static void val_free(wt_asn1 *v)
{
    if (!v) return;
    for (int i = 0; i < v->n; i++) val_free(v->items[i]);
    val_free(v->obj);
    free(v->items); free(v->data);
    v->magic = 0;
    free(v);
}

WT_API wt_asn1 *weltano_asn1_string_new(const unsigned char *buf, int len)
{
    return len < 0 || (len > 0 && !buf) ? NULL : val_new(A_STRING, buf, len);
}

WT_API int weltano_asn1_string_getlength(void *s)
{
    wt_asn1 *v = wt_check(s, WT_T_ASN1);
    return v && v->type == A_STRING ? v->len : wt_fail(WT_ERR_PARAM, "not a string value");
}

WT_API int weltano_asn1_string_get(void *s, unsigned char *buf)
{
    wt_asn1 *v = wt_check(s, WT_T_ASN1);
    if (!v || v->type != A_STRING || !buf) return wt_fail(WT_ERR_PARAM, "string value and buffer needed");
    memcpy(buf, v->data, v->len);
    return WT_OK;
}

/* type 9: the value's DER OCTET STRING as a data blob (weltano_data_blob_free). */
WT_API wt_blob *weltano_asn1_mem_encode(int type, void *value)
{
    wt_asn1 *v = wt_check(value, WT_T_ASN1);
    if (!v || type != A_STRING || v->type != A_STRING) { wt_set_error(WT_ERR_PARAM, "only string values are encoded"); return NULL; }
    wt_blob *b = wt_alloc(sizeof *b);
    b->length = ASN1_object_size(0, v->len, V_ASN1_OCTET_STRING);
    unsigned char *p = b->data = malloc(b->length);
    ASN1_put_object(&p, 0, v->len, V_ASN1_OCTET_STRING, V_ASN1_UNIVERSAL);
    memcpy(p, v->data, v->len);
    return b;
}

/* One DER element at p: its tag and content; returns the element's full length or 0. */
static int der_elem(const unsigned char *p, int avail, int *tag, const unsigned char **content, long *clen)
{
    const unsigned char *q = p;
    int cls;
    if (avail <= 0 || ASN1_get_object(&q, clen, tag, &cls, avail) & 0x80) return 0;
    if (*tag == V_ASN1_EOC && *clen == 0) return 0;
    *content = q;
    return (int)(q - p) + (int)*clen;
}

/* type 26: a DER SET OF; returns the bytes consumed (> 0) and the list in *out. */
WT_API int weltano_asn1_mem_decode(const unsigned char *data, int len, int type, wt_asn1 **out)
{
    int tag;
    long clen;
    const unsigned char *c;
    int total = data && out && type == A_SET ? der_elem(data, len, &tag, &c, &clen) : 0;
    if (!total || tag != V_ASN1_SET) return wt_fail(WT_ERR_ENCODE, "not a DER SET");
    wt_asn1 *v = val_new(A_SET, NULL, 0);
    for (long off = 0; off < clen;) {
        const unsigned char *ic;
        long il;
        int it, n = der_elem(c + off, (int)(clen - off), &it, &ic, &il);
        if (!n) { val_free(v); return wt_fail(WT_ERR_ENCODE, "bad SET element"); }
        v->items = realloc(v->items, sizeof(wt_asn1 *) * (v->n + 1));
        v->items[v->n++] = val_new(A_ANY, c + off, n);
        off += n;
    }
    *out = v;
    return total;
}

WT_API int weltano_asn1_list_getsize(void *list)
{
    wt_asn1 *v = wt_check(list, WT_T_ASN1);
    return v && v->type == A_SET ? v->n : wt_fail(WT_ERR_PARAM, "not a list");
}

WT_API int weltano_asn1_list_get(void *list, int i, wt_asn1 **item)
{
    wt_asn1 *v = wt_check(list, WT_T_ASN1);
    if (!v || v->type != A_SET || i < 0 || i >= v->n || !item) return wt_fail(WT_ERR_PARAM, "no list item %d", i);
    *item = v->items[i];
    return WT_OK;
}

/* type 9: an OCTET STRING or UTF8String any value as a string value (owned by the any value). */
WT_API int weltano_asn1_any_toobject(void *any, int type, wt_asn1 **out, void *errctx)
{
    wt_asn1 *v = wt_check(any, WT_T_ASN1);
    int tag;
    long clen;
    const unsigned char *c;
    if (!v || v->type != A_ANY || type != A_STRING || !out) return wt_fail(WT_ERR_PARAM, "any value to string only");
    if (!der_elem(v->data, v->len, &tag, &c, &clen) || (tag != V_ASN1_OCTET_STRING && tag != V_ASN1_UTF8STRING))
        return wt_fail(WT_ERR_ENCODE, "not an OCTET STRING or UTF8String");
    if (!v->obj) v->obj = val_new(A_STRING, c, (int)clen);
    *out = v->obj;
    return WT_OK;
}

WT_API void weltano_asn1_value_free(int type, void *value) { val_free(wt_check(value, WT_T_ASN1)); }

static int cmp_der(const void *a, const void *b)
{
    const wt_blob *x = a, *y = b;
    int n = x->length < y->length ? x->length : y->length, c = memcmp(x->data, y->data, n);
    return c ? c : x->length - y->length;
}

/* DER SET OF the given encodings, sorted as DER asks. */
WT_API int WeltanoPKIEncodeSetOf(unsigned char **items, const int *lens, int count, void **set, int *setlen)
{
    if (count < 0 || !set || !setlen || (count > 0 && (!items || !lens))) return wt_fail(WT_ERR_PARAM, "items needed");
    wt_blob *v = wt_alloc(sizeof(wt_blob) * (count ? count : 1));
    int body = 0;
    for (int i = 0; i < count; i++) { v[i].data = items[i]; v[i].length = lens[i]; body += lens[i]; }
    qsort(v, count, sizeof *v, cmp_der);
    int total = ASN1_object_size(1, body, V_ASN1_SET);
    unsigned char *out = malloc(total), *p = out;
    ASN1_put_object(&p, 1, body, V_ASN1_SET, V_ASN1_UNIVERSAL);
    for (int i = 0; i < count; i++) { memcpy(p, v[i].data, v[i].length); p += v[i].length; }
    free(v);
    *set = out;
    *setlen = total;
    return WT_OK;
}
