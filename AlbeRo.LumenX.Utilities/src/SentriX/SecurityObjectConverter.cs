/*
 * Checks key and certificate material against a PKCS#11 attribute template, converts it to the
 * byte form handed back to callers, and builds signed wrapped-key structures. VerifyAndConvertKey
 * is the hub. It reads class, key type, label and size from the template and handles wrapped-key
 * blobs and raw AES bytes directly. Otherwise it tries the caller's PEM reader, falls back to DER,
 * and hands off to VerifyAndConvertKeyFromPem or VerifyAndConvertKeyFromDer. The PKCS#12 and
 * certificate entry points first extract bytes and then reuse that path or ParseInputFile. PEM or
 * DER private keys come back as inner PKCS#1 or SEC 1 DER and public keys as SubjectPublicKeyInfo
 * DER; the Decode methods pull raw numbers out of those forms.
 */
using System.Collections.Generic;
using System.IO;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PemObject = Org.BouncyCastle.Utilities.IO.Pem.PemObject;

namespace AlbeRo.LumenX.Utilities.SentriX
{
    public static class SecurityObjectConverter
    {
        /// <summary>
        /// Written as the explicit [0] version integer at the head of every WK1 sequence that
        /// ConvertWrappedKeyAsAlbeRo builds.
        /// </summary>
        private const int WRAPPED_KEY_VERSION = 2;
        /// <summary>
        /// Every curve check in this class compares against the template label only when the label
        /// is not this OID. A template labelled with it passes keys of any curve; with any other
        /// label, the label itself must equal the key's curve OID.
        /// </summary>
        private const string NIST_P256_OID = "1.2.840.10045.3.1.7";    // P-256 (aka secp256r1, aka prime256v1), the special label used by IdentrX
                                        
        private static HSM? _hsm;

        static SecurityObjectConverter()
        {
            _hsm = HSM.GetInstance();
        }

        /// <summary>
        /// Generate a detailed text description of expected key type
        /// </summary>
        /// <returns></returns>
        private static string PrintExpectedKeyType(CKO objectClass, CKK keyType)
        {
            // Builds the wording used in error messages from class and type, for example
            // CKO_PRIVATE_KEY with CKK_EC gives "ECC Private Key". A type other than EC or RSA
            // adds no prefix and a class other than private or public adds no suffix. An RSA
            // secret key therefore yields just "RSA ", and when neither part matches the result is
            // empty.
            string keyTypeMsg = String.Empty;

            // Early exit for AES key
            if (objectClass == CKO.CKO_SECRET_KEY && keyType == CKK.CKK_AES)
            {
                return "AES Key";
            }

            // Assemble detailed text description on CKK key type field
            if (keyType == CKK.CKK_EC)
            {
                keyTypeMsg = "ECC ";
            }
            else if (keyType == CKK.CKK_RSA)
            {
                keyTypeMsg = "RSA ";
            }                

            // Add part from CKO type field
            if (objectClass == CKO.CKO_PRIVATE_KEY)
            {
                keyTypeMsg += "Private Key";
            }
            else if (objectClass == CKO.CKO_PUBLIC_KEY)
            {
                keyTypeMsg += "Public Key";
            }

            return keyTypeMsg;
        }

