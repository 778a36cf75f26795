using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using AlbeRo.LumenX.Utilities.License;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Utilities;
using SentrixSupport;

namespace AlbeRo.LumenX.Utilities.SentriX
{
    public class JoinRequest
    {
        public byte[] SentrixCert;
        public byte[] SentrixHsmCert;
        public byte[] TargetCert;

        public int Length;
    }

    public class JoinResponse
    {
        public byte[] ReqSentrixCert;
        public byte[] ReqSentrixHsmCert;

        public byte[] SentrixCert;
        public byte[] SentrixHsmCert;
        public byte[] SentrixGroupCert;

        public byte[] EncryptedGroupPrivate;

        public int Length;
    }


    /// <summary>
    /// Group membership operations on the local SentriX HSM. Each public operation first runs
    /// ValidateSentriX and rewraps its failure, keeping only the inner message.
    /// </summary>
    public class SentriXGroups
    {
        private static readonly ILogger<SentriXGroups> _logger = NullLogger<SentriXGroups>.Instance;

        /*
        * @brief Build Join Request to be sent to the Group Lead System.
        * @param joinRequestBytes The request binary to be returned
        * @param outFile The calling app can use this for the file name
        */
        public static void Request(out byte[] joinRequestBytes, out string outFile)
        {
            // Used as the file name until the HSM certificate subject yields one below.
            outFile = "SentrixGroup.req";   // fallback for user...
            joinRequestBytes = null;
            X509Certificate2 tpmCert;
            byte[] hsmCert, hsmPublic, sentrixCertificateVersion;
            HsmCertificateInfo hsmCertInfo = null;
            byte[] sentrixWrappingKeyCert, sentrixSigningKeyCert;

            /** check there is a valid SentriX installed */
            try
            {
                ValidateSentriX(out tpmCert,
                    out hsmCert, out hsmPublic, out hsmCertInfo,
                    out sentrixWrappingKeyCert, out sentrixSigningKeyCert, out sentrixCertificateVersion);
                if (hsmCert == null)
                {
                    throw new Exception("HSM certificate is null");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ValidateSentriX() returned error: " + ex.Message + ".");
            }

            byte[] groupCert = null;
            try
            {
                // A missing ExposedGroup is expected here. Only the "Error retrieving
                // 'ExposedGroup' Certificate" text from RetrieveHsmTriple is tolerated, so that
                // wording must stay as it is. A missing key alongside a present certificate still
                // throws.
                RetrieveHsmTriple("ExposedGroup", out groupCert, out _, out _);
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("Error retrieving 'ExposedGroup' Certificate"))
                {
                    throw;
                }
            }

            // A device that already holds an ExposedGroup certificate cannot request to join
            // again.
            if (groupCert != null && groupCert.Length != 0)
            {
                var cn = new X509Certificate2(groupCert).Subject;
                cn = ParseCn("SentrixGroup", cn);
                throw new Exception("This SentriX is already a member of the Group: '" + cn + "'");
            }

            var hsmCertificate = new X509Certificate2(hsmCert);
            var hsmPublicKey = hsmCertificate.GetPublicKey();
            var cnSubject = hsmCertificate.Subject;
            // Named from the local HSM subject with '#' removed, e.g. "SentrixHsm#A1B2" becomes
            // "SentrixHsmA1B2.req". ParseCn throws if the subject has no such name.
            outFile = $"{ParseCn("SentrixHsm", cnSubject)}.req";
            outFile = outFile.Replace("#", "");

            // When there is no TPM certificate, null is passed through to DsxHelper.
            byte[] tpmCertificate2 = null;
            if (tpmCert != null)
            {
               tpmCertificate2 = tpmCert.RawData;
            }

            /** Create the Group Join Request. */
            try
            {

                DsxHelper.Encryption(
                    DsxMode.JoinRequest,
                    tpmCertificate2,
                    hsmPublicKey,
                    null,
                    null,
                    null,
                    "JoinRequest",
                    hsmCertificate,
                    null,
                    null,
                    null,
                    null,
                    null,
                    ref joinRequestBytes
                );
            }
            catch (Exception ex)
            {
                throw new Exception("EncodeCmsToFile() failed. Error: " + ex.Message);
            }
        }


