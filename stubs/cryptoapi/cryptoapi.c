/*
 * Stand-in for Windows CryptoAPI (crypt32.dll, advapi32.dll) with CryptoPro CSP behind it, for Linux.
 * Built once as crypt32.dll, advapi32.dll is the same library under a second name (see Makefile).
 * Exports the functions Commons.Crypto's MSCrypto declares, with wincrypt.h's signatures, x64 struct
 * layouts, flags and error codes; a failing call returns FALSE (or 0/NULL) and leaves the error code
 * in errno, which is what Marshal.GetLastWin32Error reads on Linux. The work is done by OpenSSL 3 with
 * the GOST engine (OPENSSL_CONF loads it): GOST R 34.11-94/2012 hashes, GOST R 34.10 signatures in CMS,
 * VKO key agreement with GOST 28147-89 key wrap, GOST 28147-89 in CFB mode.
 * Where CryptoAPI takes a certificate context (PCCERT_CONTEXT) this takes OpenSSL's X509*, which is
 * what X509Certificate2.Handle is on Linux. Key containers: the private key of a certificate is the
 * PEM file <SHA-1 thumbprint, uppercase hex>.pem in the folder named by CRYPTOAPI_KEYS.
 * Blob layouts are this stand-in's own: BLOBHEADER, then for PUBLICKEYBLOB the DER SubjectPublicKeyInfo,
 * for SIMPLEBLOB the DER GostR3410-KeyTransport (session key wrapped under the VKO key of the sender's
 * private key and the recipient's public key, with its MAC, so that a wrong key fails to unwrap).
 */
#define _DEFAULT_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <openssl/cms.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/x509.h>

#define API __attribute__((visibility("default")))
typedef uint32_t DWORD;
typedef int BOOL;
typedef unsigned char BYTE;
#define TRUE 1
#define FALSE 0

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define E_INVALIDARG 0x80070057
#define NTE_BAD_UID 0x80090001
#define NTE_BAD_HASH 0x80090002
#define NTE_BAD_KEY 0x80090003
#define NTE_BAD_DATA 0x80090005
#define NTE_BAD_SIGNATURE 0x80090006
#define NTE_BAD_ALGID 0x80090008
#define NTE_BAD_TYPE 0x8009000A
#define NTE_BAD_HASH_STATE 0x8009000C
#define NTE_NO_KEY 0x8009000D
#define NTE_BAD_KEYSET 0x80090016
#define NTE_PROV_TYPE_NO_MATCH 0x8009001B
#define CRYPT_E_UNKNOWN_ALGO 0x80091002
#define CRYPT_E_INVALID_MSG_TYPE 0x80091004
#define CRYPT_E_MSG_ERROR 0x80091007
#define CRYPT_E_INVALID_INDEX 0x80091008
#define CRYPT_E_SIGNER_NOT_FOUND 0x8009100E
#define CRYPT_E_ATTRIBUTES_MISSING 0x8009100F
#define CRYPT_E_NO_KEY_PROPERTY 0x8009200B
#define CRYPT_E_ASN1_BADTAG 0x8009310B

#define CRYPT_VERIFYCONTEXT 0xF0000000
#define CRYPT_ACQUIRE_CACHE_FLAG 1
#define AT_KEYEXCHANGE 1
#define HP_HASHVAL 2
#define KP_IV 1
#define KP_MODE 4
#define CRYPT_MODE_CFB 4
#define SIMPLEBLOB 1
#define PUBLICKEYBLOB 6
#define CUR_BLOB_VERSION 0x20
#define CALG_G28147 0x661E
#define CALG_DH_EL_SF 0xAA24
#define CMSG_DETACHED_FLAG 4
#define CMSG_CONTENT_PARAM 2
#define CMSG_SIGNER_AUTH_ATTR_PARAM 9
#define PKCS_UTC_TIME 17
#define szOID_RSA_signingTime "1.2.840.113549.1.9.5"

