/*
 * STAND-IN token maker for the CryptoAPI stand-in (capistub.c): tests and the example only.
 * mktoken makes, anew:
 *   $BRAVARIA_TOKEN/423/avest.pem, $BRAVARIA_TOKEN/31/bypicard::EN0001.pem   key containers
 *   <stores>/Trust/test-ca.cer and its CRL <SHA-1 of issuer name>.crl    the trusted test CA
 *   <stores>/MY/avest.cer (SERIALNUMBER=AV0001), <stores>/MY/enigma.cer (SERIALNUMBER=EN0001)
 *   <stores>/CA/untrusted-ca.cer                                           a CA that is not trusted
 *   $BRAVARIA_TOKEN/certs/expired.cer, untrusted.cer, revoked.cer          Avest key, for the checks
 *   $BRAVARIA_TOKEN/crl/revoking.crl                                       the test CA's CRL that also
 *                                                                          revokes MY/avest.cer
 * <stores> is where Mono keeps the current user's stores: $XDG_CONFIG_HOME (or ~/.config)/.mono/certs; there
 * new X509Store() (X509Utils.FindCertificate) opens "MY".
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/sha.h>
#include <openssl/x509.h>
#include <openssl/x509v3.h>

#define AVEST_OID "1.2.112.0.2.0.34.101.45.2.1"
#define ENIGMA_OID "1.2.16985.1.1.2.1"
#define DAY (24L * 3600)

static char token[1024], stores[1024];

static void write_der(const char *dir, const char *sub, const char *name, X509 *x, X509_CRL *crl)
{
    char path[2300];
    FILE *f;
    snprintf(path, sizeof path, "%s/%s", dir, sub);
    mkdir(path, 0700);
    snprintf(path, sizeof path, "%s/%s/%s", dir, sub, name);
    if (!(f = fopen(path, "wb"))) { perror(path); exit(1); }
    if (x) i2d_X509_fp(f, x); else i2d_X509_CRL_fp(f, crl);
    fclose(f);
}

static EVP_PKEY *container(const char *type, const char *name)
{
    char path[2300];
    EVP_PKEY *key = EVP_EC_gen("P-256");
    FILE *f;
    snprintf(path, sizeof path, "%s/%s", token, type);
    mkdir(path, 0700);
    snprintf(path, sizeof path, "%s/%s/%s.pem", token, type, name);
    if (!(f = fopen(path, "w"))) { perror(path); exit(1); }
    PEM_write_PrivateKey(f, key, NULL, NULL, 0, NULL, NULL);
    fclose(f);
    return key;
}

static void add_ext(X509 *x, int nid, const char *value)
{
    X509_EXTENSION *ext = X509V3_EXT_conf_nid(NULL, NULL, nid, value);
    X509_add_ext(x, ext, -1);
    X509_EXTENSION_free(ext);
}

static ASN1_OCTET_STRING *key_id(X509 *x)
{
    const ASN1_BIT_STRING *bits = X509_get0_pubkey_bitstr(x);
    unsigned char id[SHA_DIGEST_LENGTH];
    ASN1_OCTET_STRING *os = ASN1_OCTET_STRING_new();
    SHA1(bits->data, bits->length, id);
    ASN1_OCTET_STRING_set(os, id, sizeof id);
    return os;
}

static void add_aki(X509 *x, X509_CRL *crl, X509 *issuer)
{
    AUTHORITY_KEYID *aki = AUTHORITY_KEYID_new();
    aki->keyid = key_id(issuer);
    if (x) X509_add1_ext_i2d(x, NID_authority_key_identifier, aki, 0, 0);
    else X509_CRL_add1_ext_i2d(crl, NID_authority_key_identifier, aki, 0, 0);
    AUTHORITY_KEYID_free(aki);
}

/*
 * A certificate for key. With oid, the key is written as the provider's: the provider's OID, the
 * curve OID as parameters and the EC point as key bits. Without an issuer it is a self-signed CA.
 */
static X509 *certificate(EVP_PKEY *key, const char *oid, const char *cn, const char *serialNumber, long serial,
                         long from, long to, X509 *issuer, EVP_PKEY *issuerKey)
{
    X509 *x = X509_new();
    X509_NAME *name = X509_NAME_new();
    X509_ALGOR *alg;
    ASN1_OCTET_STRING *ski;
    X509_set_version(x, 2);
    ASN1_INTEGER_set(X509_get_serialNumber(x), serial);
    X509_NAME_add_entry_by_txt(name, "C", MBSTRING_ASC, (const unsigned char *)"BY", -1, -1, 0);
    X509_NAME_add_entry_by_txt(name, "CN", MBSTRING_UTF8, (const unsigned char *)cn, -1, -1, 0);
    if (serialNumber)
        X509_NAME_add_entry_by_txt(name, "serialNumber", MBSTRING_ASC, (const unsigned char *)serialNumber, -1, -1, 0);
    X509_set_subject_name(x, name);
    X509_set_issuer_name(x, issuer ? X509_get_subject_name(issuer) : name);
    X509_gmtime_adj(X509_getm_notBefore(x), from * DAY);
    X509_gmtime_adj(X509_getm_notAfter(x), to * DAY);
    X509_set_pubkey(x, key);
    if (oid) {
        X509_PUBKEY_get0_param(NULL, NULL, NULL, &alg, X509_get_X509_PUBKEY(x));
        X509_ALGOR_set0(alg, OBJ_txt2obj(oid, 1), V_ASN1_OBJECT, OBJ_dup(OBJ_nid2obj(NID_X9_62_prime256v1)));
    }
    ski = key_id(x);
    X509_add1_ext_i2d(x, NID_subject_key_identifier, ski, 0, 0);
    ASN1_OCTET_STRING_free(ski);
    if (issuer) {
        add_aki(x, NULL, issuer);
        add_ext(x, NID_key_usage, "critical,digitalSignature,nonRepudiation");
    } else {
        add_ext(x, NID_basic_constraints, "critical,CA:TRUE");
        add_ext(x, NID_key_usage, "critical,keyCertSign,cRLSign");
    }
    X509_sign(x, issuer ? issuerKey : key, EVP_sha256());
    X509_NAME_free(name);
    return x;
}

