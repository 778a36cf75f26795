using AlbeRo.Logger;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Net.Pkcs11Interop.HighLevelAPI.MechanismParams;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities.Encoders;
using SentrixSupport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;

namespace AlbeRo.LumenX.Utilities.SentriX;

/// <summary>
/// Process-wide singleton around an unmanaged PKCS#11 library that is extracted from an embedded
/// resource. All public HSM operations share the one cached session held in _session.
/// </summary>
public sealed class HSM
{
    #region Private Constants

    private const string PKCS11_LIBRARY_NAME = "cs_pkcs11_R2_32bit.dll";
    /// <summary>
    /// The library is rewritten to this fixed path on every construction. If the directory is
    /// missing or the file is locked, construction fails and the instance stays uninstalled.
    /// </summary>
    private const string PKCS11_LIBRARY_PATH = @"C:\ProgramData\AlbeRo\LumenX\cs_pkcs11_R2_32bit.dll";
    /// <summary>
    /// Must exist before any session opens, otherwise OpenSession throws.
    /// </summary>
    private const string HSM_CONFIG_FILENAME = @"C:\Program Files\AlbeRo\Cryptography\HsmConfig.bin";

    #endregion

    #region Private Values

    private static HSM            _instance;
    private static readonly object _syncLock = new object();

    /// <summary>
    /// NullLogger discards every _logger call. Only the DAIOLogManager calls in UnwrapHsmKey
    /// produce output.
    /// </summary>
    private static readonly ILogger<HSM> _logger = NullLogger<HSM>.Instance;

    private string _hsmId;
    private string _internalGroupId;
    private string _groupId;
    private string _wrappingKeyId;
    private string _signingKeyId;

    private static IPkcs11Library _pkcs11Library = null;
    /// <summary>
    /// Static and set only once the library has loaded. While false, IsValid is false and
    /// SetHsmValidState does nothing.
    /// </summary>
    private static bool           _installed     = false;

    private static bool _isValid = false;

    private ISession _session = null;

    #endregion

    #region Public Properties

    /// <summary>
    /// Indicates whether the HSM is installed and has been validated as a SentriX HSM.
    /// </summary>
    public bool IsValid => _installed && _isValid;

    /// <summary>
    /// Gets the HSM id.
    /// </summary>
    public string HsmId => _hsmId;

    /// <summary>
    /// Gets the GroupId of the HSM obtained from the certificate.
    /// </summary>
    public string GroupId => _groupId;

    /// <summary>
    /// Internal group Id field of the certificate fetched. This field is populated only when the certificate is not obfuscated. 
    /// </summary>
    public string intGroupId => _internalGroupId;

    /// <summary>
    /// Gets the WrappingKeyId that is fetched from the field of the certificate. These key Id is present only when you are checking the certificate.
    /// </summary>
    public string WrappingKeyId => _wrappingKeyId;

    /// <summary>
    /// Gets the SigningKeyId that is fetched from the field of the certificate. These key Id is present only when you are checking the certificate.
    /// </summary>
    public string SigningKeyId => _signingKeyId;

    #endregion