        /*
        * @brief Build Join Response to be sent to the Member making the Join Request.
        * @param dsxObject The parsed Join Request
        * @param outFile The calling app can use this for the file name
        * @param joinResponseBytes The response binary to be returned
        */
        public static void Response(
            DsxObject dsxObject,
            out String outFile,
            out byte[] joinResponseBytes)
        {
            joinResponseBytes = null;
            outFile = null;
            X509Certificate2 tpmCert;
            byte[] hsmCert, hsmPublic, sentrixCertificateVersion;
            HsmCertificateInfo hsmCertInfo = null;
            byte[] sentrixWrappingKeyCert, sentrixSigningKeyCert;

            /** check there is a valid SentriX installed */
            try
            {
                ValidateSentriX(out tpmCert,
                    out hsmCert, out hsmPublic, out hsmCertInfo,
                    out sentrixWrappingKeyCert, out sentrixSigningKeyCert, out sentrixCertificateVersion);
            }
            catch (Exception ex)
            {
                throw new Exception("ValidateSentriX() returned error " + ex.Message + ".");
            }

            if (hsmCert == null)
            {
                throw new Exception("HSM certificate is null");
            }

            /** Verify the self-signed TPM cert received is valid */
            if (dsxObject.TpmCertificate2 != null)
            {
                // Runs only when the request carried a TPM certificate.
                if (PfxHelper.VerifyCertificateChain(dsxObject.TpmCertificate2.RawData, "") != CertChainState.Valid)
                    throw new Exception("InvalidCertificateChain: Requesting TPM certificate chain is not valid.");
            }
                
            /** Verify the HSM cert received is valid */
            if (PfxHelper.VerifyCertificateChain(dsxObject.SourceCertificate2.RawData, "") != CertChainState.Valid)
                throw new Exception("InvalidCertificateChain: Requesting SentrixHsm certificate chain is not valid.");

            X509Certificate2 hsmCertificate = new(hsmCert);
            byte[] hsmPublicKey = hsmCertificate.GetPublicKey();

            X509Certificate2 peerCert = dsxObject.SourceCertificate2;
            if (peerCert == null)
            {
                throw new Exception("Unable to verify peer certificate");
            }

            /** Request the public Key from the cert of the peer */
            byte[] peerPubKey = peerCert.GetPublicKey();

            /** Request the CN and verify it is of the proper form. */
            var cnSubject = peerCert.Subject;
            // Named after the requesting peer's HSM, not the local one, e.g. "SentrixHsm#A1B2"
            // gives "SentrixHsmA1B2.rsp".
            outFile = $"{ParseCn("SentrixHsm", cnSubject)}.rsp";
            outFile = outFile.Replace("#", "");

            /** Retrieve 'ExposedGroup' assets from the HSM */
            byte[] groupCertData, groupPublicKeyData, groupPrivateKeyData;
            try
            {
                RetrieveHsmTriple("ExposedGroup", out groupCertData, out groupPublicKeyData, out groupPrivateKeyData);
            }
            catch (Exception ex)
            {
                // Only a missing ExposedGroup certificate leads to the SentrixGroup fallback; any
                // other retrieval error propagates.
                if (!ex.Message.Contains("Error retrieving 'ExposedGroup' Certificate"))
                {
                    throw;
                }

                /* attempt to get the 'SentrixGroup' assets as a backup */
                try
                {
                    // The HSM's own SentrixGroup triple is copied under the ExposedGroup label, so
                    // later responses find it and skip this branch.
                    RetrieveHsmTriple("SentrixGroup", out groupCertData, out groupPublicKeyData, out groupPrivateKeyData);
                    if (groupCertData == null)
                    {
                        throw new Exception("SentriX HSM returned null group certificate");
                    }

                    if (groupPublicKeyData == null)
                    {
                        throw new Exception("SentriX HSM returned null group public key");
                    }

                    if (groupPrivateKeyData == null)
                    {
                        throw new Exception("SentriX HSM returned null group private key");
                    }
                }
                catch (Exception exSec)
                {
                    throw new Exception($"RetrieveHsmTriple() Error retrieving SentrixGroup - error '{exSec.Message}'.");
                }

                try
                {
                    /* generate the 'ExposedGroup' assets on demand as part of the join response */
                    StoreHsmTriple("ExposedGroup",
                                    groupCertData, groupPublicKeyData, groupPrivateKeyData, "1.2.840.10045.4.3.2");
                }
                catch (Exception exSec)
                {
                    throw new Exception($"StoreHsmTriple() Error storing ExposedGroup - error '{exSec.Message}'.");
                }
            }

            byte[] tpmCertificate2 = null;
            if (tpmCert != null)
            {
                tpmCertificate2 = tpmCert.RawData;
            }

            /** Create the Group Join Response. */
            try
            {
                DsxHelper.Encryption(
                        DsxMode.JoinResponse,
                        tpmCertificate2,
                        hsmPublicKey,
                        null,
                        peerPubKey,
                        groupPrivateKeyData,
                        "JoinResponse",
                        hsmCertificate,
                        null,
                        peerCert,
                        null,
                        groupCertData,
                        null,
                        ref joinResponseBytes);
            }
            catch (Exception ex)
            {
                throw new Exception("EncodeCmsToFile() failed: " + ex.Message);
            }
        }


