// The SentriX jobs that need no HSM: key wrapping read back in software, and key and certificate conversion.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlbeRo.LumenX.Utilities.SentriX;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace LibraryExample;

/// <summary>What reading a wrapped key back gave.</summary>
public record WrappedKeyReadBack(int Version, int Flag, HsmHelper.SecretType Type, string Algorithm, string Curve,
    int KeyBits, byte[] Key);

public static class KeyJobs
{
    public const string P256CurveOid = "1.2.840.10045.3.1.7";

    public static List<IObjectAttribute> Template(CKO objectClass, CKK keyType, string label = null, ulong valueLength = 0, ulong modulusBits = 0)
    {
        IObjectAttributeFactory factory = new Pkcs11InteropFactories().ObjectAttributeFactory;
        var template = new List<IObjectAttribute> { factory.Create(CKA.CKA_CLASS, objectClass), factory.Create(CKA.CKA_KEY_TYPE, keyType) };
        if (label != null) template.Add(factory.Create(CKA.CKA_LABEL, label));
        if (valueLength != 0) template.Add(factory.Create(CKA.CKA_VALUE_LEN, valueLength));
        if (modulusBits != 0) template.Add(factory.Create(CKA.CKA_MODULUS_BITS, modulusBits));
        return template;
    }

    /// <summary>
    /// Reads a wrapped key the way its receiver does (version and flag, wrapped parts, secret type and algorithm),
    /// then unwraps it in software with the wrapping key's private half: the AES key itself, or the private key
    /// structure an asymmetric key was wrapped in.
    /// </summary>
    public static WrappedKeyReadBack ReadBack(byte[] wrapped, RSAParameters wrappingKey)
    {
        int index = 0;
        HsmHelper.ParseWrappedKeyVersionAndFlag(wrapped, ref index, out int version, out int flag);
        HsmHelper.ExtractWrappedKeysAndType(wrapped, ref index, out _, out byte[] rsaWrapped, out byte[] aesWrapped, out _);
        HsmHelper.SecretType type = HsmHelper.GetSecretType(ref wrapped, wrappingKey.Modulus);
        HsmHelper.GetSecretAlg(wrapped, out DerObjectIdentifier algorithm, out DerObjectIdentifier curve);
        HsmHelper.ParseSecret(ref wrapped, false, false, out _, out _, out _, out _, out _, out _, out int keyBits, out _, out _, out _);

        byte[] key = HsmHelper.UnwrapWithRsa(rsaWrapped, wrappingKey.Modulus, wrappingKey.D);
        if (aesWrapped != null)
            key = HsmHelper.UnwrapWithAes(aesWrapped, key);
        return new WrappedKeyReadBack(version, flag, type, algorithm?.Id, curve?.Id, keyBits, key);
    }

