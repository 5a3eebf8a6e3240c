/*
 * STAND-IN, not Windows CryptoAPI. Replaces advapi32.dll, crypt32.dll, cryptui.dll and kernel32.dll
 * (only the functions that src/ calls) together with the two providers, "Avest CSP Bel Pro" (type 423)
 * and "EnigmaCSP" (type 31), and their token, so that the library runs under Mono on Linux.
 *
 * - The token is the folder named by BRAVARIA_TOKEN: <type>/<container>.pem holds a container's private
 *   key (PEM). Enigma containers are named bypicard::<serial>.
 * - Digests (libcrypto): belt-hash (ALG_ID 32819) is SHA3-256, STB 1176.1 (32808 Avest, 32845 Enigma) is
 *   SHA-256. HP_INIT_VECTOR (32 bytes) is hashed in front of the data.
 * - Signatures: ECDSA (DER) on the hash value stands in for bign and STB 1176.2. In a certificate the key is
 *   the provider's OID, the curve OID as parameters and the EC point as key bits.
 * - Certificates: X509Certificate2.Handle under Mono is Mono's BTLS X509; its DER comes from
 *   libmono-btls-shared. A store is the folder where Mono's X509Store keeps it (~/.config/.mono/certs).
 * - The certificate dialog prints the certificate to standard output.
 * Win32 errors are handed back through errno, which Mono reads for SetLastError.
 */
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/sha.h>
#include <openssl/x509.h>
#include <openssl/x509v3.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef unsigned char BYTE;

#define FAIL(code) do { errno = (int)(code); return 0; } while (0)

#define NTE_BAD_LEN             0x80090004u
#define NTE_BAD_SIGNATURE       0x80090006u
#define NTE_BAD_ALGID           0x80090008u
#define NTE_BAD_TYPE            0x8009000Au
#define NTE_BAD_HASH_STATE      0x8009000Cu
#define NTE_NO_KEY              0x8009000Du
#define NTE_BAD_PROV_TYPE       0x80090014u
#define NTE_BAD_KEYSET          0x80090016u
#define NTE_KEYSET_NOT_DEF      0x80090019u
#define CRYPT_E_NOT_FOUND       0x80092004u
#define CRYPT_E_NO_KEY_PROPERTY 0x8009200Bu
#define CRYPT_E_ASN1_BADTAG     0x8009310Bu
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_MORE_DATA         234u
#define ERROR_NO_MORE_ITEMS     259u

#define CRYPT_VERIFYCONTEXT 0xF0000000u
#define CRYPT_FIRST 1u
#define AT_SIGNATURE 2u
#define PP_ENUMCONTAINERS 2u
#define PP_CONTAINER 6u
#define HP_ALGID 1u
#define HP_HASHVAL 2u
#define HP_HASHSIZE 4u
#define HP_INIT_VECTOR 1001u
#define CERT_KEY_IDENTIFIER_PROP_ID 20u

