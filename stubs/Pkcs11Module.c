/*
 * Stand-in for the HSM's PKCS#11 module (the vendor's native cs_pkcs11_R2_32bit.dll, a device's library).
 * It loads Debian's SoftHSM2 and hands every call on to it. Only where SoftHSM2 2.6.1 refuses what the SentriX
 * code asks does it complete the call, with SoftHSM2's own primitives and OpenSSL's libcrypto:
 *   C_GetAttributeValue  CKA_VALUE of an EC public key: the point of CKA_EC_POINT without its OCTET STRING header
 *   C_SignInit, C_Sign   CKM_ECDSA_SHA1..SHA512: the data hashed here, the digest signed with CKM_ECDSA (r||s)
 *   C_DeriveKey          CKM_ECDH1_DERIVE with CKD_SHA*_KDF: Z from CKD_NULL, then the ANSI X9.63 KDF
 *   C_UnwrapKey          CKM_RSA_PKCS_OAEP with SHA-2: raw RSA (CKM_RSA_X_509), then OAEP decoding here;
 *                        CKM_AES_KEY_WRAP_PAD in its older meaning, RFC 3394 over PKCS#7-padded PKCS#8
 * The build compiles it and embeds it as the HSM class's resource.
 */
#define CRYPTOKI_COMPAT
#define OPENSSL_SUPPRESS_DEPRECATED   /* RSA_padding_check_PKCS1_OAEP_mgf1 */
#include <p11-kit/pkcs11.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/core_names.h>
#include <openssl/evp.h>
#include <openssl/objects.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>

#define SOFTHSM2_MODULE "/usr/lib/softhsm/libsofthsm2.so"
#define MAX_SIGNINGS 64

static CK_FUNCTION_LIST_PTR softhsm;
static CK_FUNCTION_LIST module;

/* The open ECDSA-with-hash signing operations: the session and its hash. */
static struct { CK_SESSION_HANDLE session; const EVP_MD *digest; } signings[MAX_SIGNINGS];
static pthread_mutex_t signingsLock = PTHREAD_MUTEX_INITIALIZER;

static const EVP_MD *EcdsaDigest(CK_MECHANISM_TYPE mechanism)
{
    switch (mechanism)
    {
        case CKM_ECDSA_SHA1:   return EVP_sha1();
        case CKM_ECDSA_SHA224: return EVP_sha224();
        case CKM_ECDSA_SHA256: return EVP_sha256();
        case CKM_ECDSA_SHA384: return EVP_sha384();
        case CKM_ECDSA_SHA512: return EVP_sha512();
        default:               return NULL;
    }
}

static const EVP_MD *KdfDigest(CK_ULONG kdf)
{
    switch (kdf)
    {
        case CKD_SHA1_KDF:   return EVP_sha1();
        case CKD_SHA224_KDF: return EVP_sha224();
        case CKD_SHA256_KDF: return EVP_sha256();
        case CKD_SHA384_KDF: return EVP_sha384();
        case CKD_SHA512_KDF: return EVP_sha512();
        default:             return NULL;
    }
}

static const EVP_MD *OaepDigest(CK_ULONG hashOrMgf)
{
    switch (hashOrMgf)
    {
        case CKM_SHA224: case CKG_MGF1_SHA224: return EVP_sha224();
        case CKM_SHA256: case CKG_MGF1_SHA256: return EVP_sha256();
        case CKM_SHA384: case CKG_MGF1_SHA384: return EVP_sha384();
        case CKM_SHA512: case CKG_MGF1_SHA512: return EVP_sha512();
        default:                               return NULL;
    }
}

/* Reads one attribute of an object into a new buffer, which the caller frees. */
static CK_RV ReadAttribute(CK_SESSION_HANDLE session, CK_OBJECT_HANDLE object, CK_ATTRIBUTE_TYPE type, unsigned char **value, CK_ULONG *length)
{
    CK_ATTRIBUTE attribute = { type, NULL, 0 };
    CK_RV rv = softhsm->C_GetAttributeValue(session, object, &attribute, 1);
    if (rv != CKR_OK)
        return rv;
    attribute.pValue = *value = malloc(attribute.ulValueLen + 1);
    rv = softhsm->C_GetAttributeValue(session, object, &attribute, 1);
    *length = attribute.ulValueLen;
    if (rv != CKR_OK)
        free(*value);
    return rv;
}