        /* 
         * @brief Join the Response received from the Group Lead System.
         * @param responseDsxFile Method joins the Response and passes the data to the Site HSM
         */
        public static void Join(byte[] responseDsxFile)
        {
            // Order: validate the local SentriX, refuse if already a member, verify the
            // certificate chains, extract the group key, store it, then read back and compare.
            // Nothing is stored until every earlier check passes.
            X509Certificate2 tpmCert;
            byte[] hsmCert, hsmPublic, sentrixCertificateVersion;
            HsmCertificateInfo hsmCertInfo = null;
            byte[] sentrixWrappingKeyCert, sentrixSigningKeyCert;

            /** check there is a valid SentriX installed */
            try
            {
                ValidateSentriX(out tpmCert,
                    out hsmCert, out hsmPublic, out hsmCertInfo,
                    out sentrixWrappingKeyCert, out sentrixSigningKeyCert, out sentrixCertificateVersion);
            }
            catch (Exception ex)
            {
                throw new Exception("ValidateSentriX() returned error: " + ex.Message + ".");
            }

            ISession session = HSM.GetInstance().OpenSession();
            DsxHelper.Parse(responseDsxFile, out DsxObject dsxObject);

            /** check if there is already an Exposed Group certificate in the HSM */
            byte[] groupCert = null;
            try
            {
                // Same rule as in Request: only a missing ExposedGroup certificate is tolerated.
                RetrieveHsmTriple("ExposedGroup", out groupCert, out _, out _);
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("Error retrieving 'ExposedGroup' Certificate"))
                {
                    throw;
                }
            }

            if (groupCert != null && groupCert.Length != 0)
            {
                var cn = new X509Certificate2(groupCert).Subject;
                cn = ParseCn("SentrixGroup", cn);
                throw new Exception("This SentriX is already a member of the Group: '" + cn + "'");
            }

            /* 
            * Certs are in the response. Parse them out and verify signatures.  
            */

            /** Verify the TPM cert received is valid */
            if (dsxObject.TpmCertificate2 != null)
            {
                if (PfxHelper.VerifyCertificateChain(dsxObject.TpmCertificate2.RawData, "") != CertChainState.Valid)
                    throw new Exception("InvalidCertificateChain: TPM certificate chain in Response is not valid.");
            }

            /** Verify the HSM cert that sent the response message is valid */
            if (PfxHelper.VerifyCertificateChain(dsxObject.SourceCertificate2.RawData, "") != CertChainState.Valid)
                throw new Exception("InvalidCertificateChain: SentrixHsm certificate chain in Response is not valid.");

            /** Verify the HSM cert that receives the response message is valid */          
            if (PfxHelper.VerifyCertificateChain(dsxObject.TargetCertificate2.RawData, "") != CertChainState.Valid)
                throw new Exception("InvalidCertificateChain: SentrixHsm certificate chain in Response is not valid.");

            /* verify the signature of the response message and extract the Encrypted Group Key */
            byte[] encryptedGroupPrivate = HSM.GetInstance().ExtractDsxData(session, responseDsxFile, "SentrixHsm");
            if (encryptedGroupPrivate == null)
            {
                throw new Exception("SentriX HSM returned null group private key");
            }

            var groupCertificateInnerBytes = dsxObject.GroupCert.RawData;