        /// <summary>
        /// Take the given input object in the denoted PEM format and verify if it matches 
        /// the given target type.
        /// </summary>
        /// <param name="objectClass">CKO.CKO_PUBLIC_KEY or CKO.CKO_PRIVATE_KEY</param>
        /// <param name="keyType">CKK.CKK_EC or CKK.CKK_RSA</param>
        /// <param name="keyLabel">Key specifier</param>
        /// <param name="keyObj">OpenSSL PEM input objects as follows.
        /// Private key:
        /// (1) For RSA (CKK.CKK_RSA) use RsaPrivateCrtKeyParameters
        /// (2) For ECC (CKK.CKK_EC) use ECPrivateKeyParameters or AsymmetricCipherKeyPair
        /// Public key:
        /// (2) X509Certificate
        /// (1), (3) byte[] of the public key</param>
        /// <param name="userBytes">Byte array of the object value</param>
        /// <param name="keyExpectedSize">Expected key size in bits</param>
        /// <returns>DER byte array of key</returns>
        /// <exception cref="System.ArgumentException">Thrown incompatible types</exception>
        public static byte[] VerifyAndConvertKeyFromPem(CKO objectClass, CKK keyType, string keyLabel, object keyObj, byte[] userBytes, ulong keyExpectedSize)
        {
            // errorMsg carries a specific reason out of the try blocks: each check sets it and
            // then throws a bare Exception, and the catch turns that into an ArgumentException
            // with the reason. Any other failure, such as a library exception or an unexpected
            // object type, ends in the generic "Wrong key type" message.
            string? errorMsg = null;
            byte[] converted;

            // For private keys the branch is chosen by the runtime type of the object the PEM
            // reader produced. The result is the inner key structure of a PKCS#8 PrivateKeyInfo,
            // the SEC 1 ECPrivateKey for EC or the PKCS#1 RSAPrivateKey for RSA, DER encoded.
            if (objectClass == CKO.CKO_PRIVATE_KEY)
            {
                try
                {
                    if (keyType == CKK.CKK_EC)
                    {
                        ECPrivateKeyParameters? ecKeyparams = keyObj as ECPrivateKeyParameters;
                        if (ecKeyparams is not null)
                        {
                            // The named curve OID in the key parameters is compared with the
                            // template label. A secp384r1 key (1.3.132.0.34) passes against label
                            // 1.3.132.0.34 and fails against 1.3.132.0.35, with both OIDs in the
                            // message.
                            string oid = ecKeyparams.PublicKeyParamSet.Id;
                            if (keyLabel != NIST_P256_OID && oid != keyLabel)
                            {
                                errorMsg = "Unexpected key curve OID: " + oid + ".  Expected OID: " + keyLabel;
                                throw new System.Exception();
                            }
                            // Wrapping the key in a PrivateKeyInfo and parsing it back strips the
                            // PKCS#8 envelope, leaving only the DER of the inner EC private key
                            // structure.
                            converted = PrivateKeyInfoFactory.CreatePrivateKeyInfo(ecKeyparams).ParsePrivateKey().GetDerEncoded(); return converted;
                        }
                        else // keyObj is not ECPrivateKeyParameters
                        {
                            // A key pair is also accepted for EC; only its private half is used,
                            // and that half may name its curve either by OID or by explicit
                            // parameters.
                            AsymmetricCipherKeyPair? ecKeyPair = keyObj as AsymmetricCipherKeyPair;
                            if (ecKeyPair is not null)
                            {
                                ECKeyParameters? ecParams = ecKeyPair.Private as ECKeyParameters;
                                if (ecParams is not null)
                                {
                                    if(ecParams.PublicKeyParamSet is not null)
                                    {
                                        string oid = ecParams.PublicKeyParamSet.Id;
                                        if (keyLabel != NIST_P256_OID && oid != keyLabel)
                                        {
                                            errorMsg = "Unexpected key curve OID: " + oid + ".  Expected OID: " + keyLabel;
                                            throw new System.Exception();
                                        }
                                    }
                                    else if(ecParams.Parameters is not null)
                                    {
                                        // With explicit curve parameters there is no OID to
                                        // compare, so the field size in bits is used instead. For
                                        // a P-384 key FieldSize is 384, and it must equal the bit
                                        // count BCHelper reports for the label OID; a field size
                                        // of 0 skips the comparison.
                                        int bitSize = ecParams.Parameters.Curve.FieldSize;
                                        if (keyLabel != NIST_P256_OID && bitSize != 0)
                                        {

                                            SentrixSupport.BCHelper.GetCurveInfoByOid(keyLabel, out int curveBits, out string notUsedCurveName);
          
                                            if (bitSize != curveBits)
                                            {
                                                errorMsg = $"Unexpected key curve bit size: {bitSize}."
                                                    + $"  Expected curve bits: {curveBits} (curve OID: {keyLabel})";                                           
                                                throw new System.Exception();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A key with neither a named curve nor explicit parameters
                                        // is rejected with the generic message.
                                        throw new System.Exception();
                                    }

                                    converted = PrivateKeyInfoFactory.CreatePrivateKeyInfo(ecParams).ParsePrivateKey().GetDerEncoded(); return converted;
                                }
                            }
                        }
                        // If we made it here we ran out of options
                        throw new System.Exception();
                    } 
                    // RSA accepts CRT private parameters directly, or a key pair whose private
                    // half is RSA. Unlike the EC branch, which returns from inside, both RSA paths
                    // fall through to the shared return at the end of the method.
                    if (keyType == CKK.CKK_RSA)
                    {
                        RsaPrivateCrtKeyParameters? rsaKeyparams = keyObj as RsaPrivateCrtKeyParameters;
                        if (rsaKeyparams is not null)
                        {
                            // Key size in bits from the two's-complement modulus bytes minus one
                            // sign byte: a 2048-bit modulus has its top bit set, so ToByteArray
                            // gives 257 bytes and (257 - 1) * 8 = 2048. VerifyAndConvertKey passes
                            // the template's modulus bits here, and 0 disables the check.
                            int size = (rsaKeyparams.Modulus.ToByteArray().Length - 1) * 8;
                            if (keyExpectedSize != 0 && size != (int)keyExpectedSize)
                            {
                                errorMsg = $"Wrong key size {size}.  Expected {keyExpectedSize}";
                                throw new System.Exception();
                            }
                            converted = PrivateKeyInfoFactory.CreatePrivateKeyInfo(rsaKeyparams).ParsePrivateKey().GetDerEncoded();
                        }
                        else
                        {
                            AsymmetricCipherKeyPair? rsaKeyPair = keyObj as AsymmetricCipherKeyPair;
                            if (rsaKeyPair is not null)
                            {
                                // Here the private half only has to be RsaKeyParameters, not the
                                // CRT form demanded of a bare key object above.
                                RsaKeyParameters? rsaKeyparams2 = rsaKeyPair.Private as RsaKeyParameters;
                                if (rsaKeyparams2 is not null)
                                {
                                    int size = (rsaKeyparams2.Modulus.ToByteArray().Length - 1) * 8;
                                    if (keyExpectedSize != 0 && size != (int)keyExpectedSize)
                                    {
                                        errorMsg = $"Wrong key size {size}.  Expected {keyExpectedSize}";
                                        throw new System.Exception();
                                    }
                                    converted = PrivateKeyInfoFactory.CreatePrivateKeyInfo(rsaKeyparams2).ParsePrivateKey().GetDerEncoded();
                                }
                                else
                                {
                                    throw new System.Exception();
                                }
                            }
                            else
                            {
                                throw new System.Exception();
                            }
                        }
                    }
                    else
                    {
                        // Key types other than EC and RSA are refused for private keys.
                        throw new System.Exception();
                    }
                }
                catch (System.Exception)
                {
                    if (errorMsg != null)
                    {
                        throw new System.ArgumentException(errorMsg);
                    }

                    throw new System.ArgumentException("Wrong key type. Expected " + PrintExpectedKeyType(objectClass, keyType) + ".");
                }
            }
            else if (objectClass == CKO.CKO_PUBLIC_KEY)
            {
                errorMsg = null;
                // A certificate is OK if expecting public key.
                byte[] keyBytes;
                // A certificate is reduced to its SubjectPublicKeyInfo DER, which is what this
                // branch returns on success.
                X509Certificate? x509Cert = keyObj as X509Certificate;
                if (x509Cert is not null)
                {
                    keyBytes = x509Cert.CertificateStructure.SubjectPublicKeyInfo.GetDerEncoded();
                }
                else
                {
                    // Without a certificate, keyObj is ignored and userBytes is decoded as a PEM
                    // block whose content is expected to be SubjectPublicKeyInfo DER. This read
                    // sits before the try, so exceptions raised while reading propagate unchanged
                    // rather than through the catch below.
                    keyBytes = new PemReader(new StreamReader(new MemoryStream(userBytes), System.Text.Encoding.Default)).ReadPemObject().Content;
                }
                try
                {
                    if (keyBytes == null)
                    {
                        throw new System.Exception();
                    }

                    // Parsing the SubjectPublicKeyInfo gives the typed key used for the checks;
                    // the DER bytes themselves are what gets returned, unchanged.
                    keyObj = PublicKeyFactory.CreateKey(keyBytes);

                    if (keyType == CKK.CKK_EC)
                    {
                        ECPublicKeyParameters? ecKeyparams = keyObj as ECPublicKeyParameters;
                        if (ecKeyparams is not null)
                        {
                            // EC pem key names curve by OID in the public key info
                            if (ecKeyparams.PublicKeyParamSet is not null)
                            {
                                string oid = ecKeyparams.PublicKeyParamSet.Id;
                                if (keyLabel != NIST_P256_OID && oid != keyLabel)
                                {
                                    errorMsg = "Unexpected key curve OID: " + oid + ".  Expected OID: " + keyLabel;
                                    throw new System.Exception();
                                }
                            }
                            else if (ecKeyparams.Parameters is not null)
                            {
                                // Explicit-parameter public keys are compared by field size
                                // against the label's curve bits, exactly as in the private
                                // branch.
                                int bitSize =  ecKeyparams.Parameters.Curve.FieldSize;
                                if (keyLabel != NIST_P256_OID && bitSize != 0)
                                {
                                    SentrixSupport.BCHelper.GetCurveInfoByOid(keyLabel, out int curveBits, out string notUsedCurveName);
          
                                    if (bitSize != curveBits)
                                    {
                                        errorMsg = $"Unexpected key curve bit size: {bitSize}."
                                            + $"  Expected curve bits: {curveBits} (curve OID: {keyLabel})";                                           
                                        throw new System.Exception();
                                    }
                                }
                            }
                            else
                            {
                                throw new System.Exception();
                            }


                            // EC public keys are returned as SubjectPublicKeyInfo DER, so the
                            // algorithm identifier and curve stay with the point.
                            converted = keyBytes;
                        }
                        else
                        {
                            throw new System.Exception();
                        }
                    }
                    else if (keyType == CKK.CKK_RSA)
                    {
                        RsaKeyParameters? rsaKeyparams = keyObj as RsaKeyParameters;
                        if (rsaKeyparams is not null)
                        {
                            // Same modulus rule as for private keys, e.g. a 3072-bit modulus gives
                            // 385 bytes and (385 - 1) * 8 = 3072.
                            int size = (rsaKeyparams.Modulus.ToByteArray().Length - 1) * 8;
                            if (keyExpectedSize != 0 && size != (int)keyExpectedSize)
                            {
                                errorMsg = $"Wrong key size {size}.  Expected {keyExpectedSize}";
                                throw new System.Exception();
                            }
                            converted = keyBytes;
                        }
                        else
                        {
                            throw new System.Exception();
                        }
                    }
                    else
                    {
                        throw new System.Exception();
                    }
                }
                catch (System.Exception)
                {
                    if (errorMsg != null)
                    {
                        throw new System.ArgumentException(errorMsg);
                    }

                    throw new System.ArgumentException("Wrong key type. Expected " + PrintExpectedKeyType(objectClass, keyType) + ".");
                }
            }
            else
            {
                // Only private and public classes are handled here; secret keys and any other
                // class get the generic message.
                throw new System.ArgumentException("Wrong key type. Expected " + PrintExpectedKeyType(objectClass, keyType) + ".");
            }
            return converted;
        }

        /// <summary>
        /// Take the given input object in the DER format and verify if it matches 
        /// the denoted target type.
        /// </summary>
        /// <param name="objectClass">CKO.CKO_PUBLIC_KEY or CKO.CKO_PRIVATE_KEY</param>
        /// <param name="keyType">CKK.CKK_EC or CKK.CKK_RSA</param>
        /// <param name="keyLabel">Key specifier</param>
        /// <param name="derBytes">Byte array of the DER object</param>
        /// <param name="derSequence">DerSequence of the bytes</param>
        /// <param name="keyExpectedSize">Expected key size in bits</param>
        /// <returns>DER byte array of key</returns>
        /// <exception cref="System.ArgumentException">Thrown incompatible types</exception>
        public static byte[] VerifyAndConvertKeyFromDer(CKO objectClass, CKK keyType, string keyLabel, byte[] derBytes, DerSequence derSequence, ulong keyExpectedSize)
        {
            // Works like the PEM variant but starts from raw DER. derBytes is the whole input and
            // derSequence the same input parsed as its top-level sequence, so each branch can
            // decode through BouncyCastle factories or read the structure directly.
            string? errorMsg = null;
            byte[] converted;

            if (objectClass == CKO.CKO_PRIVATE_KEY)
            {
                try
                {
                    AsymmetricKeyParameter? p12KeyParams = null;
                    try
                    {
                        // PrivateKeyFactory parses a PKCS#8 PrivateKeyInfo. Any failure is
                        // swallowed and leaves p12KeyParams null, which routes the branches below
                        // to the SEC 1 or PKCS#1 readers.
                        p12KeyParams = PrivateKeyFactory.CreateKey(derBytes); //from a p12
                    }
                    catch (System.Exception)
                    { }

                    if (keyType == CKK.CKK_EC)
                    {
                        ECPrivateKeyParameters? ecKeyparams = p12KeyParams as ECPrivateKeyParameters;
                        // A PKCS#8 EC key is checked by curve OID and reduced to its inner SEC 1
                        // DER, the same form the fallback path returns unchanged.
                        if (ecKeyparams is not null)
                        {
                            string oid = ecKeyparams.PublicKeyParamSet.Id;
                            if (keyLabel != NIST_P256_OID && oid != keyLabel)
                            {
                                errorMsg = "Unexpected key curve OID: " + oid + ".  Expected OID: " + keyLabel;
                                throw new System.Exception();
                            }
                            converted = PrivateKeyInfoFactory.CreatePrivateKeyInfo(ecKeyparams).ParsePrivateKey().GetDerEncoded();
                        }
                        else
                        {
                            // We expect this to be a SEC 1 Elliptic Curve Private key
                            ECPrivateKeyStructure ec = ECPrivateKeyStructure.GetInstance(derSequence);
                            // The SEC 1 parameters field holds either a named curve OID or
                            // explicit curve parameters. An absent field matches neither pattern
                            // and is rejected with the generic message.
                            if (ec.GetParameters() is DerObjectIdentifier prime)
                            {
                                string oid = prime.Id;
                                if (keyLabel != NIST_P256_OID && oid != keyLabel)
                                {
                                    errorMsg = "Unexpected key curve OID: " + oid + ".  Expected OID: " + keyLabel;
                                    throw new System.Exception();
                                }
                            }  
                            else if(ec.GetParameters() is DerSequence explicitParams)
                            {
                                // Explicit parameters are sized by BCHelper from their DER; a
                                // reported size of 0 skips the comparison with the label's curve
                                // bits.
                                SentrixSupport.BCHelper.GetCurveLengthByParameters(explicitParams.GetDerEncoded(), out int bitSize);
                                if (keyLabel != NIST_P256_OID && bitSize != 0)
                                {
                                    SentrixSupport.BCHelper.GetCurveInfoByOid(keyLabel, out int curveBits, out string notUsedCurveName);
          
                                    if (bitSize != curveBits)
                                    {
                                        errorMsg = $"Unexpected key curve bit size: {bitSize}."
                                            + $"  Expected curve bits: {curveBits} (curve OID: {keyLabel})";                                           
                                        throw new System.Exception();
                                    }
                                }

                            }
                            else
                            {
                                throw new System.Exception();
                            }
                            // Input that already is a SEC 1 structure is returned as given,
                            // without re-encoding.
                            converted = derBytes;
                        }
                    }
                    else if (keyType == CKK.CKK_RSA)
                    {
                        // RSA input in PKCS#8 form is unwrapped to its PKCS#1 RSAPrivateKey DER.
                        // Otherwise the input is read as PKCS#1 directly and returned unchanged,
                        // so both paths yield PKCS#1.
                        RsaPrivateCrtKeyParameters? rsaKeyparams = p12KeyParams as RsaPrivateCrtKeyParameters;
                        if (rsaKeyparams is not null)
                        {
                            int size = (rsaKeyparams.Modulus.ToByteArray().Length - 1) * 8;
                            if (keyExpectedSize != 0 && size != (int)keyExpectedSize)
                            {
                                errorMsg = $"Wrong key size {size}.  Expected {keyExpectedSize}";
                                throw new System.Exception();
                            }
                            converted = PrivateKeyInfoFactory.CreatePrivateKeyInfo(rsaKeyparams).ParsePrivateKey().GetDerEncoded();
                        }
                        else
                        {
                            // This is the path for RSA PKCS1 keys
                            RsaPrivateKeyStructure rsa = RsaPrivateKeyStructure.GetInstance(derSequence);
                            // Same modulus-size rule, e.g. a 4096-bit modulus gives 513 bytes and
                            // (513 - 1) * 8 = 4096.
                            int size = (rsa.Modulus.ToByteArray().Length - 1) * 8;
                            if (keyExpectedSize != 0 && size != (int)keyExpectedSize)
                            {
                                errorMsg = $"Wrong key size {size}.  Expected {keyExpectedSize}";
                                throw new System.Exception();
                            }
                            converted = derBytes;
                        }
                    }
                    else
                    {
                        throw new System.Exception();
                    }
                }
                catch (System.Exception)
                {
                    if (errorMsg != null)
                    {
                        throw new System.ArgumentException(errorMsg);
                    }

                    throw new System.ArgumentException("Wrong key type. Expected " + PrintExpectedKeyType(objectClass, keyType) + ".");
                }
            }
            else if (objectClass == CKO.CKO_PUBLIC_KEY)
            {
                // The input is recognised as a certificate by parsing the sequence as an X.509
                // structure. On success derBytes is replaced by its SubjectPublicKeyInfo; on
                // failure the input is assumed to be SubjectPublicKeyInfo already.
                try
                {
                    // Certificate
                    derBytes = X509CertificateStructure.GetInstance(derSequence).SubjectPublicKeyInfo.GetDerEncoded();
                }
                catch (System.Exception)
                {
                }

                errorMsg = null;
                try
                {
                    // If derBytes is neither form, this parse throws and the generic message is
                    // reported.
                    AsymmetricKeyParameter keyParams = PublicKeyFactory.CreateKey(derBytes);
                    if (keyType == CKK.CKK_EC)
                    {
                        ECPublicKeyParameters? ecKeyparams = keyParams as ECPublicKeyParameters;
                        if (ecKeyparams is not null)
                        {
                            // note: simple ECC .der (and .cert) contains parameters(OID) explicitly
                            // With a typical Elliptic-curve private key DER file, the parameters 
                            // are not part of the private key file
                            if (ecKeyparams.PublicKeyParamSet is not null)
                            {
                                string oid = ecKeyparams.PublicKeyParamSet.Id;
                                if (keyLabel != NIST_P256_OID && oid != keyLabel)
                                {
                                    errorMsg = "Unexpected key curve OID: " + oid + ".  Expected OID: " + keyLabel;
                                    throw new System.Exception();
                                }
                            }
                            else if (ecKeyparams.Parameters is not null)
                            {
                                int bitSize = ecKeyparams.Parameters.Curve.FieldSize;
                                if (keyLabel != NIST_P256_OID && bitSize != 0)
                                {
                                    SentrixSupport.BCHelper.GetCurveInfoByOid(keyLabel, out int curveBits, out string notUsedCurveName);
          
                                    if (bitSize != curveBits)
                                    {
                                        errorMsg = $"Unexpected key curve bit size: {bitSize}."
                                            + $"  Expected curve bits: {curveBits} (curve OID: {keyLabel})";                                           
                                        throw new System.Exception();
                                    }
                                }
                            }
                            else
                            {
                                throw new System.Exception();
                            }
                            // The returned bytes are SubjectPublicKeyInfo DER, taken out of the
                            // certificate when one was given.
                            converted = derBytes;
                        }
                        else
                        {
                            throw new System.Exception();
                        }
                    }
                    else if (keyType == CKK.CKK_RSA)
                    {
                        RsaKeyParameters? rsaKeyparams = keyParams as RsaKeyParameters;
                        if (rsaKeyparams is not null)
                        {
                            int size = (rsaKeyparams.Modulus.ToByteArray().Length - 1) * 8;
                            if (keyExpectedSize != 0 && size != (int)keyExpectedSize)
                            {
                                errorMsg = $"Wrong key size {size}.  Expected {keyExpectedSize}";
                                throw new System.Exception();
                            }
                            converted = derBytes;
                        }
                        else
                        {
                            throw new System.Exception();
                        }
                    }
                    else
                    {
                        throw new System.Exception();
                    }
                }
                catch (System.Exception)
                {
                    if (errorMsg != null)
                    {
                        throw new System.ArgumentException(errorMsg);
                    }

                    throw new System.ArgumentException("Wrong key type. Expected " + PrintExpectedKeyType(objectClass, keyType) + ".");
                }
            }
            else
            {
                // Secret keys and other classes are not handled by the DER verifier.
                throw new System.ArgumentException("Wrong key type. Expected " + PrintExpectedKeyType(objectClass, keyType) + ".");
            }
            return converted;
        }

        /// <summary>
        /// Verify as much as we can about the CryptokiTemplate and convert passed in bytes to an appropriate format.
        /// </summary>
        /// <param name="t">The CryptokiTemplate object</param>
        /// <param name="data">Key contents</param>
        /// <param name="reader">Object reader project to run encrypted PEM key</param>
        /// <param name="userBytes">The owner of this key</param>
        /// <returns>The user value byte array</returns>
        /// <exception cref="System.ArgumentException">Throws when the desired key specifications are not met</exception>
        public static byte[] VerifyAndConvertKey(object t, byte[] data, PemReader reader, byte[] userBytes)
        {
            // The template arrives as object and must be a PKCS#11 attribute list; anything else
            // is rejected before any data is looked at.
            if (t is not List<IObjectAttribute> objects)
            {
                throw new System.ArgumentException("T must be of type List<IObjectAttribute>");
            }

            // Class, type, label and size come from the template. For EC the label is treated as
            // the expected curve OID, and the value length is in bytes for AES.
            CKO objectClass = CryptokiTemplateParser.GetObjectClass(objects);
            CKK keyType = CryptokiTemplateParser.GetKeyType(objects);
            string keyLabel = CryptokiTemplateParser.GetLabel(objects);
            ulong keyExpectedSize = CryptokiTemplateParser.GetValueLength(objects);
            // For RSA the expected size is replaced by the modulus bits, so every later RSA check
            // compares bits; a template with 2048 modulus bits accepts only 2048-bit moduli.
            if (keyType == CKK.CKK_RSA)
            {
                keyExpectedSize = CryptokiTemplateParser.GetModulusBits(objects);
            }

            DerObjectIdentifier? oid;
            DerObjectIdentifier? paramOid;
            // GetSecretAlg classifies data. Only the wrapped-key kind takes this branch, which
            // checks the blob's algorithm OID, curve and size against the template instead of
            // parsing key material.
            if (HsmHelper.GetSecretAlg(data, out oid, out paramOid) == HsmHelper.SecretType.WrappedKey)
            {
                byte[] publicKey;
                int secretVersion;
                int keySize;
                byte[] keyWrapped;
                byte[] ephemeralKey;
                DerSequence wrapPublic;
                DerSequence signatureAlgorithm;
                byte[] signature;

                // ParseSecret takes data by ref and splits the blob into its fields. Of these,
                // only the algorithm OID, parameter OID, key size and public key are used below.
                HsmHelper.ParseSecret(ref data, false, false, out secretVersion, out oid, out paramOid, out ephemeralKey, out keyWrapped, out publicKey, out keySize, out wrapPublic, out signatureAlgorithm, out signature);
                if (oid == null)
                {
                    throw new System.ArgumentException("Invalid wrapped key. Algorithm OID not found");
                }

                if (objectClass == CKO.CKO_SECRET_KEY)
                {
                    if (keyType == CKK.CKK_AES)
                    {
                        if (oid.Id != NistObjectIdentifiers.Aes.Id)
                        {
                            throw new System.ArgumentException("Unexpected key type: " + oid.Id + ". Expected AES (" + NistObjectIdentifiers.Aes.Id + ")");
                        }

                        // The template gives AES size in bytes and the blob gives bits, so 32
                        // bytes matches a keySize of 256. A zero on either side skips the check.
                        if ((keyExpectedSize != 0) && (keySize != 0) && ((long)keyExpectedSize * 8 != keySize))
                        {
                            throw new System.ArgumentException($"Unexpected key size {keySize} bits ({keySize / 8} bytes)."
                                + $"  Expected size: AES{keyExpectedSize * 8} ({keyExpectedSize} bytes).");
                        }
                    }
                    else
                    {
                        throw new System.ArgumentException($"Unsupported template key type {keyType}. Expected AES");
                    }
                }
                else if (objectClass == CKO.CKO_PUBLIC_KEY || objectClass == CKO.CKO_PRIVATE_KEY)
                {
                    if (keyType == CKK.CKK_EC)
                    {
                        // The EC label must be present because it is the expected curve OID. The
                        // algorithm must be id-ecPublicKey, and the parameter OID must be present
                        // and name the curve, subject to the P-256 label rule.
                        if (keyLabel == null)
                        {
                            throw new System.ArgumentException("Invalid key template. No curve OID");
                        }

                        if (oid.Id != X9ObjectIdentifiers.IdECPublicKey.Id)
                        {
                            throw new System.ArgumentException("Unexpected key type: " + oid.Id + ". Expected ECC (" + X9ObjectIdentifiers.IdECPublicKey.Id + ")");
                        }

                        if (paramOid != null)
                        {
                            if (keyLabel != NIST_P256_OID && paramOid.Id != keyLabel)
                            {
                                throw new System.ArgumentException("Unexpected key curve OID: " + paramOid.Id + ". Expected " + keyLabel);
                            }
                        }
                        else
                        {
                            throw new System.ArgumentException("Missing key curve OID. Expected " + keyLabel);
                        }
                    }
                    else if (keyType == CKK.CKK_RSA)
                    {
                        // For RSA the blob's key size is compared directly with the template's
                        // modulus bits; 0 in the template skips the check.
                        if (oid.Id != PkcsObjectIdentifiers.RsaEncryption.Id)
                        {
                            throw new System.ArgumentException("Unexpected key type: " + oid.Id + ". Expected RSA (" + PkcsObjectIdentifiers.RsaEncryption.Id + ")");
                        }

                        if ((keyExpectedSize != 0) && ((long)keyExpectedSize != keySize))
                        {
                            throw new System.ArgumentException("Unexpected key size: " + keySize + ". Expected size: " + keyExpectedSize + ".");
                        }
                    }

                    // For a public key object, data is swapped for the public key embedded in the
                    // blob and processing continues below as ordinary key parsing. Private and
                    // secret keys return the blob right after these checks.
                    if (objectClass == CKO.CKO_PUBLIC_KEY)
                    {
                        if (publicKey == null)
                        {
                            throw new System.ArgumentException("Missing public key in wrapped key");
                        }

                        data = publicKey;
                    }
                }
                else
                {
                    throw new System.ArgumentException($"Unexpected object class: {objectClass}."
                        + $" Expected Public, Private, or Secret key.");
                }

                if (objectClass != CKO.CKO_PUBLIC_KEY)
                {
                    return data;
                }
            }
            // Raw AES bytes are not parsed; their length must equal the template value length in
            // bytes. For example 16 bytes against an expected 32 is reported as 128 bits versus
            // AES256, and an expected 0 accepts any length.
            if (objectClass == CKO.CKO_SECRET_KEY && keyType == CKK.CKK_AES)
            {  
                if (keyExpectedSize != 0 && (long)keyExpectedSize != data.Length)
                {
                    throw new System.ArgumentException($"Wrong key size {data.Length*8} bits ({data.Length} bytes)."
                        + $"  Expected size: AES{keyExpectedSize * 8} ({keyExpectedSize} bytes).");
                }            
                return data;
            }

            // PEM is tried first through the caller's reader. A null result, or an "unrecognised
            // object" error, means the reader found no PEM object it understands, and the DER path
            // is used instead.
            object pemObject = "";
            bool tryDer = false;
            try
            {
                pemObject = reader.ReadObject();
                if (pemObject == null)
                {
                    tryDer = true;
                }
            }
            catch (System.Exception e)
            {
                // Reader errors are mapped by their message text: a corrupted pad block is
                // reported as a wrong password and a null password as a cancelled action. Any
                // error not listed is rethrown unchanged.
                if (e.Message.Contains("pad block corrupted"))
                {
                    throw new System.ArgumentException("Incorrect password given");
                }
                if (e.Message.Contains("Password is null"))
                {
                    throw new System.ArgumentException("Action cancelled");
                }

                bool rethrowException = true;
                if (e.Message.Contains("unrecognised object:"))
                {
                    tryDer = true;
                    rethrowException = false;
                }
                if (rethrowException)
                    throw;
            }
            if (!tryDer)
            {
                // A PEM object goes to the PEM verifier together with userBytes, which that
                // verifier reads again for public keys.
                return VerifyAndConvertKeyFromPem(objectClass, keyType, keyLabel, pemObject, userBytes, keyExpectedSize);
            }

            DerSequence derObject;
            try
            {
                // For DER the top-level element must be a sequence. A failed read or a
                // non-sequence element both give the unrecognised-format error.
                derObject = (DerSequence)new Asn1InputStream(data).ReadObject();
            }
            catch (System.Exception)
            {
                throw new System.ArgumentException("Unrecognized file format. Expected formats are DER or PEM.");
            }
            return VerifyAndConvertKeyFromDer(objectClass, keyType, keyLabel, data, derObject, keyExpectedSize);
        }

        /// <summary>
        /// Verify as much as we can about the CryptokiTemplate and Pkcs12Store and convert passed in bytes to an appropriate format.
        /// </summary>
        /// <param name="t">The WarpKeyPB object</param>
        /// <param name="store">The Pkcs12Store object with the key</param>
        /// <param name="reader">Object reader project to run encrypted PEM key</param>
        /// <param name="userBytes">The owner of this key</param>
        /// <returns>The user value byte array</returns>
        /// <exception cref="System.ArgumentException">Throws when the desired key specifications are not met</exception>
        public static byte[] VerifyAndConvertKeyPkcs12(object t, Pkcs12Store store, PemReader reader, byte[] userBytes)
        {
            if (t is not List<IObjectAttribute> objects)
            {
                throw new System.ArgumentException("T must be of type List<IObjectAttribute>");
            }

            // Pulls one entry of the requested kind out of the PKCS#12 store and feeds it back
            // through VerifyAndConvertKey, so all template checks still apply.
            byte[]? data = null;
            CKO objectClass = CryptokiTemplateParser.GetObjectClass(objects);
            CKK keyType = CryptokiTemplateParser.GetKeyType(objects);

            try
            {
                // Every alias is visited without stopping, so when several entries match the last
                // one wins. Public keys take the certificate's DER encoding; private keys are
                // reduced to their inner PKCS#1 or SEC 1 DER.
                foreach (var entry in store.Aliases)
                {
                    string entryName = entry.ToString();

                    if(store.IsCertificateEntry(entryName) && objectClass == CKO.CKO_PUBLIC_KEY)
                    {
                        data = store.GetCertificate(entryName).Certificate.GetEncoded();
                    }
                    else if (store.IsKeyEntry(entryName) && objectClass == CKO.CKO_PRIVATE_KEY)
                    {                        
                        data = PrivateKeyInfoFactory.CreatePrivateKeyInfo(store.GetKey(entryName).Key).ParsePrivateKey().GetDerEncoded();                        
                    }
                }
            }
            catch (System.Exception)
            {
                // Any store or encoding failure becomes one ArgumentException naming the expected
                // key.
                throw new System.ArgumentException("Unable to get " + PrintExpectedKeyType(objectClass, keyType) + " from PFX file.");
            }            

            // Reached when no entry of the requested kind exists, which includes every secret-key
            // template.
            if (data is null)
            {
                throw new System.ArgumentException("Extraction of " + PrintExpectedKeyType(objectClass, keyType) + " from PFX file is not supported.");
            }

            return VerifyAndConvertKey(objects, data, reader, userBytes);
        }

        /// <summary>
        /// Parse and verify an input file to derBytes and DerSequence
        /// </summary>
        /// <param name="data">Raw input object</param>
        /// <param name="derBytes">Verified derBytes</param>
        /// <param name="derSequence">Verified derSequence</param>
        /// <exception cref="System.ArgumentException">Thrown as needed</exception>
        private static void ParseInputFile(byte[] data, out byte[] derBytes, out DerSequence derSequence)
        {
            // Normalises PEM or DER input to DER. A PEM block is decoded to its content, anything
            // else is used as is, and the result must parse as a top-level ASN.1 sequence.
            if (data == null)
            {
                throw new System.ArgumentNullException("data");
            }

            byte[]? decodedCertBytes = null;
            // ReadPemObject yields null when no PEM block is found, which is how binary DER input
            // falls through to the raw bytes.
            PemObject pemData = new PemReader(new StreamReader(new MemoryStream(data), System.Text.Encoding.Default)).ReadPemObject();
            if (pemData != null)
            {
                decodedCertBytes = pemData.Content;
            }
            if (decodedCertBytes == null)
            {
                decodedCertBytes = data;
            }

            try
            {
                Asn1InputStream asn1Object = new Asn1InputStream(decodedCertBytes);
                derSequence = (DerSequence)asn1Object.ReadObject();
                // Both outputs describe the same bytes: derBytes is the decoded input and
                // derSequence its parsed form.
                derBytes = decodedCertBytes;
            }
            catch (System.Exception)
            {
                throw new System.ArgumentException("Unrecognized file format. Expected formats are DER or PEM.");
            }
        }

        /// <summary>
        /// Verify as much as we can about the CryptokiTemplate and convert passed in bytes to an appropriate format.
        /// </summary>
        /// <param name="data">Certificate contents</param>
        /// <returns>The certificate byte array</returns>
        /// <exception cref="System.ArgumentException">Throws when the desired key specifications are not met</exception>
        public static byte[] VerifyAndConvertCertificate(byte[] data)
        {
            // Parse and verify PEM and certificate to byte[] and DerSequence format
            ParseInputFile(data, out byte[] derBytes, out DerSequence derSequence);

            try
            {
                // Only the structure is checked: the sequence must parse as an X.509 certificate.
                // No signature or date checks are made, and the DER bytes are returned as given.
                X509CertificateStructure.GetInstance(derSequence);
                return derBytes;
            }
            catch (System.Exception)
            {
                throw new System.ArgumentException("Wrong object type. A valid certificate is expected.");
            }
        }

        /// <summary>
        /// Verify as much as we can about the CryptokiTemplate and convert passed in bytes to an appropriate format.
        /// </summary>
        /// <param name="store">The Pkcs12Store object with the key</param>
        /// <returns>The certificate byte array</returns>
        /// <exception cref="System.ArgumentException">Throws when the desired key specifications are not met</exception>
        public static byte[] VerifyAndConvertCertificatePkcs12(Pkcs12Store store)
        {
            byte[]? data = null;

            try
            {
                // Unlike the key variant, the first certificate alias wins and the loop stops
                // there.
                foreach (var entry in store.Aliases)
                {
                    string? entryName = entry?.ToString();

                    if (store.IsCertificateEntry(entryName!))
                    {
                        data = store.GetCertificate(entryName!).Certificate.GetEncoded();
                        break;
                    }
                }
                // This not-found exception is caught just below and raised again with the same
                // message, so a missing certificate and a store failure look the same to callers.
                if (data is null)
                    throw new System.ArgumentException("Unable to get certificate from PFX file.");
            }
            catch (System.Exception)
            {
                throw new System.ArgumentException("Unable to get certificate from PFX file.");
            }
            // The certificate DER then goes through the same structure check as a loose
            // certificate file; having no PEM header, it is used as raw DER.
            return VerifyAndConvertCertificate(data);
        }

        /// <summary>
        /// Decode and return the point encoding of an ECC key
        /// </summary>
        /// <param name="keyBytes">ECC key</param>
        /// <returns>Returns the key EC point, or null if the key isn't EC</returns>
        public static byte[]? DecodeEcPublicKey(byte[] keyBytes)
        {
            // First reads keyBytes as SubjectPublicKeyInfo and returns the encoded curve point. If
            // that fails, the bytes are read as a SEC 1 ECPrivateKey and its optional embedded
            // public key bits are returned. Null means neither worked, including a private key
            // that carries no public key.
            try
            {
                return new X9ECPoint(((ECPublicKeyParameters)PublicKeyFactory.CreateKey(keyBytes)).Q).GetPointEncoding();
            }
            catch (System.Exception)
            {
                try
                {
                    byte[]? publicKeyBytes = ECPrivateKeyStructure.GetInstance(keyBytes).GetPublicKey().GetBytes();
                    if (publicKeyBytes != null)
                    {
                        return publicKeyBytes;
                    }
                }
                catch (System.Exception)
                { }
                return null;
            }
        }

        /// <summary>
        /// Decode and return the private value of an ECC key
        /// </summary>
        /// <param name="keyBytes">ECC key</param>
        /// <param name="unsignedResult">True if an unsigned (versus two's complement) reply is provided</param>
        /// <returns>Returns the key private value, or null if the key isn't EC</returns>
        public static byte[]? DecodeEcPrivateKey(byte[] keyBytes, bool unsignedResult)
        {
            // Expects a SEC 1 ECPrivateKey, not PKCS#8. The unsigned form drops the sign byte: a
            // 32-byte scalar with its top bit set comes back as 32 bytes unsigned but 33 bytes
            // with a leading zero otherwise. A scalar with leading zero bytes comes back shorter
            // in either form.
            try
            {
                ECPrivateKeyStructure struc = ECPrivateKeyStructure.GetInstance(keyBytes);

                if(unsignedResult)
                {
                    return struc.GetKey().ToByteArrayUnsigned();
                }
                else
                {
                    return struc.GetKey().ToByteArray();
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes the modulus and exponent from an RSA public key, or from an RSA private key
        /// if the key is not a public key.
        /// </summary>
        /// <param name="keyBytes">DER RSA key</param>
        /// <param name="unsignedResult">True if an unsigned (versus two's complement) reply is provided</param>
        /// <returns>Modulus and exponent from a key, or null if the key wasn't RSA</returns>
        public static List<byte[]>? DecodeRsaPublicKey(byte[] keyBytes, bool unsignedResult)
        {
            // Returns a two-item list, modulus then public exponent; an exponent of 65537 encodes
            // as 01 00 01 in both forms. SubjectPublicKeyInfo is tried first, and if that fails
            // the bytes are read as a PKCS#1 RSAPrivateKey and its public half is returned. Null
            // means neither form matched.
            List<byte[]> results = new();

            try
            {
                // A key that parses but is not RSA makes this cast throw, which also routes to the
                // private-key fallback.
                RsaKeyParameters? key = (RsaKeyParameters)PublicKeyFactory.CreateKey(keyBytes);

                if(unsignedResult)
                {
                    results.Add(key.Modulus.ToByteArrayUnsigned());
                    results.Add(key.Exponent.ToByteArrayUnsigned());
                }
                else
                {
                    results.Add(key.Modulus.ToByteArray());
                    results.Add(key.Exponent.ToByteArray());
                }                

                return results;
            }
            catch (System.Exception)
            {
                try
                {
                    RsaPrivateKeyStructure struc = RsaPrivateKeyStructure.GetInstance(keyBytes);
                    if (unsignedResult)
                    {
                        results.Add(struc.Modulus.ToByteArrayUnsigned());
                        results.Add(struc.PublicExponent.ToByteArrayUnsigned());
                    }
                    else
                    {
                        results.Add(struc.Modulus.ToByteArray());
                        results.Add(struc.PublicExponent.ToByteArray());
                    }
                    return results;
                }
                catch (System.Exception)
                { }
            }
            return null;
        }

        /// <summary>
        /// Decodes all of the values of an RSA private key.
        /// </summary>
        /// <param name="keyBytes">DER RSA private key</param>
        /// <param name="unsignedResult">True if an unsigned (versus two's complement) reply is provided</param>
        /// <returns>Values of the key, or null if the key wasn't an RSA private key</returns>
        public static List<byte[]>? DecodeRsaPrivateKey(byte[] keyBytes, bool unsignedResult)
        {
            // Input must be PKCS#1 RSAPrivateKey DER. The list order differs from the PKCS#1 field
            // order: modulus, public exponent, private exponent, coefficient, exponent1,
            // exponent2, prime1, prime2. Callers that index the list must use this order.
            try
            {
                List<byte[]> results = new();
                RsaPrivateKeyStructure struc = RsaPrivateKeyStructure.GetInstance(keyBytes);

                if (unsignedResult)
                {
                    results.Add(struc.Modulus.ToByteArrayUnsigned());
                    results.Add(struc.PublicExponent.ToByteArrayUnsigned());
                    results.Add(struc.PrivateExponent.ToByteArrayUnsigned());
                    results.Add(struc.Coefficient.ToByteArrayUnsigned());
                    results.Add(struc.Exponent1.ToByteArrayUnsigned());
                    results.Add(struc.Exponent2.ToByteArrayUnsigned());
                    results.Add(struc.Prime1.ToByteArrayUnsigned());
                    results.Add(struc.Prime2.ToByteArrayUnsigned());
                }
                else
                {
                    results.Add(struc.Modulus.ToByteArray());
                    results.Add(struc.PublicExponent.ToByteArray());
                    results.Add(struc.PrivateExponent.ToByteArray());
                    results.Add(struc.Coefficient.ToByteArray());
                    results.Add(struc.Exponent1.ToByteArray());
                    results.Add(struc.Exponent2.ToByteArray());
                    results.Add(struc.Prime1.ToByteArray());
                    results.Add(struc.Prime2.ToByteArray());
                }

                return results;
            }
            catch (System.Exception)
            { }
            return null;
        }

        /// <summary>
        /// Build an Asn1Encodable keyUsageExtension object from a set of identifier strings.
        /// </summary>
        /// <param name="keyUsageIdentifiers">Identifier strings to build keyUsageExtension from</param>
        /// <returns>Returns a keyUsageExtension object</returns>
        private static Asn1Encodable? BuildKeyUsageExtension(List<string> keyUsageIdentifiers)
        {
            // An empty list yields null, and no extension is produced.
            if (keyUsageIdentifiers.Count == 0)
            {
                return null;
            }

            // Positions follow the X.509 KeyUsage bit string, where bit 0 is digitalSignature and
            // bit 8 is decipherOnly.
            Dictionary<string, int> keyUsageBitPositions = new() { 
                { "digitalSignature", 0 },
                { "nonRepudiation", 1 },
                { "keyEncipherment", 2 },
                { "dataEncipherment", 3 },
                { "keyAgreement", 4 },
                { "keyCertSign", 5 },
                { "cRLSign", 6 },
                { "encipherOnly", 7 }, 
                { "decipherOnly", 8 }
            };

            // Allow for up to 9 bits
            byte[] bits = new byte[2];

            // Unknown identifiers are skipped without error, and a repeated identifier sets the
            // same bit again with no effect.
            foreach(string identifier in keyUsageIdentifiers)
            {
                if (keyUsageBitPositions.ContainsKey(identifier))
                {
                    int bitPos = keyUsageBitPositions[identifier];
                    // Subtraction binds tighter than the shift, so bit n lands in byte n / 8
                    // counting from the most significant bit. digitalSignature (0) sets 0x80 in
                    // byte 0, keyEncipherment (2) sets 0x20, and decipherOnly (8) sets 0x80 in
                    // byte 1.
                    bits[bitPos / 8] |= (byte)(1 << 7 - (bitPos % 8));
                }
            }

            // Both bytes are encoded with no unused bits declared, so the bit string is 16 bits
            // long even when only low positions are set.
            DerBitString keyUsageBits = new(bits);
            // The bit string is placed under explicit context tag [5], the slot
            // ConvertWrappedKeyAsAlbeRo uses for key usage inside WK1.
            DerTaggedObject keyUsageExtension = new(true, 5, keyUsageBits);

            return keyUsageExtension;
        }

        /// <summary>
        /// Convert a standard asymmetric data wrapped key into a format comparable to the ones provided by sentriX.  We do this by ASN encoding the target key as a target structure
        /// with the same plaintext ephemeral AES key and unchanged (wrapped) target key, then sign this using LeverX to register this key as unexportable.
        /// </summary>
        /// <param name="hsm">LeverX object</param>
        /// <param name="sentriXSigningKey"></param>
        /// <param name="wrappedTargetKeyOID"></param>
        /// <param name="wrappedTargetKeyParams"></param>
        /// <param name="wrappedTargetPrivateKey"></param>
        /// <param name="wrappedEphemeralAESKey"></param>
        /// <param name="wrappingPublicKey"></param>
        /// <param name="asymPubKey"></param>
        /// <param name="keySize"></param>
        /// <param name="wrappingTargetKeyOID">Asymmetric wrapping target key oid used to generate the wrapped key data</param>
        /// <param name="wrappingKeyUsage">Usage specifiers to attach to unwrapping key</param>
        /// <param name="wrappingPublicKeyParams">Parameters included in the asymmetric key associated with the wrapping key</param>
        /// <returns>A DER/PKCS 8 encoded data wrapped key</returns>
        /// <exception cref="System.Exception">Thrown if wrapping is unable to be performed.  Very rare/well formatted inputs should not cause this to trigger.</exception>
        public static byte[] ConvertWrappedKeyAsAlbeRo(HSM hsm, string sentriXSigningKey, string wrappedTargetKeyOID, string wrappedTargetKeyParams, byte[] wrappedTargetPrivateKey, byte[] wrappedEphemeralAESKey, byte[] wrappingPublicKey, byte[] asymPubKey, uint keySize,
            string wrappingTargetKeyOID = "1.2.840.113549.1.1.1", List<string>? wrappingKeyUsage = null, string? wrappingPublicKeyParams = null)
        {
            // Builds the WK1 sequence describing the wrapped target key, then signs its DER with
            // the given signing key on the HSM. Elements are told apart by context tag: [0]
            // version, [1] to [3] key material and target public key, [4] key size and [5] key
            // usage.
            DerTaggedObject version = new(true, 0, new DerInteger(WRAPPED_KEY_VERSION));
            // The UTF-8 strings "WK1" and "WK0" mark the inner and outer structures respectively.
            DerUtf8String label_WrappedKeyV1 = new(System.Text.Encoding.UTF8.GetBytes("WK1"));
            DerObjectIdentifier wrappedTargetOID = new(wrappedTargetKeyOID);
            DerSequence[] wrappingParameters;

            // With no target parameters, the algorithm identifier carries NULL, as for
            // rsaEncryption. Otherwise the parameters string is encoded as an OID, such as a named
            // curve for an EC target.
            if (wrappedTargetKeyParams == null)
            {
                DerSequence encapKeyInfo = new(wrappedTargetOID, DerNull.Instance);
                wrappingParameters = new DerSequence[] { encapKeyInfo, encapKeyInfo };
            }
            else
            {
                DerObjectIdentifier wrappedTargetParams = new(wrappedTargetKeyParams);
                wrappingParameters = new DerSequence[] { new(wrappedTargetOID, wrappedTargetParams), new(wrappedTargetOID, wrappedTargetParams) };
            }

            // The target key size goes under explicit tag [4]. It appears in the form without an
            // AES key and in the RSA form, but not in the non-RSA wrapped form.
            DerTaggedObject unwrappedTargetKeySize = new(true, 4, new DerInteger(keySize));
            Asn1Encodable? keyUsageExtension = null;

            if (wrappingKeyUsage != null && wrappingKeyUsage.Count != 0)
            {
                keyUsageExtension = BuildKeyUsageExtension(wrappingKeyUsage);
            }

            DerSequence WK1;
            // Without an ephemeral AES key, the target key bytes go straight under implicit tag
            // [1], and neither the target public key nor key usage is included.
            if (wrappedEphemeralAESKey == null)
            {
                DerOctetString unwrappedTargetKey = new(wrappedTargetPrivateKey);
                DerTaggedObject unwrappedTargetKeyTagged = new(false, 1, unwrappedTargetKey);
                WK1 = new DerSequence(version, label_WrappedKeyV1, wrappingParameters[0], unwrappedTargetKeyTagged, unwrappedTargetKeySize);
            }
            else
            {
                // With an ephemeral AES key, that key takes implicit tag [1] and the wrapped
                // target key takes implicit tag [2].
                DerOctetString ephemeralAES = new(wrappedEphemeralAESKey);
                DerTaggedObject ephemeralAESTagged = new(false, 1, ephemeralAES);
                DerOctetString targetKey = new(wrappedTargetPrivateKey);
                DerTaggedObject targetKeyTagged = new(false, 2, targetKey);

                // asymPubKey must have SubjectPublicKeyInfo shape: a two-element sequence whose
                // first element is an algorithm sequence starting with an OID and whose second is
                // a bit string. It is embedded whole under explicit tag [3].
                DerSequence? targetPublicKey = Asn1Sequence.GetInstance(asymPubKey) as DerSequence;
                if (targetPublicKey is null || targetPublicKey.Count != 2 ||
                    targetPublicKey[0] is not DerSequence targetAlgIdent || targetAlgIdent[0] is not DerObjectIdentifier ||
                    targetPublicKey[1] is not DerBitString)
                {
                    throw new System.Exception("Invalid target public key");
                }
                DerTaggedObject targetPublicKeyTagged = new(true, 3, targetPublicKey);

                // For an RSA target, key usage, when built, sits between the public key and the
                // trailing key size.
                if (wrappedTargetKeyOID == PkcsObjectIdentifiers.RsaEncryption.Id)
                {
                    if (keyUsageExtension is null)
                    {
                        WK1 = new DerSequence(version, label_WrappedKeyV1, wrappingParameters[0], ephemeralAESTagged, targetKeyTagged, targetPublicKeyTagged, unwrappedTargetKeySize);
                    }
                    else
                    {
                        WK1 = new DerSequence(version, label_WrappedKeyV1, wrappingParameters[0], ephemeralAESTagged, targetKeyTagged, targetPublicKeyTagged, keyUsageExtension, unwrappedTargetKeySize);
                    }
                }
                else // ECC unwrapped key size explicitly added only by default for RSA
                {
                    if(keyUsageExtension is null)
                    {
                        WK1 = new DerSequence(version, label_WrappedKeyV1, wrappingParameters[0], ephemeralAESTagged, targetKeyTagged, targetPublicKeyTagged);
                    }
                    else
                    {
                        WK1 = new DerSequence(version, label_WrappedKeyV1, wrappingParameters[0], ephemeralAESTagged, targetKeyTagged, targetPublicKeyTagged, keyUsageExtension);
                    }
                }
            }

            DerUtf8String label_WrappedKeyV0 = new(System.Text.Encoding.UTF8.GetBytes("WK0"));

            // Test key
            DerSequence? unwrappingKeyParams = Asn1Sequence.GetInstance(wrappingPublicKey) as DerSequence;
            // The wrapping public key passes the same SubjectPublicKeyInfo shape check and is
            // copied into the outer sequence unchanged.
            if (unwrappingKeyParams is null || unwrappingKeyParams.Count != 2 ||
                unwrappingKeyParams[0] is not DerSequence wrapAlgIdent || wrapAlgIdent[0] is not DerObjectIdentifier ||
                unwrappingKeyParams[1] is not DerBitString)
            {
                throw new System.Exception("Invalid wrapping public key");
            }

            DerSequence shaECDSAAlgoIdent = new(X9ObjectIdentifiers.ECDsaWithSha256); // Only supported signature
            // The signature covers only the DER of WK1, not the outer wrapper, the wrapping key or
            // the algorithm identifier.
            byte[] signatureBytes = hsm.SignData(sentriXSigningKey, null, WK1.GetEncoded(), "SHA256WITHECDSA");
            // The raw signature is split into two equal halves, so a 64-byte result gives
            // mpiLength 32; BCHelper builds the bit string contents from the bytes and that
            // length.
            int mpiLength = signatureBytes.Length / 2;
            DerBitString signatureDerBits = new(SentrixSupport.BCHelper.GetAsnSignature(signatureBytes, mpiLength));

            // The outer sequence holds the "WK0" label, WK1, the wrapping public key, the
            // ECDSA-with-SHA256 identifier and the signature bits, and is returned DER-encoded.
            return new DerSequence(label_WrappedKeyV0, WK1, unwrappingKeyParams, shaECDSAAlgoIdent, signatureDerBits).GetEncoded();
        }
    }
}