/* Creates a key from the caller's template, less CKA_VALUE_LEN, with the given attributes added. */
static CK_RV CreateKey(CK_SESSION_HANDLE session, CK_ATTRIBUTE_PTR template, CK_ULONG count, CK_ATTRIBUTE *added, CK_ULONG addedCount, CK_OBJECT_HANDLE_PTR key)
{
    CK_ATTRIBUTE all[count + addedCount];
    CK_ULONG n = 0;
    for (CK_ULONG i = 0; i < count; i++)
        if (template[i].type != CKA_VALUE_LEN)
            all[n++] = template[i];
    memcpy(all + n, added, addedCount * sizeof *added);
    return softhsm->C_CreateObject(session, all, n + addedCount, key);
}

/* A temporary session secret that can be read: SoftHSM2's result before this module completes it. */
static CK_OBJECT_CLASS secretClass = CKO_SECRET_KEY;
static CK_KEY_TYPE genericSecretType = CKK_GENERIC_SECRET;
static CK_BBOOL no = CK_FALSE, yes = CK_TRUE;
static CK_ATTRIBUTE temporarySecret[] = { { CKA_CLASS, &secretClass, sizeof secretClass }, { CKA_KEY_TYPE, &genericSecretType, sizeof genericSecretType },
    { CKA_TOKEN, &no, sizeof no }, { CKA_SENSITIVE, &no, sizeof no }, { CKA_EXTRACTABLE, &yes, sizeof yes } };
#define TEMPORARY_SECRET_COUNT (sizeof temporarySecret / sizeof *temporarySecret)

/* Reads a temporary secret's value and destroys the secret. */
static CK_RV TakeSecret(CK_SESSION_HANDLE session, CK_OBJECT_HANDLE secret, unsigned char **value, CK_ULONG *length)
{
    CK_RV rv = ReadAttribute(session, secret, CKA_VALUE, value, length);
    softhsm->C_DestroyObject(session, secret);
    return rv;
}

static CK_RV GetAttributeValue(CK_SESSION_HANDLE session, CK_OBJECT_HANDLE object, CK_ATTRIBUTE_PTR template, CK_ULONG count)
{
    CK_ULONG asked[count];
    for (CK_ULONG i = 0; i < count; i++)
        asked[i] = template[i].ulValueLen;
    CK_RV rv = softhsm->C_GetAttributeValue(session, object, template, count);
    if (rv != CKR_ATTRIBUTE_TYPE_INVALID)
        return rv;

    CK_OBJECT_CLASS objectClass = 0;
    CK_KEY_TYPE keyType = 0;
    CK_ATTRIBUTE kind[] = { { CKA_CLASS, &objectClass, sizeof objectClass }, { CKA_KEY_TYPE, &keyType, sizeof keyType } };
    if (softhsm->C_GetAttributeValue(session, object, kind, 2) != CKR_OK || objectClass != CKO_PUBLIC_KEY || keyType != CKK_EC)
        return rv;

    rv = CKR_OK;
    for (CK_ULONG i = 0; i < count; i++)
    {
        if (template[i].type != CKA_VALUE || template[i].ulValueLen != CK_UNAVAILABLE_INFORMATION)
        {
            if (template[i].ulValueLen == CK_UNAVAILABLE_INFORMATION)
                rv = CKR_ATTRIBUTE_TYPE_INVALID;
            continue;
        }
        unsigned char *point;
        CK_ULONG length;
        CK_RV read = ReadAttribute(session, object, CKA_EC_POINT, &point, &length);
        if (read != CKR_OK)
            return read;
        /* The DER OCTET STRING header: the tag, then a short length or the count of length bytes. */
        CK_ULONG header = length > 1 && point[0] == 0x04 ? 2 + (point[1] & 0x80 ? point[1] & 0x7F : 0) : 0;
        template[i].ulValueLen = length - header;
        if (template[i].pValue != NULL && asked[i] < length - header)
        {
            template[i].ulValueLen = CK_UNAVAILABLE_INFORMATION;
            rv = CKR_BUFFER_TOO_SMALL;
        }
        else if (template[i].pValue != NULL)
            memcpy(template[i].pValue, point + header, length - header);
        free(point);
    }
    return rv;
}

static void EndSigning(CK_SESSION_HANDLE session)
{
    pthread_mutex_lock(&signingsLock);
    for (int i = 0; i < MAX_SIGNINGS; i++)
        if (signings[i].session == session)
            signings[i].digest = NULL;
    pthread_mutex_unlock(&signingsLock);
}

static const EVP_MD *FindSigning(CK_SESSION_HANDLE session)
{
    const EVP_MD *digest = NULL;
    pthread_mutex_lock(&signingsLock);
    for (int i = 0; i < MAX_SIGNINGS && digest == NULL; i++)
        if (signings[i].digest != NULL && signings[i].session == session)
            digest = signings[i].digest;
    pthread_mutex_unlock(&signingsLock);
    return digest;
}

