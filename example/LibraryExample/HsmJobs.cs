// The SentriX jobs on the HSM (the PKCS#11 stand-in over SoftHSM2 here), each run until it ends or stops; the output tells which step stopped it.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlbeRo.LumenX.Utilities.SentriX;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using SentrixSupport;

namespace LibraryExample;

/// <summary>
/// Runs the SentriX HSM jobs in numbered groups against a freshly prepared SoftHSM2 token and
/// prints each step's result. Job runs the steps of one group in order and stops that group at the
/// first exception, but Run still goes on to the next group. The steps share the HSM singleton and
/// locals such as session, handle, request and dsx, which earlier steps set through their lambdas
/// and later steps read. For that reason the token must be prepared before HSM.GetInstance, and the
/// system must be provisioned before the groups that need its keys.
/// </summary>
public static class HsmJobs
{
    /// <summary>Runs the steps of one job in order and prints each result, or the error of the step that stops the job.</summary>
    private static void Job(TextWriter output, string name, params (string Step, Func<object> Run)[] steps)
    {
        output.WriteLine(name);
        foreach (var (step, run) in steps)
        {
            try
            {
                // A step that returns null, such as a step that only does its work, prints "done"
                // in place of a value.
                output.WriteLine($"  {step}: {run() ?? "done"}");
            }
            catch (Exception e)
            {
                // Only the rest of this group is skipped; the caller carries on with its next Job
                // call, so one failing group does not hide the results of the later ones.
                output.WriteLine($"  {step}: STOPPED: {e.GetType().Name}: {e.Message}");
                return;
            }
        }
    }