/* wincrypt.h structures, as far as the callers fill or read them */
typedef struct { DWORD cbData; BYTE *pbData; } CRYPTOAPI_BLOB;
typedef struct { char *pszObjId; CRYPTOAPI_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
typedef struct { DWORD cbData; BYTE *pbData; DWORD cUnusedBits; } CRYPT_BIT_BLOB;
typedef struct { CRYPT_ALGORITHM_IDENTIFIER Algorithm; CRYPT_BIT_BLOB PublicKey; } CERT_PUBLIC_KEY_INFO;
typedef struct { char *pszObjId; DWORD cValue; CRYPTOAPI_BLOB *rgValue; } CRYPT_ATTRIBUTE;
typedef struct { DWORD cAttr; CRYPT_ATTRIBUTE *rgAttr; } CRYPT_ATTRIBUTES;
typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct { BYTE bType, bVersion; uint16_t reserved; DWORD aiKeyAlg; } BLOBHEADER;
typedef struct {
	DWORD cbSize; void *pCertInfo; void *hCryptProv; DWORD dwKeySpec; CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
	void *pvHashAuxInfo; DWORD cAuthAttr; CRYPT_ATTRIBUTE *rgAuthAttr; DWORD cUnauthAttr; CRYPT_ATTRIBUTE *rgUnauthAttr;
} CMSG_SIGNER_ENCODE_INFO; /* the CMS fields that follow (SignerId, HashEncryptionAlgorithm) are not read */
typedef struct {
	DWORD cbSize, cSigners; CMSG_SIGNER_ENCODE_INFO *rgSigners;
	DWORD cCertEncoded; CRYPTOAPI_BLOB *rgCertEncoded; DWORD cCrlEncoded; CRYPTOAPI_BLOB *rgCrlEncoded;
} CMSG_SIGNED_ENCODE_INFO;
typedef struct {
	DWORD cbSize, dwMsgEncodingType; X509 *pSigningCert; CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm; void *pvHashAuxInfo;
	DWORD cMsgCert; void **rgpMsgCert; DWORD cMsgCrl; void **rgpMsgCrl;
	DWORD cAuthAttr; CRYPT_ATTRIBUTE *rgAuthAttr; DWORD cUnauthAttr; CRYPT_ATTRIBUTE *rgUnauthAttr;
	DWORD dwFlags, dwInnerContentType;
} CRYPT_SIGN_MESSAGE_PARA;
typedef X509 *(*PFN_CRYPT_GET_SIGNER_CERTIFICATE)(void *pvGetArg, DWORD dwCertEncodingType, void *pSignerId, void *hMsgCertStore);
typedef struct {
	DWORD cbSize, dwMsgAndCertEncodingType; void *hCryptProv;
	PFN_CRYPT_GET_SIGNER_CERTIFICATE pfnGetSignerCertificate; void *pvGetArg;
} CRYPT_VERIFY_MESSAGE_PARA;

/* Handles: HCRYPTPROV, HCRYPTHASH, HCRYPTKEY, HCRYPTMSG point to these */
enum { M_PROV = 0x50524F56, M_HASH = 0x48415348, M_KEY = 0x4B455920, M_MSG = 0x4D534720 };
typedef struct { DWORD magic; int cached; EVP_PKEY *key; X509 *cert; } PROV; /* key, cert: NULL in a verify context */
enum { K_SESSION, K_PUBLIC, K_PRIVATE, K_AGREE };
typedef struct { DWORD magic; int kind; EVP_PKEY *pkey, *peer; BYTE key[32], iv[8]; EVP_CIPHER_CTX *cc; } KEY;
typedef struct { DWORD magic; EVP_MD_CTX *md; BYTE val[EVP_MAX_MD_SIZE]; unsigned len; } HASH;
typedef struct { DWORD magic; int decode; BIO *data; CMS_ContentInfo *cms; BYTE *out; int outlen; } MSG;

static const struct { const char *name; DWORD type; } providers[] = {
	{ "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider", 75 },
	{ "Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider", 80 },
	{ "Crypto-Pro GOST R 34.10-2012 Strong Cryptographic Service Provider", 81 },
};

static int cache_index = -1; /* X509 ex_data slot of the CRYPT_ACQUIRE_CACHE_FLAG context */
static pthread_mutex_t cache_lock = PTHREAD_MUTEX_INITIALIZER;

static BOOL fail(DWORD code)
{
	ERR_clear_error();
	errno = (int)code;
	return FALSE;
}

/* The two-call size pattern: no buffer -> size; too small -> ERROR_MORE_DATA */
static BOOL put(BYTE *out, DWORD *outlen, const void *data, DWORD len)
{
	DWORD have = *outlen;
	*outlen = len;
	if (!out) return TRUE;
	if (have < len) return fail(ERROR_MORE_DATA);
	memcpy(out, data, len);
	return TRUE;
}

static void prov_free(PROV *p)
{
	p->magic = 0;
	EVP_PKEY_free(p->key);
	X509_free(p->cert);
	free(p);
}

static void cache_free(void *parent, void *ptr, CRYPTO_EX_DATA *ad, int idx, long argl, void *argp)
{
	if (ptr) prov_free(ptr);
}

__attribute__((constructor)) static void init(void)
{
	OPENSSL_init_crypto(OPENSSL_INIT_LOAD_CONFIG, NULL);
	cache_index = X509_get_ex_new_index(0, NULL, NULL, NULL, cache_free);
}

#define HANDLE(T, v, h, m, err) T *v = (T *)(h); if (!v || v->magic != (m)) return fail(err)

/* advapi32.dll */

API BOOL CryptEnumProvidersA(DWORD dwIndex, DWORD *pdwReserved, DWORD dwFlags, DWORD *pdwProvType, char *pszProvName, DWORD *pcbProvName)
{
	if (dwIndex >= sizeof providers / sizeof *providers) return fail(ERROR_NO_MORE_ITEMS);
	*pdwProvType = providers[dwIndex].type;
	return put((BYTE *)pszProvName, pcbProvName, providers[dwIndex].name, strlen(providers[dwIndex].name) + 1);
}

/* Only verify contexts: a key is reached through its certificate (CryptAcquireCertificatePrivateKey) */
API BOOL CryptAcquireContextA(void **phProv, const char *pszContainer, const char *pszProvider, DWORD dwProvType, DWORD dwFlags)
{
	size_t i = 0;
	while (i < sizeof providers / sizeof *providers && (providers[i].type != dwProvType || (pszProvider && strcmp(pszProvider, providers[i].name)))) i++;
	if (i == sizeof providers / sizeof *providers) return fail(NTE_PROV_TYPE_NO_MATCH);
	if (pszContainer || dwFlags != CRYPT_VERIFYCONTEXT) return fail(NTE_BAD_KEYSET);
	PROV *p = calloc(1, sizeof *p);
	p->magic = M_PROV;
	*phProv = p;
	return TRUE;
}

/* A context cached on its certificate lives as long as the certificate: releasing it is a no-op */
API BOOL CryptReleaseContext(void *hProv, DWORD dwFlags)
{
	HANDLE(PROV, p, hProv, M_PROV, NTE_BAD_UID);
	if (!p->cached) prov_free(p);
	return TRUE;
}

API BOOL CryptCreateHash(void *hProv, DWORD Algid, void *hKey, DWORD dwFlags, void **phHash)
{
	HANDLE(PROV, p, hProv, M_PROV, NTE_BAD_UID);
	const char *name = Algid == 0x801E ? "md_gost94" : Algid == 0x8021 ? "md_gost12_256" : Algid == 0x8022 ? "md_gost12_512" : NULL;
	const EVP_MD *md = name ? EVP_get_digestbyname(name) : NULL;
	if (!md) return fail(NTE_BAD_ALGID);
	HASH *h = calloc(1, sizeof *h);
	h->magic = M_HASH;
	h->md = EVP_MD_CTX_new();
	EVP_DigestInit_ex(h->md, md, NULL);
	*phHash = h;
	return TRUE;
}

API BOOL CryptHashData(void *hHash, const BYTE *pbData, DWORD dwDataLen, DWORD dwFlags)
{
	HANDLE(HASH, h, hHash, M_HASH, NTE_BAD_HASH);
	if (h->len) return fail(NTE_BAD_HASH_STATE);
	EVP_DigestUpdate(h->md, pbData, dwDataLen);
	return TRUE;
}

API BOOL CryptGetHashParam(void *hHash, DWORD dwParam, BYTE *pbData, DWORD *pdwDataLen, DWORD dwFlags)
{
	HANDLE(HASH, h, hHash, M_HASH, NTE_BAD_HASH);
	if (dwParam != HP_HASHVAL) return fail(NTE_BAD_TYPE);
	if (!h->len) EVP_DigestFinal_ex(h->md, h->val, &h->len);
	return put(pbData, pdwDataLen, h->val, h->len);
}

API BOOL CryptDestroyHash(void *hHash)
{
	HANDLE(HASH, h, hHash, M_HASH, NTE_BAD_HASH);
	h->magic = 0;
	EVP_MD_CTX_free(h->md);
	free(h);
	return TRUE;
}

static KEY *key_new(int kind, EVP_PKEY *pkey, EVP_PKEY *peer)
{
	KEY *k = calloc(1, sizeof *k);
	k->magic = M_KEY;
	k->kind = kind;
	k->pkey = pkey;
	k->peer = peer;
	return k;
}

API BOOL CryptGenKey(void *hProv, DWORD Algid, DWORD dwFlags, void **phKey)
{
	HANDLE(PROV, p, hProv, M_PROV, NTE_BAD_UID);
	if (Algid != CALG_G28147) return fail(NTE_BAD_ALGID);
	KEY *k = key_new(K_SESSION, NULL, NULL);
	RAND_bytes(k->key, sizeof k->key);
	RAND_bytes(k->iv, sizeof k->iv);
	*phKey = k;
	return TRUE;
}

/* GOST 28147-89 session keys work in CFB, the only mode there is here */
API BOOL CryptSetKeyParam(void *hKey, DWORD dwParam, const BYTE *pbData, DWORD dwFlags)
{
	HANDLE(KEY, k, hKey, M_KEY, NTE_BAD_KEY);
	if (k->kind != K_SESSION) return fail(NTE_BAD_KEY);
	if (dwParam == KP_MODE) return *(const DWORD *)pbData == CRYPT_MODE_CFB ? TRUE : fail(NTE_BAD_DATA);
	if (dwParam != KP_IV) return fail(NTE_BAD_TYPE);
	memcpy(k->iv, pbData, sizeof k->iv);
	EVP_CIPHER_CTX_free(k->cc);
	k->cc = NULL;
	return TRUE;
}

static BOOL cipher(void *hKey, BOOL Final, BYTE *pbData, DWORD *pdwDataLen, DWORD dwBufLen, int enc)
{
	HANDLE(KEY, k, hKey, M_KEY, NTE_BAD_KEY);
	int n;
	if (k->kind != K_SESSION) return fail(NTE_BAD_KEY);
	if (!pbData) return TRUE; /* CFB: the output is as long as the input */
	if (dwBufLen < *pdwDataLen) return fail(ERROR_MORE_DATA);
	if (!k->cc) {
		k->cc = EVP_CIPHER_CTX_new();
		if (!EVP_CipherInit_ex(k->cc, EVP_get_cipherbyname("gost89"), NULL, k->key, k->iv, enc)) {
			EVP_CIPHER_CTX_free(k->cc);
			k->cc = NULL;
			return fail(NTE_BAD_ALGID);
		}
	}
	EVP_CipherUpdate(k->cc, pbData, &n, pbData, (int)*pdwDataLen);
	if (Final) {
		EVP_CIPHER_CTX_free(k->cc);
		k->cc = NULL;
	}
	return TRUE;
}

API BOOL CryptEncrypt(void *hKey, void *hHash, BOOL Final, DWORD dwFlags, BYTE *pbData, DWORD *pdwDataLen, DWORD dwBufLen)
{
	return cipher(hKey, Final, pbData, pdwDataLen, dwBufLen, 1);
}

API BOOL CryptDecrypt(void *hKey, void *hHash, BOOL Final, DWORD dwFlags, BYTE *pbData, DWORD *pdwDataLen)
{
	return cipher(hKey, Final, pbData, pdwDataLen, *pdwDataLen, 0);
}

API BOOL CryptGetUserKey(void *hProv, DWORD dwKeySpec, void **phUserKey)
{
	HANDLE(PROV, p, hProv, M_PROV, NTE_BAD_UID);
	if (!p->key || dwKeySpec != AT_KEYEXCHANGE) return fail(NTE_NO_KEY);
	EVP_PKEY_up_ref(p->key);
	*phUserKey = key_new(K_PRIVATE, p->key, NULL);
	return TRUE;
}

/* Session key to SIMPLEBLOB: wrapped by the GOST engine's key transport (VKO of hExpKey's own private
 * and peer public key, GOST 28147-89 key wrap with MAC); public key to PUBLICKEYBLOB */
API BOOL CryptExportKey(void *hKey, void *hExpKey, DWORD dwBlobType, DWORD dwFlags, BYTE *pbData, DWORD *pdwDataLen)
{
	HANDLE(KEY, k, hKey, M_KEY, NTE_BAD_KEY);
	KEY *e = hExpKey;
	BLOBHEADER hdr = { (BYTE)dwBlobType, CUR_BLOB_VERSION, 0, dwBlobType == SIMPLEBLOB ? CALG_G28147 : CALG_DH_EL_SF };
	BYTE *blob = NULL;
	size_t n = 0;
	DWORD err = 0;
	if (dwBlobType == PUBLICKEYBLOB && k->kind != K_SESSION && k->kind != K_AGREE) {
		int len = i2d_PUBKEY(k->pkey, NULL);
		BYTE *q = blob = malloc(sizeof hdr + len);
		q += sizeof hdr;
		i2d_PUBKEY(k->pkey, &q);
		n = len;
	} else if (dwBlobType == SIMPLEBLOB && k->kind == K_SESSION) {
		if (!e || e->magic != M_KEY || e->kind != K_AGREE) return fail(NTE_BAD_KEY);
		EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(e->peer, NULL);
		if (EVP_PKEY_encrypt_init(ctx) <= 0 || EVP_PKEY_derive_set_peer(ctx, e->pkey) <= 0 || EVP_PKEY_encrypt(ctx, NULL, &n, k->key, sizeof k->key) <= 0
			|| EVP_PKEY_encrypt(ctx, (blob = malloc(sizeof hdr + n)) + sizeof hdr, &n, k->key, sizeof k->key) <= 0) err = NTE_BAD_KEY;
		EVP_PKEY_CTX_free(ctx);
	} else err = NTE_BAD_TYPE;
	BOOL ok = err ? fail(err) : (memcpy(blob, &hdr, sizeof hdr), put(pbData, pdwDataLen, blob, sizeof hdr + n));
	free(blob);
	return ok;
}

/* PUBLICKEYBLOB with hPubKey = own private key: the agreement key for SIMPLEBLOB; without: a public key.
 * SIMPLEBLOB with hPubKey = agreement key: the session key, or NTE_BAD_DATA when it does not unwrap. */
API BOOL CryptImportKey(void *hProv, const BYTE *pbData, DWORD dwDataLen, void *hPubKey, DWORD dwFlags, void **phKey)
{
	HANDLE(PROV, p, hProv, M_PROV, NTE_BAD_UID);
	KEY *u = hPubKey;
	const BYTE *q = pbData + sizeof(BLOBHEADER);
	if (u && u->magic != M_KEY) return fail(NTE_BAD_KEY);
	if (dwDataLen < sizeof(BLOBHEADER) || pbData[1] != CUR_BLOB_VERSION) return fail(NTE_BAD_DATA);
	if (pbData[0] == PUBLICKEYBLOB) {
		EVP_PKEY *pub = d2i_PUBKEY(NULL, &q, dwDataLen - sizeof(BLOBHEADER));
		if (!pub) return fail(NTE_BAD_DATA);
		if (u && u->kind != K_PRIVATE) return EVP_PKEY_free(pub), fail(NTE_BAD_KEY);
		if (u) EVP_PKEY_up_ref(u->pkey);
		*phKey = u ? key_new(K_AGREE, u->pkey, pub) : key_new(K_PUBLIC, pub, NULL);
		return TRUE;
	}
	if (pbData[0] != SIMPLEBLOB) return fail(NTE_BAD_TYPE);
	if (!u || u->kind != K_AGREE) return fail(NTE_BAD_KEY);
	KEY *k = key_new(K_SESSION, NULL, NULL);
	size_t n = sizeof k->key;
	EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(u->pkey, NULL);
	int ok = EVP_PKEY_decrypt_init(ctx) > 0 && EVP_PKEY_derive_set_peer(ctx, u->peer) > 0
		&& EVP_PKEY_decrypt(ctx, k->key, &n, q, dwDataLen - sizeof(BLOBHEADER)) > 0 && n == sizeof k->key;
	EVP_PKEY_CTX_free(ctx);
	if (!ok) return free(k), fail(NTE_BAD_DATA);
	ERR_clear_error(); /* the engine leaves a note on success (no ephemeral key in the blob) */
	*phKey = k;
	return TRUE;
}

API BOOL CryptDestroyKey(void *hKey)
{
	HANDLE(KEY, k, hKey, M_KEY, NTE_BAD_KEY);
	k->magic = 0;
	EVP_PKEY_free(k->pkey);
	EVP_PKEY_free(k->peer);
	EVP_CIPHER_CTX_free(k->cc);
	OPENSSL_cleanse(k->key, sizeof k->key);
	free(k);
	return TRUE;
}

/* crypt32.dll */

/* The certificate's private key: CRYPTOAPI_KEYS/<SHA-1 thumbprint>.pem */
static EVP_PKEY *cert_key(X509 *x, DWORD *err)
{
	BYTE sha1[20];
	char hex[41], path[4096];
	const char *dir = getenv("CRYPTOAPI_KEYS");
	X509_digest(x, EVP_sha1(), sha1, NULL);
	for (int i = 0; i < 20; i++) sprintf(hex + 2 * i, "%02X", sha1[i]);
	snprintf(path, sizeof path, "%s/%s.pem", dir ? dir : "", hex);
	FILE *f = dir ? fopen(path, "r") : NULL;
	EVP_PKEY *k = f ? PEM_read_PrivateKey(f, NULL, NULL, NULL) : NULL;
	if (f) fclose(f);
	*err = !f ? CRYPT_E_NO_KEY_PROPERTY : !k || X509_check_private_key(x, k) != 1 ? NTE_BAD_KEYSET : 0;
	if (*err) EVP_PKEY_free(k);
	return *err ? NULL : k;
}

/* With CRYPT_ACQUIRE_CACHE_FLAG the context is kept on the X509 (freed with it), *pfCallerFree = FALSE */
API BOOL CryptAcquireCertificatePrivateKey(X509 *pCert, DWORD dwFlags, void *pvParameters, void **phCryptProv, DWORD *pdwKeySpec, BOOL *pfCallerFree)
{
	int cache = dwFlags & CRYPT_ACQUIRE_CACHE_FLAG;
	DWORD err = 0;
	if (!pCert) return fail(E_INVALIDARG);
	pthread_mutex_lock(&cache_lock);
	PROV *p = cache ? X509_get_ex_data(pCert, cache_index) : NULL;
	if (!p) {
		EVP_PKEY *k = cert_key(pCert, &err);
		if (k) {
			p = calloc(1, sizeof *p);
			*p = (PROV) { M_PROV, cache, k, X509_dup(pCert) };
			if (cache) X509_set_ex_data(pCert, cache_index, p);
		}
	}
	pthread_mutex_unlock(&cache_lock);
	if (!p) return fail(err);
	*phCryptProv = p;
	*pdwKeySpec = AT_KEYEXCHANGE;
	*pfCallerFree = !cache;
	return TRUE;
}

API BOOL CryptImportPublicKeyInfo(void *hCryptProv, DWORD dwCertEncodingType, const CERT_PUBLIC_KEY_INFO *pInfo, void **phKey)
{
	HANDLE(PROV, p, hCryptProv, M_PROV, NTE_BAD_UID);
	ASN1_OBJECT *alg = pInfo->Algorithm.pszObjId ? OBJ_txt2obj(pInfo->Algorithm.pszObjId, 1) : NULL;
	if (!alg) return fail(CRYPT_E_UNKNOWN_ALGO);
	ASN1_STRING *par = pInfo->Algorithm.Parameters.cbData ? ASN1_STRING_new() : NULL;
	if (par) ASN1_STRING_set(par, pInfo->Algorithm.Parameters.pbData, (int)pInfo->Algorithm.Parameters.cbData);
	X509_PUBKEY *xp = X509_PUBKEY_new();
	X509_PUBKEY_set0_param(xp, alg, par ? V_ASN1_SEQUENCE : V_ASN1_UNDEF, par,
		OPENSSL_memdup(pInfo->PublicKey.pbData, pInfo->PublicKey.cbData), (int)pInfo->PublicKey.cbData);
	BYTE *der = NULL;
	int n = i2d_X509_PUBKEY(xp, &der);
	const BYTE *q = der;
	EVP_PKEY *pub = n > 0 ? d2i_PUBKEY(NULL, &q, n) : NULL;
	OPENSSL_free(der);
	X509_PUBKEY_free(xp);
	if (!pub) return fail(NTE_BAD_DATA);
	*phKey = key_new(K_PUBLIC, pub, NULL);
	return TRUE;
}

static int is_signing_time(const char *type)
{
	return (uintptr_t)type < 0x10000 ? (uintptr_t)type == PKCS_UTC_TIME : !strcmp(type, szOID_RSA_signingTime);
}

#define FILETIME_1970 116444736000000000LL

/* szOID_RSA_signingTime: FILETIME <-> DER Time (UTCTime for 1950-2049, else GeneralizedTime) */
API BOOL CryptEncodeObject(DWORD dwCertEncodingType, const char *lpszStructType, const FILETIME *pvStructInfo, BYTE *pbEncoded, DWORD *pcbEncoded)
{
	if (!is_signing_time(lpszStructType)) return fail(ERROR_FILE_NOT_FOUND);
	int64_t ft = (int64_t)((uint64_t)pvStructInfo->dwHighDateTime << 32 | pvStructInfo->dwLowDateTime);
	ASN1_TIME *t = ASN1_TIME_set(NULL, (time_t)((ft - FILETIME_1970) / 10000000));
	BYTE *der = NULL;
	int n = t ? i2d_ASN1_TIME(t, &der) : 0;
	ASN1_TIME_free(t);
	BOOL ok = n > 0 ? put(pbEncoded, pcbEncoded, der, n) : fail(E_INVALIDARG);
	OPENSSL_free(der);
	return ok;
}

API BOOL CryptDecodeObject(DWORD dwCertEncodingType, const char *lpszStructType, const BYTE *pbEncoded, DWORD cbEncoded, DWORD dwFlags, FILETIME *pvStructInfo, DWORD *pcbStructInfo)
{
	if (!is_signing_time(lpszStructType)) return fail(ERROR_FILE_NOT_FOUND);
	ASN1_TIME *t = d2i_ASN1_TIME(NULL, &pbEncoded, cbEncoded);
	struct tm tm;
	int ok = t && ASN1_TIME_to_tm(t, &tm);
	ASN1_TIME_free(t);
	if (!ok) return fail(CRYPT_E_ASN1_BADTAG);
	uint64_t ft = (uint64_t)((int64_t)timegm(&tm) * 10000000 + FILETIME_1970);
	FILETIME f = { (DWORD)ft, (DWORD)(ft >> 32) };
	return put((BYTE *)pvStructInfo, pcbStructInfo, &f, sizeof f);
}

/* A SignedData with one signer; signed attributes only when some are given (then OpenSSL adds
 * content type and message digest), the signer's certificate when withCert */
static CMS_ContentInfo *cms_new(X509 *cert, EVP_PKEY *key, const char *hashOid, DWORD cAttr, const CRYPT_ATTRIBUTE *rgAttr, int withCert, int detached, DWORD *err)
{
	ASN1_OBJECT *o = hashOid ? OBJ_txt2obj(hashOid, 1) : NULL;
	const EVP_MD *md = o ? EVP_get_digestbyobj(o) : NULL;
	ASN1_OBJECT_free(o);
	if (!md) return *err = CRYPT_E_UNKNOWN_ALGO, NULL;
	CMS_ContentInfo *cms = CMS_sign(NULL, NULL, NULL, NULL, CMS_PARTIAL | CMS_BINARY);
	CMS_SignerInfo *si = CMS_add1_signer(cms, cert, key, md, CMS_BINARY | CMS_NOSMIMECAP | (cAttr ? 0 : CMS_NOATTR) | (withCert ? 0 : CMS_NOCERTS));
	int ok = si && CMS_set_detached(cms, detached);
	for (DWORD i = 0; ok && i < cAttr; i++) {
		X509_ATTRIBUTE *a = X509_ATTRIBUTE_create_by_txt(NULL, rgAttr[i].pszObjId, 0, NULL, -1);
		ok = a != NULL;
		for (DWORD j = 0; ok && j < rgAttr[i].cValue; j++) {
			const BYTE *q = rgAttr[i].rgValue[j].pbData;
			ASN1_TYPE *v = d2i_ASN1_TYPE(NULL, &q, rgAttr[i].rgValue[j].cbData);
			ok = v && X509_ATTRIBUTE_set1_data(a, v->type, v->value.ptr, -1);
			ASN1_TYPE_free(v);
		}
		ok = ok && CMS_signed_add1_attr(si, a);
		X509_ATTRIBUTE_free(a);
	}
	if (!ok) CMS_ContentInfo_free(cms), *err = NTE_BAD_DATA;
	return ok ? cms : NULL;
}

/* Signs the content gathered in data, DER of the whole message to *out */
static int cms_out(CMS_ContentInfo *cms, BIO *data, BYTE **out)
{
	return CMS_final(cms, data, NULL, CMS_BINARY) ? i2d_CMS_ContentInfo(cms, out) : 0;
}

/* Detached or not by CMSG_DETACHED_FLAG; the signer's certificate comes from hCryptProv (pCertInfo,
 * read by the caller out of an X509* as if it were a CERT_CONTEXT, is not one and is ignored) */
API MSG *CryptMsgOpenToEncode(DWORD dwMsgEncodingType, DWORD dwFlags, DWORD dwMsgType, const CMSG_SIGNED_ENCODE_INFO *pvMsgEncodeInfo, const char *pszInnerContentObjID, void *pStreamInfo)
{
	DWORD err = 0;
	if (dwMsgType != 2 || !pvMsgEncodeInfo || pvMsgEncodeInfo->cSigners != 1) return fail(CRYPT_E_INVALID_MSG_TYPE), NULL;
	const CMSG_SIGNER_ENCODE_INFO *s = pvMsgEncodeInfo->rgSigners;
	PROV *p = s->hCryptProv;
	if (!p || p->magic != M_PROV || !p->key) return fail(NTE_BAD_UID), NULL;
	CMS_ContentInfo *cms = cms_new(p->cert, p->key, s->HashAlgorithm.pszObjId, s->cAuthAttr, s->rgAuthAttr, 0, dwFlags & CMSG_DETACHED_FLAG, &err);
	if (!cms) return fail(err), NULL;
	MSG *m = calloc(1, sizeof *m);
	*m = (MSG) { M_MSG, 0, BIO_new(BIO_s_mem()), cms };
	return m;
}

API MSG *CryptMsgOpenToDecode(DWORD dwMsgEncodingType, DWORD dwFlags, DWORD dwMsgType, void *hCryptProv, void *pRecipientInfo, void *pStreamInfo)
{
	MSG *m = calloc(1, sizeof *m);
	*m = (MSG) { M_MSG, 1, BIO_new(BIO_s_mem()) };
	return m;
}

API BOOL CryptMsgClose(MSG *hCryptMsg)
{
	if (!hCryptMsg) return TRUE;
	HANDLE(MSG, m, hCryptMsg, M_MSG, ERROR_INVALID_HANDLE);
	m->magic = 0;
	BIO_free(m->data);
	CMS_ContentInfo_free(m->cms);
	OPENSSL_free(m->out);
	free(m);
	return TRUE;
}

API DWORD CryptMsgCalculateEncodedLength(DWORD dwMsgEncodingType, DWORD dwFlags, DWORD dwMsgType, const CMSG_SIGNED_ENCODE_INFO *pvMsgEncodeInfo, const char *pszInnerContentObjID, DWORD cbData)
{
	MSG *m = CryptMsgOpenToEncode(dwMsgEncodingType, dwFlags, dwMsgType, pvMsgEncodeInfo, pszInnerContentObjID, NULL);
	if (!m) return 0;
	BYTE *zero = calloc(1, cbData + 1);
	BIO_write(m->data, zero, (int)cbData);
	free(zero);
	int n = cms_out(m->cms, m->data, &m->out);
	CryptMsgClose(m);
	return n > 0 ? (DWORD)n : (fail(NTE_BAD_KEY), 0);
}

API BOOL CryptMsgUpdate(MSG *hCryptMsg, const BYTE *pbData, DWORD cbData, BOOL fFinal)
{
	HANDLE(MSG, m, hCryptMsg, M_MSG, ERROR_INVALID_HANDLE);
	if (m->out || (m->decode && m->cms)) return fail(CRYPT_E_MSG_ERROR);
	BIO_write(m->data, pbData, (int)cbData);
	if (!fFinal) return TRUE;
	if (m->decode) return (m->cms = d2i_CMS_bio(m->data, NULL)) ? TRUE : fail(CRYPT_E_ASN1_BADTAG);
	return (m->outlen = cms_out(m->cms, m->data, &m->out)) > 0 ? TRUE : fail(NTE_BAD_KEY);
}

/* CMSG_SIGNER_AUTH_ATTR_PARAM: CRYPT_ATTRIBUTES, then its CRYPT_ATTRIBUTE array, value blobs, OIDs and
 * DER values, all in the caller's buffer; returns the size needed (buf NULL: only that) */
static DWORD pack_attributes(CMS_SignerInfo *si, BYTE *buf)
{
	int n = CMS_signed_get_attr_count(si), values = 0, k = 0;
	for (int i = 0; i < n; i++) values += X509_ATTRIBUTE_count(CMS_signed_get_attr(si, i));
	size_t first = sizeof(CRYPT_ATTRIBUTES), blobs = first + n * sizeof(CRYPT_ATTRIBUTE), off = blobs + values * sizeof(CRYPTOAPI_BLOB);
	CRYPT_ATTRIBUTE *a = buf ? (CRYPT_ATTRIBUTE *)(buf + first) : NULL;
	CRYPTOAPI_BLOB *b = buf ? (CRYPTOAPI_BLOB *)(buf + blobs) : NULL;
	if (buf) *(CRYPT_ATTRIBUTES *)buf = (CRYPT_ATTRIBUTES) { (DWORD)n, a };
	for (int i = 0; i < n; i++) {
		X509_ATTRIBUTE *at = CMS_signed_get_attr(si, i);
		char oid[128];
		int len = OBJ_obj2txt(oid, sizeof oid, X509_ATTRIBUTE_get0_object(at), 1) + 1, count = X509_ATTRIBUTE_count(at);
		if (buf) a[i] = (CRYPT_ATTRIBUTE) { memcpy(buf + off, oid, len), (DWORD)count, b + k };
		off += len;
		for (int j = 0; j < count; j++, k++) {
			BYTE *q = buf ? buf + off : NULL;
			len = i2d_ASN1_TYPE(X509_ATTRIBUTE_get0_type(at, j), q ? &q : NULL);
			if (buf) b[k] = (CRYPTOAPI_BLOB) { (DWORD)len, buf + off };
			off += len;
		}
	}
	return (DWORD)off;
}

API BOOL CryptMsgGetParam(MSG *hCryptMsg, DWORD dwParamType, DWORD dwIndex, BYTE *pvData, DWORD *pcbData)
{
	HANDLE(MSG, m, hCryptMsg, M_MSG, ERROR_INVALID_HANDLE);
	if (!m->decode && dwParamType == CMSG_CONTENT_PARAM && m->out) return put(pvData, pcbData, m->out, m->outlen);
	if (!m->decode || !m->cms || dwParamType != CMSG_SIGNER_AUTH_ATTR_PARAM) return fail(CRYPT_E_INVALID_MSG_TYPE);
	STACK_OF(CMS_SignerInfo) *signers = CMS_get0_SignerInfos(m->cms);
	if ((int)dwIndex >= sk_CMS_SignerInfo_num(signers)) return fail(CRYPT_E_INVALID_INDEX);
	CMS_SignerInfo *si = sk_CMS_SignerInfo_value(signers, (int)dwIndex);
	if (CMS_signed_get_attr_count(si) <= 0) return fail(CRYPT_E_ATTRIBUTES_MISSING);
	DWORD need = pack_attributes(si, NULL), have = *pcbData;
	*pcbData = need;
	if (!pvData) return TRUE;
	if (have < need) return fail(ERROR_MORE_DATA);
	pack_attributes(si, pvData);
	return TRUE;
}

/* The key is that of pSigningCert; rgpMsgCert (cMsgCert > 0) stands for that same certificate */
API BOOL CryptSignMessage(const CRYPT_SIGN_MESSAGE_PARA *pSignPara, BOOL fDetachedSignature, DWORD cToBeSigned, const BYTE **rgpbToBeSigned, const DWORD *rgcbToBeSigned, BYTE *pbSignedBlob, DWORD *pcbSignedBlob)
{
	DWORD err = 0;
	X509 *x = pSignPara->pSigningCert;
	EVP_PKEY *key = x ? cert_key(x, &err) : (err = E_INVALIDARG, NULL);
	CMS_ContentInfo *cms = key ? cms_new(x, key, pSignPara->HashAlgorithm.pszObjId, pSignPara->cAuthAttr, pSignPara->rgAuthAttr, pSignPara->cMsgCert > 0, fDetachedSignature, &err) : NULL;
	BIO *data = BIO_new(BIO_s_mem());
	BYTE *der = NULL;
	for (DWORD i = 0; i < cToBeSigned; i++) BIO_write(data, rgpbToBeSigned[i], (int)rgcbToBeSigned[i]);
	int n = cms ? cms_out(cms, data, &der) : 0;
	if (cms && n <= 0) err = NTE_BAD_KEY;
	BOOL ok = err ? fail(err) : put(pbSignedBlob, pcbSignedBlob, der, n);
	OPENSSL_free(der);
	BIO_free(data);
	CMS_ContentInfo_free(cms);
	EVP_PKEY_free(key);
	return ok;
}

/* Checks against the certificate (X509*) pfnGetSignerCertificate returns; its pSignerId is not given */
API BOOL CryptVerifyDetachedMessageSignature(const CRYPT_VERIFY_MESSAGE_PARA *pVerifyPara, DWORD dwSignerIndex, const BYTE *pbDetachedSignBlob, DWORD cbDetachedSignBlob,
	DWORD cToBeSigned, const BYTE **rgpbToBeSigned, const DWORD *rgcbToBeSigned, X509 **ppSignerCert)
{
	DWORD err = 0;
	CMS_ContentInfo *cms = d2i_CMS_ContentInfo(NULL, &pbDetachedSignBlob, cbDetachedSignBlob);
	X509 *x = cms ? pVerifyPara->pfnGetSignerCertificate(pVerifyPara->pvGetArg, pVerifyPara->dwMsgAndCertEncodingType, NULL, NULL) : NULL;
	STACK_OF(X509) *certs = sk_X509_new_null();
	BIO *data = BIO_new(BIO_s_mem());
	for (DWORD i = 0; i < cToBeSigned; i++) BIO_write(data, rgpbToBeSigned[i], (int)rgcbToBeSigned[i]);
	if (!cms) err = CRYPT_E_ASN1_BADTAG;
	else if (!x) err = CRYPT_E_SIGNER_NOT_FOUND;
	else if (dwSignerIndex >= (DWORD)sk_CMS_SignerInfo_num(CMS_get0_SignerInfos(cms))) err = CRYPT_E_INVALID_INDEX;
	else if (sk_X509_push(certs, x), CMS_verify(cms, certs, NULL, data, NULL, CMS_BINARY | CMS_NOINTERN | CMS_NO_SIGNER_CERT_VERIFY) != 1) err = NTE_BAD_SIGNATURE;
	sk_X509_free(certs);
	BIO_free(data);
	CMS_ContentInfo_free(cms);
	if (ppSignerCert) *ppSignerCert = err ? NULL : x;
	return err ? fail(err) : TRUE;
}