            try
            {
                // The certificate and public key come from the response; the private key is stored
                // as the bytes ExtractDsxData returned.
                StoreHsmTriple("ExposedGroup",
                            groupCertificateInnerBytes, dsxObject.GroupPublicKey, encryptedGroupPrivate, "1.2.840.10045.4.3.2");
            }
            catch (Exception ex)
            {
                throw new Exception($"Error storing ExposedGroup - error '{ex.Message}'");
            }

            /** Verify the stored values */
            byte[] groupPublicKey, groupPrivateKeyData;
            try
            {
                // Reads the triple back to confirm the HSM holds what was just stored.
                RetrieveHsmTriple("ExposedGroup", out groupCert, out groupPublicKey, out groupPrivateKeyData);
                if (groupCert == null)
                {
                    throw new Exception("SentriX HSM returned null group certificate");
                }

                if (groupPrivateKeyData == null)
                {
                    throw new Exception("SentriX HSM returned null exposed group private key");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error retrieving ExposedGroup - error '{ex.Message}'");
            }

            var x509 = new X509Certificate2(dsxObject.GroupCert.RawData);
            var cn1 = x509.Subject;

            var sc = new X509Certificate2(groupCert);
            var cn2 = sc.Subject;

            // Compares only the subject names, not the full certificates, using a
            // culture-sensitive string comparison.
            if (string.Compare(cn1, cn2) != 0)
            {
                throw new Exception("HSM Group Certificate verification failed.");
            }

            if (!Arrays.AreEqual(groupPublicKey, dsxObject.GroupPublicKey))
            {
                throw new Exception("HSM Group public key does not match.");
            }

            // An empty private-key read-back skips this comparison; non-empty data must equal the
            // stored bytes exactly.
            if (groupPrivateKeyData.Length != 0)
            {
                if (!Arrays.AreEqual(groupPrivateKeyData, encryptedGroupPrivate))
                {
                    throw new Exception("HSM Group private key does not match.");
                }
            }
        }


        /* @brief Delete a SentriX exposed group
       * @return the group name parsed from the deleted exposed group certificate
       */
        public static string Delete()
        {
            X509Certificate2 tpmCert;
            byte[] hsmCert, hsmPublic, sentrixCertificateVersion;
            HsmCertificateInfo hsmCertInfo = null;
            byte[] sentrixWrappingKeyCert, sentrixSigningKeyCert;

            /* check there is a valid SentriX installed and an exposed group */
            try
            {
                ValidateSentriX(out tpmCert,
                    out hsmCert, out hsmPublic, out hsmCertInfo,
                    out sentrixWrappingKeyCert, out sentrixSigningKeyCert, out sentrixCertificateVersion);
            }
            catch (Exception ex)
            {
                throw new Exception("ValidateSentriX() returned error: " + ex.Message + ".");
            }

            /* get the exposed group info */
            byte[] groupCert = null;
            try
            {
                // A missing or unreadable certificate is ignored, and deletion still runs below.
                RetrieveHsmTriple("ExposedGroup", out groupCert, out _, out _);
            }
            catch (Exception) { /* ignore error */ }

            // Attempts all three objects even if some deletions fail.
            DeleteHsmTriple("ExposedGroup");

            var cn = (groupCert != null) ? new X509Certificate2(groupCert).Subject : "<unknown>";
            return ParseCn("SentrixGroup", cn);
        }