    public static void Run(TextWriter output)
    {
        // PrepareToken writes the SoftHSM2 configuration and the HSM configuration file holding
        // the PIN, so it has to come before the HSM is first used.
        SentrixSystem.PrepareToken();
        HSM hsm = HSM.GetInstance();
        // These are declared outside the job so that its lambdas share them: OpenSession sets
        // session, FindHsmKey sets handle, and the later steps read both.
        ISession session = null;
        IObjectHandle handle = null;

        // At this point the token has no SentriX objects yet, so this line shows the IsValid value
        // before provisioning; group 2 checks it again afterwards.
        hsm.SetHsmValidState();
        output.WriteLine($"token without SentriX objects: IsValid {hsm.IsValid}");
        SentrixSystem system = SentrixSystem.Provision();
        // The root certificate's raw bytes serve as the sample payload for the object store and
        // triple steps, which compare what they read back against these bytes.
        byte[] rootCertificate = system.Root.RawData;

        Job(output, "1. object store",
            ("OpenSession", () => (session = hsm.OpenSession()).SessionId),
            ("StoreHsmData certificate", () => { hsm.StoreHsmData("Example", CKO.CKO_CERTIFICATE, rootCertificate, new byte[] { 1 }); return null; }),
            ("RetrieveHsmData", () => hsm.RetrieveHsmData("Example", CKO.CKO_CERTIFICATE).SequenceEqual(rootCertificate) ? "the stored bytes" : "other bytes"),
            ("FindHsmKey", () => (handle = hsm.FindHsmKey(session, CKO.CKO_CERTIFICATE, "Example")).ObjectId),
            ("GetDataByCka CKA_LABEL", () => hsm.GetDataByCka(session, handle, CKA.CKA_LABEL).GetValueAsString()),
            ("GetObjectClass", () => hsm.GetObjectClass(session, handle)),
            ("DeleteHsmData", () => { hsm.DeleteHsmData("Example", CKO.CKO_CERTIFICATE); return hsm.FindHsmKey(session, CKO.CKO_CERTIFICATE, "Example") == null ? "gone" : "still there"; }),
            ("CloseSession", () => { hsm.CloseSession(); return null; }));
        // The triple holds the root certificate, the uncompressed public point and the private
        // scalar D under one label; the read-back check compares only the point.
        Job(output, "1. key triples",
            ("StoreHsmTriple", () => { SentriXGroups.StoreHsmTriple("ExampleTriple", rootCertificate, SentrixSystem.Point(system.HsmKey), system.HsmKey.ExportParameters(true).D); return null; }),
            ("RetrieveHsmTriple", () => { SentriXGroups.RetrieveHsmTriple("ExampleTriple", out _, out byte[] point, out _); return point.SequenceEqual(SentrixSystem.Point(system.HsmKey)) ? "the stored public key" : "another public key"; }),
            ("DeleteHsmTriple", () => { SentriXGroups.DeleteHsmTriple("ExampleTriple"); return null; }));

        Job(output, "2. validation and identity",
            ("SetHsmValidState", () => { hsm.SetHsmValidState(); return "IsValid " + hsm.IsValid; }),
            ("ValidateSentriX", () => SentriXGroups.ValidateSentriX(out _, out _, out _, out _, out _, out _, out _)),
            ("ids", () => $"HSM {hsm.HsmId}, group {hsm.intGroupId}, wrapping {hsm.WrappingKeyId}, signing {hsm.SigningKeyId}"));

        // The same 32 random bytes serve as the DSX payload, the AES key in group 6 and the data
        // signed in group 7; request and response carry data from one join step to the next.
        byte[] secret = RandomNumberGenerator.GetBytes(32), request = null, response = null;
        using ECDsa outsideKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The subject follows the SentrixHsm#serial pattern, but the certificate is self-signed
        // and not issued by the provisioned root.
        var outside = new CertificateRequest("CN=SentrixHsm#0000", outsideKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        // The helper is shared by several groups and prints all five values that QueryGroup
        // returns, with the exposed one in quotes.
        string query() { hsm.QueryGroup(out string id, out string group, out string exposed, out string wrap, out string sign); return $"{id} {group} exposed '{exposed}' {wrap} {sign}"; }
        Job(output, "4. expose this system's group", ("ExposeGroup", () => hsm.ExposeGroup()), ("QueryGroup", query));
        foreach (HSM.IdType type in Enum.GetValues<HSM.IdType>())
        {
            // The loop creates a new data and name for each IdType, and both steps capture them:
            // GetCertificateData fills them, then SaveCertificate writes the data to name plus
            // ".cer".
            byte[] data = null;
            string name = null;
            Job(output, "3. certificate " + type,
                ("GetCertificateData", () => { hsm.GetCertificateData(type, out name, out data); return name; }),
                ("SaveCertificate", () => hsm.SaveCertificate(type, name + ".cer", data)));
        }
        Job(output, "4. leave the group", ("RemoveGroup", () => { hsm.RemoveGroup(); return null; }), ("QueryGroup", query));

        // This system answers its own request as the group lead, which exposes the lead's group; that is removed again
        // so that the system joins as a new member would.
        Job(output, "4. join a group with a response to this system's request",
            ("GetJoinRequestData", () => { hsm.GetJoinRequestData(out string name, out request); return name; }),
            ("GenerateJoinRequest", () => hsm.GenerateJoinRequest("SentrixHsm.req", request)),
            ("GetGroupRequest", () => { hsm.GetGroupRequest("SentrixHsm.req", out string name, out response); return name; }),
            ("ProcessJoinGroupRequest", () => hsm.ProcessJoinGroupRequest("SentrixGroup.rsp", response)),
            ("RemoveGroup (the lead's)", () => { hsm.RemoveGroup(); return null; }),
            ("JoinToGroup", () => hsm.JoinToGroup("SentrixGroup.rsp")),
            ("QueryGroup", query),
            ("RemoveGroup", () => { hsm.RemoveGroup(); return null; }));
        // DsxHelper.Encryption overwrites request through ref with a request built from the
        // outside key and certificate; the printed output then shows whether GenerateJoinRequest
        // or GetGroupRequest stops it.
        Job(output, "4. a request from outside the chain",
            ("DsxHelper.Encryption", () => { DsxHelper.Encryption(DsxMode.JoinRequest, null, SentrixSystem.Point(outsideKey), null, null, null, "JoinRequest", outside, null, null, null, null, null, ref request); return null; }),
            ("GenerateJoinRequest", () => hsm.GenerateJoinRequest("Outside.req", request)),
            ("GetGroupRequest", () => { hsm.GetGroupRequest("Outside.req", out string name, out _); return name; }));

        byte[] dsx = null;
        // The response is addressed to the system's own HSM point and carries secret, so a
        // successful ExtractDsxData should give back exactly those bytes.
        Job(output, "5. ExtractDsxData",
            ("DsxHelper.Encryption", () => { DsxHelper.Encryption(DsxMode.JoinResponse, null, SentrixSystem.Point(system.HsmKey), null, SentrixSystem.Point(system.HsmKey), secret, "JoinResponse", system.HsmCertificate, null, system.HsmCertificate, null, system.GroupCertificate.RawData, null, ref dsx); return null; }),
            ("ExtractDsxData", () => hsm.ExtractDsxData(hsm.OpenSession(), dsx).SequenceEqual(secret) ? "the payload" : "other bytes"));

        using ECDsa ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using RSA rsa = RSA.Create(2048);
        // Each key is wrapped in software for the public modulus of the provisioned wrapping key,
        // then unwrapped inside the HSM.
        foreach (var (name, key, template) in new (string, byte[], List<IObjectAttribute>)[]
        {
            ("AES-256", secret, KeyJobs.Template(CKO.CKO_SECRET_KEY, CKK.CKK_AES, valueLength: 32)),
            ("EC P-256 (SEC1)", ec.ExportECPrivateKey(), KeyJobs.Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, KeyJobs.P256CurveOid)),
            ("EC P-256 (PKCS#8)", ec.ExportPkcs8PrivateKey(), KeyJobs.Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, KeyJobs.P256CurveOid)),
            ("RSA-2048", rsa.ExportRSAPrivateKey(), KeyJobs.Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_RSA, modulusBits: 2048)),
        })
        {
            Job(output, "6. UnwrapHsmKey " + name, ("UnwrapHsmKey", () =>
            {
                // A new session is opened for each key, so each unwrap runs on its own session.
                ISession session = hsm.OpenSession();
                IObjectHandle unwrapped = hsm.UnwrapHsmKey(session, HsmHelper.WrapKey(key, template, system.WrapKey.ExportParameters(false).Modulus));
                // key == secret is a reference comparison, and it is true only for the AES entry,
                // which holds the same array; for the other entries, a name starting with "EC"
                // selects the EC key to verify with, and any other name selects the RSA key.
                return IsKey(session, unwrapped, key == secret ? secret : null, key == secret ? null : name.StartsWith("EC") ? ec : rsa)
                    ? "the wrapped key" : "another key";
            }));
        }

        // The ECDSA signature is made with the key labelled SentrixHsm and checked with the HSM
        // certificate's public key; the RSA signature uses SentrixHsmWrap with PKCS#1 v1.5 padding
        // and is checked with the provisioned wrapping key.
        Job(output, "7. SignData",
            ("SHA256WITHECDSA", () => ECDsa.Create(system.HsmCertificate.GetECDsaPublicKey().ExportParameters(false)).VerifyData(secret, hsm.SignData("SentrixHsm", null, secret), HashAlgorithmName.SHA256) ? "verifies" : "does not verify"),
            ("SHA256WITHRSA", () => system.WrapKey.VerifyData(secret, hsm.SignData("SentrixHsmWrap", null, secret, "SHA256WITHRSA"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? "verifies" : "does not verify"));
    }

    /// <summary>
    /// Whether a key in the HSM is the given one: an AES key by its value, an EC or RSA private key by a signature made
    /// with it in the HSM that verifies with the original public key.
    /// </summary>
    public static bool IsKey(ISession session, IObjectHandle key, byte[] aesValue, AsymmetricAlgorithm original)
    {
        // An AES key is compared by reading its value back from the HSM.
        if (aesValue != null)
            return HSM.GetInstance().GetKeyValue(session, key).SequenceEqual(aesValue);
        // Fresh random data means the check rests on a signature made just now in the HSM, with
        // CKM_ECDSA_SHA256 for ECDsa and CKM_SHA256_RSA_PKCS for any other key, which is cast to
        // RSA.
        byte[] data = RandomNumberGenerator.GetBytes(32);
        return original is ECDsa ec
            ? ec.VerifyData(data, session.Sign(session.Factories.MechanismFactory.Create(CKM.CKM_ECDSA_SHA256), key, data), HashAlgorithmName.SHA256)
            : ((RSA)original).VerifyData(data, session.Sign(session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), key, data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
