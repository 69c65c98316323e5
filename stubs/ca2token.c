/* Stand-in for Windows CAPI (crypt32.dll, advapi32.dll) with the CA2 USB token plugged in.
   Only the seven functions Ca2CmsSigner calls. The token is plugged in when CA2_TOKEN_KEY names a
   PEM RSA private key; it signs with that key through OpenSSL. Built as libcrypt32.so and libadvapi32.so. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/pem.h>

typedef struct { uint16_t *container, *provider; uint32_t type, flags, count; void *parameters; uint32_t spec; } KeyInfo;
typedef struct { EVP_PKEY *key; EVP_MD_CTX *md; } Hash;
static const char provider[] = "CA2 Token CSP v2.0";

int CertGetCertificateContextProperty(void *cert, uint32_t id, void *p, uint32_t *size)
{
    uint32_t need = sizeof(KeyInfo) + sizeof provider * 2;
    if (!getenv("CA2_TOKEN_KEY") || id != 2) { errno = ENOENT; return 0; }
    if (!p) { *size = need; return 1; }
    if (*size < need) { *size = need; errno = ENOMEM; return 0; }
    KeyInfo *k = p;
    memset(k, 0, sizeof *k);
    k->provider = (uint16_t *)(k + 1);
    for (size_t i = 0; i < sizeof provider; i++) k->provider[i] = (unsigned char)provider[i];
    k->type = 1;
    k->spec = 2;
    return 1;
}

int CryptAcquireCertificatePrivateKey(void *cert, uint32_t flags, void *reserved, void **h, uint32_t *spec, int *mustFree)
{
    const char *path = getenv("CA2_TOKEN_KEY");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) { errno = ENOENT; return 0; }
    EVP_PKEY *key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    if (!key) { errno = EINVAL; return 0; }
    *h = key;
    *spec = 2;
    *mustFree = 1;
    return 1;
}

int CryptReleaseContext(void *h, uint32_t flags) { EVP_PKEY_free(h); return 1; }

int CryptCreateHash(void *key, uint32_t alg, void *hashKey, uint32_t flags, void **h)
{
    if (alg != 0x800c) { errno = EINVAL; return 0; }
    Hash *hash = calloc(1, sizeof *hash);
    hash->key = key;
    hash->md = EVP_MD_CTX_new();
    EVP_DigestSignInit(hash->md, NULL, EVP_sha256(), NULL, key);
    *h = hash;
    return 1;
}

int CryptHashData(Hash *h, const unsigned char *data, uint32_t len, uint32_t flags)
{
    return EVP_DigestSignUpdate(h->md, data, len) == 1;
}

int CryptSignHash(Hash *h, uint32_t spec, const uint16_t *description, uint32_t flags, unsigned char *signature, uint32_t *length)
{
    size_t n = EVP_PKEY_get_size(h->key);
    if (signature && (*length < n || EVP_DigestSignFinal(h->md, signature, &n) != 1)) { errno = EINVAL; return 0; }
    for (size_t i = 0; signature && i < n / 2; i++) { unsigned char t = signature[i]; signature[i] = signature[n - 1 - i]; signature[n - 1 - i] = t; }
    *length = n;
    return 1;
}

int CryptDestroyHash(Hash *h) { EVP_MD_CTX_free(h->md); free(h); return 1; }