        /// <summary>
        /// Reports the names of the local HSM, its SentrixGroup, the ExposedGroup and the wrapping
        /// and signing key certificates. A missing ExposedGroup or key certificate yields an empty
        /// string; a missing HSM or SentrixGroup certificate throws.
        /// </summary>
        public static void Query(
            out string sentrixHsm,
            out string sentrixGroup,
            out string exposedGroup,
            out string wrappingKeyId,
            out string signingKeyId)
        {
            X509Certificate2 tpmCert;
            byte[] hsmCert, hsmPublic, sentrixCertificateVersion;
            HsmCertificateInfo hsmCertInfo = null;
            byte[] sentrixWrappingKeyCert, sentrixSigningKeyCert;

            try
            {
                ValidateSentriX(out tpmCert,
                    out hsmCert, out hsmPublic, out hsmCertInfo,
                    out sentrixWrappingKeyCert, out sentrixSigningKeyCert, out sentrixCertificateVersion);
            }
            catch (Exception ex)
            {
                throw new Exception("ValidateSentriX() returned error: " + ex.Message + ".");
            }

            if (hsmCert == null)
            {
                throw new Exception("Error retrieving SentrixHsm Certificate.");
            }

            var cn = new X509Certificate2(hsmCert).Subject;
            sentrixHsm = ParseCn("SentrixHsm", cn);

            byte[] groupCert = HSM.GetInstance().RetrieveHsmData("SentrixGroup", CKO.CKO_CERTIFICATE);
            if (groupCert == null)
            {
                throw new Exception("Error retrieving SentrixGroup Certificate.");
            }

            cn = new X509Certificate2(groupCert).Subject;
            sentrixGroup = ParseCn("SentrixGroup", cn);

            exposedGroup = null;
            byte[] exposedGroupCert = HSM.GetInstance().RetrieveHsmData("ExposedGroup", CKO.CKO_CERTIFICATE);
            if (exposedGroupCert == null)
            {
                exposedGroup = "";
            }
            else
            {
                var exposedCert = new X509Certificate2(exposedGroupCert);
                exposedGroup = ParseCn("SentrixGroup", exposedCert.Subject);
            }

            wrappingKeyId = null;
            if (sentrixWrappingKeyCert == null)
            {
                wrappingKeyId = "";
            }
            else
            {
                // The extension data has 4 leading bytes before the certificate, so 300 bytes
                // yield a 296-byte certificate. Fewer than 4 bytes make the array size negative,
                // and the allocation throws.
                byte[] keyCertBytes = new byte[sentrixWrappingKeyCert.Length - 4];
                Array.Copy(sentrixWrappingKeyCert, 4, keyCertBytes, 0, keyCertBytes.Length);
                var keyCert = new X509Certificate2(keyCertBytes);
                wrappingKeyId = ParseCn("SentrixHsmWrap", keyCert.Subject);
            }

            signingKeyId = null;
            if (sentrixSigningKeyCert == null)
            {
                signingKeyId = "";
            }
            else
            {
                // Uses the same 4-byte prefix as the wrapping key certificate.
                byte[] keyCertBytes = new byte[sentrixSigningKeyCert.Length - 4];
                Array.Copy(sentrixSigningKeyCert, 4, keyCertBytes, 0, keyCertBytes.Length);
                X509Certificate2 keyCert = new X509Certificate2(keyCertBytes);
                signingKeyId = ParseCn("SentrixHsmSign", keyCert.Subject);
            }
        }


        /* @brief Get the certificate
        * @return the certificate stored under certName. Throws on error.
        */
        public static byte[] GetHsmCertificate(
            string certName,
            out byte[] wrappingKeyCertificate,
            out byte[] signingKeyCertificate,
            out byte[] sentrixCertificateVersion)
        {
            X509Certificate2 tpmCert;
            byte[] hsmCert, hsmPublic;
            HsmCertificateInfo hsmCertInfo = null;
            wrappingKeyCertificate = null; signingKeyCertificate = null;

            /* verify the local SentriX cert is valid */
            try
            {
                ValidateSentriX(out tpmCert,
                    out hsmCert, out hsmPublic, out hsmCertInfo,
                    out wrappingKeyCertificate, out signingKeyCertificate, out sentrixCertificateVersion);
            }
            catch (Exception)
            {
                // Any validation failure is reported as a failure to retrieve certName.
                throw new Exception("Error retrieving '" + certName + "' Certificate.");
            }

            /* Read that value from the HSM */
            byte[] groupCert = HSM.GetInstance().RetrieveHsmData(certName, CKO.CKO_CERTIFICATE);
            if (groupCert == null)
            {
                throw new Exception("Error retrieving '" + certName + "' Certificate.");
            }
            
            return groupCert;
        }