static CK_RV SignInit(CK_SESSION_HANDLE session, CK_MECHANISM_PTR mechanism, CK_OBJECT_HANDLE key)
{
    EndSigning(session);
    const EVP_MD *digest = mechanism != NULL ? EcdsaDigest(mechanism->mechanism) : NULL;
    if (digest == NULL)
        return softhsm->C_SignInit(session, mechanism, key);

    CK_MECHANISM ecdsa = { CKM_ECDSA, NULL, 0 };
    CK_RV rv = softhsm->C_SignInit(session, &ecdsa, key);
    if (rv != CKR_OK)
        return rv;
    pthread_mutex_lock(&signingsLock);
    int i = 0;
    while (i < MAX_SIGNINGS && signings[i].digest != NULL)
        i++;
    if (i < MAX_SIGNINGS)
        signings[i].session = session, signings[i].digest = digest;
    pthread_mutex_unlock(&signingsLock);
    return i < MAX_SIGNINGS ? CKR_OK : CKR_DEVICE_MEMORY;
}

/* An ECDSA-with-hash operation signs the data's digest with CKM_ECDSA; a length query keeps the operation. */
static CK_RV Sign(CK_SESSION_HANDLE session, CK_BYTE_PTR data, CK_ULONG dataLength, CK_BYTE_PTR signature, CK_ULONG_PTR signatureLength)
{
    const EVP_MD *digestType = FindSigning(session);
    if (digestType == NULL)
        return softhsm->C_Sign(session, data, dataLength, signature, signatureLength);
    unsigned char digest[EVP_MAX_MD_SIZE];
    unsigned int digestLength;
    EVP_Digest(data, dataLength, digest, &digestLength, digestType, NULL);
    CK_RV rv = softhsm->C_Sign(session, digest, digestLength, signature, signatureLength);
    if (rv != CKR_BUFFER_TOO_SMALL && !(rv == CKR_OK && signature == NULL))
        EndSigning(session);
    return rv;
}

static CK_RV DeriveKey(CK_SESSION_HANDLE session, CK_MECHANISM_PTR mechanism, CK_OBJECT_HANDLE baseKey, CK_ATTRIBUTE_PTR template, CK_ULONG count, CK_OBJECT_HANDLE_PTR key)
{
    CK_ECDH1_DERIVE_PARAMS *params = mechanism != NULL && mechanism->mechanism == CKM_ECDH1_DERIVE ? mechanism->pParameter : NULL;
    const EVP_MD *digest = params != NULL ? KdfDigest(params->kdf) : NULL;
    if (digest == NULL)
        return softhsm->C_DeriveKey(session, mechanism, baseKey, template, count, key);

    CK_ULONG keyLength = 0;
    for (CK_ULONG i = 0; i < count; i++)
        if (template[i].type == CKA_VALUE_LEN)
            keyLength = *(CK_ULONG *)template[i].pValue;
    if (keyLength == 0)
        return CKR_TEMPLATE_INCOMPLETE;

    CK_ECDH1_DERIVE_PARAMS plain = { CKD_NULL, 0, NULL, params->ulPublicDataLen, params->pPublicData };
    CK_MECHANISM ecdh = { CKM_ECDH1_DERIVE, &plain, sizeof plain };
    CK_OBJECT_HANDLE secret;
    CK_RV rv = softhsm->C_DeriveKey(session, &ecdh, baseKey, temporarySecret, TEMPORARY_SECRET_COUNT, &secret);
    unsigned char *z;
    CK_ULONG zLength;
    if (rv != CKR_OK || (rv = TakeSecret(session, secret, &z, &zLength)) != CKR_OK)
        return rv;

    /* ANSI X9.63: Hash(Z || counter || SharedInfo), the counter 32-bit big-endian from 1, to the key length. */
    unsigned char value[keyLength + EVP_MAX_MD_SIZE];
    CK_ULONG done = 0;
    for (unsigned int counter = 1; done < keyLength; counter++)
    {
        unsigned char counterBytes[4] = { counter >> 24, counter >> 16, counter >> 8, counter };
        unsigned int length;
        EVP_MD_CTX *hash = EVP_MD_CTX_new();
        EVP_DigestInit_ex(hash, digest, NULL);
        EVP_DigestUpdate(hash, z, zLength);
        EVP_DigestUpdate(hash, counterBytes, 4);
        EVP_DigestUpdate(hash, params->pSharedData, params->ulSharedDataLen);
        EVP_DigestFinal_ex(hash, value + done, &length);
        EVP_MD_CTX_free(hash);
        done += length;
    }
    free(z);
    CK_ATTRIBUTE valueAttribute = { CKA_VALUE, value, keyLength };
    rv = CreateKey(session, template, count, &valueAttribute, 1, key);
    OPENSSL_cleanse(value, sizeof value);
    return rv;
}

