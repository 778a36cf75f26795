using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlbeRo.LumenX.Utilities.SentriX;
using LibraryExample;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using SentrixSupport;
using Xunit;

namespace Tests;

/// <summary>
/// Prepares the SoftHSM2 token and the HSM configuration file before anything in this process loads the HSM
/// (the SecurityObjectConverter does on first use), then the SentriX objects once for the HSM tests.
/// </summary>
public class SentrixHsmFixture
{
    [ModuleInitializer]
    internal static void PrepareToken() => SentrixSystem.PrepareToken();

    public bool ValidBeforeProvisioning { get; }
    public SentrixSystem System { get; }

    public SentrixHsmFixture()
    {
        HSM.GetInstance().SetHsmValidState();
        ValidBeforeProvisioning = HSM.GetInstance().IsValid;
        System = SentrixSystem.Provision();
    }
}

/// <summary>
/// The HSM jobs on SoftHSM2 2.6.1. Where the module lacks what a job needs, the test holds the job's stop: public
/// keys have no readable CKA_VALUE, and CKM_ECDSA_SHA256, CKM_ECDH1_DERIVE with CKD_SHA256_KDF and CKM_RSA_PKCS_OAEP
/// with SHA-256 are refused.
/// </summary>
public class SentrixHsmTests : IClassFixture<SentrixHsmFixture>
{
    private const string SignMechanismRefused = "Method C_SignInit returned CKR_MECHANISM_INVALID";
    private readonly SentrixHsmFixture _fixture;
    private readonly HSM _hsm = HSM.GetInstance();

    public SentrixHsmTests(SentrixHsmFixture fixture) => _fixture = fixture;

    [Fact]
    public void ObjectStoreKeepsFindsAndDeletesObjects()
    {
        byte[] certificate = _fixture.System.Root.RawData;
        ISession session = _hsm.OpenSession();

        _hsm.StoreHsmData("Stored", CKO.CKO_CERTIFICATE, certificate, new byte[] { 7 });
        Assert.Equal(certificate, _hsm.RetrieveHsmData("Stored", CKO.CKO_CERTIFICATE));
        IObjectHandle handle = _hsm.FindHsmKey(session, CKO.CKO_CERTIFICATE, "Stored");
        Assert.Equal("Stored", _hsm.GetDataByCka(session, handle, CKA.CKA_LABEL).GetValueAsString());
        Assert.Equal(new byte[] { 7 }, _hsm.GetAttributeValue(session, handle, CKA.CKA_ID));
        Assert.Equal(CKO.CKO_CERTIFICATE, _hsm.GetObjectClass(session, handle));
        Assert.Equal(CKK.CKK_RSA, _hsm.GetKeyType(session, _hsm.FindHsmKey(session, CKO.CKO_PRIVATE_KEY, "SentrixHsmWrap")));
        _hsm.DeleteHsmData("Stored", CKO.CKO_CERTIFICATE);
        Assert.Null(_hsm.FindHsmKey(session, CKO.CKO_CERTIFICATE, "Stored"));

        ECDsa key = _fixture.System.HsmKey;
        SentriXGroups.StoreHsmTriple("Triple", certificate, SentrixSystem.Point(key), key.ExportParameters(true).D);
        Assert.Equal(key.ExportParameters(true).D, _hsm.RetrieveHsmData("Triple", CKO.CKO_PRIVATE_KEY));
        Assert.Equal("Error retrieving 'Triple' Public Key.",   // no CKA_VALUE on a SoftHSM2 public key
            Assert.Throws<Exception>(() => SentriXGroups.RetrieveHsmTriple("Triple", out _, out _, out _)).Message);
        SentriXGroups.DeleteHsmTriple("Triple");
        Assert.Null(_hsm.FindHsmKey(session, CKO.CKO_PUBLIC_KEY, "Triple"));
        _hsm.CloseSession();
    }

    [Fact]
    public void ValidationStopsAtTheSigningChallenge()
    {
        Assert.False(_fixture.ValidBeforeProvisioning);

        _hsm.SetHsmValidState();

        Assert.False(_hsm.IsValid);
        Assert.Equal(SignMechanismRefused,
            Assert.Throws<Pkcs11Exception>(() => SentriXGroups.ValidateSentriX(out _, out _, out _, out _, out _, out _, out _)).Message);
        Assert.Contains(SignMechanismRefused, Assert.Throws<Exception>(() => _hsm.QueryGroup(out _, out _, out _, out _, out _)).Message);
    }

    [Fact]
    public void CertificateExportStopsAtValidation()
    {
        string file = Path.GetTempFileName();

        Assert.Equal("Error retrieving 'SentrixHsm' Certificate.",
            Assert.Throws<Exception>(() => _hsm.GetCertificateData(HSM.IdType.SigningCert, out _, out _)).Message);
        Assert.True(_hsm.SaveCertificate(HSM.IdType.SystemHSM, file, _fixture.System.HsmCertificate.RawData));
        Assert.Equal(_fixture.System.HsmCertificate.RawData, File.ReadAllBytes(file));
        Assert.Throws<ArgumentNullException>(() => _hsm.SaveCertificate(HSM.IdType.SystemHSM, file, null));
    }