        /*
         * @brief Retrieve a 'Triple' value from the HSM
         * @param label object key
         * @param groupCert (out) cert with name 
         * @param groupPublicKey (out) public key from cert
         * @param groupPrivateKey (out) private key from cert
         */
        public static void RetrieveHsmTriple(string label,
            out byte[] groupCert, out byte[] groupPublicKey, out byte[] groupPrivateKey)
        {
            if (String.IsNullOrWhiteSpace(label))
                throw new Exception("Error - parameter 'label' was null or empty.");

            /* Read the certificate */
            groupCert = HSM.GetInstance().RetrieveHsmData(label, CKO.CKO_CERTIFICATE);
            if (groupCert == null)
            {
                // Callers match this exact message to detect a missing triple, so the wording must
                // stay as it is.
                throw new Exception("Error retrieving '" + label + "' Certificate.");
            }

            /* Read the public key */
            groupPublicKey = HSM.GetInstance().RetrieveHsmData(label, CKO.CKO_PUBLIC_KEY);
            // Reading stops at the first missing object, in the order certificate, public key,
            // private key. Outputs read before the failure stay set.
            if (groupPublicKey == null)
            {
                throw new Exception("Error retrieving '" + label + "' Public Key.");
            }

            /* Read the private key */
            groupPrivateKey = HSM.GetInstance().RetrieveHsmData(label, CKO.CKO_PRIVATE_KEY);
            if (groupPrivateKey == null)
            {
                throw new Exception("Error retrieving '" + label + "' Private Key.");
            }
        }


        /*
        * @brief Store a 'Triple' value (Cert, PubKey and PrivKey) in the HSM
        * @param label the object key
        * @param groupCert Cert with the org in it. ie DN='CN=abc;O=org
        * @param groupPublicKey Public key from the groupCert
        * @param groupPrivateKey Private key from the group Pub Key
        * @param signatureAlgo That algo used to create the groupCert
        * @attention Throws exception if any StoreHsmData call fails
        */
        public static void StoreHsmTriple(
            string label,
            byte[] groupCert, byte[] groupPublicKey, byte[] groupPrivateKey, string signatureAlgo = "1.2.840.10045.4.3.2")
        {
            if (String.IsNullOrWhiteSpace(label))
                throw new Exception("Error - parameter 'label' was null or empty.");

            // One random 20-byte ID is given to all three objects, tying them together as one
            // triple. Each call gets a new ID.
            byte[] id = new byte[20];

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(id);
            }

            // Stores are not undone: if a later store throws, the earlier objects remain.
            HSM.GetInstance().StoreHsmData(label, CKO.CKO_CERTIFICATE,
                groupCert, id, false);

            HSM.GetInstance().StoreHsmData(label, CKO.CKO_PUBLIC_KEY,
                groupPublicKey, id, false);

            HSM.GetInstance().StoreHsmData(label, CKO.CKO_PRIVATE_KEY,
                groupPrivateKey, id, false);
        }




        /// <summary>
        /// Tries to delete all three objects even when one fails, then rethrows the first failure,
        /// so one missing object does not stop the others from being removed.
        /// </summary>
        public static void DeleteHsmTriple(string label)
        {

            Exception firstEx = null;

            try
            {
                HSM.GetInstance().DeleteHsmData(label, CKO.CKO_CERTIFICATE);
            }
            catch (Exception ex)
            {
                if (firstEx == null)
                    firstEx = ex;
            }

            try
            {
                HSM.GetInstance().DeleteHsmData(label, CKO.CKO_PUBLIC_KEY);
            }
            catch (Exception ex)
            {
                if (firstEx == null)
                    firstEx = ex;
            }

            try
            {
                HSM.GetInstance().DeleteHsmData(label, CKO.CKO_PRIVATE_KEY);
            }
            catch (Exception ex)
            {
                if (firstEx == null)
                    firstEx = ex;
            }

            if (firstEx != null)
                throw firstEx;
        }



        /// <summary>
        /// Finds pattern followed by '#' and four word characters anywhere in subject, ignoring
        /// case, and returns that text as it appears. For example, "CN=SentrixHsm#a1b2c3" with
        /// "SentrixHsm" gives "SentrixHsm#a1b2". pattern is read as a regex, not as literal text.
        /// </summary>
        public static string ParseCn(string pattern, string subject)
        {
            /* pattern parsing must include a SN# */
            var match = Regex.Match(subject, pattern + @"#\w\w\w\w", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new Exception("SentrixHsm Certificate Subject parsing error, no match for '" + pattern + "'");
            }

            return (match.Value);
        }

