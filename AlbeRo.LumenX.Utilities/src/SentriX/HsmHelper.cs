namespace AlbeRo.LumenX.Utilities.SentriX
{
    using AlbeRo.Logger;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;
    using Net.Pkcs11Interop.Common;
    using Net.Pkcs11Interop.HighLevelAPI;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.Nist;
    using Org.BouncyCastle.Asn1.Pkcs;
    using Org.BouncyCastle.Asn1.Sec;
    using Org.BouncyCastle.Asn1.TeleTrust;
    using Org.BouncyCastle.Asn1.X9;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.EC;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.Utilities.IO.Pem;
    using SentrixSupport;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Builds and parses wrapped key structures: SEQUENCE { [0] EXPLICIT INTEGER version,
    /// UTF8String 'WKn', algorithm SEQUENCE, tagged elements [1] to [5] }. WK1 is the wrapped key
    /// itself. WK0 is an outer structure holding a WK1, then an optional public key, signature
    /// algorithm and signature. The DER writers in WrapKey and the byte-level readers below must
    /// agree on this layout.
    /// </summary>
    public static class HsmHelper
    {
        /// <summary>
        /// NullLogger discards every entry, so LogError calls in this class leave no trace.
        /// Failures in the helpers reach callers only as null results; progress and success
        /// messages go through DAIOLogManager.
        /// </summary>
        private static readonly ILogger<HSM> _logger = NullLogger<HSM>.Instance;

        /// <summary>
        /// Public OID for the NIST P-256 curve in contexts where it is ambiguous whether
        /// this identifier represents NISTP-256 or the prime256v1 curve (both are allowed).
        /// </summary>
        private const string NIST_P256_OID = "1.2.840.10045.3.1.7";

        /// <summary>
        /// Enumerates key types that can be wrapped
        /// </summary>
        public enum KeyType {
            /// <summary>
            /// Negative so that a single "&lt;= UnknownType" test in ParseSecret rejects both
            /// unknown algorithms and unsupported curves.
            /// </summary>
            Ecc_UnsupportedCurve = -1,
            UnknownType = 0,
            Rsa = 1,
            Ecc = 2,
            Aes = 3,
        }

        /// <summary>
        /// Enumerates types of secrets
        /// </summary>
        public enum SecretType {
            UnknownType = 0,
            DsxSecret = 1,  //  This is a proprietary secret for the administrative Remote Shell component of AlbeRo's HSM software package.
            WrappedKey = 2,
        }

        /// <summary>
        /// Used for serializing/exchanging key wrappings in a standardized format.  The inner wrapping mechanism uses
        /// AES key wrap per RFC 3394 (with padding).  The outer wrapping mechanism uses RSA OAEP.  Standard wrappings include
        /// algorithm identifiers and object identifiers that can be used by interoperating systems to ensure that the correct
        /// unwrapping and import behaviors are imposed on the incoming key.
        /// </summary>
        /// <param name="keyBytes">The raw bits of the key to be wrapped</param>
        /// <param name="templateObject">
        /// A P11 object template, defined as a <see cref="List{IObjectAttribute}"/> where each attribute is set according to the
        /// key attributes of the key being wrapped.  The attributes considered during wrapping are: 
        /// <list type="bullet">
        ///   <item><description><see cref="CKA.CKA_KEY_TYPE"/></description></item>
        ///   <item><description><see cref="CKA.CKA_CLASS"/></description></item>
        ///   <item><description><see cref="CKA.CKA_LABEL"/></description></item>
        ///   <item><description><see cref="CKA.CKA_VALUE_LEN"/></description></item>
        /// </list>
        /// </param>
        /// <param name="wrapModulus">
        /// The modulus of the RSA public key used to wrap with the RSA OAEP mechanism.
        /// </param>
        /// <param name="wrapExponent">
        /// An optional RSA exponent to use during RSA-OAEP wrap.  (Standard public exponent is used if this is not provided.)
        /// </param>
        /// <returns>DER encoded wrapped key structure, or null when the key cannot be wrapped</returns>
        public static byte[] WrapKey(byte[] keyBytes, object templateObject, byte[] wrapModulus, byte[] wrapExponent = null)
        {
            // A wrong template type raises ArgumentException. Every other failure inside the try
            // is rethrown as a plain Exception whose message gets the "WrapKey: Exception in key
            // wrapping: " prefix, so the original type and stack are lost. Public keys and
            // failures in the RSA or AES wrap or the structure builders return null instead of
            // throwing.
            DAIOLogManager.GetCurrentClassLogger().Info("Begin: Wrap key for HSM");
            var wrappedBytes = (byte[])null;
            var keyType = "<Unknown>";
            var attributesList = templateObject as List<IObjectAttribute>;
            if (!(templateObject is List<IObjectAttribute>))
            {
                throw new ArgumentException("WrapKey: TemplateObject must be of type List<IObjectAttribute>");
            }
            // These reads run before the try block, so their exceptions reach the caller
            // unchanged.
            var templateClass = CryptokiTemplateParser.GetObjectClass(attributesList);
            var templateType = CryptokiTemplateParser.GetKeyType(attributesList);
            var curveLabel = CryptokiTemplateParser.GetLabel(attributesList);
            var valueLength = CryptokiTemplateParser.GetValueLength(attributesList);

            try
            {
                var keyIsAes = false;
                var keyIsEcc = false;
                var keyIsRsa = false;
                var symKeyLength = 0;
                var curveOid = (Asn1Encodable)null;

                if (templateType == CKK.CKK_AES)
                {
                    // A CKA_VALUE_LEN of zero counts as not given and skips the cross-check. A
                    // value length of 32 with a 16-byte key throws.
                    if ((valueLength != 0) && ((long)valueLength != keyBytes.Length))
                    {
                        throw new Exception(string.Format("WrapKey: Unexpected AES key size {0} (Expected {1} bytes)", keyBytes.Length, valueLength));
                    }
                    if ((keyBytes.Length != 16) && (keyBytes.Length != 24) && (keyBytes.Length != 32))
                    {
                        throw new Exception(string.Format("WrapKey: Unsupported AES key size {0} (Expected 16, 24, or 32 bytes (AES 128, 192, or 256 bits))", keyBytes.Length));
                    }

                    keyIsAes = true;
                    symKeyLength = keyBytes.Length;
                    keyType = string.Format("AES key ({0}, {1} bits)", NistObjectIdentifiers.Aes.Id, 8 * symKeyLength);
                }
                else
                {
                    // Only non-AES keys reach here. Public keys are not wrapped and give null
                    // rather than an error.
                    if (templateClass == CKO.CKO_PUBLIC_KEY)
                    {
                        return null;
                    }
                    else if (templateClass != CKO.CKO_PRIVATE_KEY)
                    {
                        throw new Exception(string.Format("WrapKey: Unexpected key class: {0}", templateClass));
                    }

                    //  Look at the passed in key to figure out what kind of private key it is.  If RSA we need to 
                    //  find the modulus.  If ECC, we need to find the curve OID. 
                    var keyBytesSequence = Asn1Sequence.GetInstance(keyBytes) as DerSequence;
                    // GetInstance throws on bytes that are not DER, and the catch below turns that
                    // into a WrapKey exception. A sequence that is not a DerSequence lands in this
                    // null check.
                    if (keyBytesSequence == null)
                    {
                        throw new Exception("WrapKey: Expected private key as DER SEQUENCE.");
                    }
                    if ((keyBytesSequence.Count < 3) || (keyBytesSequence[0] == null)
                       || (keyBytesSequence[1] == null) || (keyBytesSequence[2] == null))
                    {
                        throw new Exception("WrapKey: Invalid key ASN.1 private key data.");
                    }
                    var versionInt = keyBytesSequence[0] as DerInteger;
                    var intVersion = versionInt?.IntValueExact;

                    //  The second element may be an algorithm sequence, the private key octets, or an integer (RSA modulus).
                    var nestedKeySequence = keyBytesSequence[1] as DerSequence;
                    // Three layouts are told apart by element types. PKCS#8 PrivateKeyInfo has
                    // INTEGER, algorithm SEQUENCE, OCTET STRING. SEC1 ECPrivateKey has INTEGER 1,
                    // OCTET STRING, [0] parameters, [1] public key. PKCS#1 RSAPrivateKey has
                    // version, modulus, public exponent and so on.
                    var privateKeyDos = keyBytesSequence[1] as DerOctetString;
                    var nestedKeyInteger = keyBytesSequence[1] as DerInteger;
                    var innerKeyOctets = keyBytesSequence[2] as DerOctetString;
                    var publicKeyInfoInteger = keyBytesSequence[2] as DerInteger;
                    var privateKeyParams = keyBytesSequence[2] as DerTaggedObject;
                    var publicKeyParams = (keyBytesSequence.Count > 3) ? keyBytesSequence[3] as DerTaggedObject : null;

                    if (templateType != CKK.CKK_EC && templateType != CKK.CKK_RSA)
                    {
                        throw new Exception(string.Format("WrapKey: Unexpected key type: {0}", templateType));
                    }

                    // The template type, not the ASN.1 content, picks the branch. An EC template
                    // with RSA bytes fails the element type checks below.
                    if (templateType == CKK.CKK_EC)
                    {
                        //  A PKCS#8 key carries the curve in its algorithm sequence and the EC private key structure
                        //  inside an octet string; take the private key bits and the optional public key from there.
                        if ((nestedKeySequence != null) && (innerKeyOctets != null))
                        {
                            // In the PKCS#8 case, keyBytes and the tagged elements are rewritten
                            // to look like a SEC1 key: the curve parameter is re-tagged [0]
                            // explicit and keyBytes becomes the inner ECPrivateKey. If any inner
                            // check fails, the outer elements stay as found and normally fail the
                            // validation that follows.
                            var innerKeySequence = Asn1Sequence.GetInstance(innerKeyOctets.GetOctets()) as DerSequence;
                            if ((nestedKeySequence.Count >= 2) && (nestedKeySequence[1] != null)
                                && (nestedKeySequence[0] is DerObjectIdentifier)
                                && (innerKeySequence != null) && (innerKeySequence.Count >= 2)
                                && (innerKeySequence[0] is DerInteger) && (innerKeySequence[1] is DerOctetString))
                            {
                                privateKeyDos = innerKeySequence[1] as DerOctetString;
                                keyBytes = innerKeyOctets.GetOctets();
                                privateKeyParams = new DerTaggedObject(true, 0, nestedKeySequence[1]);
                                if ((innerKeySequence.Count > 2) && (innerKeySequence[2] is DerTaggedObject))
                                {
                                    publicKeyParams = innerKeySequence[2] as DerTaggedObject;
                                }
                                else
                                {
                                    // Index 2 of the inner sequence is taken whatever its tag
                                    // number. The check below requires it to hold a BIT STRING
                                    // when present.
                                    publicKeyParams = null;
                                }
                            }
                        }

                        if ((privateKeyDos == null) || (privateKeyParams == null) ||
                            (!(privateKeyParams.GetObject() is DerObjectIdentifier) && (!(privateKeyParams.GetObject() is DerSequence)))
                            || ((publicKeyParams != null) && !(publicKeyParams.GetObject() is DerBitString))
                        )
                        {
                            throw new Exception("WrapKey: Invalid ECC private key data");
                        }

                        //  The private key params element is either the curve OID or is a sequence
                        var ecPrivateOid = privateKeyParams.GetObject() as DerObjectIdentifier;
                        var ecPrivateParam = privateKeyParams.GetObject() as DerSequence;
                        // The curve can come from the key, as an OID or explicit parameters, or
                        // from the template's CKA_LABEL; at least one is required.
                        if ((ecPrivateOid == null) && (curveLabel == null) && (ecPrivateParam == null))
                        {
                            throw new Exception("WrapKey: ECC private key curve ID not found");
                        }
                        // A template label equal to NIST_P256_OID is accepted with any key curve
                        // OID. The key's own OID then replaces the label on the next step.
                        if ((ecPrivateOid != null) && (curveLabel != null) 
                            && (curveLabel != NIST_P256_OID) && (curveLabel != ecPrivateOid.Id))
                        {
                            throw new Exception("WrapKey: ECC private key curve ID mismatch");
                        }
                        if (ecPrivateOid != null)
                        {
                            curveLabel = ecPrivateOid.Id;
                        }
                        // Count of private key octets, e.g. 48 for a P-384 key. It is compared
                        // with the curve length in bytes.
                        symKeyLength = privateKeyDos.GetOctets().Length;

                        var curveLength = 0;
                        var keySize = 0;
                        if (curveLabel != null)
                        {
                            curveLength = BCHelper.GetCurveInfoByOid(curveLabel, out _, out _);
                        }
                        else if (ecPrivateParam != null)
                        {
                            curveLength = BCHelper.GetCurveLengthByParameters(ecPrivateParam.GetDerEncoded(), out keySize);
                        }
                        // The length check is skipped when the label is NIST_P256_OID.
                        if ((curveLabel != NIST_P256_OID) && (curveLength != symKeyLength))
                        {
                            throw new Exception("WrapKey: ECC private key length mismatch");
                        }
                        // A named curve is stored by OID. Explicit parameters are carried over as
                        // the SEQUENCE found in the key.
                        if (curveLabel != null)
                        {
                            curveOid = new DerObjectIdentifier(curveLabel);
                            keyType = string.Format("ECC key ({0}, curve {1})", X9ObjectIdentifiers.IdECPublicKey.Id, curveLabel);
                        }
                        else
                        {
                            curveOid = privateKeyParams.GetObject();
                            keyType = "ECC key (" + X9ObjectIdentifiers.IdECPublicKey.Id + ", curve <explicit parameters>)";
                        }

                        keyIsEcc = true;
                    }
                    else
                    {
                        // RSA keys are accepted only in PKCS#1 form, with the modulus INTEGER at
                        // index 1 and the public exponent at index 2. A PKCS#8 RSA key has a
                        // SEQUENCE at index 1 and fails here.
                        if ((nestedKeyInteger == null) || (publicKeyInfoInteger == null) || (keyBytesSequence.Count < 6))
                        {
                            throw new Exception("WrapKey: Invalid RSA private key data.");
                        }

                        //  The modulus is the second integer of the RSA private key sequence.
                        var rsaModulusBits = nestedKeyInteger.PositiveValue.BitLength;
                        // Feeds the [4] key size element. A 2048-bit modulus gives 256 bytes and
                        // writes 2048 back; a 2047-bit modulus gives 255 and writes 2040.
                        symKeyLength = rsaModulusBits / 8;
                        if (rsaModulusBits < 1024)
                        {
                            throw new Exception("WrapKey: Invalid RSA key size. (Expected >= 1024 bits)");
                        }

                        // qualifies RSA key
                        keyIsRsa = true;
                        keyType = string.Format("RSA key ({0}, {1} bits)", PkcsObjectIdentifiers.RsaEncryption.Id, rsaModulusBits);
                    }
                }

                //
                //  At this point the key being wrapped is known.  It is wrapped with the RSA public key (modulus and
                //  optional exponent) passed in.
                //
                var wrappedBytesForRsaKey = (byte[])null;
                var wrappingKeyForAes = (byte[])null;
                // 16 bytes gives an AES-128 ephemeral key, matching the KeySize set in
                // WrapWithAes. This same array must be used for the later WrapWithAes calls,
                // because its RSA-wrapped copy is what the receiver recovers.
                var ephemeralAesKey = new byte[16];
                var secretBytesForAes = keyBytes;       // what we're actually going to wrap

                if (keyIsAes | keyIsRsa | keyIsEcc)
                {
                    if (keyIsRsa | keyIsEcc)
                    {
                        // A fresh key for every call, taken from the platform's cryptographic
                        // random generator.
                        using var rng = RandomNumberGenerator.Create();
                        rng.GetBytes(ephemeralAesKey);
                        secretBytesForAes = ephemeralAesKey;       //  asymmetric keys are wrapped with a random ephemeral AES key, which in turn is wrapped with RSA
                    }

                    // create the RSA OAEP wrapping using the public key data
                    wrappedBytesForRsaKey = HsmHelper.WrapWithRsa(secretBytesForAes, wrapModulus, wrapExponent);     //  Data integrity for this key must be handled at the HSM when received
                    // For an AES key the key itself is RSA-wrapped directly and must fit the OAEP
                    // limit noted in WrapWithRsa. 16 to 32 bytes fits for a 1024-bit or larger
                    // modulus.
                    if (wrappedBytesForRsaKey == null)
                    {
                        // failed to wrap
                        return null;
                    }

                    if (keyIsAes)
                    {
                        //  For an AES key, the RSA wrapped key bytes are placed in the wrapped key structure and returned.
                        var wrappingInteger = new DerInteger(2);		                                            //  wrapping version 2
                        var wrappingVersion = new DerTaggedObject(true, 0, wrappingInteger);				//  @0 explicit DER INTEGER
                        var repWrap = new DerUtf8String("WK1");						                        //  This identifies the structure as a wrapped key structure
                        var algorithmAES = NistObjectIdentifiers.Aes;
                        var nullNode = DerNull.Instance;
                        var algorithmPlusNullNodeSequence = new DerSequence(new Asn1Encodable[] { algorithmAES, nullNode });           //  Algorithm of the wrapped key
                        var octetStringWrappedKey = new DerOctetString(wrappedBytesForRsaKey);
                        var taggedWrappedKey = new DerTaggedObject(false, 1, octetStringWrappedKey);                 //  @1 implicit DER OCTET STRING
                        // Written in bits, e.g. a 24-byte key writes 192.
                        var symKeyBits = new DerInteger(8 * symKeyLength);
                        var taggedSymKeyBits = new DerTaggedObject(true, 4, symKeyBits);			//  @4 explicit DER INTEGER
                        // Resulting layout is SEQUENCE { [0] 2, 'WK1', { aes OID, NULL }, [1]
                        // RSA-wrapped key, [4] key bits }. Symmetric keys get no [2] or [3]
                        // element.
                        var wrappedKeySequence = new DerSequence(wrappingVersion, repWrap, algorithmPlusNullNodeSequence, taggedWrappedKey, taggedSymKeyBits);

                        // DER encode the wrapped container (as a sequence) and
                        // provide that encoding as the key wrapping
                        wrappedBytes = wrappedKeySequence.GetDerEncoded();
                        DAIOLogManager.GetCurrentClassLogger().Info("Success: Wrapped " + keyType);
                        return wrappedBytes;
                    }
                    else
                    {
                        //  For either an ECC or an RSA key, the key is wrapped with the ephemeral AES key, and the
                        //  RSA wrapped ephemeral key is stored alongside it.
                        wrappingKeyForAes = wrappedBytesForRsaKey;
                        // Restores the key that gets AES-wrapped. For PKCS#8 EC input this is the
                        // inner ECPrivateKey taken above.
                        secretBytesForAes = keyBytes;
                    }
                }

                // Not supported
                if (wrappingKeyForAes == null)
                {
                    // Not supported
                    return null;
                }

                if (keyIsEcc)
                {
                    // The structure builders need a named curve. Keys that carried only explicit
                    // parameters end here with an exception.
                    if (curveLabel == null)
                    {
                        throw new Exception("WrapKey: ECC private key curve ID not found");
                    }

                    //  Now we have to construct the private key structure, which is an ANSI X9.62/FIPS 186-4 ECC private key
                    var privateKeySequence = BuildEccPrivateKeyStructure(secretBytesForAes, curveLabel);
                    var publicKeySequence = BuildEccPublicKeyStructure(secretBytesForAes, curveLabel);
                    if ((privateKeySequence == null) || (publicKeySequence == null))
                    {
                        return null;
                    }

                    //  Wrap the private key structure with the ephemeral AES key.
                    wrappedBytesForRsaKey = HsmHelper.WrapWithAes(privateKeySequence, ephemeralAesKey);
                    // Wrapped with the same ephemeral key whose RSA-wrapped form goes into [1]. A
                    // null from this wrap gives a null result, not an exception.
                    if (wrappedBytesForRsaKey == null)
                    {
                        return null;
                    }

                    //  fill in the sequence wrapper for the wrapped key as a whole
                    var wrappingInteger = new DerInteger(2);			                                        //  wrapping version 2
                    var wrappingVersion = new DerTaggedObject(true, 0, wrappingInteger);				        //  @0 explicit DER INTEGER
                    var repWrap = new DerUtf8String("WK1");						                                //  This identifies the structure as a wrapped key structure
                    var algorithmIdEcpk = X9ObjectIdentifiers.IdECPublicKey;
                    var algorithmEcpkSequence = new DerSequence(new Asn1Encodable[] { algorithmIdEcpk, curveOid });             //  Algorithm of the wrapped key
                    // ECC layout is [0] 2, 'WK1', { id-ecPublicKey, curve }, [1] RSA-wrapped
                    // ephemeral key, [2] AES-wrapped private key, [3] public key. No [4] size
                    // element is written for ECC.
                    var taggedWrappingKey = new DerOctetString(wrappingKeyForAes);
                    var taggedWrappingKeyForAes = new DerTaggedObject(false, 1, taggedWrappingKey);             //  @1 implicit DER OCTET STRING
                    var taggedWrappedKey = new DerOctetString(wrappedBytesForRsaKey);
                    var taggedWrappedKeyForAes = new DerTaggedObject(false, 2, taggedWrappedKey);               //  @2 implicit DER OCTET STRING
                    var publicKey = Asn1Sequence.GetInstance(publicKeySequence);
                    var taggedPublicKey = new DerTaggedObject(true, 3, publicKey);                              //  @3 explicit public key sequence
                    var wrappedKeySequence = new DerSequence(wrappingVersion, repWrap
                        , algorithmEcpkSequence, taggedWrappingKeyForAes, taggedWrappedKeyForAes, taggedPublicKey);

                    // DER encode the wrapped container (as a sequence) and
                    // provide that encoding as the key wrapping
                    wrappedBytes = wrappedKeySequence.GetDerEncoded();
                }
                else if (keyIsRsa)
                {
                    //  Now we have to construct the RSA private and public key structures
                    var k8Sequence = HsmHelper.BuildRsaPrivateKeyStructure(secretBytesForAes);
                    var pubk1Sequence = HsmHelper.BuildRsaPublicKeyStructure(secretBytesForAes);
                    if ((k8Sequence == null) || (pubk1Sequence == null))
                    {
                        return null;
                    }

                    //  Wrap the private key structure with the ephemeral AES key.
                    wrappedBytesForRsaKey = HsmHelper.WrapWithAes(k8Sequence, ephemeralAesKey);
                    if (wrappedBytesForRsaKey == null)
                    {
                        //  failed to wrap
                        return null;
                    }

                    //  fill in the sequence wrapper for the wrapped key as a whole
                    var wrappingInteger = new DerInteger(2);			                                        //  wrapping version 2
                    var versionWrap = new DerTaggedObject(true, 0, wrappingInteger);				            //  @0 explicit DER INTEGER
                    var repWrap = new DerUtf8String("WK1");						                                //  This identifies the structure as RSA wrapped key
                    var algorithmIdPkcs01 = PkcsObjectIdentifiers.RsaEncryption;
                    var algorithmPkcs01Sequence = new DerSequence(new Asn1Encodable[] { algorithmIdPkcs01, DerNull.Instance });   //  RSA algorithm parameters are NULL
                    var taggedWrappingKey = new DerOctetString(wrappingKeyForAes);
                    var taggedWrappingKeyForAes = new DerTaggedObject(false, 1, taggedWrappingKey);             //  @1 implicit DER OCTET STRING
                    var taggedWrappedKey = new DerOctetString(wrappedBytesForRsaKey);
                    var taggedWrappedKeyForAes = new DerTaggedObject(false, 2, taggedWrappedKey);               //  @2 implicit DER OCTET STRING
                    var publicKey = Asn1Sequence.GetInstance(pubk1Sequence);
                    var taggedPublicKey = new DerTaggedObject(true, 3, publicKey);                              //  @3 explicit public key sequence
                    // The RSA layout adds [4] after [3]. ExtractWrappedKeysAndType reads [3] and
                    // [5] before [4], so this order must be kept.
                    var symKeyBits = new DerInteger(8 * symKeyLength);
                    var taggedSymKeyBits = new DerTaggedObject(true, 4, symKeyBits);                            //  @4 explicit INTEGER
                    var wrappedKeySequence = new DerSequence(versionWrap, repWrap
                        , algorithmPkcs01Sequence
                        , taggedWrappingKeyForAes, taggedWrappedKeyForAes, taggedPublicKey, taggedSymKeyBits);

                    // DER encode the wrapped container (as a sequence) and
                    // provide that encoding as the key wrapping
                    wrappedBytes = wrappedKeySequence.GetDerEncoded();
                }
                DAIOLogManager.GetCurrentClassLogger().Info("Success: Wrapped " + keyType);

            }
            catch (Exception ex)
            {
                // Only the message of the inner exception survives here.
                throw new Exception("WrapKey: Exception in key wrapping: " + ex.Message);
            }

            return wrappedBytes;
        }

        /// <summary>
        /// Wraps a byte block with AES key wrap (RFC 3394, six rounds).  The input is first padded to a whole number of
        /// AES blocks, each pad byte holding the pad count.
        /// </summary>
        /// <param name="toWrapBytes">The bytes to wrap</param>
        /// <param name="wrapKey">The AES key used for wrapping</param>
        /// <param name="paddingIvIn">Optional 8-byte integrity value (defaults to 0xA6 repeated)</param>
        /// <param name="aesIvIn">Optional AES IV</param>
        /// <returns>The wrapped bytes, or null on failure</returns>
        public static byte[] WrapWithAes(byte[] toWrapBytes, byte[] wrapKey, byte[] paddingIvIn = null, byte[] aesIvIn = null)
        {
            // Returns null for a null key or input and for any exception, including a key length
            // the platform AES rejects.
            var wrappedBytes = (byte[])null;
            if ((wrapKey == null) || (toWrapBytes == null))
            {
                return wrappedBytes;
            }

            try
            {
                //  The data follows an 8-byte integrity block and is padded to a whole number of AES blocks.
                var paddedLength = 16 * ((toWrapBytes.Length + 16) / 16);
                // Worked example: 30 bytes pad to 32 with padCount 2, and 32 bytes pad to 48 with
                // padCount 16. At least one pad byte is always present, so the unwrap can read the
                // count from the last byte.
                var padCount = paddedLength - toWrapBytes.Length;
                var plainBytes = new byte[8 + paddedLength];
                Array.Copy(toWrapBytes, 0, plainBytes, 8, toWrapBytes.Length);
                for (var i = 8 + toWrapBytes.Length; i < plainBytes.Length; i++)
                {
                    plainBytes[i] = (byte)padCount;
                }

                var defaultIntegrity = new byte[] { 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6 };
                var integritySource = paddingIvIn ?? defaultIntegrity;
                var register = new byte[8];
                // A shorter integrity value is zero-filled to 8 bytes and a longer one is cut to
                // 8. UnwrapWithAes applies the same rule, so both sides must pass the same value.
                Array.Copy(integritySource, 0, register, 0, Math.Min(register.Length, integritySource.Length));

                var aesIv = new byte[16];
                if (aesIvIn != null)
                {
                    Array.Copy(aesIvIn, 0, aesIv, 0, Math.Min(aesIv.Length, aesIvIn.Length));
                }

                // ECB with no padding, one 16-byte block per call, gives the raw AES block
                // function that the RFC 3394 steps are built on.
                using var aes = Aes.Create();
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.BlockSize = 128;
                aes.KeySize = 128;
                aes.Key = wrapKey;
                aes.IV = aesIv;

                // n 64-bit blocks follow the integrity block. A 30-byte input gives 40 bytes of
                // plainBytes and n = 4.
                var blockCount = plainBytes.Length / 8 - 1;
                // Index 0 of blocks stays unused, so blocks 1..n keep the RFC numbering.
                var blocks = new byte[8 * (blockCount + 1)];
                Array.Copy(plainBytes, 8, blocks, 8, 8 * blockCount);

                // Six rounds, j = 0..5, giving 6n encryptions in all, e.g. 24 for n = 4.
                for (var round = 0; round <= 5; round++)
                {
                    for (var index = 1; index <= blockCount; index++)
                    {
                        // t = n*j + i runs from 1 to 6n. For n = 4, j = 5, i = 4, t is 24.
                        var counter = (ulong)(blockCount * round + index);
                        var input = new byte[16];
                        Array.Copy(register, 0, input, 0, 8);
                        Array.Copy(blocks, 8 * index, input, 8, 8);

                        byte[] output;
                        using (var encryptor = aes.CreateEncryptor())
                        {
                            output = encryptor.TransformFinalBlock(input, 0, input.Length);
                        }

                        for (var i = 0; i < 8; i++)
                        {
                            // t is XORed big-endian into the register, so for small t only the
                            // last bytes change.
                            register[i] = (byte)(output[i] ^ (byte)(counter >> (8 * (7 - i))));
                        }
                        Array.Copy(output, 8, blocks, 8 * index, 8);
                    }
                }

                // Output is 8 + 8n bytes, e.g. 40 for a 30-byte input.
                wrappedBytes = new byte[8 * (blockCount + 1)];
                Array.Copy(register, 0, wrappedBytes, 0, 8);
                Array.Copy(blocks, 8, wrappedBytes, 8, 8 * blockCount);
            }
            catch (Exception ex)
            {
                _logger.LogError("WrapWithAes: Exception: {0}", ex.Message);
                wrappedBytes = null;
            }
            return wrappedBytes;
        }

        /// <summary>
        /// Reverses <see cref="WrapWithAes"/>: unwraps with AES key wrap, checks the integrity block and strips the padding.
        /// </summary>
        /// <param name="wrappedBytes">The wrapped bytes</param>
        /// <param name="unwrapKey">The AES key used for unwrapping</param>
        /// <param name="paddingIvIn">Optional 8-byte integrity value (defaults to 0xA6 repeated)</param>
        /// <param name="aesIvIn">Optional AES IV</param>
        /// <returns>The unwrapped bytes, or null on failure</returns>
        public static byte[] UnwrapWithAes(byte[] wrappedBytes, byte[] unwrapKey, byte[] paddingIvIn = null, byte[] aesIvIn = null)
        {
            // Returns null for null inputs, for any exception and for an integrity mismatch.
            var unwrappedBytes = (byte[])null;
            if ((unwrapKey == null) || (wrappedBytes == null))
            {
                return unwrappedBytes;
            }

            try
            {
                var defaultIntegrity = new byte[] { 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6 };
                var integritySource = paddingIvIn ?? defaultIntegrity;
                var expectedIntegrity = new byte[8];
                Array.Copy(integritySource, 0, expectedIntegrity, 0, Math.Min(expectedIntegrity.Length, integritySource.Length));

                var aesIv = new byte[16];
                if (aesIvIn != null)
                {
                    Array.Copy(aesIvIn, 0, aesIv, 0, Math.Min(aesIv.Length, aesIvIn.Length));
                }

                using var aes = Aes.Create();
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.BlockSize = 128;
                aes.KeySize = 128;
                aes.Key = unwrapKey;
                aes.IV = aesIv;

                // n comes from the wrapped length, so the input must be the whole 8 + 8n bytes
                // that WrapWithAes produced.
                var blockCount = wrappedBytes.Length / 8 - 1;
                var register = new byte[8];
                Array.Copy(wrappedBytes, 0, register, 0, 8);
                var blocks = new byte[8 * (blockCount + 1)];
                Array.Copy(wrappedBytes, 8, blocks, 8, 8 * blockCount);

                // Rounds and blocks run in reverse, with t XORed in before decryption. This undoes
                // each WrapWithAes step in the opposite order.
                for (var round = 5; round >= 0; round--)
                {
                    for (var index = blockCount; index >= 1; index--)
                    {
                        var counter = (ulong)(blockCount * round + index);
                        var input = new byte[16];
                        for (var i = 0; i < 8; i++)
                        {
                            input[i] = (byte)(register[i] ^ (byte)(counter >> (8 * (7 - i))));
                        }
                        Array.Copy(blocks, 8 * index, input, 8, 8);

                        byte[] output;
                        using (var decryptor = aes.CreateDecryptor())
                        {
                            output = decryptor.TransformFinalBlock(input, 0, input.Length);
                        }

                        Array.Copy(output, 0, register, 0, 8);
                        Array.Copy(output, 8, blocks, 8 * index, 8);
                    }
                }

                // The recovered register must equal the integrity value. A wrong key or altered
                // data fails here.
                if (register.SequenceEqual(expectedIntegrity))
                {
                    // Every pad byte holds the pad count, so the last byte alone gives the length
                    // to strip. 32 padded bytes ending in 0x02 give back 30.
                    int padCount = blocks[blocks.Length - 1];
                    unwrappedBytes = new byte[blocks.Length - 8 - padCount];
                    Array.Copy(blocks, 8, unwrappedBytes, 0, unwrappedBytes.Length);
                }
                else
                {
                    _logger.LogError("UnwrapWithAes: Unwrap authentication FAILED");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("UnwrapWithAes: Exception: {0}", ex.Message);
            }
            return unwrappedBytes;
        }

        /// <summary>
        /// Wraps a byte block with RSA OAEP (SHA-256, MGF1) using the given public key.
        /// </summary>
        /// <param name="toWrapBytes">The bytes to wrap</param>
        /// <param name="wrapModulus">The RSA public modulus</param>
        /// <param name="wrapExponent">Optional public exponent (defaults to 65537)</param>
        /// <returns>The wrapped bytes, or null on failure</returns>
        public static byte[] WrapWithRsa(byte[] toWrapBytes, byte[] wrapModulus, byte[] wrapExponent = null)
        {
            var wrappedBytes = (byte[])null;
            // 01 00 01 is the big-endian form of 65537.
            if (wrapExponent == null)
            {
                wrapExponent = new byte[] { 0x01, 0x00, 0x01 };
            }

            var cipher = CipherUtilities.GetCipher("RSA/ECB/OAEPWithSHA256AndMGF1Padding");
            try
            {
                // BigInteger(1, ...) reads the bytes as an unsigned big-endian magnitude, so a
                // leading zero byte does no harm.
                ICipherParameters publicKey = new RsaKeyParameters(false, new BigInteger(1, wrapModulus), new BigInteger(1, wrapExponent));
                cipher.Init(true, publicKey);
                // OAEP with SHA-256 takes at most k - 66 bytes, where k is the modulus length in
                // bytes: 190 for 2048 bits, 62 for 1024 bits. Longer input throws and gives null.
                wrappedBytes = cipher.DoFinal(toWrapBytes);
            }
            catch (Exception ex)
            {
                _logger.LogError("WrapWithRsa: Exception from Encrypt (OAEP): {0}", ex.Message);
            }
            return wrappedBytes;
        }

        /// <summary>
        /// Unwraps a byte block with RSA OAEP (SHA-256, MGF1) using the given private key.
        /// </summary>
        /// <param name="wrappedBytes">The wrapped bytes</param>
        /// <param name="wrapModulus">The RSA modulus</param>
        /// <param name="wrapExponent">The RSA private exponent</param>
        /// <returns>The unwrapped bytes, or null on failure</returns>
        public static byte[] UnwrapWithRsa(byte[] wrappedBytes, byte[] wrapModulus, byte[] wrapExponent = null)
        {
            var unwrappedBytes = (byte[])null;
            var cipher = CipherUtilities.GetCipher("RSA/ECB/OAEPWithSHA256AndMGF1Padding");
            try
            {
                // The key is built from modulus and private exponent only, without CRT values. The
                // exponent must be passed even though it defaults to null.
                ICipherParameters privateKey = new RsaKeyParameters(true, new BigInteger(1, wrapModulus), new BigInteger(1, wrapExponent));
                cipher.Init(false, privateKey);
                unwrappedBytes = cipher.DoFinal(wrappedBytes);
            }
            catch (Exception ex)
            {
                _logger.LogError("UnwrapWithRsa: Exception from Decrypt (OAEP): {0}", ex.Message);
            }
            return unwrappedBytes;
        }


        /// <summary>
        /// Given a byte stream, presumably containing a standard "simple" key wrapping in DER sequence form,
        /// identify whether this is a AlbeRo secret (proprietary format that can't really be interoperated with
        /// outside of a Sentrix PKI-Aware system), if this is a standard key at all, and what key type is 
        /// expected to be unwrapped from the secret (raw key, RSA key, EC key).  
        /// 
        /// This function can also strip PEM encoding from the secret if the find function detects it.  Also, for 
        /// wrapped keys, this function can provide key details and wrapped key details.
        /// </summary>
        /// <param name="secret">Candidate secet to be examined.</param>
        /// <param name="typeOnly"> find the type but do not check the key type when it is determined to be a wrapped key</param>
        /// <param name="algOnly">Find the key alg but do not read the remaining key elements </param>
        /// <param name="secretVersion">The wrapping version found in the secret (defaults to 2).</param>
        /// <param name="keyAlg">Outputs the OID of the algorithm for the key in the wrapper.</param>
        /// <param name="keyParams">Outputs additional parameters - the curve OID for EC.</param>
        /// <param name="ephemeralKey">For RSA OEAP wrappings, this parameter will provide the RSA encoded secret wrapper for the payload key</param>
        /// <param name="keyWrapped">For RSA OAEP wrappings, this parameter will provide the AES encoded key for the payload key</param>
        /// <param name="keyPublic">For asymmetric keys, this parameter will provide the public key</param>
        /// <param name="keySize">Provides the size of the wrapped key in bits, when present.</param>
        /// <param name="wrapPublic">For outer wrapping structures, the wrapping public key sequence.</param>
        /// <param name="signatureAlgorithm">For outer wrapping structures, the signature algorithm sequence</param>
        /// <param name="signature">For outer wrapping structures, the signature</param>
        /// <returns>A SecretType enumeration: UnknownType, DsxSecret, or WrappedKey</returns>
        public static SecretType ParseSecret(ref byte[] secret, bool typeOnly, bool algOnly, out int secretVersion, out DerObjectIdentifier keyAlg, out DerObjectIdentifier keyParams, out byte[] ephemeralKey, out byte[] keyWrapped, out byte[] keyPublic, out int keySize, out DerSequence wrapPublic, out DerSequence signatureAlgorithm, out byte[] signature)
        {
            // secret is indexed at 0..2 before the try block, so a null secret or one shorter than
            // three bytes throws to the caller.
            var versionFound = false;

            //  return values
            secretVersion = 2;
            keyAlg = null;
            keyParams = null;
            ephemeralKey = null;
            keyWrapped = null;
            keyPublic = null;
            keySize = 0;
            wrapPublic = null;
            signatureAlgorithm = null;
            signature = null;
            var errorString = "Not wrapped key";
            // Two error modes. Once errorThrow is set, failures reach the caller as an Exception
            // carrying errorString. All others are logged and return UnknownType.
            var errorThrow = false;

            //  Don't attempt HSM secret structure decoding if this is a AlbeRo-style DSX secret
            if ( (secret[0] == 'D') && (secret[1] == 'S') && (secret[2] == 'X') )
            {
                return SecretType.DsxSecret;
            }


            DerSequence contentSequence;

            int tag;
            int wrapTag;

            try
            {
                //  Look for the PEM header material
                var headerRsa = "-----BEGIN RSAOAEP WRAPPED KEY-----";
                var headerEcc = "-----BEGIN ASYMSYM WRAPPED KEY-----";
                if ((secret[0] == '-') && (secret[1] == '-') && (secret[2] == '-') && (secret[3] == '-'))
                {
                    var secretAsString = Encoding.ASCII.GetString(secret);
                    var headerIndexRsa = secretAsString.IndexOf(headerRsa);
                    var headerIndexEcc = secretAsString.IndexOf(headerEcc);
                    // The header may start at index 0 or 1 of the ASCII text.
                    if ((headerIndexRsa == 0) || (headerIndexRsa == 1) || (headerIndexEcc == 0) || (headerIndexEcc == 1))
                    {
                        //  This might be PEM formatted.  Try to decode it,
                        try
                        {
                            var pr = new PemReader(new StreamReader(new MemoryStream(secret), Encoding.Default));
                            var content = pr.ReadPemObject().Content;
                            if (content != null)
                            {
                                // secret is passed by ref, so the caller's variable now holds the
                                // DER bytes without PEM armour.
                                secret = content;
                            }
                        }
                        catch (Exception)
                        {
                            // The outer catch picks this up and rethrows with this message,
                            // because errorThrow is set.
                            errorString = "Invalid PEM key data";
                            errorThrow = true;
                            throw new Exception();
                        }
                    }
                }

                //  With any PEM encoding stripped, try to read the secret as a DER sequence.
                contentSequence = null;
                try
                {
                    // GetInstance throws on non-DER input. contentSequence then stays null and the
                    // loop reports it.
                    contentSequence = Asn1Sequence.GetInstance(secret) as DerSequence;
                }
                catch (Exception)
                {
                    //  Nothing caught here.  We will check contentSequence to see if it is null before using it anywhere though.
                }

                tag = 0;
                wrapTag = -1;

                //  An outer wrapping structure (WK0) holds the wrapped key structure (WK1), so this loop runs at most twice.
                while (wrapTag < 1)
                {
                    tag = 0;
                    if ((contentSequence == null) || (contentSequence.Count < 2))
                    {
                        if (typeOnly)
                        {
                            return SecretType.UnknownType;
                        }
                        errorString = "Not Wrapped Key sequence";
                        throw new Exception();
                    }

                    //  1) Tests for optional version element, tagged 0
                    if (contentSequence[tag] is DerTaggedObject versionTaggedElement && versionTaggedElement.TagNo == 0)
                    {
                        if (versionTaggedElement.GetObject() is DerInteger versionInt)
                        {
                            secretVersion = versionInt.IntValueExact;

                            //  Remember that we found the version tag, so that we don't erroneously find it in the wrap wrapping below.
                            versionFound = true;
                        }
                        // The [0] element is consumed even when it does not hold an INTEGER.
                        // secretVersion then keeps its default of 2.
                        tag++;
                    }

                    //  2) Test for the wrapping structure flag, a UTF8 string 'WKn'.
                    if ((contentSequence[tag] is DerUtf8String wrappingTypeElement) 
                        && (wrappingTypeElement.GetString().Length >= 3) 
                        && (wrappingTypeElement.GetString().Substring(0, 2) == "WK"))
                    {
                        // A suffix that is not a number makes int.Parse throw. With errorThrow
                        // still false, the outer catch returns UnknownType, even when typeOnly is
                        // set.
                        wrapTag = int.Parse(wrappingTypeElement.GetString().Substring(2));
                    }
                    // On the first pass, a missing flag leaves wrapTag at -1 and lands here. On
                    // the second pass, a missing flag leaves the previous value in place.
                    if ((wrapTag != 0) && (wrapTag != 1))
                    {
                        if (typeOnly)
                        {
                            return SecretType.UnknownType;
                        }
                        errorString = $"Not Wrapped Key structure flag 'WK{wrapTag}'";
                        throw new Exception();
                    }
                    tag++;

                    //  We only need to know the type here - no encapsulated data
                    if (typeOnly)
                    {
                        // With typeOnly, an outer WK0 structure returns here on its first pass,
                        // before its nested content is read.
                        return SecretType.WrappedKey;
                    }

                    //  For an outer wrapping structure, read the optional public key, signature algorithm and signature
                    //  that follow the nested wrapped key structure, then descend into it.
                    if ( wrapTag == 0)
                    {
                        //  Remember where the nested sequence is, so we start at the right place when we go down one level.
                        if (tag >= contentSequence.Count)
                        {
                            errorString = "Invalid Wrapped Key sequence";
                            throw new Exception();
                        }
                        // The nested WK1 sequence must come right after the flag. tagWrapped
                        // remembers its index while the trailing elements are read.
                        var tagWrapped = tag++;

                        // Only the inner WK1 may carry a version element.
                        if (versionFound)
                        {
                            errorString = "Unexpected Version field found in outer wrapping structure";
                            throw new Exception();
                        }

                        if (tag < contentSequence.Count)
                        {
                            if (contentSequence[tag] is DerSequence publicKeyDerSequence)
                            {
                                //  This should be the public key blob
                                wrapPublic = publicKeyDerSequence;
                                tag++;
                            }
                            else
                            {
                                //  Not a public key blob?  This is not what we were expecting.  Error.
                                errorString = "Invalid wrapping public key";
                                errorThrow = true;
                                throw new Exception();
                            }
                        }
                        if (tag < contentSequence.Count)
                        {
                            //  This should be the signature algorithm
                            if (contentSequence[tag] is DerSequence signatureAlgorithmSequence)
                            {
                                signatureAlgorithm = signatureAlgorithmSequence;
                                tag++;
                            }
                            else
                            {
                                //  Not signature algorithm?  Bail.
                                errorString = "Invalid signature algorithm";
                                errorThrow = true;
                                throw new Exception();
                            }
                        }
                        if (tag < contentSequence.Count)
                        {
                            //  This should be the signature
                            if (contentSequence[tag] is DerBitString signatureElement)
                            {
                                // The signature is returned as the bit string's octets, without
                                // tag or length.
                                signature = signatureElement.GetOctets();
                                tag++;
                            }
                            else
                            {
                                //  Not signature?  Bail.
                                errorString = "Invalid signature";
                                errorThrow = true;
                                throw new Exception();
                            }
                        }
                        // A non-sequence at tagWrapped becomes null and fails the check at the top
                        // of the next pass.
                        contentSequence = contentSequence[tagWrapped] as DerSequence;
                        tag = 0;
                    }
                }

                //  The wrapped key structure must have been reached
                if ((wrapTag != 1) || (contentSequence == null) || (contentSequence.Count < tag + 2))
                {
                    errorString = "Not wrapped key";
                    throw new Exception();
                }

                //  Key structure << SEQUENCE( SEQUENCE[ algorithm ID, OPT:curve ID ],  [ DOS "secret bytes" ] <, [ BIT STRING public data ]... > >
                var keyStructureSequence = contentSequence[tag] as DerSequence;
                if (keyStructureSequence == null)
                {
                    errorString = "Invalid wrapped key algorithm";
                    errorThrow = true;
                    throw new Exception();
                }

                //  1) Read the key algorithm OID - for EC, RSA or AES
                if (CheckKeyAlgorithm(keyStructureSequence, out keyAlg, out keyParams) <= KeyType.UnknownType)
                {
                    // "<= UnknownType" also rejects Ecc_UnsupportedCurve, which is -1.
                    errorString = "Unrecognized wrapped key algorithm";
                    errorThrow = true;
                    throw new Exception();
                }
                // With algOnly, only keyAlg and keyParams are filled.
                if (algOnly)
                {
                    return SecretType.WrappedKey;
                }

                // 2) The remaining sequence elements are tagged objects - move on...
                tag++;
                // Each element must be tagged. A repeated tag overwrites the earlier value, and
                // any tag outside 1..5 is an error.
                for (; tag < contentSequence.Count; tag++)
                {
                    if (!(contentSequence[tag] is DerTaggedObject taggedElement))
                    {
                        errorString = "Unexpected DER element type at sequence index " + tag;
                        errorThrow = true;
                        throw new Exception();
                    }
                    var tagno = taggedElement.TagNo;
                    switch (tagno)
                    {
                        case 1:     //  RSA OAEP wrapped key
                            if (!(taggedElement.GetObject() is DerOctetString ephemeralKeyOctets))
                            {
                                errorString = "Invalid RSA OAEP wrapped symmetric key";
                                errorThrow = true;
                                throw new Exception();
                            }

                            ephemeralKey = ephemeralKeyOctets.GetOctets();
                            break;

                        case 2:     //  AES wrapped key
                            if (!(taggedElement.GetObject() is DerOctetString keyWrappedOctets))
                            {
                                errorString = "Invalid AES wrapped asymmetric key";
                                errorThrow = true;
                                throw new Exception();
                            }

                            keyWrapped = keyWrappedOctets.GetOctets();
                            break;

                        case 3:     //  public key
                            if (!(taggedElement.GetObject() is DerSequence keyPublicInfo))
                            {
                                errorString = "Invalid wrapped asymmetric public key sequence";
                                errorThrow = true;
                                throw new Exception();
                            }

                            keyPublic = keyPublicInfo.GetDerEncoded();
                            break;

                        case 4:     //  key size in bits
                            if (!(taggedElement.GetObject() is DerInteger keySizeElement))
                            {
                                errorString = "Invalid Wrapped key size";
                                errorThrow = true;
                                throw new Exception();
                            }

                            keySize = keySizeElement.IntValueExact;
                            break;

                        case 5:     //  key usage
                            // Key usage is accepted but not read.
                            break;

                        default:
                            errorString = "Unexpected wrapped key element at sequence index " + tag;
                            errorThrow = true;
                            throw new Exception();
                    }
                }

                errorString = "No Error";
                return SecretType.WrappedKey;

            }
            catch (Exception)
            {
                // Intentionally ignored
            }
            if (errorThrow)
            {
                throw new Exception(errorString);
            }
            DAIOLogManager.GetCurrentClassLogger().Info(errorString);
            return SecretType.UnknownType;
        }

        /// <summary>
        /// For applications on the "client" (as in client-server) side of the architecture, the Hsm helper can be used as a
        /// housekeeper to ensure that keys have been wrapped for the correct wrapping key.  This function provides a 
        /// type check wrapper around the function "ParseSecret".
        /// </summary>
        /// <param name="secret">The bits</param>
        /// <param name="wrappingPublicModulus">The RSA modulus bits used for RSA-OAEP wrapping (public part).</param>
        /// <returns>A member of enumeration SecretType</returns>
        public static SecretType GetSecretType(ref byte[] secret, byte[] wrappingPublicModulus = null)
        {
            var secretVersion = 0;
            var ephemeralKey = (byte[])null;
            var keyWrapped = (byte[])null;
            var keyPublic = (byte[])null;
            var keySize = 0;
            var wrapPublic = (DerSequence)null;
            var signatureAlgorithm = (DerSequence)null;
            var signature = (byte[])null;

            var type = ParseSecret(ref secret, false, false, out secretVersion, 
                    out DerObjectIdentifier keyAlg, out DerObjectIdentifier keyParams, out ephemeralKey, out keyWrapped, out keyPublic, out keySize, out wrapPublic, out signatureAlgorithm, out signature);

            // ParseSecret may throw. The modulus check runs only when a WK0 outer structure
            // supplied a wrapping public key and the caller passed a modulus.
            if (wrappingPublicModulus != null && wrapPublic != null)
            {
                //  The wrap public key structure parses as follows...
                //  1) a DerSequence with two elements
                //  2) DerSequence( OID, DerNull )
                //  3) DerBitString( public key info )
                byte[] wrappingPublicKeyData = null;

                //  First, have to get the key data as a sequence.
                var derSequence = Asn1Sequence.GetInstance(wrapPublic) as DerSequence;
                if (derSequence != null && derSequence.Count == 2)
                {
                    if (derSequence[0] is DerSequence derSequence2 && derSequence2[0] is DerObjectIdentifier)
                    {
                        if (derSequence[1] is DerBitString derBitString)
                        {
                            // Expects SubjectPublicKeyInfo with an RSAPublicKey in the bit string,
                            // the shape BuildRsaPublicKeyStructure writes. The modulus INTEGER
                            // must have a two-byte length and a leading zero: a 2048-bit modulus
                            // encodes as 02 82 01 01 00 followed by 256 bytes, 261 bytes in all.
                            if (Asn1Sequence.GetInstance(derBitString.GetOctets()) is DerSequence derSequencePublicKey 
                                    && derSequencePublicKey.Count >= 2 && derSequencePublicKey[0] is DerInteger
                                    && derSequencePublicKey[1] is DerInteger && derSequencePublicKey[0].GetDerEncoded().Length > 256 && derSequencePublicKey[0].GetDerEncoded()[4] == 0x00)
                            {
                                // Skipping those five header bytes leaves the unsigned modulus,
                                // e.g. 256 bytes for 2048 bits. It must match
                                // wrappingPublicModulus byte for byte, so the caller passes it
                                // without a leading zero.
                                wrappingPublicKeyData = derSequencePublicKey[0].GetDerEncoded().Skip(5).ToArray();
                            }
                        }
                    }
                }
                // Any other key shape leaves wrappingPublicKeyData null and is reported as a
                // mismatch.
                if (wrappingPublicKeyData == null || !wrappingPublicKeyData.SequenceEqual(wrappingPublicModulus))
                {
                    throw new Exception("Wrap Key mismatch;  Wrapped for a different wrapping key?");
                }
            }
            return type;
        }

        /// <summary>
        /// Serves a similar purpose to GetSecretType less some of the processing.
        /// </summary>
        /// <param name="secret">Wrapped key</param>
        /// <param name="keyAlg">For wrapped keys, provides the contained key's algorithm</param>
        /// <param name="keyParams">For wrapped keys, provides the contained key's algorithm parameters (varies with algorithm)</param>
        /// <returns>SecretType indicating the type of the byte stream passed in</returns>
        public static SecretType GetSecretAlg(byte[] secret, out DerObjectIdentifier keyAlg, out DerObjectIdentifier keyParams)
        {
            var secretVersion = 0;
            var ephemeralKey = (byte[])null;
            var keyWrapped = (byte[])null;
            var keyPublic = (byte[])null;
            var keySize = 0;
            var wrapPublic = (DerSequence)null;
            var signatureAlgorithm = (DerSequence)null;
            var signature = (byte[])null;

            // secret is a by-value parameter here, so PEM stripping inside ParseSecret does not
            // reach the caller. algOnly stops after the algorithm element.
            return ParseSecret(ref secret, false, true, out secretVersion, 
                    out keyAlg, out keyParams, out ephemeralKey, out keyWrapped, out keyPublic, out keySize, out wrapPublic, out signatureAlgorithm, out signature);
        }


        // Parse wrapping version and flag
        // this is used in outer key wrapping to match different wrapping formats
        public static bool ParseWrappedKeyVersionAndFlag(byte[] wrappedKeyBytes, ref int wrapCursor, out int wrapVersion, out int wrapFlag)
        {
            var versionFound = false;

            // Initialize default results
            wrapVersion = -1;
            // Reads the start of a WK structure byte by byte and leaves wrapCursor at the first
            // element after the flag. The header check below accepts only long-form SEQUENCE
            // lengths, e.g. 30 82 01 2C moves the cursor by 4. A version of -1 means no [0]
            // element was read.
            wrapFlag = 0;

            // The structure must start with a SEQUENCE header using a long form length
            if (wrappedKeyBytes.Length - wrapCursor > 2 && wrappedKeyBytes[wrapCursor] == 0x30 && wrappedKeyBytes[wrapCursor + 1] > 0x80 )
            {
                // advance over header
                wrapCursor += 2 + (wrappedKeyBytes[wrapCursor + 1] & 0x7F);

                //  An optional, explicitly tagged [0] wrap version element holding an INTEGER.
                if (wrappedKeyBytes.Length - wrapCursor >= 5 && wrappedKeyBytes[wrapCursor] == 0xA0 
                        && wrappedKeyBytes[wrapCursor + 1] >= 3 && wrappedKeyBytes[wrapCursor + 1] < 0x80 && wrappedKeyBytes[wrapCursor + 2] == 2)
                {
                    //  Advance over the tag header to the INTEGER.
                    wrapCursor += 2;
                    // Only a short-form INTEGER length of 1 to 127 bytes is read. A0 03 02 01 02
                    // gives version 2 and moves the cursor by 5.
                    if (wrappedKeyBytes[wrapCursor] == 0x02 && wrappedKeyBytes[wrapCursor + 1] >= 1 
                            && wrappedKeyBytes[wrapCursor + 1] < 0x80 
                            && (wrappedKeyBytes.Length - wrapCursor >= (2 + wrappedKeyBytes[wrapCursor + 1])))
                    {
                        var versionBytes = new byte[wrappedKeyBytes[wrapCursor + 1]];
                        Array.Copy(wrappedKeyBytes, wrapCursor + 2, versionBytes, 0, versionBytes.Length);

                        // BigInteger(byte[]) reads two's complement, so a first byte of 0x80 or
                        // more gives a negative version.
                        wrapVersion = new BigInteger(versionBytes).IntValue;
                        wrapCursor += 2 + versionBytes.Length;
                    }
                }

                // At this point, there is an optional flag telling this code what type of wrapper this is, a UTF8 string 'WKx'
                // where "x" is the flag number.
                if (wrappedKeyBytes[wrapCursor] == 0x0C && wrappedKeyBytes[wrapCursor + 1] >= 3  && wrappedKeyBytes[wrapCursor + 1] < 0x80 
                        && wrappedKeyBytes[wrapCursor + 2] == 0x57 && wrappedKeyBytes[wrapCursor + 3] == 0x4B
                        && (wrappedKeyBytes.Length - wrapCursor >= (2 + wrappedKeyBytes[wrapCursor + 1])))
                {
                    // The flag characters follow the two-byte header and 'WK', hence length minus
                    // 2. 'WK1' gives one character.
                    var flagChars = new Char[wrappedKeyBytes[wrapCursor + 1] - 2];
                    Array.Copy(wrappedKeyBytes, wrapCursor + 4, flagChars, 0, flagChars.Length);

                    if (!int.TryParse(new ReadOnlySpan<char>(flagChars), out wrapFlag))
                    {
                        wrapFlag = 0;
                    }
                    else
                    {
                        versionFound = true;
                    }
                    // The cursor moves past the flag even when the suffix is not a number.
                    wrapCursor += 4 + flagChars.Length;
                }
            }
            // True only when a numeric flag was read. A version alone leaves it false.
            return versionFound;
        }

        /// <summary>
        /// Reads a WK1 body from wrapCursor in the order WrapKey writes it: algorithm, [1], [2],
        /// [3], [5], [4]. Each element is optional and is skipped silently when its tag or length
        /// does not fit; the cursor advances only over elements that were read. Returns true only
        /// when the algorithm and [1] were found, so AES wrappings without [2] also pass.
        /// </summary>
        public static bool ExtractWrappedKeysAndType(byte[] wrappedKeyBytes, ref int wrapCursor,
                out byte[] wrappedKeyType, out byte[] rsaOaepWrappedKey, out byte[] aesKeyWrappedKey, out int wrappedKeyLength)
        {
            // Initialize outputs
            wrappedKeyType = null;
            rsaOaepWrappedKey = null;
            aesKeyWrappedKey = null;
            wrappedKeyLength =  0;

            // The key type is an algorithm SEQUENCE with a short form length of at least 4.
            if (wrappedKeyBytes.Length - wrapCursor >= 4 && wrappedKeyBytes[wrapCursor] == 0x30 
                    && wrappedKeyBytes[wrapCursor + 1] >= 0x04 && wrappedKeyBytes[wrapCursor + 1] < 0x80)
            {
                int keyTypeLength = wrappedKeyBytes[wrapCursor + 1];
                if (wrappedKeyBytes.Length - wrapCursor >= 2 + keyTypeLength)
                {
                    // Copied with its two-byte header, so it parses as a complete DER SEQUENCE.
                    wrappedKeyType = new byte[2 + keyTypeLength];
                    Array.Copy(wrappedKeyBytes, wrapCursor, wrappedKeyType, 0, wrappedKeyType.Length);
                    wrapCursor += wrappedKeyType.Length;
                }
            }

            // OPTIONAL: Extract the RSA-OAEP wrapped key, tagged [1], IMPLICIT OCTET STRING, with a two byte length.
            if (wrappedKeyBytes.Length - wrapCursor >= 4 && wrappedKeyBytes[wrapCursor] == 0x81 && wrappedKeyBytes[wrapCursor + 1] == 0x82)
            {
                // Only the 0x82 two-byte length form is matched, i.e. 256 to 65535 bytes. 81 82 01
                // 00 gives 256, the OAEP output size for a 2048-bit wrapping key.
                int length = 256 * wrappedKeyBytes[wrapCursor + 2] + wrappedKeyBytes[wrapCursor + 3];

                if (wrappedKeyBytes.Length - wrapCursor >= 4 + length)
                {
                    rsaOaepWrappedKey = new byte[length];
                    Array.Copy(wrappedKeyBytes, wrapCursor + 4, rsaOaepWrappedKey, 0, rsaOaepWrappedKey.Length);
                    wrapCursor += 4 + rsaOaepWrappedKey.Length;
                }

            }

            // OPTIONAL: The AES wrapped key, tagged [2], IMPLICIT OCTET STRING
            if (wrappedKeyBytes.Length - wrapCursor >= 4 && wrappedKeyBytes[wrapCursor] == 0x82)
            {
                int length = wrappedKeyBytes[wrapCursor + 1];
                int lengthBytes = 2;

                // Short-form, 0x81 and 0x82 lengths are decoded, e.g. 82 81 C8 is 200 bytes with a
                // 3-byte header.
                if ((wrappedKeyBytes[wrapCursor + 1] & 0x80) == 0x80)
                {
                    lengthBytes = 2 + (wrappedKeyBytes[wrapCursor + 1] & 0x7F);
                    if (wrappedKeyBytes[wrapCursor + 1] == 0x81)
                    {
                        length = wrappedKeyBytes[wrapCursor + 2];
                    }
                    else if (wrappedKeyBytes[wrapCursor + 1] == 0x82)
                    {
                        length = 256*wrappedKeyBytes[wrapCursor + 2] + wrappedKeyBytes[wrapCursor + 3];
                    }
                    else 
                    {
                        // Longer length forms set the length to the whole buffer, so the size test
                        // fails and the element stays unread. The same rule applies to the blocks
                        // below.
                        length = wrappedKeyBytes.Length;
                    }
                }
                
                if (wrappedKeyBytes.Length - wrapCursor >= lengthBytes + length)
                {
                    aesKeyWrappedKey = new byte[length];
                    Array.Copy(wrappedKeyBytes, wrapCursor + lengthBytes, aesKeyWrappedKey, 0, aesKeyWrappedKey.Length);
                    wrapCursor += lengthBytes + aesKeyWrappedKey.Length;
                }
            }
            // The [3] public key is skipped, not returned.
            if (wrappedKeyBytes.Length - wrapCursor >= 4 && wrappedKeyBytes[wrapCursor] == 0xA3)
            {
                int length = wrappedKeyBytes[wrapCursor+1];
                int lengthBytes = 2;

                if ((wrappedKeyBytes[wrapCursor + 1] & 0x80) == 0x80)
                {
                    lengthBytes = 2 + (wrappedKeyBytes[wrapCursor + 1] & 0x7F);
                    if (wrappedKeyBytes[wrapCursor + 1] == 0x81)
                    {
                        length = wrappedKeyBytes[wrapCursor + 2];
                    }
                    else if (wrappedKeyBytes[wrapCursor + 1] == 0x82)
                    {
                        length = 256*wrappedKeyBytes[wrapCursor + 2] + wrappedKeyBytes[wrapCursor + 3];
                    }
                    else 
                    {
                        length = wrappedKeyBytes.Length;
                    }
                }
                if (wrappedKeyBytes.Length - wrapCursor >= lengthBytes + length)
                {
                    wrapCursor += lengthBytes + length;
                }
            }

            // OPTIONAL: The key usage, tagged [5], skipped.
            if (wrappedKeyBytes.Length - wrapCursor >= 2 && wrappedKeyBytes[wrapCursor] == 0xA5 && wrappedKeyBytes[wrapCursor + 1] < 0x80)
            {
                // [5] is skipped only when it has a short-form length.
                wrapCursor += 2 + wrappedKeyBytes[wrapCursor + 1];
            }

            // OPTIONAL: Extract the length of the decrypted key to export.  This is an explicitly tagged [4] INTEGER of 1-4 bytes (msb first).
            if ((wrappedKeyBytes.Length - wrapCursor >= 4) && (wrappedKeyBytes[wrapCursor] == 0xA4) 
                && (wrappedKeyBytes[wrapCursor + 1] <= 6) && (wrappedKeyBytes[wrapCursor + 2] == 2) 
                && (wrappedKeyBytes[wrapCursor + 3] <= 4))
            {
                // Accepts A4 len 02 n with n of at most 4. A4 04 02 02 08 00 gives 2048.
                int parseLength = wrappedKeyBytes[wrapCursor + 3];
                if (wrappedKeyBytes.Length - wrapCursor >= 4 + parseLength)
                {
                    for (int i = 0; i < parseLength; i++)
                    {
                        // Big-endian accumulation; a leading 0x00 sign byte adds nothing.
                        wrappedKeyLength = wrappedKeyLength * 0x100;
                        wrappedKeyLength += wrappedKeyBytes[wrapCursor + 4 + i];
                    }
                    wrapCursor += 4 + parseLength;
                }
            }
            if (wrappedKeyType == null || rsaOaepWrappedKey == null)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads the elements of an outer WK0 structure that follow the flag: the nested WK1
        /// SEQUENCE, the wrapping public key, the signature algorithm and the signature. The first
        /// two must use the two-byte 0x82 length form. Each element is returned with its tag and
        /// length bytes, unlike ParseSecret, which returns only the signature octets. Returns true
        /// only when all four were read.
        /// </summary>
        public static bool ExtractWrappedKeyAndSignature(byte[] wrappedKeyBytes, ref int wrapCursor,
                out byte[] wrappedKey, out byte[] wrappingPublicKey, out byte[] signatureAlgorithm, out byte[] signature)
        {
            // Initialize outputs
            wrappedKey = null;
            wrappingPublicKey = null;
            signatureAlgorithm = null;
            signature = null;

            // The wrapped key structure, a SEQUENCE with a two byte length.
            if (wrappedKeyBytes.Length - wrapCursor >= 4 && wrappedKeyBytes[wrapCursor] == 0x30 && wrappedKeyBytes[wrapCursor + 1] == 0x82)
            {
                int length = 256 * wrappedKeyBytes[wrapCursor + 2] + wrappedKeyBytes[wrapCursor + 3];

                if (wrappedKeyBytes.Length - wrapCursor >= 4 + length)
                {
                    wrappedKey = new byte[4 + length];
                    Array.Copy(wrappedKeyBytes, wrapCursor, wrappedKey, 0, wrappedKey.Length);
                    wrapCursor += wrappedKey.Length;
                }
            }
            // The wrapping public key, a SEQUENCE with a two byte length.
            if (wrappedKeyBytes.Length - wrapCursor >= 4 && wrappedKeyBytes[wrapCursor] == 0x30 && wrappedKeyBytes[wrapCursor + 1] == 0x82)
            {
                int length = 256 * wrappedKeyBytes[wrapCursor + 2] + wrappedKeyBytes[wrapCursor + 3];

                if (wrappedKeyBytes.Length - wrapCursor >= 4 + length)
                {
                    wrappingPublicKey = new byte[4 + length];
                    Array.Copy(wrappedKeyBytes, wrapCursor, wrappingPublicKey, 0, wrappingPublicKey.Length);
                    wrapCursor += wrappingPublicKey.Length;
                }
            }
            // Optionally, we expect to see a signature algorithm structure here, tagged as a sequence.
            if (wrappedKeyBytes.Length - wrapCursor >= 4 && wrappedKeyBytes[wrapCursor] == 0x30)
            {
                // Same length decoding as in ExtractWrappedKeysAndType: longer forms leave the
                // element unread.
                int length = wrappedKeyBytes[wrapCursor + 1];
                int lengthBytes = 2;

                if ((wrappedKeyBytes[wrapCursor + 1] & 0x80) == 0x80)
                {
                    lengthBytes = 2 + (wrappedKeyBytes[wrapCursor + 1] & 0x7F);
                    if (wrappedKeyBytes[wrapCursor + 1] == 0x81)
                    {
                        length = wrappedKeyBytes[wrapCursor + 2];
                    }
                    else if (wrappedKeyBytes[wrapCursor + 1] == 0x82)
                    {
                        length = 256*wrappedKeyBytes[wrapCursor + 2] + wrappedKeyBytes[wrapCursor + 3];
                    }
                    else 
                    {
                        length = wrappedKeyBytes.Length;
                    }
                }

                if (wrappedKeyBytes.Length - wrapCursor >= lengthBytes + length)
                {
                    signatureAlgorithm = new byte[lengthBytes + length];
                    Array.Copy(wrappedKeyBytes, wrapCursor, signatureAlgorithm, 0, signatureAlgorithm.Length);
                    wrapCursor += signatureAlgorithm.Length;
                }

            }
            // Optionally, we expect to see the signature, tagged as a bit string.
            if (wrappedKeyBytes.Length - wrapCursor >= 4 && wrappedKeyBytes[wrapCursor] == 0x03)
            {
                int length = wrappedKeyBytes[wrapCursor + 1];
                int lengthBytes = 2;

                if ((wrappedKeyBytes[wrapCursor + 1] & 0x80) == 0x80)
                {
                    lengthBytes = 2 + (wrappedKeyBytes[wrapCursor + 1] & 0x7F);
                    if (wrappedKeyBytes[wrapCursor + 1] == 0x81)
                    {
                        length = wrappedKeyBytes[wrapCursor + 2];
                    }
                    else if (wrappedKeyBytes[wrapCursor + 1] == 0x82)
                    {
                        length = 256*wrappedKeyBytes[wrapCursor + 2] + wrappedKeyBytes[wrapCursor + 3];
                    }
                    else 
                    {
                        length = wrappedKeyBytes.Length;
                    }
                }
                if (wrappedKeyBytes.Length - wrapCursor >= lengthBytes + length)
                {
                    // Includes tag, length and the bit string's unused-bits byte.
                    signature = new byte[lengthBytes + length];
                    Array.Copy(wrappedKeyBytes, wrapCursor, signature, 0, signature.Length);
                    wrapCursor += signature.Length;
                }
            }

            if (wrappedKey == null || wrappingPublicKey == null || signatureAlgorithm == null || signature == null)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// This function is intended to be used by applications (both client and server-side) to build an octet encoded form of a curve
        /// label identifier for a Unit.  The Unit (or Engine) stores the "labels" of each curve as an ASCII string.  In a serialized form,
        /// though, the curve is stored as X9.62 parameters, DER encoded.
        /// </summary>
        /// <param name="label">The curve OID as presented by Unit API.</param>
        /// <param name="x9Ec">The X9.62 parsed form of the curve, useful for application side processing (client-side)</param>
        /// <returns>A byte array containing the DER encoded curve parameters, or null if the curve is unknown.</returns>
        public static byte[] EcParametersFromCurveOid(string label, out X9ECParameters x9Ec)
        {
            var curve = (byte[])null;
            x9Ec = null;

            try
            {
                // A malformed OID string throws here and ends in a null result.
                var curveOid = new DerObjectIdentifier(label);

                // Lookups run NIST, TeleTrusT, SEC, then custom. The first table that knows the
                // OID supplies the parameters.
                x9Ec = NistNamedCurves.GetByOid(curveOid);

                if (x9Ec == null)
                {
                    x9Ec = TeleTrusTNamedCurves.GetByOid(curveOid);
                }
                if (x9Ec == null)
                {
                    x9Ec = SecNamedCurves.GetByOid(curveOid);
                }
                if (x9Ec == null)
                {
                    //  Finally, try the custom named curves.
                    x9Ec = CustomNamedCurves.GetByOid(curveOid);
                }

                // Should be good to go with the parameters, apply them.
                if (x9Ec == null)
                {
                    throw new Exception();
                }
                // X962Parameters built from the full X9ECParameters encodes the explicit curve
                // parameters, not the OID.
                curve = new X962Parameters(x9Ec).GetDerEncoded();
            }
            catch (Exception)
            {
                curve = null;
            }
            return curve;
        }

        /// <summary>
        /// ASN.1 parse a DER encoded key algorithm structure (for key in a wrapped key) and report 
        /// the key type and any key parameters that were passed in the input.
        /// </summary>
        /// <param name="keyAlgSequence">The key algorithm sequence, DER encoded, from an ASN.1 encoded wrapped secret</param>
        /// <param name="keyAlg">The algorithm OID as found in the input to this function</param>
        /// <param name="keyParams">The parameter OID as found in the input to this function.  (Curve OID for EC keys.)</param>
        /// <returns>A KeyType enumeration</returns>
        private static KeyType CheckKeyAlgorithm(DerSequence keyAlgSequence, out DerObjectIdentifier keyAlg, out DerObjectIdentifier keyParams)
        {
            keyAlg = null;
            keyParams = null;
            var keyType = KeyType.UnknownType;
                    // Only these curve OIDs give KeyType.Ecc. Any other curve OID gives
                    // Ecc_UnsupportedCurve.
                    List<string> supportedCurves = new List<string>{
                        SecObjectIdentifiers.SecP192r1.Id, SecObjectIdentifiers.SecP224r1.Id, SecObjectIdentifiers.SecP256r1.Id, SecObjectIdentifiers.SecP384r1.Id, SecObjectIdentifiers.SecP521r1.Id,      /* NIST Curves */
                        SecObjectIdentifiers.SecP160k1.Id, SecObjectIdentifiers.SecP160r1.Id, SecObjectIdentifiers.SecP160r2.Id, SecObjectIdentifiers.SecP192k1.Id, SecObjectIdentifiers.SecP224k1.Id, SecObjectIdentifiers.SecP256k1.Id,
                        SecObjectIdentifiers.SecT163k1.Id, SecObjectIdentifiers.SecT163r1.Id, SecObjectIdentifiers.SecT163r2.Id, SecObjectIdentifiers.SecT233k1.Id, SecObjectIdentifiers.SecT233r1.Id,
                        SecObjectIdentifiers.SecT239k1.Id, SecObjectIdentifiers.SecT283k1.Id, SecObjectIdentifiers.SecT283r1.Id, SecObjectIdentifiers.SecT409k1.Id, SecObjectIdentifiers.SecT409r1.Id,
                        SecObjectIdentifiers.SecT571k1.Id, SecObjectIdentifiers.SecT571r1.Id,                                           /* SEC Curves */
                        TeleTrusTObjectIdentifiers.BrainpoolP160R1.Id, TeleTrusTObjectIdentifiers.BrainpoolP160T1.Id, TeleTrusTObjectIdentifiers.BrainpoolP192R1.Id, TeleTrusTObjectIdentifiers.BrainpoolP192T1.Id, TeleTrusTObjectIdentifiers.BrainpoolP224R1.Id,
                        TeleTrusTObjectIdentifiers.BrainpoolP224T1.Id, TeleTrusTObjectIdentifiers.BrainpoolP256R1.Id, TeleTrusTObjectIdentifiers.BrainpoolP256T1.Id, TeleTrusTObjectIdentifiers.BrainpoolP320R1.Id, TeleTrusTObjectIdentifiers.BrainpoolP320T1.Id,
                        TeleTrusTObjectIdentifiers.BrainpoolP384R1.Id, TeleTrusTObjectIdentifiers.BrainpoolP384T1.Id, TeleTrusTObjectIdentifiers.BrainpoolP512R1.Id, TeleTrusTObjectIdentifiers.BrainpoolP512T1.Id,                            /* BrainpoolP Curves */
                        };

            //  The algorithm sequence holds the algorithm OID and optionally a parameter:
            //  1) a NULL parameter, for RSA or symmetric keys, or
            //  2) an OID for an elliptic curve, which must be one of the supported curves.

            //  Handle these cases...
            if ((keyAlgSequence.Count == 1) || (keyAlgSequence.Count == 2))
            {
                // GetInstance throws when the first element is not an OID. ParseSecret's catch
                // turns that into UnknownType.
                keyAlg = DerObjectIdentifier.GetInstance(keyAlgSequence[0]);
                // Starts non-null so a one-element sequence counts as an absent parameter. RSA and
                // AES are then accepted; ECC is not.
                var nullParam = DerNull.Instance;

                if (keyAlg.Id == PkcsObjectIdentifiers.RsaEncryption.Id)
                {
                    keyType = KeyType.Rsa;
                }
                else if (keyAlg.Id == X9ObjectIdentifiers.IdECPublicKey.Id)
                {
                    keyType = KeyType.Ecc;
                }
                else if (keyAlg.Id == NistObjectIdentifiers.Aes.Id)
                {
                    keyType = KeyType.Aes;
                }
                if ((keyType != KeyType.UnknownType) && (keyAlgSequence.Count == 2))
                {
                    // NULL encodes as 05 00, two bytes. Anything longer is read as a parameter
                    // OID, and GetInstance throws if it is not one.
                    if (keyAlgSequence[1].GetEncoded().Length > 2)
                    {
                        keyParams = DerObjectIdentifier.GetInstance(keyAlgSequence[1]);
                    }
                    if (keyParams == null)
                    {
                        // A two-byte parameter that is not NULL leaves nullParam null, and the
                        // type then becomes unknown.
                        nullParam = keyAlgSequence[1] as DerNull;
                    }
                    else if (keyType == KeyType.Ecc)
                    {
                        // Parse the curve type OID for known OIDs
                        bool curveFound = false;
                        foreach (string s in supportedCurves)
                        {
                            if (keyParams.Id == s)
                            {
                                curveFound = true;
                                break;
                            }
                        }
                        if (curveFound == false)
                        {
                            keyType = KeyType.Ecc_UnsupportedCurve;
                        }
                    }
                }
                // ECC needs a curve OID. Ecc_UnsupportedCurve is kept as it is, since it does not
                // equal Ecc.
                if (((keyParams == null) && nullParam == null) || (keyType == KeyType.Ecc && keyParams == null))
                {
                    keyType = KeyType.UnknownType;
                }
            }

            return keyType;
        }
        
        /// <summary>
        /// This private key version of the build methods - use BuildRsaPublicKeyStructure and BuildEccPublicKeyStructure for public variants.
        /// 
        /// Build the byte sequence used by AlbeRo to encapsulate EC private key bytes for wrapping.
        /// </summary>
        /// <param name="keyBytes">The key bytes to be wrapped</param>
        /// <param name="label">Curve selection label, like "1.2.123.11.22.33"</param>
        /// <returns>A sequence of ASN.1 which can be wrapped and provided as a secret to the Secret Wrap API in Sentrix</returns>

        public static byte[] BuildEccPrivateKeyStructure(byte[] keyBytes, string label)
        {
            var keyWrapper = (byte[])null;
            var keyBytesFixed = (byte[])null;

            try
            {
                if (keyBytes == null)
                {
                    return null;
                }

                // An invalid label throws here; the catch logs it and returns null.
                var curveOid = new DerObjectIdentifier(label);
                curveOid.GetDerEncoded();

                //  Decode the private side of the key bytes
                keyBytesFixed = SecurityObjectConverter.DecodeEcPrivateKey(keyBytes, true);
                if (keyBytesFixed == null)
                {
                    return null;
                }

                //  Header for the private key on the curve
                var version = new DerInteger(0);
                // The output is a PKCS#8 PrivateKeyInfo: version 0, { id-ecPublicKey, curve OID },
                // and an OCTET STRING holding an ECPrivateKey. That ECPrivateKey has version 1 and
                // the private key octets, without the optional parameters and public key.
                var algorithmId = X9ObjectIdentifiers.IdECPublicKey;
                var algorithm = new DerSequence(new Asn1Encodable[] { algorithmId, curveOid });
                var subKeyVer = new DerInteger(1);                      //  1, not 8
                var subKeyPart = new DerOctetString(keyBytesFixed);
                var privateKeyInfo = new DerOctetString((new DerSequence(new Asn1Encodable[] { subKeyVer, subKeyPart })).GetDerEncoded());

                //  Stack together wrapped key structure
                keyWrapper = (new DerSequence(new Asn1Encodable[] { version, algorithm, privateKeyInfo })).GetDerEncoded();
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception from ECC private key conversion: {0}", ex.Message );
            }
            return keyWrapper;
        }

        /// <summary>
        /// This public key version of the build methods - use BuildRsaPrivateKeyStructure and BuildEccPrivateKeyStructure for private variants.
        /// 
        /// Build the byte sequence used by AlbeRo to encapsulate the EC public key belonging to the key bytes.
        /// </summary>
        /// <param name="keyBytes">The key bytes from which the public key is taken</param>
        /// <param name="label">Curve selection label, like "1.2.123.11.22.33"</param>
        /// <returns>A sequence of ASN.1 holding the algorithm and the public key</returns>

        public static byte[] BuildEccPublicKeyStructure(byte[] keyBytes, string label)
        {
            var keyWrapper = (byte[])null;
            var keyBytesFixed = (byte[])null;

            try
            {
                if (keyBytes == null)
                {
                    return null;
                }

                var curveOid = new DerObjectIdentifier(label);
                curveOid.GetDerEncoded();

                keyBytesFixed = SecurityObjectConverter.DecodeEcPublicKey(keyBytes);
                if (keyBytesFixed == null)
                {
                    return null;
                }

                //  Header for the public key on the curve
                var algorithmId = X9ObjectIdentifiers.IdECPublicKey;
                // SubjectPublicKeyInfo: { id-ecPublicKey, curve OID } followed by the public key
                // as a BIT STRING.
                var algorithm = new DerSequence(new Asn1Encodable[] { algorithmId, curveOid });
                var publicKeyInfo = new DerBitString(keyBytesFixed);

                //  Stack together wrapped key structure
                keyWrapper = (new DerSequence(new Asn1Encodable[] { algorithm, publicKeyInfo })).GetDerEncoded();
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception from ECC public key conversion: {0}", ex.Message);
            }
            return keyWrapper;
        }

        /// <summary>
        /// Given a key byte blob, generate a byte array, DER encoded, to represent the structure.
        /// </summary>
        /// <param name="keyBytes">Input key bytes.</param>
        /// <returns>If the key material can be parsed as RSA private key format, then a byte array of DER-encoded bytes, else NULL.</returns>
        public static byte[] BuildRsaPrivateKeyStructure(byte[] keyBytes)
        {
            var keyWrapper = (byte[])null;

            //  Re-formatted key bytes before wrapping in ASN.1 sequence 
            var rsaPrivateKey = (byte[])null;
            
            //  All of the ancillary bits that we might expect to find in the CRT private key representation.
            var crtBits = (List<byte[]>)null;
            
            try
            {
                if (keyBytes == null)
                {
                    return null;
                }

                //  Decode the private side of the key bytes
                crtBits = SecurityObjectConverter.DecodeRsaPrivateKey(keyBytes, false);
                // Eight values are needed. The indices below map the converter's order onto PKCS#1
                // order: modulus 0, public exponent 1, private exponent 2, prime1 6, prime2 7,
                // exponent1 4, exponent2 5, coefficient 3.
                if (crtBits == null || crtBits.Count < 8)
                {
                    return null;
                }

                var version = new DerInteger(0);							//  V1 and V2 keys apparently use 0x00 for the version
                var rsaAlgId = PkcsObjectIdentifiers.RsaEncryption;
                var algorithmSeq = new DerSequence(new Asn1Encodable[] { rsaAlgId, DerNull.Instance });		//  encoded OID and NULL

                var modulus = new DerInteger(crtBits[0]);
                var pubExponent = new DerInteger(crtBits[1]);			//  Usually 0x010001
                var prvExponent = new DerInteger(crtBits[2]);
                var prime1 = new DerInteger(crtBits[6]);
                var prime2 = new DerInteger(crtBits[7]);
                var exponent1 = new DerInteger(crtBits[4]);
                var exponent2 = new DerInteger(crtBits[5]);
                var coefficient = new DerInteger(crtBits[3]);
                // A PKCS#1 RSAPrivateKey in standard field order. It is then placed in a PKCS#8
                // PrivateKeyInfo with { rsaEncryption, NULL }, and both use version 0.
                rsaPrivateKey = (new DerSequence(new Asn1Encodable[] { version, modulus, pubExponent, prvExponent, prime1, prime2, exponent1, exponent2, coefficient })).GetDerEncoded();

                //  Stack together wrapped key structure
                keyWrapper = (new DerSequence(new Asn1Encodable[] { version, algorithmSeq, new DerOctetString(rsaPrivateKey) })).GetDerEncoded();
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception from RSA private key conversion: {0}", ex.Message);
            }
            return keyWrapper;
        }
        
        /// <summary>
        /// Given a key byte blob, generate a byte array, DER encoded, to represent the structure.
        /// </summary>
        /// <param name="keyBytes">Input key bytes from PKCS#11 - generally assumed to be a standard PKCS1 form</param>
        /// <returns>If the key material can be parsed for the RSA public key, then a byte array of DER-encoded bytes, else NULL.</returns>
        public static byte[] BuildRsaPublicKeyStructure(byte[] keyBytes)
        {
            var keyWrapper = (byte[])null;

            //  The public key bits taken from the key representation.
            var crtBits = (List<byte[]>)null;
            
            try
            {
                if (keyBytes == null)
                {
                    return null;
                }
                crtBits = SecurityObjectConverter.DecodeRsaPublicKey(keyBytes, false);

                if (crtBits == null || crtBits.Count < 2)
                {
                    return null;
                }

                var rsaAlgId = PkcsObjectIdentifiers.RsaEncryption;
                var algorithmSeq = new DerSequence(new Asn1Encodable[] { rsaAlgId, DerNull.Instance });		//  encoded OID and NULL

                var modulus = new DerInteger(crtBits[0]);
                var pubExponent = new DerInteger(crtBits[1]);			//  Usually 0x010001
                // An RSAPublicKey inside a BIT STRING, the shape GetSecretType reads back from a
                // wrapping public key.
                var publicKeyInfo = new DerBitString((new DerSequence(new Asn1Encodable[] { modulus, pubExponent })).GetDerEncoded());

                //  Stack together wrapped key structure
                keyWrapper = (new DerSequence(new Asn1Encodable[] { algorithmSeq, publicKeyInfo })).GetDerEncoded();
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception from RSA public key conversion: {0}", ex.Message);
            }
            return keyWrapper;
        }
    }
}
