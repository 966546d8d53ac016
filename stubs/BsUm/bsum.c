/*
 * Stand-in for the maker's native library BsUm.dll, which can't be had. It exports the five
 * functions FileUtil calls, with the same C signatures:
 *   encrypt / decrypt: a keyed byte transform, written out as Base64 text (so the result reads
 *     back as UTF-8, 4 bytes for every 3 in, within the 3x buffer FileUtil gives), and undone by
 *     decrypt (whose output is never longer than its input).
 *   generateKeys / rsaEncrypt / rsaDecrypt: RSA-2048 with OAEP (SHA-256) through Windows CNG
 *     (bcrypt). The public key is Base64 DER SubjectPublicKeyInfo, the private key Base64 of a
 *     CNG full private key blob, and ciphertext is Base64 text.
 * Built for win-x64 with mingw-w64: x86_64-w64-mingw32-gcc -shared -o BsUm.dll bsum.c -lbcrypt -lcrypt32
 */
#include <windows.h>
#include <bcrypt.h>
#include <wincrypt.h>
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

static BCRYPT_OAEP_PADDING_INFO oaep = { BCRYPT_SHA256_ALGORITHM, NULL, 0 };

static BCRYPT_KEY_HANDLE import_key(LPCWSTR type, const char *b64)
{
    BCRYPT_ALG_HANDLE alg = NULL;
    BCRYPT_KEY_HANDLE key = NULL;
    uint32_t len = (uint32_t)strlen(b64);
    uint8_t *blob = malloc(len + 1);
    uint32_t n = b64_decode(b64, len, blob);
    if (BCryptOpenAlgorithmProvider(&alg, BCRYPT_RSA_ALGORITHM, NULL, 0) == 0) {
        if (type != NULL) {
            BCryptImportKeyPair(alg, NULL, type, &key, blob, n, 0);
        } else {
            /* DER SubjectPublicKeyInfo */
            CERT_PUBLIC_KEY_INFO *info = NULL;
            DWORD size = 0;
            if (CryptDecodeObjectEx(X509_ASN_ENCODING, X509_PUBLIC_KEY_INFO, blob, n, CRYPT_DECODE_ALLOC_FLAG, NULL, &info, &size)) {
                CryptImportPublicKeyInfoEx2(X509_ASN_ENCODING, info, 0, NULL, &key);
                LocalFree(info);
            }
        }
        BCryptCloseAlgorithmProvider(alg, 0);
    }
    free(blob);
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
        CERT_PUBLIC_KEY_INFO *info = NULL;
        DWORD infoSize = 0, derSize = 0;
        BYTE *der = NULL;
        if (CryptExportPublicKeyInfoFromBCryptKeyHandle(key, X509_ASN_ENCODING, szOID_RSA_RSA, 0, NULL, NULL, &infoSize)) {
            info = malloc(infoSize);
            if (CryptExportPublicKeyInfoFromBCryptKeyHandle(key, X509_ASN_ENCODING, szOID_RSA_RSA, 0, NULL, info, &infoSize)
                && CryptEncodeObjectEx(X509_ASN_ENCODING, X509_PUBLIC_KEY_INFO, info, CRYPT_ENCODE_ALLOC_FLAG, NULL, &der, &derSize)) {
                if ((derSize + 2) / 3 * 4 < pubKeyLen) b64_encode(der, derSize, (char *)publicKey);
                LocalFree(der);
            }
            free(info);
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
    if (BCryptEncrypt(key, (PUCHAR)src, length, &oaep, NULL, 0, cipher, sizeof(cipher), &n, BCRYPT_PAD_OAEP) == 0)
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
    if (BCryptDecrypt(key, cipher, len, &oaep, NULL, 0, dst, 4096, &n, BCRYPT_PAD_OAEP) != 0) n = 0;
    BCryptDestroyKey(key);
    return n;
}