        /**
        * @brief Verify the TPM Certificate
        * @return The cert on success.
        */
        public static X509Certificate2 VerifySentrixTpm()
        {
            const string CertNamePattern = "SentrixCert";

            X509Certificate2 tpmCert;
            try
            {
                HpaFindCert.VerifyCertInStore(CertNamePattern, out tpmCert);
            }
            catch (Exception ex)
            {
                // Depends on the helper's message containing "Multiple" to tell duplicate
                // certificates apart from none found.
                if (ex.Message.Contains("Multiple"))
                {
                    throw new Exception("Multiple SentriX certificates found. This configuration is not supported.");
                }

                throw new Exception("SentrixCertNotFound: No certificate found in store that matches " + CertNamePattern + ".'");
            }

            // The store copy of the TPM certificate must not carry a private key.
            if (tpmCert.HasPrivateKey == true)
            {
                throw new Exception("TpmCertCannotHavePrivateKey: TPM certificate cannot have private key " + CertNamePattern + ".'");
            }

            /* verify the cert is a valid SentriX TPM Cert - throw error on failure */
            TpmHelper.VerifyTpm(tpmCert);

            return tpmCert;
        }



        /*
        * @brief Validate the HSM
        * @param SentrixHsmCert (out) Should be a valid SentriX HSM cert
        * @param SentrixHsmPublic (out) The public key from the cert
        * @param SentrixWrappingKeyPublic (out) the HSM wrapping public key
        * @param SentrixSigningKeyPublic (out) the HSM signing public key
        * @param SentrixCertificateVersion (out) the certificate version id
        */
        public static void ValidateHsm(
            out byte[] SentrixHsmCert,
            out byte[] SentrixHsmPublic,
            out HsmCertificateInfo hsmCertInfo,
            out byte[] SentrixWrappingKeyPublic, out byte[] SentrixSigningKeyPublic,
            out byte[] SentrixCertificateVersion)
        {
            /* get the HSM Cert */
            SentrixHsmCert = HSM.GetInstance().RetrieveHsmData("SentrixHsm", CKO.CKO_CERTIFICATE);
            if (SentrixHsmCert == null)
            {
                throw new Exception("SentriX HSM certificate is null");
            }

            /* parse the HSM certificate info */
            hsmCertInfo = HSM.ParseHsmCertificate(SentrixHsmCert);

            // A fixed challenge; signing it shows that the HSM key named by the certificate is
            // usable.
            byte[] challenge = new byte[] { 0x00,0x09,8,7,6,5,4,3,2,1 };

            // The signing key is located by the subject CN and ID parsed from the stored
            // certificate.
            var signature = HSM.GetInstance().SignData(hsmCertInfo.SubjectCn, hsmCertInfo.CkaIdBytes, challenge, "SHA256WITHECDSA");

            /* get the public key from the cert on the hsm */
            SentrixHsmPublic = HSM.GetInstance().RetrieveHsmData("SentrixHsm", CKO.CKO_PUBLIC_KEY);

            // The signature is checked over the SHA-256 hash of the challenge against the public
            // key stored under the same label. A signing key and public key that don't belong
            // together fail here.
            var hash = SHA256.Create().ComputeHash(challenge);
            if (!SentrixPki.VerifySignature(SentrixHsmPublic, signature, hash))
            {
                throw new Exception("HSM signing challenge failed.");
            }

            // These stay null when the certificate lacks the matching extension.
            SentrixCertificateVersion = null;
            SentrixWrappingKeyPublic = null;
            SentrixSigningKeyPublic = null;

            /* parse the SentriX HSM certificate */
            var hsmCertificate = new X509Certificate2(SentrixHsmCert);

            /** Retrieve the extensions from the certificate, extract OIDs and data for the cert. */
            var extensions = hsmCertificate.Extensions;
            // The version takes the last matching extension; the wrapping and signing keys keep
            // the first. Values are the raw extension bytes, which Query strips of a 4-byte
            // prefix.
            foreach (var ext in extensions)
            {
                if (ext.Oid != null)
                {
                    switch (ext.Oid.Value)
                    {
                        case "1.3.6.1.4.1.52101.21":
                            SentrixCertificateVersion = ext.RawData;
                            break;

                        case "1.3.6.1.4.1.52101.22":
                            if (SentrixWrappingKeyPublic == null)
                                SentrixWrappingKeyPublic = ext.RawData;
                            break;

                        case "1.3.6.1.4.1.52101.23":
                            if (SentrixSigningKeyPublic == null)
                                SentrixSigningKeyPublic = ext.RawData;
                            break;
                    }
                }
            }
        }