    ///<summary>
    ///Extracts and loads the PKCS#11 library
    ///</summary>
    private HSM()
    {
        // The constructor never throws: any failure is logged and leaves _installed false. Because
        // GetInstance caches the instance, a failed load is not retried for the life of the
        // process.
        try
        {
            // Copy PKCS#11 DLL from assembly resources to file system
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Single throws when zero or several resource names end with the library name. That
            // exception is caught below.
            string   resource = assembly.GetManifestResourceNames().Single(str => str.EndsWith(PKCS11_LIBRARY_NAME));
            using(Stream resourceStream = assembly.GetManifestResourceStream(resource))
            using(MemoryStream memoryStream = new MemoryStream())
            {
                // The old copy is deleted first. If another process holds it open, Delete throws
                // and construction fails.
                if(File.Exists(PKCS11_LIBRARY_PATH))
                {
                    File.Delete(PKCS11_LIBRARY_PATH);
                }

                // A null resource stream copies nothing, so an empty file is written.
                resourceStream?.CopyTo(memoryStream);
                File.WriteAllBytes(PKCS11_LIBRARY_PATH, memoryStream.ToArray());
            }

            // Grant read and execute rights for PKCS#11 library to everyone
            if(FileSecurityUtility.SetEveryoneAccess(PKCS11_LIBRARY_PATH) == false)
            {
                // Thrown inside the try, so it is only logged and leaves _installed false.
                throw new UnauthorizedAccessException($"Unable to set access rights to file '{PKCS11_LIBRARY_PATH}'");
            }

            // Load unmanaged PKCS#11 library
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            _pkcs11Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, PKCS11_LIBRARY_PATH, AppType.MultiThreaded);

            // Set last so that it is true only when every earlier step succeeded.
            _installed = true;
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Error creating instance of HSM class: {0}", e.Message);
        }
    }

    /// <summary>
    /// Must be called after GetInstance before IsValid or the id properties mean anything, because
    /// the constructor does not validate. It opens the shared session and leaves it open.
    /// </summary>
    public void SetHsmValidState()
    {
        if(!_installed)
        {
            return;
        }
        _isValid = IsValidSentrixHSM();
        if(_isValid == true)
        {
            // The ids are refreshed only when validation passes. On failure they keep the values
            // an earlier call set.
            SentriXGroups.Query(out _hsmId, out _internalGroupId, out _groupId, out _wrappingKeyId, out _signingKeyId);

            return;
        }

        _logger.LogInformation("SentriX HSM not present or failed to validate.");
    }

    /// <summary>
    /// Double-checked locking: the outer test skips the lock once the instance exists, and the
    /// inner test stops two threads from both constructing.
    /// </summary>
    public static HSM GetInstance()
    {
        if(_instance == null)
        {
            lock(_syncLock)
            {
                if(_instance == null)
                {
                    _instance = new HSM();
                }
            }
        }

        return _instance;
    }


    /// <summary>
    /// Here you make sure if the slot information of the token is initialized and if the user is initialized
    /// </summary>
    /// <param name="slot">Slot information</param>
    /// <param name="userPin">User information</param>
    /// <returns></returns>
    private bool EnsureUserExistence(ISlot slot, string userPin)
    {
        // True only when the token is initialized and its user PIN is set. Otherwise a user login
        // could not succeed.
        var tokenInfo = slot.GetTokenInfo();

        if(tokenInfo.TokenFlags.TokenInitialized == false)
        {
            return false;
        }

        if(tokenInfo.TokenFlags.UserPinInitialized == false)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Gets a data object of a given object handle using the specified CKA.
    /// Returns the first element of the attribute array returned by the session in the DLL
    /// </summary>
    /// <param name="session">ISession object</param>
    /// <param name="hsmObj"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    public IObjectAttribute GetDataByCka(ISession session, IObjectHandle hsmObj, CKA type)
    {
        List<CKA> tags = new List<CKA>();
        tags.Add(type);
        // Only one attribute is requested, so index 0 is always the requested one.
        return session.GetAttributeValue(hsmObj, tags)[0];
    }

    /// <summary>
    ///  Returns a byte array of a given object handle using the specified CKA.
    ///  Use session.GetAttributeValue() to get the data from Object using the given CKA
    /// </summary>
    /// <param name="session">ISession object</param>
    /// <param name="obj"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    public byte[] GetAttributeValue(ISession session, IObjectHandle obj, CKA type)
    {
        return GetDataByCka(session, obj, type).GetValueAsByteArray();
    }

    /// <summary>
    /// Gets Key value of a given key handle.
    /// The value is read from the CKA_VALUE attribute of the object
    /// </summary>
    /// <param name="session"></param>
    /// <param name="keyHandle"></param>
    /// <returns></returns>
    public byte[] GetKeyValue(ISession session, IObjectHandle keyHandle)
    {
        // The key must be extractable and not sensitive for its value to be returned.
        return GetDataByCka(session, keyHandle, CKA.CKA_VALUE).GetValueAsByteArray();
    }

    /// <summary>
    /// Retrieves the object category of a given object handle using its identifier
    /// Given the CKA as a class (0)
    /// </summary>
    /// <param name="session"></param>
    /// <param name="hsmObj"></param>
    /// <returns></returns>
    public CKO GetObjectClass(ISession session, IObjectHandle hsmObj)
    {
        return (CKO)GetDataByCka(session, hsmObj, CKA.CKA_CLASS).GetValueAsUlong();
    }


    /// <summary>
    /// Gets the key type of a given object handle using its identifier
    /// CKA is passed along with the key class (256) and retrieved
    /// </summary>
    /// <param name="session">ISession object</param>
    /// <param name="hsmObj"></param>
    /// <returns>Key type</returns>
    public CKK GetKeyType(ISession session, IObjectHandle hsmObj)
    {
        return (CKK)GetDataByCka(session, hsmObj, CKA.CKA_KEY_TYPE).GetValueAsUlong();
    }

    /// <summary>
    /// Finds the HSM key. Used to search for private or public, display as needed
    /// </summary>
    /// <param name="session"></param>
    /// <param name="keyClass"></param>
    /// <param name="label"></param>
    /// <returns>IObjectHandle</returns>
    public IObjectHandle FindHsmKey(ISession session, CKO keyClass, string label)
    {
        // Specify search template (key of given class with specified label)
        List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>();
        // Matches on class and label only. When several objects match, FindObjects(1) returns
        // whichever the token lists first, and null is returned when none match.
        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, keyClass));
        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label));

        // Initialize searching
        session.FindObjectsInit(searchTemplate);

        // Get search result
        List<IObjectHandle> foundObjects = session.FindObjects(1);

        // Terminate searching
        session.FindObjectsFinal();

        // FindObjectsFinal above must run before any other search on this session, because PKCS#11
        // allows one active find per session.
        if(foundObjects.Count.Equals(1))
        {
            return foundObjects[0];
        }

        return null;
    }

    /// <summary>
    /// Reads the HSM info and opens a communication link with the HSM hardware
    /// </summary>
    /// <returns></returns>
    public ISession OpenSession()
    {
        // The cached session is reused while it answers a liveness probe. It is shared by every
        // caller and every thread, and it stays open between calls.
        if(_session != null)
        {
            // SessionId will clear to 0 when CloseSession is called.
            if(_session.SessionId != 0)
            {
                try
                {
                    // Used only as a probe. It throws when the token has closed or aborted the
                    // session.
                    _session.GetSessionInfo();
                }
                catch(Exception)
                {
                    // Close the connection and re-open if the HSM session has been aborted. 
                    _logger.LogInformation("Re-opening HSM session due to timeout or abort.");
                    // CloseSession nulls _session, so the check below falls through and a new
                    // session is opened.
                    CloseSession();
                }

                if(_session != null)
                {
                    return _session;
                }
            }
        }

        if(File.Exists(HSM_CONFIG_FILENAME) == false)
        {
            _logger.LogError("ERROR: HSM Configuration file not found.");
            throw new Exception("HSM Configuration file not found. Make sure the host PC is correctly provisioned.");
        }
        // The PIN is read from the config file each time a new session is opened and is not kept
        // in a field.
        string userPin = TpmHelper.GetUserPin(HSM_CONFIG_FILENAME);

        // Every failure in this block, including the provisioning message thrown below, reaches
        // callers only as the generic communication-failure exception.
        try
        {
            // Open communication with first available HSM slot
            ISlot slot = _pkcs11Library.GetSlotList(SlotsType.WithTokenPresent)[0];

            if(EnsureUserExistence(slot, userPin) == false)
            {
                // The HSM has not been initialized for use nor during provisioning.
                throw new Exception("HSM User identity does not exist. Make sure the host PC is correctly provisioned.");
            }

            // Open a read-write session.
            _session = slot.OpenSession(SessionType.ReadWrite);

            // A user login is needed before CKA_PRIVATE objects, such as the SentriX private keys,
            // become visible to searches.
            _session.Login(CKU.CKU_USER, userPin);
        }
        catch(Exception)
        {
            // Cleared so the next call tries a fresh open instead of returning a session that
            // never logged in.
            _session = null;
            throw new Exception("HSM communication failure. Make sure HSM is installed, enabled, and correctly provisioned.");
        }

        return _session;
    }


    /// <summary>
    /// Closes the active session and invalidates the previous connection with the HSM
    /// </summary>
    public void CloseSession()
    {
        // No-op when no session is cached. Only the invalid-handle and closed-session errors are
        // absorbed. Any other Pkcs11Exception propagates and leaves _session set.
        if(_session != null)
        {
            try
            {
                _session.Logout();
                _session.CloseSession();
            }
            catch(Pkcs11Exception e) when(e.RV == CKR.CKR_SESSION_HANDLE_INVALID || e.RV == CKR.CKR_SESSION_CLOSED)
            {
                // An aborted session has nothing left to log out or close.
            }
            // Cleared so that OpenSession opens a new session next time.
            _session = null;
        }
    }

    /// <summary>
    /// To create a key on the HSM using the EC Diffie Hellman algorithm
    /// </summary>
    /// <param name="session"></param>
    /// <param name="privateKeyHandle"></param>
    /// <param name="publicKeyBytes"></param>
    /// <param name="salt"></param>
    /// <param name="label"></param>
    /// <returns></returns>
    private IObjectHandle EcdhDeriveKey(ISession session, IObjectHandle privateKeyHandle, byte[] publicKeyBytes, byte[] salt, string label)
    {
        // Prepare parameters for diffie-hellman mechanism
        ICkEcdh1DeriveParams mechParams = session.Factories.MechanismParamsFactory.CreateCkEcdh1DeriveParams((ulong)CKD.CKD_SHA256_KDF, salt, publicKeyBytes);
        // Specify the CKM_ECDH1_DERIVE mechanism
        IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_ECDH1_DERIVE, mechParams);

        // Prepare template for AES secret key that will be derived
        List<IObjectAttribute> derivedKeyTemplate = new List<IObjectAttribute>();

        // The derived key is a session object (CKA_TOKEN false) and is created extractable and not
        // sensitive because AesDecrypt reads its CKA_VALUE to build the IV. The caller owns the
        // handle and must destroy it, as ExtractDsxData does. The salt is passed as the KDF shared
        // data and publicKeyBytes as the peer public point.
        derivedKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_SECRET_KEY));
        derivedKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label));
        derivedKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EXTRACTABLE, true));
        derivedKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, false));
        derivedKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false));
        derivedKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, false));
        derivedKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_AES));
        derivedKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ENCRYPT, true));
        derivedKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, true));
        // 32 bytes gives an AES-256 key, the same length as one SHA-256 KDF output.
        derivedKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE_LEN, 32ul));

        // Derive shared secret key
        return session.DeriveKey(mechanism, privateKeyHandle, derivedKeyTemplate);
    }

    /// <summary>
    /// To decrypt with AES with PKCS
    /// </summary>
    /// <param name="session"></param>
    /// <param name="aesKey"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    private byte[] AesDecrypt(ISession session, IObjectHandle aesKey, byte[] data)
    {
        // The IV is the first 16 bytes (one AES block) of SHA-256 over the derived key value, so
        // the sender must build its IV the same way. Example: a 32-byte key hashes to 32 bytes and
        // bytes 0 to 15 become the IV. Reading the key value needs the derived key to be
        // extractable and not sensitive, as EcdhDeriveKey sets it. CBC_PAD removes the padding, so
        // data must be a whole number of 16-byte blocks.
        byte[] hash   = SHA256.Create().ComputeHash(GetKeyValue(session, aesKey));
        byte[] iv     = hash.Take(16).ToArray();
        var    mechEnc = session.Factories.MechanismFactory.Create(CKM.CKM_AES_CBC_PAD, iv);
        return session.Decrypt(mechEnc, aesKey, data);
    }

    /// <summary>
    /// Used to decrypt the data of a DSX file using a given session and the private key inside the HSM
    /// </summary>
    /// <param name="session" type="Net.Pkcs11Interop.HighLevelAPI.ISession">
    ///   <para>
    /// ISession object </para>
    /// </param>
    /// <param name="dsxFileBytes" type="System.Byte[]">
    ///   <para>
    /// </para>
    /// </param>
    /// <param name="keyLabel" type="System.String">
    ///   <para>
    /// </para>
    /// </param>
    /// <returns></returns>
    public byte[] ExtractDsxData(ISession session, byte[] dsxFileBytes, string keyLabel = "SentrixHsm")
    {
        //get decrypted bytes and field name from pki, and get nonce and public key from dsx
        DsxHelper.Parse(dsxFileBytes, out var dsxObject);

        // Search for private data key
        IObjectHandle hsmDataKey = FindHsmKey(session, CKO.CKO_PRIVATE_KEY, keyLabel);
        if(hsmDataKey is null)
        {
            _logger.LogError("HSM private key not found!");
            return null;
        }

        //derive shared secret
        IObjectHandle derivedKey = EcdhDeriveKey(session, hsmDataKey, dsxObject.DataDecryptPublicKey, SentrixPki.StretchSalt(dsxObject.FieldName), "secretKey");

        // The derived key is destroyed in finally so it does not stay in the shared session when
        // decryption throws.
        try
        {
            return AesDecrypt(session, derivedKey, dsxObject.Data);
        }
        finally
        {
            session.DestroyObject(derivedKey);
        }
    }

    /// <summary>
    /// Returns a session-object key handle owned by the caller, and throws instead of returning
    /// null. A wrapVer 0 envelope is first checked against this HSM's unwrap key modulus and then
    /// replaced by its inner key. A wrapVer 1 AES key is unwrapped directly with RSA-OAEP. RSA and
    /// EC keys go through an ephemeral AES key that is unwrapped first.
    /// </summary>
    public IObjectHandle UnwrapHsmKey(ISession session, byte[] wrappedKeyBytes, string keyLabel = "SentrixHsmWrap")
    {
        DAIOLogManager.GetCurrentClassLogger().Info("Begin: Unwrap Key in HSM");

        string descKeyType = "<Unknown>";
        IObjectHandle unwrappedKeyHandle = null; // (receives) The unwrapped key handle


        // index is the read position shared by the HsmHelper parse calls. It is reset to 0
        // whenever the buffer is replaced.
        int sigVer, wrapVer, index = 0;

        // Search for unwrap key
        IObjectHandle unwrapHandle = FindHsmKey(session, CKO.CKO_PRIVATE_KEY, keyLabel);
        // A missing unwrap key throws here, while ExtractDsxData returns null in the same
        // situation.
        if(unwrapHandle is null)
        {
            _logger.LogError("Hsm private unwrap key not found!");
            throw new Exception("Hsm private unwrap key not found");
        }

        // Verify minimum length and SEQUENCE tag of the key wrap structure
        if(wrappedKeyBytes.Length < 280 || wrappedKeyBytes[0] != (byte)(Asn1Tags.Sequence | Asn1Tags.Constructed))
        {
            // Rejected when shorter than 280 bytes or when the first byte is not 0x30 (SEQUENCE
            // 0x10 combined with constructed 0x20).
            throw new Exception("Invalid wrapped key length or SEQUENCE tag");
        }

        // Parse version and format flag
        if(!HsmHelper.ParseWrappedKeyVersionAndFlag(wrappedKeyBytes, ref index, out sigVer, out wrapVer))
        {
            throw new Exception("Invalid wrapped key version or format");
        }
        // An absent signature version (-1) is treated as version 1.
        if(sigVer == -1)
        {
            sigVer = 1;
        }

        // After this block wrapVer comes from the inner key, so the inner key must be format 1 or
        // the method ends in the invalid-flag exception.
        if(wrapVer == 0)
        {
            // Parse wrapped key and signature
            if(!HsmHelper.ExtractWrappedKeyAndSignature(wrappedKeyBytes, ref index, out var wrappedKey, out var wrappingPublicKey, out var signatureAlgorithm, out var signature) || wrappedKey is null ||
               wrappingPublicKey is null || signatureAlgorithm is null || signature is null)
            {
                throw new Exception("Error in Wrapped Key structure or signature parse");
            }

            // Get the modulus of the HSM wrapping key
            byte[] wrappingKeyModulus = GetDataByCka(session, unwrapHandle, CKA.CKA_MODULUS).GetValueAsByteArray();

            byte[] signerWrappingKeyModulus = null;
            // Expected shape is SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { OID, ... }, BIT STRING
            // holding SEQUENCE { modulus INTEGER, exponent INTEGER } }. Any other shape leaves
            // signerWrappingKeyModulus null, which is reported as a key mismatch.
            if(Asn1Sequence.GetInstance(wrappingPublicKey) is DerSequence derSeq && derSeq.Count == 2)
            {
                if(derSeq[0] is DerSequence derSeq0 && derSeq0[0] is DerObjectIdentifier)
                {
                    if(derSeq[1] is DerBitString derSeq1)
                    {
                        // Extract the RSA modulus of the wrapping key the data was wrapped for
                        if(Asn1Sequence.GetInstance(derSeq1.GetOctets()) is DerSequence derSeq10 && derSeq10.Count == 2 && derSeq10[0] is DerInteger && derSeq10[1] is DerInteger && derSeq10[0].GetDerEncoded().Length > 256 &&
                           derSeq10[0].GetDerEncoded()[4] == 0x00)
                        {
                            // The modulus INTEGER must be DER-encoded as tag 0x02, a two-byte
                            // long-form length (0x82 plus two bytes) and a 0x00 sign byte, so
                            // skipping 5 bytes leaves the unsigned big-endian modulus that
                            // CKA_MODULUS returns. Example: a 2048-bit modulus encodes as 02 82 01
                            // 01 00 followed by 256 bytes, 261 bytes in all, and Skip(5) leaves
                            // exactly 256. Any encoding without the length above 256 and the 0x00
                            // at offset 4 leaves the modulus null and fails the comparison below.
                            signerWrappingKeyModulus = derSeq10[0].GetDerEncoded().Skip(5).ToArray();
                        }
                    }
                }
            }

            // A mismatch means the data was wrapped for a different HSM's wrapping key.
            if(signerWrappingKeyModulus is null || !signerWrappingKeyModulus.SequenceEqual(wrappingKeyModulus))
            {
                throw new Exception("Wrap Key mismatch;  Wrapped for a different wrapping key?");
            }

            // From here on the inner key is processed as if it had been passed in directly.
            wrappedKeyBytes = wrappedKey;

            // Parse version and format flag
            index = 0;
            if(!HsmHelper.ParseWrappedKeyVersionAndFlag(wrappedKeyBytes, ref index, out sigVer, out wrapVer))
            {
                throw new Exception("Invalid wrapped key version or format");
            }

            if(sigVer == -1)
            {
                sigVer = 1;
            }
        }

        // Expected fields are a key-type SEQUENCE { OID, optional parameters }, an
        // RSA-OAEP-wrapped key, an optional AES-key-wrapped asymmetric key and a bit size that is
        // used only in the log text.
        if(wrapVer == 1)
        {
            // Parse key type parameters, wrapped key, wrapped asymmetric key, and wrapped key bit size
            if(!HsmHelper.ExtractWrappedKeysAndType(wrappedKeyBytes, ref index, out var wrappedKeyType, out var wrappedKey, out var aesKeyWrappedKey, out Int32 wrappedKeyBits) || wrappedKey is null || wrappedKeyType is null)
            {
                throw new Exception("Error in wrapped key parse");
            }

            // Parse unwrapped key type object and any ECC curve OID within it
            DerObjectIdentifier wrappedKeyOid = null;
            Asn1Encodable       wrappedKeyAny = null;
            // A type object that is not a non-empty SEQUENCE leaves unwrappedKeyHandle null, so
            // the method ends with "HSM key unwrap failed".
            if(Asn1Sequence.GetInstance(wrappedKeyType) is DerSequence derSeq && derSeq.Count > 0)
            {
                // OAEP uses SHA-256 with MGF1-SHA-256 and no label source data. The wrapping side
                // must use the same parameters.
                IMechanismParams rsaMechParam = new MechanismParamsFactory().CreateCkRsaPkcsOaepParams((ulong)CKM.CKM_SHA256, (ulong)CKG.CKG_MGF1_SHA256, (ulong)CKZ.CKZ_DATA_SPECIFIED, null);

                wrappedKeyOid = derSeq[0] as DerObjectIdentifier;
                if(derSeq.Count > 1)
                {
                    wrappedKeyAny = derSeq[1];
                }

                if(wrappedKeyOid is null)
                {
                    throw new Exception("Invalid wrapped key type OID");
                }

                // At most one of these flags is set. Any other OID reaches the symmetric branch
                // and is rejected there.
                Boolean aesKey = wrappedKeyOid.Equals(NistObjectIdentifiers.Aes);
                Boolean rsaKey = wrappedKeyOid.Equals(PkcsObjectIdentifiers.RsaEncryption);
                Boolean eccKey = wrappedKeyOid.Equals(X9ObjectIdentifiers.IdECPublicKey);

                switch(aesKey)
                {
                    case true:
                        descKeyType = $"AES key ({wrappedKeyOid.Id}, {wrappedKeyBits} bits)";
                        break;
                    default:
                        if(rsaKey)
                        {
                            descKeyType = $"RSA key ({wrappedKeyOid.Id}, {wrappedKeyBits} bits)";
                        }
                        else if(eccKey)
                        {
                            // EC keys require the curve OID as the second element of the type
                            // sequence. RSA keys ignore that element.
                            DerObjectIdentifier eccCurveOid = wrappedKeyAny as DerObjectIdentifier;

                            if(eccCurveOid is null)
                            {
                                throw new Exception("Missing ECC curve OID in wrapped key type");
                            }

                            descKeyType = $"ECC key ({wrappedKeyOid.Id}, curve {eccCurveOid.Id})";
                        }

                        break;
                }

                if(rsaKey || eccKey)
                {
                    // Ephemeral key required to unwrap and derive for asymmetric unwrap key
                    if(aesKeyWrappedKey is null)
                    {
                        // For RSA and EC the RSA-OAEP-wrapped blob is only the ephemeral AES key,
                        // and the asymmetric key itself is in aesKeyWrappedKey.
                        throw new Exception("Wrapped asymmetric key requires ephemeral AES key");
                    }

                    List<IObjectAttribute> unwrapTemplate = new List<IObjectAttribute>();

                    // Unwrap ephemeral AES key with general-use unwrap key
                    unwrapTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, false));
                    // The ephemeral key is a session object that is sensitive, not extractable and
                    // usable only for unwrapping.
                    unwrapTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_SECRET_KEY));
                    unwrapTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_AES));
                    unwrapTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, true));
                    unwrapTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EXTRACTABLE, false));
                    unwrapTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_UNWRAP, true));

                    IObjectHandle ephKeyAes = session.UnwrapKey(session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_OAEP, rsaMechParam), unwrapHandle, wrappedKey, unwrapTemplate);
                    if(ephKeyAes != null)
                    {
                        // Unwrap asymmetric key with ephemeral AES-wrapping key
                        List<IObjectAttribute> asymKeyTemplate = new List<IObjectAttribute>();
                        asymKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, false));
                        asymKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
                        if(eccKey)
                        {
                            asymKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC));
                        }
                        else
                        {
                            // RSA key
                            asymKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
                        }

                        // The unwrapped asymmetric key is a session object that is extractable and
                        // not sensitive, so its values can be read back.
                        asymKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, false));
                        asymKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EXTRACTABLE, true));
                        asymKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, true));
                        asymKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true));
                        asymKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_UNWRAP, true));
                        asymKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DERIVE, true));

                        // CKM_AES_KEY_WRAP_PAD is the padded AES key wrap, so the asymmetric key
                        // blob need not be a multiple of 8 bytes.
                        unwrappedKeyHandle = session.UnwrapKey(session.Factories.MechanismFactory.Create(CKM.CKM_AES_KEY_WRAP_PAD), ephKeyAes, aesKeyWrappedKey, asymKeyTemplate);
                        // The ephemeral key is not needed after the second unwrap.
                        session.DestroyObject(ephKeyAes);
                    }
                }
                else
                {
                    // Unwrap symmetric key with unwrap key
                    if(!wrappedKeyOid.Equals(NistObjectIdentifiers.Aes))
                    {
                        // Any OID other than AES, RSA or EC ends here.
                        throw new Exception("Unimplemented Wrapped Key type: " + wrappedKeyOid.Id);
                    }

                    List<IObjectAttribute> symKeyTemplate = new List<IObjectAttribute>();
                    // An AES key is unwrapped in one step with the RSA-OAEP unwrap key and needs
                    // no ephemeral key.
                    symKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, false));
                    symKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_SECRET_KEY));
                    symKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_AES));
                    symKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, false));
                    symKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EXTRACTABLE, true));
                    symKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, true));
                    symKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true));
                    symKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_UNWRAP, true));
                    symKeyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DERIVE, true));

                    unwrappedKeyHandle = session.UnwrapKey(session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_OAEP, rsaMechParam), unwrapHandle, wrappedKey, symKeyTemplate);
                }

                if(unwrappedKeyHandle is not null)
                {
                    DAIOLogManager.GetCurrentClassLogger().Info($"Success: HSM unwrap of {descKeyType}");
                }
            }
        }
        else
        {
            throw new Exception($"Invalid Wrapped Key type flag: {wrapVer}");
        }

        // A null handle, for example from an unparsable type object, is turned into an exception.
        return unwrappedKeyHandle is null ? throw new Exception("HSM key unwrap failed") : unwrappedKeyHandle;
    }

    /// <summary>
    ///  Fetches data at a specific location given the label and Object class
    /// </summary>
    /// <param name="label"></param>
    /// <param name="ckaClass"></param>
    /// <returns></returns>
    public byte[] RetrieveHsmData(string label, CKO ckaClass)
    {
        // Returns null when no token object matches or when the value cannot be read. Up to 4
        // matches are fetched but only the first is used.
        byte[] data = null;

        ISession session = OpenSession();

        // Specify search template (token object of given class with specified label)
        List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>();

        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, ckaClass));
        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label));

        // Initialize searching
        session.FindObjectsInit(searchTemplate);

        // Get search result
        List<IObjectHandle> foundObjects = session.FindObjects(4);

        // Terminate searching
        session.FindObjectsFinal();

        if(foundObjects.Count >= 1)
        {
            // Get object handle of first found object, returned as index [0] of the list returned by DLL 
            IObjectHandle obj = foundObjects[0];

            // Get value of CKA_VALUE attribute
            var tags = new List<CKA>() { CKA.CKA_VALUE };

            var attributes = session.GetAttributeValue(obj, tags);
            // CannotBeRead is set when the token withholds the value, for example for a sensitive
            // key. Null is then returned instead of an exception.
            if(attributes[0].CannotBeRead == false)
            {
                data = attributes[0].GetValueAsByteArray();
            }
        }

        return data;
    }

    /// <summary>
    /// Stores data to the specific HSM location. The label and class determine the location, and the key type passed as byte array
    /// </summary>
    /// <param name="label"></param>
    /// <param name="ckaClass"></param>
    /// <param name="dataBytes"></param>
    /// <param name="ckaIdBytes"></param>
    /// <param name="rsaFlag"></param>
    public void StoreHsmData(string label, CKO ckaClass, byte[] dataBytes, byte[] ckaIdBytes, bool rsaFlag = false)
    {
        // Creates a new token object each call and never replaces an existing one. Storing the
        // same label twice leaves two objects, and RetrieveHsmData then returns whichever the
        // token lists first.
        ISession session = OpenSession();

        X9ECParameters          dummyParams;
        // The curve OID is fixed, so every EC public and private key stored here is tagged with
        // this one curve whatever dataBytes holds. It is computed even for RSA keys and
        // certificates.
        byte[] keyCurveParams = HsmHelper.EcParametersFromCurveOid("1.2.840.10045.3.1.7", out dummyParams);

        // Build attribute vector based on class and key type for desired template
        List<IObjectAttribute> template = new List<IObjectAttribute>();

        if(ckaClass == CKO.CKO_PUBLIC_KEY) // public key
        {
            // Template for writing public key class
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY));
            if(rsaFlag == true)
            {
                // Write RSA public key into public key elements
                Asn1Sequence rsaPublicKey = Asn1Sequence.GetInstance(dataBytes); // PKCS#1 RSAPublicKey format
                // DerInteger.ToString yields the decimal value, which this BigInteger constructor
                // parses back.
                BigInteger mod = new BigInteger(rsaPublicKey[0].ToString());
                BigInteger exp = new BigInteger(rsaPublicKey[1].ToString());

                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
                // The modulus is written unsigned. The other integers use the signed form, which
                // adds a leading 0x00 when the top bit is set: 65537 stays 01 00 01, but 128
                // becomes 00 80.
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, mod.ToByteArrayUnsigned()));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, exp.ToByteArray()));
            }
            else
            {
                // Wrap the EC point in a DER OCTET STRING (tag 04, length 65)
                byte[] keyUncompressedBytes = SentrixPki.AppendArray(new byte[] { 0x04, 0x41 }, dataBytes);

                // dataBytes must be exactly 65 bytes because the OCTET STRING length byte is fixed
                // at 0x41. That fits an uncompressed point of one format byte plus two 32-byte
                // coordinates.
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EC_PARAMS, keyCurveParams));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EC_POINT, keyUncompressedBytes));
            }


            // With expected attributes for a public key
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
            // A public key is readable without login.
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DERIVE, true));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ENCRYPT, true));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY, true));

            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaIdBytes));
        }
        else if(ckaClass == CKO.CKO_PRIVATE_KEY) // private key
        {
            // Template for writing private key class
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));

            if(rsaFlag == true)
            {
                RsaPrivateKeyStructure pkcs1 = RsaPrivateKeyStructure.GetInstance(dataBytes);

                // Write RSA private key into private key elements (Notice: this is a private key template)
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, pkcs1.Modulus.ToByteArrayUnsigned()));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, pkcs1.PublicExponent.ToByteArray()));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE_EXPONENT, pkcs1.PrivateExponent.ToByteArray()));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIME_1, pkcs1.Prime1.ToByteArray()));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIME_2, pkcs1.Prime2.ToByteArray()));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EXPONENT_1, pkcs1.Exponent1.ToByteArray()));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EXPONENT_2, pkcs1.Exponent2.ToByteArray()));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_COEFFICIENT, pkcs1.Coefficient.ToByteArray()));
            }
            else
            {
                // Write ECC private key integer into private key elements (Notice: this is a private key template)
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC));
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EC_PARAMS, keyCurveParams));
                // dataBytes is the raw private scalar.
                template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, dataBytes));
            }

            // With expected attributes for a private key
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
            // Visible only after a user login. It is created extractable and not sensitive so the
            // values can be read back.
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, true));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DERIVE, true));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, true));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, false));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EXTRACTABLE, true));

            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaIdBytes));
        }
        else if(ckaClass == CKO.CKO_CERTIFICATE) // certificate
        {
            // Any certificate encoding X509Certificate2 accepts works here, because RawData stores
            // the DER form.
            X509Certificate2 x509        = new X509Certificate2(dataBytes);
            byte[]           wholeCrtBytes = x509.RawData;
            // Add CLASS attribute and general CKA attributes.
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
            // Category 0 is "unspecified" in PKCS#11.
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_CATEGORY, 0ul));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, x509.SubjectName.RawData));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaIdBytes));
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, wholeCrtBytes));
        }

        // Create the object
        session.CreateObject(template);
    }

    /// <summary>
    /// Removes the HSM data given the label and Class 
    /// </summary>
    /// <param name="label"></param>
    /// <param name="ckaClass"></param>
    public void DeleteHsmData(string label, CKO ckaClass)
    {
        // Deletes at most 4 matching token objects per call, and further duplicates remain. No
        // match is not an error.
        ISession session = OpenSession();

        // Specify search template (token object of given class with specified label)
        List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>();

        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, ckaClass));
        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label));

        // Initialize searching
        session.FindObjectsInit(searchTemplate);
        // Get search result
        List<IObjectHandle> foundObjects = session.FindObjects(4);

        // Terminate searching
        session.FindObjectsFinal();
        // Delete found objects
        for(int i = 0; i < foundObjects.Count; i++)
        {
            session.DestroyObject(foundObjects[i]);
        }
    }

    /// <summary>
    /// Checks that the HSM holds the SentriX certificates, public keys and private keys
    /// and that the SentriX certificates validate
    /// </summary>
    /// <returns></returns>
    private bool IsValidSentrixHSM()
    {
        // Returns false rather than throwing on any failure, and leaves the session open. All six
        // objects under the two labels must exist.
        ISession session = null;
        try
        {
            session = OpenSession();
        }
        catch(Exception)
        {
            return false;
        }

        //check SentriX key existence
        IObjectHandle privateHandle      = FindHsmKey(session, CKO.CKO_PRIVATE_KEY, "SentrixHsm");
        IObjectHandle publicHandle       = FindHsmKey(session, CKO.CKO_PUBLIC_KEY, "SentrixHsm");
        IObjectHandle certHandle         = FindHsmKey(session, CKO.CKO_CERTIFICATE, "SentrixHsm");
        IObjectHandle privateHandleGroup = FindHsmKey(session, CKO.CKO_PRIVATE_KEY, "SentrixGroup");
        IObjectHandle publicHandleGroup  = FindHsmKey(session, CKO.CKO_PUBLIC_KEY, "SentrixGroup");
        IObjectHandle certHandleGroup    = FindHsmKey(session, CKO.CKO_CERTIFICATE, "SentrixGroup");
        if(privateHandle is null || publicHandle is null || certHandle is null || privateHandleGroup is null || publicHandleGroup is null || certHandleGroup is null)
        {
            return false;
        }

        try
        {
            // Validate the SentriX certificates.
            SentriXGroups.ValidateSentriX(out X509Certificate2 hsmCertificate, out byte[] hsmKeyBytes, out byte[] groupKeyBytes, out HsmCertificateInfo hsmInfo, out byte[] wrappingKeyBytes, out byte[] signingKeyBytes, out byte[] groupIdBytes);

            // When the certificate carries neither wrapping nor signing key data, the four extra
            // keys are not required.
            if(wrappingKeyBytes != null || signingKeyBytes != null)
            {
                IObjectHandle wrapPrivate = FindHsmKey(session, CKO.CKO_PRIVATE_KEY, "SentrixHsmWrap");
                IObjectHandle wrapPublic  = FindHsmKey(session, CKO.CKO_PUBLIC_KEY, "SentrixHsmWrap");
                IObjectHandle signPrivate = FindHsmKey(session, CKO.CKO_PRIVATE_KEY, "SentrixHsmSign");
                IObjectHandle signPublic  = FindHsmKey(session, CKO.CKO_PUBLIC_KEY, "SentrixHsmSign");
                if(wrapPrivate is null || wrapPublic is null || signPrivate is null || signPublic is null)
                {
                    return false;
                }
            }
        }
        catch(Exception)
        {
            // Any exception during certificate validation counts as not valid.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unknown extensions are ignored and their fields keep their defaults. A repeated extension
    /// overwrites the earlier value.
    /// </summary>
    public static HsmCertificateInfo ParseHsmCertificate(byte[] hsmCertificate2)
    {
        HsmCertificateInfo info = new HsmCertificateInfo();
        X509Certificate2   cert = new X509Certificate2(hsmCertificate2);

        foreach(X509Extension item in cert.Extensions)
        {
            if(item.Oid is null)
            {
                continue;
            }

            switch(item.Oid.Value)
            {
                case "1.3.6.1.4.1.52101.8":
                    byte[] uuidBytes = SentrixPki.GetPkiTagData(item.RawData);
                    // Example: 32 hex characters decode two per byte into 16 bytes.
                    if(uuidBytes.Length == 32) // 32 chars as hex, must convert to 16 bytes
                    {
                        info.SentriXUuid = Hex.Decode(uuidBytes);
                    }

                    // Already 16 raw bytes. Any length other than 16 or 32 leaves SentriXUuid
                    // unset.
                    if(uuidBytes.Length == 16)
                    {
                        info.SentriXUuid = uuidBytes;
                    }

                    break;
                case "1.3.6.1.4.1.52101.10":
                    // Text extensions are decoded as UTF-8.
                    info.ManufacturerId = Encoding.UTF8.GetString(SentrixPki.GetPkiTagData(item.RawData));
                    break;
                case "1.3.6.1.4.1.52101.11":
                    info.Model = Encoding.UTF8.GetString(SentrixPki.GetPkiTagData(item.RawData));
                    break;
                case "1.3.6.1.4.1.52101.12":
                    info.SerialNumber = Encoding.UTF8.GetString(SentrixPki.GetPkiTagData(item.RawData));
                    break;
                case "1.3.6.1.4.1.52101.13":
                    info.HardwareVersion = Encoding.UTF8.GetString(SentrixPki.GetPkiTagData(item.RawData));
                    break;
                case "1.3.6.1.4.1.52101.14":
                    info.FirmwareVersion = Encoding.UTF8.GetString(SentrixPki.GetPkiTagData(item.RawData));
                    break;
                case "1.3.6.1.4.1.52101.15":
                    info.CkaIdBytes = SentrixPki.GetPkiTagData(item.RawData);
                    break;
                case "1.3.6.1.4.1.52101.16":
                    info.SubjectCn = Encoding.UTF8.GetString(SentrixPki.GetPkiTagData(item.RawData));
                    break;
            }
        } // Parse all extensions
        return info;
    }

    /// <summary>
    /// Signs the data passed using the HSM signing key
    /// Returns the signature, given the cka and data as byte array
    /// </summary>
    /// <param name="subjectCn"></param>
    /// <param name="ckaIdBytes"></param>
    /// <param name="dataBytes"></param>
    /// <param name="signatureAlgo"></param>
    /// <returns></returns>
    public byte[] SignData(string subjectCn, byte[] ckaIdBytes, byte[] dataBytes, string signatureAlgo = "SHA256WITHECDSA")
    {
        // The key is matched by label, private flag, token flag and class, plus CKA_ID when given.
        // The first of up to 4 matches is used.
        ISession session = OpenSession();

        List<IObjectAttribute> template = new List<IObjectAttribute>();
        template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, subjectCn));
        template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, true));
        template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
        template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
        // A null or empty id matches on the label alone.
        if(ckaIdBytes != null && ckaIdBytes.Length > 0)
        {
            template.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaIdBytes));
        }

        // Initialize searching
        session.FindObjectsInit(template);
        // Get search result
        List<IObjectHandle> foundObjects = session.FindObjects(4);

        // Terminate searching
        session.FindObjectsFinal();

        if(foundObjects.Count == 0)
        {
            throw new Exception("Signing key not found: " + subjectCn);
        }

        IObjectHandle privateKeyHandle = foundObjects[0];

        IMechanism mechanism = null;
        // Names are matched case-insensitively, and the hyphenated and short forms are aliases.
        switch(signatureAlgo.ToUpper())
        {
            case "SHA-1WITHRSA":
            case "SHA1RSA":
            case "SHA1WITHRSA":
                mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA1_RSA_PKCS);
                break;
            case "SHA-256WITHRSA":
            case "SHA256RSA":
            case "SHA256WITHRSA":
                mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                break;
            case "SHA-384WITHRSA":
            case "SHA384RSA":
            case "SHA384WITHRSA":
                mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA384_RSA_PKCS);
                break;
            case "SHA-512WITHRSA":
            case "SHA512RSA":
            case "SHA512WITHRSA":
                mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA512_RSA_PKCS);
                break;
            case "SHA-256WITHECDSA":
            case "SHA256ECDSA":
            case "SHA256WITHECDSA":
                mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_ECDSA_SHA256);
                break;
            case "SHA-384WITHECDSA":
            case "SHA384ECDSA":
            case "SHA384WITHECDSA":
                mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_ECDSA_SHA384);
                break;
            case "SHA-512WITHECDSA":
            case "SHA512ECDSA":
            case "SHA512WITHECDSA":
                mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_ECDSA_SHA512);
                break;
            default:
                throw new Exception("Unknown Signature Algorithm: " + signatureAlgo);
        }

        // The mechanism hashes dataBytes itself, so pass the whole message, not a digest. For the
        // ECDSA mechanisms PKCS#11 returns raw r concatenated with s (64 bytes for a 256-bit key),
        // not a DER SEQUENCE. The RSA mechanisms are PKCS#1 v1.5. The key type found must match
        // the algorithm family or the token rejects the call.
        return session.Sign(mechanism, privateKeyHandle, dataBytes);
    }


    /// <summary>
    /// Enum representing the type of id that we are fetching from the HSM
    /// </summary>
    public enum IdType
    {
        SystemHSM,
        GroupHSM,
        WrappingCert,
        SigningCert,
        GroupWrappingCert,
        GroupSigningCert
    }

    /// <summary>
    /// In IdType, the corresponding file name is specified for each HSM ID
    /// The following fields are read from the certificate file
    /// Wrapping key ID, signing key ID, internal group ID (are examples) 
    /// </summary>
    /// <param name="type"></param>
    /// <param name="saveFileName"></param>
    /// <param name="certificateData"></param>
    /// <returns></returns>
    public bool GetCertificateData(IdType type, out string saveFileName, out byte[] certificateData)
    {
        // The first switch chooses which stored certificate to read and the second chooses the
        // returned bytes and name. The names come from the cached ids and are null until
        // SetHsmValidState or a group operation has filled them.
        bool   retval          = true;
        byte[] wrapCertData    = null;
        byte[] signCertData    = null;
        byte[] certVersion     = null;

        saveFileName     = null;
        certificateData  = null;

        try
        {
            switch(type)
            {
                // only retrieving certificate
                case IdType.SystemHSM:
                case IdType.WrappingCert:
                case IdType.SigningCert:
                    certificateData = SentriXGroups.GetHsmCertificate("SentrixHsm", out wrapCertData, out signCertData, out certVersion);
                    break;
                case IdType.GroupHSM:
                case IdType.GroupWrappingCert:
                case IdType.GroupSigningCert:
                    certificateData = SentriXGroups.GetHsmCertificate("ExposedGroup", out wrapCertData, out signCertData, out certVersion);
                    break;
            } // Select HSM cert type.

            switch(type)
            {
                case IdType.SystemHSM:
                    saveFileName = _hsmId;
                    break;
                case IdType.GroupHSM:
                    saveFileName = _groupId;
                    break;
                case IdType.WrappingCert:
                    // The first 4 bytes are dropped. Data that is null or shorter than 4 bytes
                    // throws, and the exception is logged and rethrown.
                    certificateData = wrapCertData[4..];
                    saveFileName    = _wrappingKeyId;
                    break;
                case IdType.SigningCert:
                    certificateData = signCertData[4..];
                    saveFileName    = _signingKeyId;
                    break;
                case IdType.GroupWrappingCert:
                    // The group variants reuse the same id fields as the system ones for the name.
                    certificateData = wrapCertData[4..];
                    saveFileName    = _wrappingKeyId;
                    break;
                case IdType.GroupSigningCert:
                    certificateData = signCertData[4..];
                    saveFileName    = _signingKeyId;
                    break;
                default:
                    // Reached only for values outside IdType, and both outputs then stay null.
                    retval = false;
                    break;
            } // Select Id string from current values.
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Failed to retrieve HSM {0} Certificate due to exception: {1}", Enum.GetName(typeof(IdType), type), e.Message);
            // Failures are rethrown, so callers never receive false for an exception.
            throw;
        }

        return retval;
    }

    /// <summary>
    /// Saves HSM ID certificate to host PC for support purposes
    /// Creates the file at the required location and writes the certificate to it
    /// </summary>
    /// <param name="type"></param>
    /// <param name="fileName"></param>
    /// <param name="certificateData"></param>
    /// <returns></returns>
    public bool SaveCertificate(IdType type, string fileName, byte[] certificateData)
    {
        // FileMode.Create truncates an existing file. The method returns true or throws and never
        // returns false.
        FileStream file = null;

        try
        {
            GuardWrapper.IsNotNull(certificateData, nameof(certificateData));
            file = new FileStream(fileName, FileMode.Create);


            foreach(byte item in certificateData)
            {
                file.WriteByte(item);
            }

            return true;
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Failed to save {0} certificate to {1} due to Exception: {2}", Enum.GetName(typeof(IdType), type), fileName, e);
            throw;
        }
        finally
        {
            if(file != null)
            {
                // Closed in finally so the handle is released even when a write fails.
                file.Close();
            }
        }
    }

    /// <summary>
    /// Generates a request to join a group
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="joinRequestData"></param>
    /// <returns></returns>
    public bool GetJoinRequestData(out string fileName, out byte[] joinRequestData)
    {
        try
        {
            SentriXGroups.Request(out joinRequestData, out fileName);
            return true;
        }
        catch(Exception e)
        {
            _logger.LogError(e, $"Failure to generate a Group Join Request:");
            throw;
        }
    }

    /// <summary>
    /// Writes the generated join request to a file that can be sent to another device
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="requestJoinData"></param>
    /// <returns></returns>
    public bool GenerateJoinRequest(string fileName, byte[] requestJoinData)
    {
        try
        {
            GuardWrapper.IsNotNull(requestJoinData, nameof(requestJoinData));
            // An existing file is overwritten.
            File.WriteAllBytes(fileName, requestJoinData);
            return true;
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Failed to save the Group Join Request");
            throw;
        }
    }


    /// <summary>
    /// Calls the group query to fetch the following data
    /// </summary>
    /// <param name="hsm"></param>
    /// <param name="group"></param>
    /// <param name="exposedGroup"></param>
    /// <param name="wrappingKeyId"></param>
    /// <param name="signingKeyId"></param>
    public void QueryGroup(out string hsm, out string group, out string exposedGroup, out string wrappingKeyId, out string signingKeyId)
    {
        // Unlike the group operations, this does not update the cached id fields.
        SentriXGroups.Query(out hsm, out group, out exposedGroup, out wrappingKeyId, out signingKeyId);
    }

    /// <summary>
    /// Copies the SentriX group certificate and keys into the exposed group
    /// and returns the resulting group ID
    /// </summary>
    /// <returns></returns>
    public string ExposeGroup()
    {
        try
        {
            // Each part is checked before anything is stored, so a missing part never starts a
            // partial copy under "ExposedGroup".
            SentriXGroups.RetrieveHsmTriple("SentrixGroup", out byte[] groupCertificate, out byte[] publicKey, out byte[] privateKey);
            if(groupCertificate is null)
            {
                throw new Exception("SentriX HSM returned null group certificate");
            }

            if(publicKey is null)
            {
                throw new Exception("SentriX HSM returned null group public key");
            }

            if(privateKey is null)
            {
                throw new Exception("SentriX HSM returned null group private key");
            }

            SentriXGroups.StoreHsmTriple("ExposedGroup", groupCertificate, publicKey, privateKey, "1.2.840.10045.4.3.2"); // ecdsa-with-SHA256
            // Query runs after the store so that GroupId reflects the newly exposed group.
            SentriXGroups.Query(out _hsmId, out _internalGroupId, out _groupId, out _wrappingKeyId, out _signingKeyId);

            return _groupId;
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Error while attempting to Expose the HSM Group ID.");
            throw;
        }
    }

    /// <summary>
    /// The exposed group is removed from the SentriX system
    /// </summary>
    public void RemoveGroup()
    {
        try
        {
            string removedGroupId = SentriXGroups.Delete();

            // The query is refreshed after deletion so the cached ids no longer name the removed
            // group.
            SentriXGroups.Query(out _hsmId, out _internalGroupId, out _groupId, out _wrappingKeyId, out _signingKeyId);

            _logger.LogInformation("Removed the SentriX System from Group {0}", removedGroupId);
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Error occurred in removing Exposed Group ID: {0}", e.Message);
            throw;
        }
    }

    /// <summary>
    /// Reads a join request file, parses it as a DSX object
    /// and builds the response for it
    /// </summary>
    /// <param name="openFileName"></param>
    /// <param name="saveFileName"></param>
    /// <param name="request"></param>
    /// <returns></returns>
    public bool GetGroupRequest(string openFileName, out string saveFileName, out byte[] request)
    {
        // Each stage logs its own failure and rethrows. The method returns true or throws.
        byte[] requestData;
        DsxObject requestObject;
        try
        {
            requestData = File.ReadAllBytes(openFileName);
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Failed to load Group Join Request file:");
            throw;
        }

        try
        {
            DsxHelper.Parse(requestData, out requestObject);
            _logger.LogInformation("Request has been successfully converted to a DsxObject");
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Failed to parse the Group Join Request file.");
            throw;
        }

        try
        {
            SentriXGroups.Response(requestObject, out saveFileName, out request);
            _logger.LogInformation("Successfully read and processes the Join Request file {0}", openFileName);
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Failed to process the Join Request file:");
            throw;
        }

        return true;
    }

    /// <summary>
    /// Writes the group join response to the file specified by the user
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="request"></param>
    /// <returns></returns>
    public bool ProcessJoinGroupRequest(string fileName, byte[] request)
    {
        try
        {
            GuardWrapper.IsNotNull(fileName, nameof(fileName));
            GuardWrapper.IsNotNull(request, nameof(request));
            // An existing file is overwritten.
            File.WriteAllBytes(fileName, request);
            _logger.LogInformation("Successfully created Group Join Access Response File {0}", fileName);
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Failed to create Group Join Response file:");
            throw;
        }

        return true;
    }

    /// <summary>
    /// Reads the group access response file, joins the group
    /// and queries the updated group data from the HSM
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public bool JoinToGroup(string fileName)
    {
        byte[] response;

        try
        {
            response = File.ReadAllBytes(fileName);
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Failed to load Group Access Response file:");
            throw;
        }

        try
        {
            // If Join throws, the cached ids keep their previous values.
            SentriXGroups.Join(response);
            SentriXGroups.Query(out _hsmId, out _internalGroupId, out _groupId, out _wrappingKeyId, out _signingKeyId);

            _logger.LogInformation("SentriX System joined to group {0}.", _groupId);
        }
        catch(Exception e)
        {
            _logger.LogError(e, "Failed to Join the system to the requested Group:");
            throw;
        }

        return true;
    }

    public static void DumpBytes(byte[] bytes, int length = 0, int offset = 0) { }
} // HSM
