// The SentriX jobs on the HSM (SoftHSM2 here), each run until it ends or stops; the output tells which step stopped it.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlbeRo.LumenX.Utilities.SentriX;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using SentrixSupport;

namespace LibraryExample;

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
                output.WriteLine($"  {step}: {run() ?? "done"}");
            }
            catch (Exception e)
            {
                output.WriteLine($"  {step}: STOPPED: {e.GetType().Name}: {e.Message}");
                return;
            }
        }
    }

    public static void Run(TextWriter output)
    {
        SentrixSystem.PrepareToken();
        HSM hsm = HSM.GetInstance();
        ISession session = null;
        IObjectHandle handle = null;

        hsm.SetHsmValidState();
        output.WriteLine($"token without SentriX objects: IsValid {hsm.IsValid}");
        SentrixSystem system = SentrixSystem.Provision();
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
        Job(output, "1. key triples",
            ("StoreHsmTriple", () => { SentriXGroups.StoreHsmTriple("ExampleTriple", rootCertificate, SentrixSystem.Point(system.HsmKey), system.HsmKey.ExportParameters(true).D); return null; }),
            ("RetrieveHsmTriple", () => { SentriXGroups.RetrieveHsmTriple("ExampleTriple", out _, out _, out _); return null; }),
            ("DeleteHsmTriple", () => { SentriXGroups.DeleteHsmTriple("ExampleTriple"); return null; }));

        Job(output, "2. validation and identity",
            ("SetHsmValidState", () => { hsm.SetHsmValidState(); return "IsValid " + hsm.IsValid; }),
            ("ValidateSentriX", () => SentriXGroups.ValidateSentriX(out _, out _, out _, out _, out _, out _, out _)),
            ("QueryGroup", () => { hsm.QueryGroup(out string id, out string group, out string exposed, out string wrap, out string sign); return $"{id} {group} {exposed} {wrap} {sign}"; }));

        foreach (HSM.IdType type in Enum.GetValues<HSM.IdType>())
        {
            byte[] data = null;
            string name = null;
            Job(output, "3. certificate " + type,
                ("GetCertificateData", () => { hsm.GetCertificateData(type, out name, out data); return name; }),
                ("SaveCertificate", () => hsm.SaveCertificate(type, name + ".cer", data)));
        }

        byte[] secret = RandomNumberGenerator.GetBytes(32), request = null, response = null;
        using ECDsa outsideKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var outside = new CertificateRequest("CN=SentrixHsm#0000", outsideKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        Job(output, "4. join request", ("GetJoinRequestData", () => { hsm.GetJoinRequestData(out string name, out request); return name; }));
        Job(output, "4. join response to a request from outside the chain",
            ("DsxHelper.Encryption", () => { DsxHelper.Encryption(DsxMode.JoinRequest, null, SentrixSystem.Point(outsideKey), null, null, null, "JoinRequest", outside, null, null, null, null, null, ref request); return null; }),
            ("GenerateJoinRequest", () => hsm.GenerateJoinRequest("Outside.req", request)),
            ("GetGroupRequest", () => { hsm.GetGroupRequest("Outside.req", out string name, out response); return name; }));
        Job(output, "4. join with a response from the group lead",
            ("DsxHelper.Encryption", () => { DsxHelper.Encryption(DsxMode.JoinResponse, null, SentrixSystem.Point(system.HsmKey), null, SentrixSystem.Point(system.HsmKey), secret, "JoinResponse", system.HsmCertificate, null, system.HsmCertificate, null, system.GroupCertificate.RawData, null, ref response); return null; }),
            ("ProcessJoinGroupRequest", () => hsm.ProcessJoinGroupRequest("SentrixGroup.rsp", response)),
            ("JoinToGroup", () => hsm.JoinToGroup("SentrixGroup.rsp")));
        Job(output, "4. exposed group", ("ExposeGroup", () => hsm.ExposeGroup()));
        Job(output, "4. leave the group", ("RemoveGroup", () => { hsm.RemoveGroup(); return null; }));

        Job(output, "5. ExtractDsxData", ("ExtractDsxData", () => hsm.ExtractDsxData(hsm.OpenSession(), response).SequenceEqual(secret) ? "the payload" : "other bytes"));
        Job(output, "5. UnwrapHsmKey",
            ("UnwrapHsmKey", () => hsm.UnwrapHsmKey(hsm.OpenSession(), HsmHelper.WrapKey(secret, KeyJobs.Template(CKO.CKO_SECRET_KEY, CKK.CKK_AES), system.WrapKey.ExportParameters(false).Modulus)).ObjectId));
        Job(output, "5. SignData",
            ("SHA256WITHRSA", () => system.WrapKey.VerifyData(secret, hsm.SignData("SentrixHsmWrap", null, secret, "SHA256WITHRSA"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? "verifies" : "does not verify"),
            ("SHA256WITHECDSA", () => hsm.SignData("SentrixHsm", null, secret).Length + " bytes"));
    }
}
