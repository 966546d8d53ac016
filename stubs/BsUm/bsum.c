/*
 * Stand-in for the maker's native library BsUm.dll, which can't be had. It exports the five
 * functions FileUtil calls, with the same C signatures:
 *   encrypt / decrypt: a keyed byte transform, written out as Base64 text (so the result reads
 *     back as UTF-8, 4 bytes for every 3 in, within the 3x buffer FileUtil gives), and undone by
 *     decrypt (whose output is never longer than its input).
 *   generateKeys / rsaEncrypt / rsaDecrypt: RSA-2048 with PKCS#1 v1.5 padding through Windows CNG
 *     (bcrypt). The public key is Base64 DER SubjectPublicKeyInfo, the private key Base64 of a
 *     CNG full private key blob, and ciphertext is Base64 text.
 * Built for win-x64 with mingw-w64: x86_64-w64-mingw32-gcc -shared -o BsUm.dll bsum.c -lbcrypt
 */
#include <windows.h>
#include <bcrypt.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __declspec(dllexport)

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static uint32_t b64_encode(const uint8_t *src, uint32_t len, char *dst)
{
    uint32_t o = 0;
    for (uint32_t i = 0; i < len; i += 3) {
        uint32_t v = (uint32_t)src[i] << 16 | (i + 1 < len ? (uint32_t)src[i + 1] << 8 : 0) | (i + 2 < len ? src[i + 2] : 0);
        dst[o++] = B64[v >> 18 & 63];
        dst[o++] = B64[v >> 12 & 63];
        dst[o++] = i + 1 < len ? B64[v >> 6 & 63] : '=';
        dst[o++] = i + 2 < len ? B64[v & 63] : '=';
    }
    return o;
}

static uint32_t b64_decode(const char *src, uint32_t len, uint8_t *dst)
{
    uint32_t o = 0, v = 0, bits = 0;
    for (uint32_t i = 0; i < len && src[i] != '='; i++) {
        const char *p = strchr(B64, src[i]);
        if (p == NULL || src[i] == '\0') continue;
        v = v << 6 | (uint32_t)(p - B64);
        bits += 6;
        if (bits >= 8) { bits -= 8; dst[o++] = (uint8_t)(v >> bits); }
    }
    return o;
}

/* The keystream: xorshift32 from a fixed seed, so the same text always gives the same output
 * (registry value names depend on that). */
static void transform(uint8_t *data, uint32_t len)
{
    uint32_t x = 0x5A17C3E9u;
    for (uint32_t i = 0; i < len; i++) {
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        data[i] ^= (uint8_t)x;
    }
}

EXPORT uint32_t encrypt(const uint8_t *src, uint32_t length, uint8_t *dst)
{
    uint8_t *tmp = malloc(length ? length : 1);
    memcpy(tmp, src, length);
    transform(tmp, length);
    uint32_t n = b64_encode(tmp, length, (char *)dst);
    free(tmp);
    return n;
}

EXPORT uint32_t decrypt(const uint8_t *src, uint32_t length, uint8_t *dst)
{
    uint32_t n = b64_decode((const char *)src, length, dst);
    transform(dst, n);
    return n;
}

/* DER: a length, and an element read back from its tag. */
static uint32_t der_len(uint8_t *out, uint32_t len)
{
    if (len < 0x80) { out[0] = (uint8_t)len; return 1; }
    if (len < 0x100) { out[0] = 0x81; out[1] = (uint8_t)len; return 2; }
    out[0] = 0x82; out[1] = (uint8_t)(len >> 8); out[2] = (uint8_t)len; return 3;
}

static uint32_t der_put(uint8_t *out, uint8_t tag, const uint8_t *body, uint32_t len, int unsignedInt)
{
    uint32_t o = 0, pad = unsignedInt && (body[0] & 0x80) ? 1 : 0;
    out[o++] = tag;
    o += der_len(out + o, len + pad);
    if (pad) out[o++] = 0;
    memcpy(out + o, body, len);
    return o + len;
}

static const uint8_t *der_get(const uint8_t *p, const uint8_t *end, uint8_t tag, uint32_t *len)
{
    if (p + 2 > end || p[0] != tag) return NULL;
    uint32_t n = p[1], h = 2;
    if (n & 0x80) {
        uint32_t bytes = n & 0x7f;
        n = 0;
        for (uint32_t i = 0; i < bytes; i++) n = n << 8 | p[2 + i];
        h += bytes;
    }
    *len = n;
    return p + h + n <= end ? p + h : NULL;
}

static const uint8_t RSA_ALGORITHM[] = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

/* A CNG public key blob as DER SubjectPublicKeyInfo; returns its length. */
static uint32_t spki_from_blob(const uint8_t *blob, uint8_t *out)
{
    const BCRYPT_RSAKEY_BLOB *h = (const BCRYPT_RSAKEY_BLOB *)blob;
    const uint8_t *e = blob + sizeof(*h), *n = e + h->cbPublicExp;
    uint8_t ints[600], key[620], bits[640];
    uint32_t o = der_put(ints, 0x02, n, h->cbModulus, 1);
    o += der_put(ints + o, 0x02, e, h->cbPublicExp, 1);
    uint32_t k = der_put(key, 0x30, ints, o, 0);
    bits[0] = 0;
    memcpy(bits + 1, key, k);
    memcpy(ints, RSA_ALGORITHM, sizeof(RSA_ALGORITHM));
    o = sizeof(RSA_ALGORITHM) + der_put(ints + sizeof(RSA_ALGORITHM), 0x03, bits, k + 1, 0);
    return der_put(out, 0x30, ints, o, 0);
}