typedef struct { DWORD cbData; BYTE *pbData; } CRYPTOAPI_BLOB;
typedef struct { char *pszObjId; CRYPTOAPI_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
typedef struct { DWORD cbData; BYTE *pbData; DWORD cUnusedBits; } CRYPT_BIT_BLOB;
typedef struct { CRYPT_ALGORITHM_IDENTIFIER Algorithm; CRYPT_BIT_BLOB PublicKey; } CERT_PUBLIC_KEY_INFO;
/* CERT_CONTEXT and CRL_CONTEXT have this layout. */
typedef struct { DWORD dwEncodingType; BYTE *pbEncoded; DWORD cbEncoded; void *pInfo; void *hStore; } CONTEXT;
typedef struct { DWORD dwSize; void *hwndParent; DWORD dwFlags; WCHAR *szTitle; CONTEXT *pCertContext; } VIEWCERT;

typedef struct { DWORD type; char container[256]; EVP_PKEY *key; int verify; int next; } PROV;
typedef struct { PROV *prov; DWORD alg; EVP_MD_CTX *ctx; int used; int final; BYTE val[32]; } HASH;
typedef struct { EVP_PKEY *pkey; } KEY;
typedef struct { char path[1024]; } STORE;

static const char *prov_name(DWORD type) { return type == 423 ? "Avest CSP Bel Pro" : "EnigmaCSP"; }
static const char *prov_oid(DWORD type) { return type == 423 ? "1.2.112.0.2.0.34.101.45.2.1" : "1.2.16985.1.1.2.1"; }

static void narrow(const WCHAR *w, char *out, size_t size)
{
    size_t i = 0;
    for (; w && w[i] && i + 1 < size; i++) out[i] = (char)w[i];
    out[i] = 0;
}

/* Copies len bytes to pb after the length query (pb NULL) of the CryptoAPI two-call pattern. */
static BOOL give(const void *data, DWORD len, BYTE *pb, DWORD *pcb)
{
    if (pb && *pcb < len) { *pcb = len; FAIL(ERROR_MORE_DATA); }
    if (pb) memcpy(pb, data, len);
    *pcb = len;
    return 1;
}

static int container_path(DWORD type, const char *name, char *out, size_t size)
{
    const char *token = getenv("BRAVARIA_TOKEN");
    if (!token) return 0;
    snprintf(out, size, "%s/%u/%s%s", token, type, name, name[0] ? ".pem" : "");
    return 1;
}

/* index-th container of a provider type, in name order; 0 when there is none. */
static int container_name(DWORD type, int index, char *out, size_t size)
{
    char dir[1024];
    struct dirent **list;
    int n, i, found = 0, k = 0;
    if (!container_path(type, "", dir, sizeof dir) || (n = scandir(dir, &list, NULL, alphasort)) < 0) return 0;
    for (i = 0; i < n; i++) {
        size_t len = strlen(list[i]->d_name);
        if (!found && len > 4 && !strcmp(list[i]->d_name + len - 4, ".pem") && k++ == index) {
            snprintf(out, size, "%.*s", (int)(len - 4), list[i]->d_name);
            found = 1;
        }
        free(list[i]);
    }
    free(list);
    return found;
}

static EVP_PKEY *load_container(DWORD type, const char *name)
{
    char path[1024];
    FILE *f;
    EVP_PKEY *key;
    if (!container_path(type, name, path, sizeof path) || !(f = fopen(path, "r"))) return NULL;
    key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    return key;
}

/* ---- advapi32: providers ---- */

BOOL CryptAcquireContextW(PROV **phProv, const WCHAR *container, const WCHAR *provider, DWORD type, DWORD flags)
{
    char name[256], pname[256];
    PROV *p;
    if (type != 423 && type != 31) FAIL(NTE_BAD_PROV_TYPE);
    narrow(provider, pname, sizeof pname);
    if (provider && strcmp(pname, prov_name(type))) FAIL(NTE_KEYSET_NOT_DEF);
    p = calloc(1, sizeof *p);
    p->type = type;
    if (flags & CRYPT_VERIFYCONTEXT) {
        p->verify = 1;
    } else {
        narrow(container, name, sizeof name);
        if ((!container && !container_name(type, 0, name, sizeof name)) || !(p->key = load_container(type, name))) {
            free(p);
            FAIL(NTE_BAD_KEYSET);
        }
        strcpy(p->container, name);
    }
    *phProv = p;
    return 1;
}

BOOL CryptReleaseContext(PROV *p, DWORD flags)
{
    EVP_PKEY_free(p->key);
    free(p);
    return 1;
}

BOOL CryptGetProvParam(PROV *p, DWORD param, BYTE *pb, DWORD *pcb, DWORD flags)
{
    char name[256];
    if (param == PP_CONTAINER) {
        if (p->verify) FAIL(NTE_BAD_KEYSET);
        return give(p->container, strlen(p->container) + 1, pb, pcb);
    }
    if (param != PP_ENUMCONTAINERS) FAIL(NTE_BAD_TYPE);
    if (flags & CRYPT_FIRST) p->next = 0;
    if (!container_name(p->type, p->next, name, sizeof name)) FAIL(ERROR_NO_MORE_ITEMS);
    if (!give(name, strlen(name) + 1, pb, pcb)) return 0;
    if (pb) p->next++;
    return 1;
}

/* ---- advapi32: hashes ---- */

BOOL CryptCreateHash(PROV *p, DWORD alg, KEY *key, DWORD flags, HASH **phHash)
{
    const EVP_MD *md;
    HASH *h;
    if (p->type == 423 && alg == 32819) md = EVP_sha3_256();
    else if ((p->type == 423 && alg == 32808) || (p->type == 31 && alg == 32845)) md = EVP_sha256();
    else FAIL(NTE_BAD_ALGID);
    h = calloc(1, sizeof *h);
    h->prov = p;
    h->alg = alg;
    h->ctx = EVP_MD_CTX_new();
    EVP_DigestInit_ex(h->ctx, md, NULL);
    *phHash = h;
    return 1;
}

BOOL CryptDestroyHash(HASH *h)
{
    EVP_MD_CTX_free(h->ctx);
    free(h);
    return 1;
}

BOOL CryptHashData(HASH *h, const BYTE *pb, DWORD len, DWORD flags)
{
    if (h->final) FAIL(NTE_BAD_HASH_STATE);
    h->used = 1;
    return EVP_DigestUpdate(h->ctx, pb, len);
}

static void finish(HASH *h)
{
    unsigned int len = sizeof h->val;
    if (!h->final) EVP_DigestFinal_ex(h->ctx, h->val, &len);
    h->final = 1;
}

BOOL CryptGetHashParam(HASH *h, DWORD param, BYTE *pb, DWORD *pcb, DWORD flags)
{
    DWORD value = param == HP_ALGID ? h->alg : sizeof h->val;
    if (param == HP_ALGID || param == HP_HASHSIZE) return give(&value, sizeof value, pb, pcb);
    if (param != HP_HASHVAL) FAIL(NTE_BAD_TYPE);
    if (pb) finish(h);
    return give(h->val, sizeof h->val, pb, pcb);
}

BOOL CryptSetHashParam(HASH *h, DWORD param, const BYTE *pb, DWORD flags)
{
    if (param == HP_HASHVAL) {
        memcpy(h->val, pb, sizeof h->val);
        h->final = 1;
        return 1;
    }
    if (param != HP_INIT_VECTOR) FAIL(NTE_BAD_TYPE);
    if (h->used || h->final) FAIL(NTE_BAD_HASH_STATE);
    if (h->prov->type == 423) {
        /* Avest takes a CRYPTOAPI_BLOB, Enigma the 32 bytes themselves. */
        const CRYPTOAPI_BLOB *blob = (const CRYPTOAPI_BLOB *)pb;
        if (blob->cbData != 32) FAIL(NTE_BAD_LEN);
        pb = blob->pbData;
    }
    h->used = 1;
    return EVP_DigestUpdate(h->ctx, pb, 32);
}

BOOL CryptSignHashW(HASH *h, DWORD keySpec, const WCHAR *description, DWORD flags, BYTE *pb, DWORD *pcb)
{
    EVP_PKEY_CTX *ctx;
    size_t len;
    int ok;
    if (!h->prov->key || keySpec != AT_SIGNATURE) FAIL(NTE_NO_KEY);
    len = EVP_PKEY_get_size(h->prov->key);
    if (!pb) { *pcb = len; return 1; }
    if (*pcb < len) { *pcb = len; FAIL(ERROR_MORE_DATA); }
    finish(h);
    ctx = EVP_PKEY_CTX_new(h->prov->key, NULL);
    ok = EVP_PKEY_sign_init(ctx) > 0 && EVP_PKEY_sign(ctx, pb, &len, h->val, sizeof h->val) > 0;
    EVP_PKEY_CTX_free(ctx);
    if (!ok) FAIL(NTE_BAD_SIGNATURE);
    *pcb = len;
    return 1;
}

BOOL CryptVerifySignatureW(HASH *h, const BYTE *sig, DWORD len, KEY *key, const WCHAR *description, DWORD flags)
{
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(key->pkey, NULL);
    int ok;
    finish(h);
    ok = EVP_PKEY_verify_init(ctx) > 0 && EVP_PKEY_verify(ctx, sig, len, h->val, sizeof h->val) == 1;
    EVP_PKEY_CTX_free(ctx);
    if (!ok) FAIL(NTE_BAD_SIGNATURE);
    return 1;
}

/* ---- advapi32 and crypt32: keys ---- */

static KEY *new_key(EVP_PKEY *pkey)
{
    KEY *k = calloc(1, sizeof *k);
    k->pkey = pkey;
    return k;
}

BOOL CryptGetUserKey(PROV *p, DWORD keySpec, KEY **phKey)
{
    if (!p->key || keySpec != AT_SIGNATURE) FAIL(NTE_NO_KEY);
    EVP_PKEY_up_ref(p->key);
    *phKey = new_key(p->key);
    return 1;
}

BOOL CryptDestroyKey(KEY *k)
{
    EVP_PKEY_free(k->pkey);
    free(k);
    return 1;
}

/* EC public key from the curve OID (DER) and the point: the certificate's parameters and key bits. */
static EVP_PKEY *ec_public(const BYTE *params, long plen, const BYTE *point, int len)
{
    X509_PUBKEY *xp = X509_PUBKEY_new();
    ASN1_OBJECT *curve = d2i_ASN1_OBJECT(NULL, &params, plen);
    BYTE *bits = OPENSSL_memdup(point, len), *der = NULL;
    const BYTE *q;
    EVP_PKEY *key = NULL;
    int n;
    if (curve && bits && X509_PUBKEY_set0_param(xp, OBJ_nid2obj(NID_X9_62_id_ecPublicKey), V_ASN1_OBJECT, curve, bits, len)
        && (n = i2d_X509_PUBKEY(xp, &der)) > 0) {
        q = der;
        key = d2i_PUBKEY(NULL, &q, n);
    } else {
        ASN1_OBJECT_free(curve);
        OPENSSL_free(bits);
    }
    OPENSSL_free(der);
    X509_PUBKEY_free(xp);
    return key;
}

BOOL CryptImportPublicKeyInfo(PROV *p, DWORD encoding, const CERT_PUBLIC_KEY_INFO *info, KEY **phKey)
{
    EVP_PKEY *key;
    if (strcmp(info->Algorithm.pszObjId, prov_oid(p->type))) FAIL(NTE_BAD_ALGID);
    key = ec_public(info->Algorithm.Parameters.pbData, info->Algorithm.Parameters.cbData,
                    info->PublicKey.pbData, info->PublicKey.cbData);
    if (!key) FAIL(CRYPT_E_ASN1_BADTAG);
    *phKey = new_key(key);
    return 1;
}

/* The curve OID (DER) and the point of a container's key. */
static int ec_parts(EVP_PKEY *key, BYTE *params, int *plen, BYTE *point, int *len)
{
    X509_PUBKEY *xp = NULL;
    const BYTE *pk;
    X509_ALGOR *alg;
    const void *pval;
    int ptype;
    BYTE *q = params;
    if (!X509_PUBKEY_set(&xp, key) || !X509_PUBKEY_get0_param(NULL, &pk, len, &alg, xp)) return 0;
    memcpy(point, pk, *len);
    X509_ALGOR_get0(NULL, &ptype, &pval, alg);
    *plen = ptype == V_ASN1_OBJECT ? i2d_ASN1_OBJECT((ASN1_OBJECT *)pval, &q) : 0;
    X509_PUBKEY_free(xp);
    return 1;
}

BOOL CryptExportPublicKeyInfo(PROV *p, DWORD keySpec, DWORD encoding, CERT_PUBLIC_KEY_INFO *info, DWORD *pcb)
{
    BYTE params[64], point[256];
    int plen, len;
    const char *oid = prov_oid(p->type);
    DWORD need;
    BYTE *tail;
    if (!p->key || keySpec != AT_SIGNATURE) FAIL(NTE_NO_KEY);
    if (!ec_parts(p->key, params, &plen, point, &len)) FAIL(NTE_BAD_KEYSET);
    need = sizeof *info + strlen(oid) + 1 + plen + len;
    if (!info) { *pcb = need; return 1; }
    if (*pcb < need) { *pcb = need; FAIL(ERROR_MORE_DATA); }
    tail = (BYTE *)(info + 1);
    info->Algorithm.pszObjId = strcpy((char *)tail, oid);
    tail += strlen(oid) + 1;
    info->Algorithm.Parameters.cbData = plen;
    info->Algorithm.Parameters.pbData = memcpy(tail, params, plen);
    info->PublicKey.cbData = len;
    info->PublicKey.pbData = memcpy(tail + plen, point, len);
    info->PublicKey.cUnusedBits = 0;
    *pcb = need;
    return 1;
}

/* ---- crypt32: certificates ---- */

/* DER of the X509 behind X509Certificate2.Handle (Mono's BTLS object). */
static BYTE *mono_der(void *x509, int *len)
{
    static void *(*bio_new)(void);
    static int (*raw)(void *, void *, int), (*get)(void *, void **), (*bio_free)(void *);
    void *bio, *data;
    BYTE *der = NULL;
    if (!raw) {
        void *lib = dlopen("libmono-btls-shared.so", RTLD_LAZY);
        if (!lib) return NULL;
        bio_new = dlsym(lib, "mono_btls_bio_mem_new");
        get = dlsym(lib, "mono_btls_bio_mem_get_data");
        bio_free = dlsym(lib, "mono_btls_bio_free");
        raw = dlsym(lib, "mono_btls_x509_get_raw_data");
    }
    bio = bio_new();
    if (raw(x509, bio, 1 /* DER */) > 0 && (*len = get(bio, &data)) > 0) der = OPENSSL_memdup(data, *len);
    bio_free(bio);
    return der;
}

static X509 *decode_cert(const BYTE *der, int len)
{
    return d2i_X509(NULL, &der, len);
}

BOOL CertGetCertificateContextProperty(void *cert, DWORD prop, BYTE *pb, DWORD *pcb)
{
    BYTE id[SHA_DIGEST_LENGTH], *der;
    int len, ok;
    X509 *x;
    const ASN1_OCTET_STRING *ski;
    if (prop != CERT_KEY_IDENTIFIER_PROP_ID) FAIL(CRYPT_E_NOT_FOUND);
    if (!(der = mono_der(cert, &len)) || !(x = decode_cert(der, len))) { OPENSSL_free(der); FAIL(CRYPT_E_NOT_FOUND); }
    OPENSSL_free(der);
    if ((ski = X509_get0_subject_key_id(x)) != NULL) {
        ok = give(ASN1_STRING_get0_data(ski), ASN1_STRING_length(ski), pb, pcb);
    } else {
        const ASN1_BIT_STRING *bits = X509_get0_pubkey_bitstr(x);
        SHA1(bits->data, bits->length, id);
        ok = give(id, sizeof id, pb, pcb);
    }
    X509_free(x);
    return ok;
}

static CONTEXT *new_context(DWORD encoding, BYTE *der, int len)
{
    CONTEXT *c = calloc(1, sizeof *c);
    c->dwEncodingType = encoding;
    c->pbEncoded = der;
    c->cbEncoded = len;
    return c;
}

static BOOL free_context(CONTEXT *c)
{
    if (c) OPENSSL_free(c->pbEncoded);
    free(c);
    return 1;
}

CONTEXT *CertDuplicateCertificateContext(void *cert)
{
    int len;
    BYTE *der = mono_der(cert, &len);
    if (!der) { errno = (int)CRYPT_E_NOT_FOUND; return NULL; }
    return new_context(1, der, len);
}

BOOL CertFreeCertificateContext(CONTEXT *c) { return free_context(c); }

/* Opens the container, among those of the certificate's provider, whose public key is the certificate's. */
BOOL CryptAcquireCertificatePrivateKey(CONTEXT *c, DWORD flags, void *reserved, PROV **phProv, DWORD *keySpec, BOOL *callerFree)
{
    X509 *x = decode_cert(c->pbEncoded, c->cbEncoded);
    const ASN1_BIT_STRING *bits;
    char oid[64], name[256];
    BYTE params[64], point[256];
    DWORD type = 0, types[] = { 423, 31 };
    int i, k, plen, len, found = 0;
    EVP_PKEY *key;
    ASN1_OBJECT *alg;
    if (!x) FAIL(CRYPT_E_ASN1_BADTAG);
    bits = X509_get0_pubkey_bitstr(x);
    X509_PUBKEY_get0_param(&alg, NULL, NULL, NULL, X509_get_X509_PUBKEY(x));
    OBJ_obj2txt(oid, sizeof oid, alg, 1);
    for (i = 0; i < 2; i++) if (!strcmp(oid, prov_oid(types[i]))) type = types[i];
    for (k = 0; type && !found && container_name(type, k, name, sizeof name); k++) {
        if ((key = load_container(type, name)) != NULL) {
            found = ec_parts(key, params, &plen, point, &len) && len == bits->length && !memcmp(point, bits->data, len);
            if (!found) EVP_PKEY_free(key);
        }
    }
    X509_free(x);
    if (!found) FAIL(CRYPT_E_NO_KEY_PROPERTY);
    *phProv = calloc(1, sizeof **phProv);
    (*phProv)->type = type;
    (*phProv)->key = key;
    strcpy((*phProv)->container, name);
    *keySpec = AT_SIGNATURE;
    *callerFree = 1;
    return 1;
}

/* ---- crypt32: the current user's system stores and CRLs ---- */

STORE *CertOpenStore(void *provider, DWORD encoding, void *hProv, DWORD flags, const WCHAR *name)
{
    char n[64];
    const char *xdg = getenv("XDG_CONFIG_HOME");
    STORE *s = calloc(1, sizeof *s);
    narrow(name, n, sizeof n);
    snprintf(s->path, sizeof s->path, "%s%s/.mono/certs/%s", xdg ? xdg : getenv("HOME"), xdg ? "" : "/.config",
             strcmp(n, "Root") ? n : "Trust");
    return s;
}

BOOL CertCloseStore(STORE *s, DWORD flags)
{
    free(s);
    return 1;
}

BOOL CertControlStore(STORE *s, DWORD flags, DWORD ctrl, void *para) { return 1; }

CONTEXT *CertCreateCRLContext(DWORD encoding, const BYTE *pb, DWORD cb)
{
    const BYTE *q = pb;
    X509_CRL *crl = d2i_X509_CRL(NULL, &q, cb);
    if (!crl) { errno = (int)CRYPT_E_ASN1_BADTAG; return NULL; }
    X509_CRL_free(crl);
    return new_context(encoding, OPENSSL_memdup(pb, cb), cb);
}

BOOL CertFreeCRLContext(CONTEXT *c) { return free_context(c); }

/* Writes the CRL as <store>/<SHA-1 of the issuer name>.crl, so a newer CRL of the same CA replaces the older. */
BOOL CertAddCRLContextToStore(STORE *s, CONTEXT *c, DWORD disposition, void **added)
{
    const BYTE *q = c->pbEncoded;
    X509_CRL *crl = d2i_X509_CRL(NULL, &q, c->cbEncoded);
    BYTE id[SHA_DIGEST_LENGTH], *name = NULL;
    char path[1200], *end;
    int i, len = i2d_X509_NAME(X509_CRL_get_issuer(crl), &name);
    FILE *f;
    SHA1(name, len, id);
    OPENSSL_free(name);
    X509_CRL_free(crl);
    mkdir(s->path, 0700);
    end = path + snprintf(path, 1024, "%s/", s->path);
    for (i = 0; i < SHA_DIGEST_LENGTH; i++) end += sprintf(end, "%02X", id[i]);
    strcpy(end, ".crl");
    if (!(f = fopen(path, "wb"))) FAIL(ERROR_INVALID_PARAMETER);
    fwrite(c->pbEncoded, 1, c->cbEncoded, f);
    fclose(f);
    return 1;
}

/* ---- cryptui: the certificate dialog prints the certificate ---- */

static void print_time(const char *label, const ASN1_TIME *t)
{
    BIO *out = BIO_new_fp(stdout, BIO_NOCLOSE);
    BIO_printf(out, "%s", label);
    ASN1_TIME_print(out, t);
    BIO_printf(out, "\n");
    BIO_free(out);
}

BOOL CryptUIDlgViewCertificateW(const VIEWCERT *view, BOOL *changed)
{
    X509 *x = decode_cert(view->pCertContext->pbEncoded, view->pCertContext->cbEncoded);
    char *subject, *issuer, *serial;
    BIGNUM *bn;
    if (!x) FAIL(CRYPT_E_ASN1_BADTAG);
    subject = X509_NAME_oneline(X509_get_subject_name(x), NULL, 0);
    issuer = X509_NAME_oneline(X509_get_issuer_name(x), NULL, 0);
    bn = ASN1_INTEGER_to_BN(X509_get0_serialNumber(x), NULL);
    serial = BN_bn2hex(bn);
    printf("Certificate\nSubject: %s\nIssuer: %s\nSerial number: %s\n", subject, issuer, serial);
    fflush(stdout);
    print_time("Not before: ", X509_get0_notBefore(x));
    print_time("Not after: ", X509_get0_notAfter(x));
    fflush(stdout);
    OPENSSL_free(subject);
    OPENSSL_free(issuer);
    OPENSSL_free(serial);
    BN_free(bn);
    X509_free(x);
    return 1;
}

/* ---- kernel32 ---- */

void *LocalAlloc(DWORD flags, size_t size)
{
    return flags & 0x40 ? calloc(1, size ? size : 1) : malloc(size ? size : 1);
}

void *LocalFree(void *p)
{
    free(p);
    return NULL;
}
