// Makes this machine a SentriX system for the HSM jobs, from data generated at run time: a SoftHSM2 token, the HSM
// configuration file, the TPM stand-in's key, the certificates in the current user's stores, and the SentriX objects
// on the token. The HSM code reads its files at Windows paths, which on Linux are file names in the working directory.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlbeRo.LumenX.Utilities.SentriX;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Asn1;
using SentrixSupport;

namespace LibraryExample;

public class SentrixSystem
{
    public const string HsmConfigFile = @"C:\Program Files\AlbeRo\Cryptography\HsmConfig.bin";
    public const string RootSubject = "CN=SentriX Example Root";

    public X509Certificate2 Root { get; private init; }
    public X509Certificate2 HsmCertificate { get; private init; }
    public ECDsa HsmKey { get; private init; }
    public X509Certificate2 GroupCertificate { get; private init; }
    public RSA WrapKey { get; private init; }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

    /// <summary>
    /// Before the HSM is first used: a SoftHSM2 configuration with its own token folder, one token with a random
    /// user PIN, and the HSM configuration file that gives the TPM stand-in that PIN.
    /// </summary>
    public static void PrepareToken()
    {
        string tokens = Path.GetFullPath("sentrix-tokens"), config = Path.GetFullPath("softhsm2.conf");
        if (Directory.Exists(tokens))
            Directory.Delete(tokens, true);
        Directory.CreateDirectory(tokens);
        File.WriteAllText(config, $"directories.tokendir = {tokens}\nobjectstore.backend = file\nlog.level = ERROR\n");
        SetNativeEnvironmentVariable("SOFTHSM2_CONF", config, 1);   // read by the module, which does not see .NET's copy
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", config);

        string pin = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        var init = Process.Start("softhsm2-util", new[] { "--init-token", "--free", "--label", "SentriX",
            "--so-pin", Convert.ToHexString(RandomNumberGenerator.GetBytes(8)), "--pin", pin });
        init.WaitForExit();
        if (init.ExitCode != 0)
            throw new InvalidOperationException("softhsm2-util --init-token failed");
        File.WriteAllText(HsmConfigFile, pin);
    }

    /// <summary>
    /// A root CA trusted by the current user; the TPM key (for the stand-in) and its "SentrixCert" certificate in the
    /// personal store; on the token the SentrixHsm, SentrixGroup, SentrixHsmWrap and SentrixHsmSign keys with their
    /// certificates, all of one SentrixUuid, the HSM certificate carrying the SentriX extensions.
    /// </summary>
    public static SentrixSystem Provision()
    {
        byte[] uuid = RandomNumberGenerator.GetBytes(16), hsmId = RandomNumberGenerator.GetBytes(20), wrapId = RandomNumberGenerator.GetBytes(20);
        string serial = Convert.ToHexString(uuid, 0, 2);
        ECDsa rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256), tpmKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        ECDsa hsmKey = ECDsa.Create(ECCurve.NamedCurves.nistP256), groupKey = ECDsa.Create(ECCurve.NamedCurves.nistP256), signKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        RSA wrapKey = RSA.Create(2048);

        var rootRequest = new CertificateRequest(RootSubject, rootKey, HashAlgorithmName.SHA256);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        X509Certificate2 root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        X509Certificate2 tpm = Issue(root, new CertificateRequest($"CN=SentrixCert#{serial}", tpmKey, HashAlgorithmName.SHA256), (8, new DerOctetString(uuid)));
        X509Certificate2 group = Issue(root, new CertificateRequest($"CN=SentrixGroup#{serial}", groupKey, HashAlgorithmName.SHA256), (8, new DerOctetString(uuid)));
        X509Certificate2 sign = Issue(root, new CertificateRequest($"CN=SentrixHsmSign#{serial}", signKey, HashAlgorithmName.SHA256));
        X509Certificate2 wrap = Issue(root, new CertificateRequest($"CN=SentrixHsmWrap#{serial}", wrapKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        X509Certificate2 hsm = Issue(root, new CertificateRequest($"CN=SentrixHsm#{serial}", hsmKey, HashAlgorithmName.SHA256),
            (8, new DerOctetString(uuid)), (10, new DerUtf8String("SoftHSM project")), (11, new DerUtf8String("SoftHSM v2")),
            (12, new DerUtf8String(serial)), (13, new DerUtf8String("2.6")), (14, new DerUtf8String("2.6")),
            (15, new DerOctetString(hsmId)), (16, new DerUtf8String("SentrixHsm")), (21, new DerUtf8String("1")),
            (22, new DerOctetString(wrap.RawData)), (23, new DerOctetString(sign.RawData)));

        Replace(StoreName.Root, RootSubject, X509CertificateLoader.LoadCertificate(root.RawData));
        Replace(StoreName.My, "SentrixCert", X509CertificateLoader.LoadCertificate(tpm.RawData));
        File.WriteAllText(TpmHelper.KeyFile, tpmKey.ExportECPrivateKeyPem());

        HSM instance = HSM.GetInstance();
        instance.StoreHsmData("SentrixHsm", CKO.CKO_CERTIFICATE, hsm.RawData, hsmId);
        instance.StoreHsmData("SentrixHsm", CKO.CKO_PUBLIC_KEY, Point(hsmKey), hsmId);
        instance.StoreHsmData("SentrixHsm", CKO.CKO_PRIVATE_KEY, hsmKey.ExportParameters(true).D, hsmId);
        instance.StoreHsmData("SentrixHsmWrap", CKO.CKO_CERTIFICATE, wrap.RawData, wrapId);
        instance.StoreHsmData("SentrixHsmWrap", CKO.CKO_PUBLIC_KEY, wrapKey.ExportRSAPublicKey(), wrapId, true);
        instance.StoreHsmData("SentrixHsmWrap", CKO.CKO_PRIVATE_KEY, wrapKey.ExportRSAPrivateKey(), wrapId, true);
        SentriXGroups.StoreHsmTriple("SentrixGroup", group.RawData, Point(groupKey), groupKey.ExportParameters(true).D);
        SentriXGroups.StoreHsmTriple("SentrixHsmSign", sign.RawData, Point(signKey), signKey.ExportParameters(true).D);

        return new SentrixSystem { Root = root, HsmCertificate = hsm, HsmKey = hsmKey, GroupCertificate = group, WrapKey = wrapKey };
    }

    /// <summary>The uncompressed EC point of a P-256 key, as the HSM stores public keys.</summary>
    public static byte[] Point(ECDsa key)
    {
        ECParameters parameters = key.ExportParameters(false);
        return new byte[] { 0x04 }.Concat(parameters.Q.X).Concat(parameters.Q.Y).ToArray();
    }

    public static X509Certificate2 Issue(X509Certificate2 issuer, CertificateRequest request, params (int Arc, Asn1Encodable Value)[] sentrixExtensions)
    {
        foreach (var (arc, value) in sentrixExtensions)
            request.CertificateExtensions.Add(new X509Extension("1.3.6.1.4.1.52101." + arc, value.GetDerEncoded(), false));
        return request.Create(issuer.SubjectName, X509SignatureGenerator.CreateForECDsa(issuer.GetECDsaPrivateKey()),
            DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMonths(6), RandomNumberGenerator.GetBytes(8));
    }

    /// <summary>Puts a certificate in a store of the current user in place of those whose subject contains the name.</summary>
    private static void Replace(StoreName storeName, string subject, X509Certificate2 certificate)
    {
        using var store = new X509Store(storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectName, subject.Replace("CN=", ""), false));
        store.Add(certificate);
    }
}