static BCRYPT_KEY_HANDLE import_key(LPCWSTR type, const char *b64)
{
    BCRYPT_ALG_HANDLE alg = NULL;
    BCRYPT_KEY_HANDLE key = NULL;
    uint32_t len = (uint32_t)strlen(b64), n;
    uint8_t *blob = malloc(len + 1), *pub = malloc(len + 64);
    n = b64_decode(b64, len, blob);
    if (type == NULL) {
        /* DER SubjectPublicKeyInfo to a CNG public key blob. */
        const uint8_t *end = blob + n, *p, *q;
        uint32_t l, ml, el;
        type = NULL;
        if ((p = der_get(blob, end, 0x30, &l)) && (p = der_get(p + sizeof(RSA_ALGORITHM) - 0, p + l, 0x03, &l))
            && (p = der_get(p + 1, p + l, 0x30, &l)) && (q = der_get(p, p + l, 0x02, &ml))) {
            const uint8_t *m = q;
            if ((q = der_get(m + ml, p + l, 0x02, &el))) {
                while (ml > 1 && *m == 0) { m++; ml--; }
                BCRYPT_RSAKEY_BLOB *h = (BCRYPT_RSAKEY_BLOB *)pub;
                memset(h, 0, sizeof(*h));
                h->Magic = BCRYPT_RSAPUBLIC_MAGIC;
                h->BitLength = ml * 8;
                h->cbPublicExp = el;
                h->cbModulus = ml;
                memcpy(pub + sizeof(*h), q, el);
                memcpy(pub + sizeof(*h) + el, m, ml);
                n = sizeof(*h) + el + ml;
                memcpy(blob, pub, n);
                type = BCRYPT_RSAPUBLIC_BLOB;
            }
        }
    }
    if (type != NULL && BCryptOpenAlgorithmProvider(&alg, BCRYPT_RSA_ALGORITHM, NULL, 0) == 0) {
        BCryptImportKeyPair(alg, NULL, type, &key, blob, n, 0);
        BCryptCloseAlgorithmProvider(alg, 0);
    }
    free(blob);
    free(pub);
    return key;
}

static void export_b64(BCRYPT_KEY_HANDLE key, LPCWSTR type, uint8_t *out, uint32_t outLen)
{
    ULONG size = 0;
    memset(out, 0, outLen);
    if (BCryptExportKey(key, NULL, type, NULL, 0, &size, 0) != 0) return;
    uint8_t *blob = malloc(size);
    if (BCryptExportKey(key, NULL, type, blob, size, &size, 0) == 0 && (size + 2) / 3 * 4 < outLen)
        b64_encode(blob, size, (char *)out);
    free(blob);
}

EXPORT void generateKeys(uint8_t *publicKey, uint32_t pubKeyLen, uint8_t *privateKey, uint32_t privKeyLen)
{
    BCRYPT_ALG_HANDLE alg = NULL;
    BCRYPT_KEY_HANDLE key = NULL;
    memset(publicKey, 0, pubKeyLen);
    memset(privateKey, 0, privKeyLen);
    if (BCryptOpenAlgorithmProvider(&alg, BCRYPT_RSA_ALGORITHM, NULL, 0) != 0) return;
    if (BCryptGenerateKeyPair(alg, &key, 2048, 0) == 0 && BCryptFinalizeKeyPair(key, 0) == 0) {
        /* The public key as DER SubjectPublicKeyInfo. */
        uint8_t blob[600], der[700];
        ULONG size = 0;
        if (BCryptExportKey(key, NULL, BCRYPT_RSAPUBLIC_BLOB, blob, sizeof(blob), &size, 0) == 0) {
            uint32_t derSize = spki_from_blob(blob, der);
            if ((derSize + 2) / 3 * 4 < pubKeyLen) b64_encode(der, derSize, (char *)publicKey);
        }
        export_b64(key, BCRYPT_RSAFULLPRIVATE_BLOB, privateKey, privKeyLen);
        BCryptDestroyKey(key);
    }
    BCryptCloseAlgorithmProvider(alg, 0);
}

EXPORT uint32_t rsaEncrypt(const char *src, uint32_t length, uint8_t *dst, const char *publicKey)
{
    BCRYPT_KEY_HANDLE key = import_key(NULL, publicKey);
    uint8_t cipher[512];
    ULONG n = 0;
    uint32_t out = 0;
    if (key == NULL) return 0;
    if (BCryptEncrypt(key, (PUCHAR)src, length, NULL, NULL, 0, cipher, sizeof(cipher), &n, BCRYPT_PAD_PKCS1) == 0)
        out = b64_encode(cipher, n, (char *)dst);
    BCryptDestroyKey(key);
    return out;
}

EXPORT uint32_t rsaDecrypt(const char *src, uint32_t length, uint8_t *dst, const char *privateKey)
{
    BCRYPT_KEY_HANDLE key = import_key(BCRYPT_RSAFULLPRIVATE_BLOB, privateKey);
    uint8_t cipher[512];
    ULONG n = 0;
    if (key == NULL || length > 4 * sizeof(cipher) / 3) return 0;
    uint32_t len = b64_decode(src, length, cipher);
    if (BCryptDecrypt(key, cipher, len, NULL, NULL, 0, dst, 4096, &n, BCRYPT_PAD_PKCS1) != 0) n = 0;
    BCryptDestroyKey(key);
    return n;
}