    /// <summary>Wraps an AES key, an EC key (SEC1 and PKCS#8) and an RSA key for a new RSA wrapping key and reads each back.</summary>
    public static void Wrap(TextWriter output)
    {
        using RSA wrapping = RSA.Create(2048);
        RSAParameters wrappingKey = wrapping.ExportParameters(true);
        using ECDsa ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using RSA rsa = RSA.Create(2048);
        var keys = new (string Name, byte[] Key, List<IObjectAttribute> Template)[]
        {
            ("AES-256", RandomNumberGenerator.GetBytes(32), Template(CKO.CKO_SECRET_KEY, CKK.CKK_AES, valueLength: 32)),
            ("EC P-256 (SEC1)", ec.ExportECPrivateKey(), Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, P256CurveOid)),
            ("EC P-256 (PKCS#8)", ec.ExportPkcs8PrivateKey(), Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, P256CurveOid)),
            ("RSA-2048", rsa.ExportRSAPrivateKey(), Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_RSA, modulusBits: 2048)),
        };
        foreach (var (name, key, template) in keys)
        {
            byte[] wrapped = HsmHelper.WrapKey(key, template, wrappingKey.Modulus);
            WrappedKeyReadBack back = ReadBack(wrapped, wrappingKey);
            output.WriteLine($"{name}: {wrapped.Length} bytes wrapped; version {back.Version}, WK{back.Flag}, {back.Type}, " +
                             $"algorithm {back.Algorithm}{(back.Curve == null ? "" : " curve " + back.Curve)}, {back.KeyBits} bits; " +
                             $"unwrapped {back.Key.Length} bytes: {Convert.ToHexString(back.Key[..Math.Min(16, back.Key.Length)])}...");
        }
    }

    /// <summary>
    /// Checks a key or certificate file (PEM, DER, or PKCS#12 when a password is given) as the converter does before
    /// an import, against the template of the kind named, and gives the bytes to import.
    /// </summary>
    public static byte[] Verify(byte[] file, string kind, string password = null)
    {
        if (kind == "cert")
        {
            return password == null
                ? SecurityObjectConverter.VerifyAndConvertCertificate(file)
                : SecurityObjectConverter.VerifyAndConvertCertificatePkcs12(new Pkcs12Store(new MemoryStream(file), password.ToCharArray()));
        }

        List<IObjectAttribute> template = kind switch
        {
            "aes" => Template(CKO.CKO_SECRET_KEY, CKK.CKK_AES, valueLength: 32),
            "ec-private" => Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, P256CurveOid),
            "ec-public" => Template(CKO.CKO_PUBLIC_KEY, CKK.CKK_EC, P256CurveOid),
            "rsa-private" => Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_RSA, modulusBits: 2048),
            "rsa-public" => Template(CKO.CKO_PUBLIC_KEY, CKK.CKK_RSA, modulusBits: 2048),
            _ => throw new ArgumentException("unknown kind " + kind),
        };
        var reader = new PemReader(new StreamReader(new MemoryStream(file)));
        return password == null
            ? SecurityObjectConverter.VerifyAndConvertKey(template, file, reader, file)
            : SecurityObjectConverter.VerifyAndConvertKeyPkcs12(template, new Pkcs12Store(new MemoryStream(file), password.ToCharArray()), reader, file);
    }

    /// <summary>Writes sample key and certificate files of each form the converter reads into a folder.</summary>
    public static void WriteSamples(string folder, string password)
    {
        Directory.CreateDirectory(folder);
        using ECDsa ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using RSA rsa = RSA.Create(2048);
        X509Certificate2 ecCertificate = new CertificateRequest("CN=Sample EC", ec, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1));
        X509Certificate2 rsaCertificate = new CertificateRequest("CN=Sample RSA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1));
        var files = new Dictionary<string, byte[]>
        {
            ["aes.key"] = RandomNumberGenerator.GetBytes(32),
            ["ec.pem"] = Encoding.ASCII.GetBytes(ec.ExportECPrivateKeyPem()),
            ["ec.der"] = ec.ExportECPrivateKey(),
            ["ec-pkcs8.der"] = ec.ExportPkcs8PrivateKey(),
            ["ec-public.pem"] = Encoding.ASCII.GetBytes(ec.ExportSubjectPublicKeyInfoPem()),
            ["ec.pfx"] = ecCertificate.Export(X509ContentType.Pfx, password),
            ["rsa.pem"] = Encoding.ASCII.GetBytes(rsa.ExportRSAPrivateKeyPem()),
            ["rsa.der"] = rsa.ExportRSAPrivateKey(),
            ["rsa-public.der"] = rsa.ExportSubjectPublicKeyInfo(),
            ["rsa.pfx"] = rsaCertificate.Export(X509ContentType.Pfx, password),
            ["cert.pem"] = Encoding.ASCII.GetBytes(ecCertificate.ExportCertificatePem()),
            ["cert.der"] = ecCertificate.RawData,
            ["cert.pfx"] = CertificatePkcs12(ecCertificate.RawData, password),
        };
        foreach (var (name, bytes) in files)
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
    }

    /// <summary>A PKCS#12 file holding one certificate entry, as BouncyCastle writes it.</summary>
    private static byte[] CertificatePkcs12(byte[] certificate, string password)
    {
        var store = new Pkcs12StoreBuilder().Build();
        store.SetCertificateEntry("certificate", new X509CertificateEntry(new X509CertificateParser().ReadCertificate(certificate)));
        using var stream = new MemoryStream();
        store.Save(stream, password.ToCharArray(), new SecureRandom());
        return stream.ToArray();
    }
}
