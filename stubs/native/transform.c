/* Stand-in for the maker's signed-data transform library that SignedDataTransform loads by the registry path
   SignedDataTransformPath: turns a signed-data blob (e.g. BER encoded) into standard DER PKCS#7. */
#include <stdlib.h>
#include <openssl/pkcs7.h>
#include "weltano.h"

/* 1 with *out (freed by WeltanoSignedDataTransformFreeMemory) and *outLen set; 0 when data is no PKCS#7
   signed data. */
WT_API int WeltanoSignedDataTransformToStandardSignedData(const unsigned char *data, int dataLen,
                                                         void **out, int *outLen)
{
    const unsigned char *p = data;
    unsigned char *der = NULL;
    PKCS7 *p7;
    int n, ok;

    if (!data || dataLen <= 0 || !out || !outLen)
        return 0;
    *out = NULL;
    *outLen = 0;
    p7 = d2i_PKCS7(NULL, &p, dataLen);
    if (!p7) {
        wt_set_error(WT_ERR_ENCODE, "the signed data cannot be decoded");
        return 0;
    }
    if (!PKCS7_type_is_signed(p7)) {
        PKCS7_free(p7);
        wt_set_error(WT_ERR_ENCODE, "the blob is no signed data");
        return 0;
    }
    n = i2d_PKCS7(p7, &der);
    PKCS7_free(p7);
    if (n <= 0) {
        wt_set_error(WT_ERR_ENCODE, "the signed data cannot be encoded");
        return 0;
    }
    ok = wt_bufout(der, n, out, outLen) == WT_OK;
    OPENSSL_free(der);
    return ok;
}

WT_API void WeltanoSignedDataTransformFreeMemory(void *mem)
{
    free(mem);
}