/* RSA-OAEP with a SHA-2 hash: the raw RSA decryption in SoftHSM2, the OAEP decoding here. */
static CK_RV UnwrapOaep(CK_SESSION_HANDLE session, CK_RSA_PKCS_OAEP_PARAMS *params, CK_OBJECT_HANDLE unwrappingKey, CK_BYTE_PTR wrapped, CK_ULONG wrappedLength,
                        CK_ATTRIBUTE_PTR template, CK_ULONG count, CK_OBJECT_HANDLE_PTR key)
{
    CK_MECHANISM raw = { CKM_RSA_X_509, NULL, 0 };
    unsigned char encoded[wrappedLength], value[wrappedLength];
    CK_ULONG encodedLength = wrappedLength;
    CK_RV rv = softhsm->C_DecryptInit(session, &raw, unwrappingKey);
    if (rv != CKR_OK || (rv = softhsm->C_Decrypt(session, wrapped, wrappedLength, encoded, &encodedLength)) != CKR_OK)
        return rv;
    int length = RSA_padding_check_PKCS1_OAEP_mgf1(value, (int)wrappedLength, encoded, (int)encodedLength, (int)wrappedLength,
        params->source == CKZ_DATA_SPECIFIED ? params->pSourceData : NULL, params->source == CKZ_DATA_SPECIFIED ? (int)params->ulSourceDataLen : 0,
        OaepDigest(params->hashAlg), OaepDigest(params->mgf));
    if (length < 0)
        return CKR_WRAPPED_KEY_INVALID;
    CK_ATTRIBUTE valueAttribute = { CKA_VALUE, value, (CK_ULONG)length };
    rv = CreateKey(session, template, count, &valueAttribute, 1, key);
    OPENSSL_cleanse(value, sizeof value);
    return rv;
}

/* Adds a big number of a key, unsigned big-endian (padded to a length where one is given), to a key template. */
static void AddNumber(CK_ATTRIBUTE *attributes, CK_ULONG *count, CK_ATTRIBUTE_TYPE type, EVP_PKEY *privateKey, const char *name, int padTo)
{
    BIGNUM *number = NULL;
    if (!EVP_PKEY_get_bn_param(privateKey, name, &number))
        return;
    int length = padTo > 0 ? padTo : BN_num_bytes(number);
    unsigned char *bytes = OPENSSL_malloc(length + 1);
    BN_bn2binpad(number, bytes, length);
    BN_clear_free(number);
    attributes[(*count)++] = (CK_ATTRIBUTE) { type, bytes, (CK_ULONG)length };
}