        /*
        * @brief Validate this SentriX by checking the TPM, SentriX HSM and Groups HSM assets.
        * @param tpmCert (out) The certificate in the PC TPM. Throws error on failure.
        * @param hsmCert (out) Cert, throws error on failure
        * @param wrappingKeyCertificate (out) May be null if missing
        * @param signingKeyCertificate (out) May be null if missing
        * @param sentrixCertificateVersion (out) May be null if missing
        * @return true on success
        * @note ValidateSentriX() calls ValidateHsm() and RetrieveHsmTriple()
        */
        public static bool ValidateSentriX(
            out X509Certificate2 tpmCert,
            out byte[] hsmCert,
            out byte[] hsmPublic,
            out HsmCertificateInfo hsmCertInfo,
            out byte[] wrappingKeyCertificate,
            out byte[] signingKeyCertificate,
            out byte[] sentrixCertificateVersion)
        {
            /* verify the PC TPM cert is valid */
            try
            {
                // Checks run in this order: TPM, HSM, UUID cross-checks, then the SentrixGroup
                // triple. The first failure throws, so the method returns true or throws, never
                // false.
                tpmCert = VerifySentrixTpm();
            }
            catch (Exception ex)
            {
                throw new Exception("VerifyMySentrixTpm() returned error " + ex.Message + ".'");
            }

            byte[] tpmSentrixUuid = null;
            // With no TPM certificate, the UUID cross-checks below are skipped.
            if (tpmCert != null)
            {
                tpmSentrixUuid = GetSentrixUuid(tpmCert);
                if (tpmSentrixUuid == null || tpmSentrixUuid.Length != 16)
                {
                    throw new Exception("Valid SentrixUuid missing from TPM Certificate.'");
                }
            }

            /* get the SentriX HSM cert and extract the sentrix Local Cert */
            ValidateHsm(out hsmCert, out hsmPublic, out hsmCertInfo, out wrappingKeyCertificate, out signingKeyCertificate, out sentrixCertificateVersion);
            if (hsmCert == null)
            {
                throw new Exception("HSM certificate is null");
            }

            // An HSM certificate without a usable UUID extension yields null and fails this
            // comparison.
            if (tpmSentrixUuid != null && !Arrays.AreEqual(tpmSentrixUuid, GetSentrixUuid(new X509Certificate2(hsmCert))))
            {
                throw new Exception("SentrixUuid in TPM does not match SentrixUuid in the SentrixHsm.");
            }

            /* get the SentriXGroup cert pair */
            byte[] groupCert;
            try
            {
                // All three SentrixGroup objects must exist, though only the certificate is kept.
                RetrieveHsmTriple("SentrixGroup", out groupCert, out _, out _);
            }
            catch (Exception ex)
            {
                throw new Exception("ValidateHsm() returned error " + ex.Message + ".'");
            }

            /* verify the local SentrixGroup cert is valid */
            if (groupCert == null)
            {
                throw new Exception("Group certificate is null");
            }

            if (tpmSentrixUuid != null && !Arrays.AreEqual(tpmSentrixUuid, GetSentrixUuid(new X509Certificate2(groupCert))))
            {
                throw new Exception("SentrixUuid in TPM does not match SentrixGroup.");
            }

            return true;
        }


        /*
        * @brief retrieve SentrixUuid from SentriX certificate
        * @param certificate2 The SentriX cert
        * @return The 16 byte UUID on success. Null on failure.
        */
        public static byte[] GetSentrixUuid(X509Certificate2 certificate2)
        {
            byte[] uuidData = null, result = null;

            var extensions = certificate2.Extensions;
            foreach (var ext in extensions)
            {
                if (ext.Oid != null)
                {
                    // The tag data is either 32 hex characters decoded to 16 bytes, e.g.
                    // "00112233445566778899AABBCCDDEEFF", or 16 raw bytes. Any other length leaves
                    // the result unchanged, and among several valid matches the last one wins.
                    if (ext.Oid.Value == "1.3.6.1.4.1.52101.8")
                    {
                        uuidData = SentrixPki.GetPkiTagData(ext.RawData);
                        if (uuidData.Length == 32)
                        {
                            result = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(uuidData);
                        }

                        if (uuidData.Length == 16)
                        {
                            result = uuidData;
                        }
                    }
                }
            }

            return result;
        }

    }

}