    [Fact]
    public void GroupMembershipStopsAtValidation()
    {
        SentrixSystem system = _fixture.System;
        string request = Path.GetTempFileName(), response = Path.GetTempFileName();
        byte[] dsx = null;
        DsxHelper.Encryption(DsxMode.JoinResponse, null, SentrixSystem.Point(system.HsmKey), null, SentrixSystem.Point(system.HsmKey),
            new byte[32], "JoinResponse", system.HsmCertificate, null, system.HsmCertificate, null, system.GroupCertificate.RawData, null, ref dsx);

        Assert.Contains(SignMechanismRefused, Assert.Throws<Exception>(() => _hsm.GetJoinRequestData(out _, out _)).Message);
        Assert.True(_hsm.ProcessJoinGroupRequest(response, dsx));
        Assert.Contains(SignMechanismRefused, Assert.Throws<Exception>(() => _hsm.JoinToGroup(response)).Message);
        Assert.Equal("Error retrieving 'SentrixGroup' Public Key.", Assert.Throws<Exception>(() => _hsm.ExposeGroup()).Message);
        Assert.Contains(SignMechanismRefused, Assert.Throws<Exception>(() => _hsm.RemoveGroup()).Message);

        // A request from a certificate outside the chain: the response stops at the validation before its chain check.
        using ECDsa outsideKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        X509Certificate2 outside = new CertificateRequest("CN=SentrixHsm#0000", outsideKey, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        DsxHelper.Encryption(DsxMode.JoinRequest, null, SentrixSystem.Point(outsideKey), null, null, null, "JoinRequest", outside, null, null, null, null, null, ref dsx);
        Assert.True(_hsm.GenerateJoinRequest(request, dsx));
        Assert.Contains(SignMechanismRefused, Assert.Throws<Exception>(() => _hsm.GetGroupRequest(request, out _, out _)).Message);
    }

    [Fact]
    public void HsmCryptoOnTestData()
    {
        SentrixSystem system = _fixture.System;
        byte[] data = RandomNumberGenerator.GetBytes(32), dsx = null;
        DsxHelper.Encryption(DsxMode.JoinResponse, null, SentrixSystem.Point(system.HsmKey), null, SentrixSystem.Point(system.HsmKey),
            data, "JoinResponse", system.HsmCertificate, null, system.HsmCertificate, null, system.GroupCertificate.RawData, null, ref dsx);
        byte[] wrapped = HsmHelper.WrapKey(data, KeyJobs.Template(CKO.CKO_SECRET_KEY, CKK.CKK_AES), system.WrapKey.ExportParameters(false).Modulus);
        ISession session = _hsm.OpenSession();

        byte[] signature = _hsm.SignData("SentrixHsmWrap", null, data, "SHA256WITHRSA");
        Assert.True(system.WrapKey.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.Equal(SignMechanismRefused, Assert.Throws<Pkcs11Exception>(() => _hsm.SignData("SentrixHsm", null, data)).Message);
        Assert.Equal("Method C_DeriveKey returned CKR_MECHANISM_PARAM_INVALID",
            Assert.Throws<Pkcs11Exception>(() => _hsm.ExtractDsxData(session, dsx)).Message);
        Assert.Equal("Method C_UnwrapKey returned CKR_ARGUMENTS_BAD",
            Assert.Throws<Pkcs11Exception>(() => _hsm.UnwrapHsmKey(session, wrapped)).Message);

        Assert.Equal("Invalid wrapped key length or SEQUENCE tag", Assert.Throws<Exception>(() => _hsm.UnwrapHsmKey(session, wrapped[..200])).Message);
        Assert.Equal("Unknown Signature Algorithm: MD5WITHRSA", Assert.Throws<Exception>(() => _hsm.SignData("SentrixHsmWrap", null, data, "MD5WITHRSA")).Message);
        Assert.Equal("Signing key not found: Nobody", Assert.Throws<Exception>(() => _hsm.SignData("Nobody", null, data)).Message);
    }

    [Fact]
    public void AFailedLoginLeavesNoSessionBehind()
    {
        string pin = File.ReadAllText(SentrixSystem.HsmConfigFile);
        _hsm.CloseSession();
        try
        {
            File.WriteAllText(SentrixSystem.HsmConfigFile, "wrong" + pin);
            Assert.Throws<Exception>(() => _hsm.OpenSession());
            Assert.Throws<Exception>(() => _hsm.OpenSession());
        }
        finally
        {
            File.WriteAllText(SentrixSystem.HsmConfigFile, pin);
        }
        Assert.NotNull(_hsm.RetrieveHsmData("SentrixHsm", CKO.CKO_PRIVATE_KEY));
    }
}
