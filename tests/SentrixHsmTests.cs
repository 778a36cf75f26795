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

/// <summary>The HSM jobs, on the PKCS#11 stand-in over SoftHSM2, each to its result.</summary>
public class SentrixHsmTests : IClassFixture<SentrixHsmFixture>
{
    private const string Module = @"C:\ProgramData\AlbeRo\LumenX\cs_pkcs11_R2_32bit.dll";
    private readonly SentrixHsmFixture _fixture;
    private readonly HSM _hsm = HSM.GetInstance();

    public SentrixHsmTests(SentrixHsmFixture fixture) => _fixture = fixture;

    private static string Cn(X509Certificate2 certificate) => certificate.GetNameInfo(X509NameType.SimpleName, false);

    [Fact]
    public void ObjectStoreKeepsFindsAndDeletesObjectsAndKeyTriples()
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
        SentriXGroups.RetrieveHsmTriple("Triple", out byte[] storedCertificate, out byte[] publicKey, out byte[] privateKey);
        Assert.Equal(certificate, storedCertificate);
        Assert.Equal(SentrixSystem.Point(key), publicKey);
        Assert.Equal(key.ExportParameters(true).D, privateKey);
        SentriXGroups.DeleteHsmTriple("Triple");
        Assert.Null(_hsm.FindHsmKey(session, CKO.CKO_PUBLIC_KEY, "Triple"));
        Assert.Equal("Error retrieving 'Triple' Certificate.", Assert.Throws<Exception>(() => SentriXGroups.RetrieveHsmTriple("Triple", out _, out _, out _)).Message);
        _hsm.CloseSession();
    }

    [Fact]
    public void ValidationGivesTheIdentity()
    {
        Assert.False(_fixture.ValidBeforeProvisioning);

        _hsm.SetHsmValidState();

        Assert.True(_hsm.IsValid);
        Assert.True(SentriXGroups.ValidateSentriX(out _, out byte[] hsmCertificate, out _, out _, out _, out _, out _));
        Assert.Equal(_fixture.System.HsmCertificate.RawData, hsmCertificate);
        _hsm.QueryGroup(out string hsmId, out string groupId, out string exposedGroup, out string wrappingKeyId, out string signingKeyId);
        string serial = Cn(_fixture.System.HsmCertificate).Split('#')[1];
        Assert.Equal(($"SentrixHsm#{serial}", $"SentrixGroup#{serial}", "", $"SentrixHsmWrap#{serial}", $"SentrixHsmSign#{serial}"),
            (hsmId, groupId, exposedGroup, wrappingKeyId, signingKeyId));
    }

    [Fact]
    public void CertificatesExportByIdTypeOnceTheGroupIsExposed()
    {
        SentrixSystem system = _fixture.System;
        string file = Path.GetTempFileName(), serial = Cn(system.HsmCertificate).Split('#')[1];
        Assert.Equal("Error retrieving 'ExposedGroup' Certificate.",
            Assert.Throws<Exception>(() => _hsm.GetCertificateData(HSM.IdType.GroupHSM, out _, out _)).Message);

        Assert.Equal(Cn(system.GroupCertificate), _hsm.ExposeGroup());
        try
        {
            var exported = new Dictionary<HSM.IdType, (string Name, byte[] Data)>();
            foreach (HSM.IdType type in Enum.GetValues<HSM.IdType>())
            {
                Assert.True(_hsm.GetCertificateData(type, out string name, out byte[] data));
                exported[type] = (name, data);
            }

            Assert.Equal(Cn(system.HsmCertificate), exported[HSM.IdType.SystemHSM].Name);
            Assert.Equal(system.HsmCertificate.RawData, exported[HSM.IdType.SystemHSM].Data);
            Assert.Equal(Cn(system.GroupCertificate), exported[HSM.IdType.GroupHSM].Name);
            Assert.Equal(system.GroupCertificate.RawData, exported[HSM.IdType.GroupHSM].Data);
            Assert.Equal($"SentrixHsmWrap#{serial}", exported[HSM.IdType.WrappingCert].Name);
            Assert.Equal($"SentrixHsmSign#{serial}", exported[HSM.IdType.SigningCert].Name);
            X509Certificate2 wrap = X509CertificateLoader.LoadCertificate(exported[HSM.IdType.WrappingCert].Data);
            X509Certificate2 sign = X509CertificateLoader.LoadCertificate(exported[HSM.IdType.SigningCert].Data);
            SentriXGroups.RetrieveHsmTriple("SentrixHsmSign", out _, out byte[] signPoint, out _);
            Assert.Equal(($"SentrixHsmWrap#{serial}", $"SentrixHsmSign#{serial}"), (Cn(wrap), Cn(sign)));
            Assert.Equal(system.WrapKey.ExportRSAPublicKey(), wrap.GetPublicKey());
            Assert.Equal(signPoint, sign.GetPublicKey());
            Assert.Equal(exported[HSM.IdType.WrappingCert].Data, exported[HSM.IdType.GroupWrappingCert].Data);
            Assert.Equal(exported[HSM.IdType.SigningCert].Data, exported[HSM.IdType.GroupSigningCert].Data);
            Assert.True(_hsm.SaveCertificate(HSM.IdType.GroupHSM, file, exported[HSM.IdType.GroupHSM].Data));
            Assert.Equal(system.GroupCertificate.RawData, File.ReadAllBytes(file));
            Assert.Throws<ArgumentNullException>(() => _hsm.SaveCertificate(HSM.IdType.SystemHSM, file, null));
        }
        finally
        {
            _hsm.RemoveGroup();
        }
    }

    [Fact]
    public void GroupMembershipJoinsWithAResponseFromTheChainOnly()
    {
        string request = Path.GetTempFileName(), response = Path.GetTempFileName(), group = Cn(_fixture.System.GroupCertificate);

        Assert.True(_hsm.GetJoinRequestData(out _, out byte[] requestData));
        Assert.True(_hsm.GenerateJoinRequest(request, requestData));
        Assert.True(_hsm.GetGroupRequest(request, out _, out byte[] responseData));   // as the group lead, which exposes its group
        Assert.True(_hsm.ProcessJoinGroupRequest(response, responseData));
        Assert.Equal($"This SentriX is already a member of the Group: '{group}'", Assert.Throws<Exception>(() => _hsm.JoinToGroup(response)).Message);
        _hsm.RemoveGroup();

        Assert.True(_hsm.JoinToGroup(response));

        _hsm.QueryGroup(out _, out _, out string exposedGroup, out _, out _);
        Assert.Equal((group, group), (exposedGroup, _hsm.GroupId));
        _hsm.RemoveGroup();
        _hsm.QueryGroup(out _, out _, out exposedGroup, out _, out _);
        Assert.Equal("", exposedGroup);

        using ECDsa outsideKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        X509Certificate2 outside = new CertificateRequest("CN=SentrixHsm#0000", outsideKey, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        byte[] dsx = null;
        DsxHelper.Encryption(DsxMode.JoinRequest, null, SentrixSystem.Point(outsideKey), null, null, null, "JoinRequest", outside, null, null, null, null, null, ref dsx);
        Assert.True(_hsm.GenerateJoinRequest(request, dsx));
        Assert.Equal("InvalidCertificateChain: Requesting SentrixHsm certificate chain is not valid.",
            Assert.Throws<Exception>(() => _hsm.GetGroupRequest(request, out _, out _)).Message);
    }

    [Fact]
    public void ExtractDsxDataGivesThePayload()
    {
        SentrixSystem system = _fixture.System;
        byte[] data = RandomNumberGenerator.GetBytes(48), dsx = null;
        DsxHelper.Encryption(DsxMode.JoinResponse, null, SentrixSystem.Point(system.HsmKey), null, SentrixSystem.Point(system.HsmKey),
            data, "JoinResponse", system.HsmCertificate, null, system.HsmCertificate, null, system.GroupCertificate.RawData, null, ref dsx);

        Assert.Equal(data, _hsm.ExtractDsxData(_hsm.OpenSession(), dsx));
    }

    [Fact]
    public void UnwrapHsmKeyPutsTheWrappedKeyInTheHsm()
    {
        RSAParameters wrapKey = _fixture.System.WrapKey.ExportParameters(false);
        using ECDsa ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using RSA rsa = RSA.Create(2048);
        byte[] aes = RandomNumberGenerator.GetBytes(32);
        ISession session = _hsm.OpenSession();
        var keys = new (byte[] Key, List<IObjectAttribute> Template, AsymmetricAlgorithm Original)[]
        {
            (aes, KeyJobs.Template(CKO.CKO_SECRET_KEY, CKK.CKK_AES, valueLength: 32), null),
            (ec.ExportECPrivateKey(), KeyJobs.Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, KeyJobs.P256CurveOid), ec),
            (ec.ExportPkcs8PrivateKey(), KeyJobs.Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, KeyJobs.P256CurveOid), ec),
            (rsa.ExportRSAPrivateKey(), KeyJobs.Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_RSA, modulusBits: 2048), rsa),
        };
        foreach (var (key, template, original) in keys)
        {
            IObjectHandle unwrapped = _hsm.UnwrapHsmKey(session, HsmHelper.WrapKey(key, template, wrapKey.Modulus));

            Assert.True(HsmJobs.IsKey(session, unwrapped, original == null ? aes : null, original));
        }

        // The signed form (WK0) names the wrapping key by its modulus, which the HSM holds unsigned.
        byte[] signed = SecurityObjectConverter.ConvertWrappedKeyAsAlbeRo(_hsm, "SentrixHsmSign", "2.16.840.1.101.3.4.1", null,
            HsmHelper.WrapWithRsa(aes, wrapKey.Modulus), null, _fixture.System.WrapKey.ExportSubjectPublicKeyInfo(), null, 256);
        Assert.True(HsmJobs.IsKey(session, _hsm.UnwrapHsmKey(session, signed), aes, null));

        Assert.Equal("Invalid wrapped key length or SEQUENCE tag", Assert.Throws<Exception>(() => _hsm.UnwrapHsmKey(session, signed[..200])).Message);
    }

    [Fact]
    public void SignDataSignaturesVerifyWithThePublicKeys()
    {
        SentrixSystem system = _fixture.System;
        byte[] data = RandomNumberGenerator.GetBytes(32);

        Assert.True(system.HsmKey.VerifyData(data, _hsm.SignData("SentrixHsm", null, data), HashAlgorithmName.SHA256));
        Assert.True(system.WrapKey.VerifyData(data, _hsm.SignData("SentrixHsmWrap", null, data, "SHA256WITHRSA"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        Assert.Equal("Unknown Signature Algorithm: MD5WITHRSA", Assert.Throws<Exception>(() => _hsm.SignData("SentrixHsmWrap", null, data, "MD5WITHRSA")).Message);
        Assert.Equal("Signing key not found: Nobody", Assert.Throws<Exception>(() => _hsm.SignData("Nobody", null, data)).Message);
    }

    [Fact]
    public void TheModuleIsWritableByItsOwnerOnly()
    {
        Assert.Equal(UnixFileMode.None, File.GetUnixFileMode(Module) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite));
    }

    [Fact]
    public void AFailedLoginOrAnAbortedSessionLeavesNoSessionBehind()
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

        // The module closes the slot's sessions behind the HSM class's back, as an aborted session is.
        Assert.Equal(CKR.CKR_OK, new Net.Pkcs11Interop.LowLevelAPI80.Pkcs11Library(Module).C_CloseAllSessions(_hsm.OpenSession().GetSessionInfo().SlotId));
        Assert.NotNull(_hsm.RetrieveHsmData("SentrixHsm", CKO.CKO_PRIVATE_KEY));
    }
}