/* AES key wrap (RFC 3394) in SoftHSM2 into a temporary secret, then the PKCS#7 padding stripped and the PKCS#8 key made. */
static CK_RV UnwrapPaddedPkcs8(CK_SESSION_HANDLE session, CK_OBJECT_HANDLE unwrappingKey, CK_BYTE_PTR wrapped, CK_ULONG wrappedLength,
                               CK_ATTRIBUTE_PTR template, CK_ULONG count, CK_OBJECT_HANDLE_PTR key)
{
    CK_MECHANISM keyWrap = { CKM_AES_KEY_WRAP, NULL, 0 };
    CK_OBJECT_HANDLE secret;
    CK_RV rv = softhsm->C_UnwrapKey(session, &keyWrap, unwrappingKey, wrapped, wrappedLength, temporarySecret, TEMPORARY_SECRET_COUNT, &secret);
    unsigned char *padded;
    CK_ULONG paddedLength;
    if (rv != CKR_OK || (rv = TakeSecret(session, secret, &padded, &paddedLength)) != CKR_OK)
        return rv;

    CK_ULONG pad = paddedLength > 0 ? padded[paddedLength - 1] : 0;
    const unsigned char *der = padded;
    PKCS8_PRIV_KEY_INFO *pkcs8 = pad > 0 && pad <= 16 && pad <= paddedLength ? d2i_PKCS8_PRIV_KEY_INFO(NULL, &der, (long)(paddedLength - pad)) : NULL;
    EVP_PKEY *privateKey = pkcs8 != NULL ? EVP_PKCS82PKEY(pkcs8) : NULL;
    PKCS8_PRIV_KEY_INFO_free(pkcs8);
    OPENSSL_cleanse(padded, paddedLength);
    free(padded);
    if (privateKey == NULL)
        return CKR_WRAPPED_KEY_INVALID;

    CK_ATTRIBUTE parts[8];
    CK_ULONG partCount = 0;
    if (EVP_PKEY_get_base_id(privateKey) == EVP_PKEY_EC)
    {
        char curve[80];
        unsigned char *curveOid = NULL;
        if (EVP_PKEY_get_utf8_string_param(privateKey, OSSL_PKEY_PARAM_GROUP_NAME, curve, sizeof curve, NULL))
        {
            int length = i2d_ASN1_OBJECT(OBJ_nid2obj(OBJ_sn2nid(curve)), &curveOid);
            parts[partCount++] = (CK_ATTRIBUTE) { CKA_EC_PARAMS, curveOid, length > 0 ? (CK_ULONG)length : 0 };
        }
        AddNumber(parts, &partCount, CKA_VALUE, privateKey, OSSL_PKEY_PARAM_PRIV_KEY, (EVP_PKEY_get_bits(privateKey) + 7) / 8);
    }
    else
    {
        AddNumber(parts, &partCount, CKA_MODULUS, privateKey, OSSL_PKEY_PARAM_RSA_N, 0);
        AddNumber(parts, &partCount, CKA_PUBLIC_EXPONENT, privateKey, OSSL_PKEY_PARAM_RSA_E, 0);
        AddNumber(parts, &partCount, CKA_PRIVATE_EXPONENT, privateKey, OSSL_PKEY_PARAM_RSA_D, 0);
        AddNumber(parts, &partCount, CKA_PRIME_1, privateKey, OSSL_PKEY_PARAM_RSA_FACTOR1, 0);
        AddNumber(parts, &partCount, CKA_PRIME_2, privateKey, OSSL_PKEY_PARAM_RSA_FACTOR2, 0);
        AddNumber(parts, &partCount, CKA_EXPONENT_1, privateKey, OSSL_PKEY_PARAM_RSA_EXPONENT1, 0);
        AddNumber(parts, &partCount, CKA_EXPONENT_2, privateKey, OSSL_PKEY_PARAM_RSA_EXPONENT2, 0);
        AddNumber(parts, &partCount, CKA_COEFFICIENT, privateKey, OSSL_PKEY_PARAM_RSA_COEFFICIENT1, 0);
    }
    EVP_PKEY_free(privateKey);
    rv = CreateKey(session, template, count, parts, partCount, key);
    for (CK_ULONG i = 0; i < partCount; i++)
        OPENSSL_clear_free(parts[i].pValue, parts[i].ulValueLen);
    return rv;
}

static CK_RV UnwrapKey(CK_SESSION_HANDLE session, CK_MECHANISM_PTR mechanism, CK_OBJECT_HANDLE unwrappingKey, CK_BYTE_PTR wrapped, CK_ULONG wrappedLength,
                       CK_ATTRIBUTE_PTR template, CK_ULONG count, CK_OBJECT_HANDLE_PTR key)
{
    CK_RSA_PKCS_OAEP_PARAMS *oaep = mechanism != NULL && mechanism->mechanism == CKM_RSA_PKCS_OAEP ? mechanism->pParameter : NULL;
    if (oaep != NULL && OaepDigest(oaep->hashAlg) != NULL && OaepDigest(oaep->mgf) != NULL)
        return UnwrapOaep(session, oaep, unwrappingKey, wrapped, wrappedLength, template, count, key);
    if (mechanism != NULL && mechanism->mechanism == CKM_AES_KEY_WRAP_PAD)
        return UnwrapPaddedPkcs8(session, unwrappingKey, wrapped, wrappedLength, template, count, key);
    return softhsm->C_UnwrapKey(session, mechanism, unwrappingKey, wrapped, wrappedLength, template, count, key);
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR list)
{
    if (softhsm == NULL)
    {
        void *library = dlopen(SOFTHSM2_MODULE, RTLD_NOW | RTLD_LOCAL);
        CK_C_GetFunctionList getFunctionList = library != NULL ? (CK_C_GetFunctionList)dlsym(library, "C_GetFunctionList") : NULL;
        if (getFunctionList == NULL || getFunctionList(&softhsm) != CKR_OK)
            return CKR_GENERAL_ERROR;
        module = *softhsm;
        module.C_GetAttributeValue = GetAttributeValue;
        module.C_SignInit = SignInit;
        module.C_Sign = Sign;
        module.C_DeriveKey = DeriveKey;
        module.C_UnwrapKey = UnwrapKey;
    }
    *list = &module;
    return CKR_OK;
}