static X509_CRL *crl_of(X509 *ca, EVP_PKEY *caKey, X509 **revoked, int count)
{
    X509_CRL *crl = X509_CRL_new();
    ASN1_TIME *t = ASN1_TIME_new();
    int i;
    X509_CRL_set_version(crl, 1);
    X509_CRL_set_issuer_name(crl, X509_get_subject_name(ca));
    X509_gmtime_adj(t, -3600);
    X509_CRL_set1_lastUpdate(crl, t);
    X509_gmtime_adj(t, 30 * DAY);
    X509_CRL_set1_nextUpdate(crl, t);
    for (i = 0; i < count; i++) {
        X509_REVOKED *r = X509_REVOKED_new();
        X509_gmtime_adj(t, -3600);
        X509_REVOKED_set_serialNumber(r, X509_get_serialNumber(revoked[i]));
        X509_REVOKED_set_revocationDate(r, t);
        X509_CRL_add0_revoked(crl, r);
    }
    add_aki(NULL, crl, ca);
    X509_CRL_sort(crl);
    X509_CRL_sign(crl, caKey, EVP_sha256());
    ASN1_TIME_free(t);
    return crl;
}

/* The stand-in's name for a CA's CRL in a store (CertAddCRLContextToStore). */
static void crl_name(X509 *ca, char *out)
{
    unsigned char id[SHA_DIGEST_LENGTH], *der = NULL;
    int i, len = i2d_X509_NAME(X509_get_subject_name(ca), &der);
    SHA1(der, len, id);
    OPENSSL_free(der);
    for (i = 0; i < SHA_DIGEST_LENGTH; i++) out += sprintf(out, "%02X", id[i]);
    strcpy(out, ".crl");
}

int main(void)
{
    const char *t = getenv("BRAVARIA_TOKEN"), *xdg = getenv("XDG_CONFIG_HOME");
    EVP_PKEY *caKey = EVP_RSA_gen(2048), *otherKey = EVP_RSA_gen(2048), *avest, *enigma;
    X509 *ca, *other, *revoked[2];
    char path[4400], name[64];
    if (!t) { fprintf(stderr, "mktoken: BRAVARIA_TOKEN is not set\n"); return 1; }
    snprintf(token, sizeof token, "%s", t);
    if (xdg) snprintf(stores, sizeof stores, "%s/.mono", xdg);
    else snprintf(stores, sizeof stores, "%s/.config/.mono", getenv("HOME"));
    snprintf(path, sizeof path, "mkdir -p '%s/certs' '%s' && cd '%s' && rm -rf 423 31 certs crl && cd '%s/certs' && rm -rf MY Trust CA",
             stores, token, token, stores);
    if (system(path)) return 1;
    strcat(stores, "/certs");

    avest = container("423", "avest");
    enigma = container("31", "bypicard::EN0001");

    ca = certificate(caKey, NULL, "BravaRia Test CA", NULL, 1, -1, 3650, NULL, NULL);
    other = certificate(otherKey, NULL, "BravaRia Untrusted CA", NULL, 1, -1, 3650, NULL, NULL);
    write_der(stores, "Trust", "test-ca.cer", ca, NULL);
    write_der(stores, "CA", "untrusted-ca.cer", other, NULL);

    revoked[0] = certificate(avest, AVEST_OID, "Avest Revoked User", "AV0003", 5, -1, 365, ca, caKey);
    revoked[1] = certificate(avest, AVEST_OID, "Avest Test User", "AV0001", 2, -1, 365, ca, caKey);
    write_der(stores, "MY", "avest.cer", revoked[1], NULL);
    write_der(stores, "MY", "enigma.cer",
              certificate(enigma, ENIGMA_OID, "Enigma Test User", "EN0001", 3, -1, 365, ca, caKey), NULL);
    write_der(token, "certs", "expired.cer",
              certificate(avest, AVEST_OID, "Avest Expired User", "AV0002", 4, -730, -365, ca, caKey), NULL);
    write_der(token, "certs", "revoked.cer", revoked[0], NULL);
    write_der(token, "certs", "untrusted.cer",
              certificate(avest, AVEST_OID, "Avest Untrusted User", "AV0004", 6, -1, 365, other, otherKey), NULL);

    crl_name(ca, name);
    write_der(stores, "Trust", name, NULL, crl_of(ca, caKey, revoked, 1));
    write_der(token, "crl", "revoking.crl", NULL, crl_of(ca, caKey, revoked, 2));
    return 0;
}
