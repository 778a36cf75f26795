using System.Security.Cryptography;
using System.Text;
using AlbeRo.LumenX.Utilities.SentriX;
using LibraryExample;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.OpenSsl;
using Xunit;

namespace Tests;

/// <summary>The SentriX jobs that need no HSM: key wrapping and key/certificate conversion.</summary>
public class SentrixKeyTests
{
    private static readonly RSAParameters WrappingKey = RSA.Create(2048).ExportParameters(true);

    private static byte[] InnerOctets(byte[] sequence, int index) =>
        ((Asn1OctetString)((Asn1Sequence)Asn1Object.FromByteArray(sequence))[index]).GetOctets();

    [Fact]
    public void WrappedKeysReadBackAsWritten()
    {
        ECDsa ec;
        do ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        while (ec.ExportParameters(true).D[0] < 0x80);   // a scalar whose top bit is set
        RSA rsa = RSA.Create(2048);
        byte[] aes = RandomNumberGenerator.GetBytes(32);

        var keys = new (byte[] Key, CKO Class, CKK Type, string Algorithm, string Curve, int Bits)[]
        {
            (aes, CKO.CKO_SECRET_KEY, CKK.CKK_AES, "2.16.840.1.101.3.4.1", null, 256),
            (ec.ExportECPrivateKey(), CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, "1.2.840.10045.2.1", KeyJobs.P256CurveOid, 0),
            (ec.ExportPkcs8PrivateKey(), CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, "1.2.840.10045.2.1", KeyJobs.P256CurveOid, 0),
            (rsa.ExportRSAPrivateKey(), CKO.CKO_PRIVATE_KEY, CKK.CKK_RSA, "1.2.840.113549.1.1.1", null, 2048),
        };
        foreach (var key in keys)
        {
            byte[] wrapped = HsmHelper.WrapKey(key.Key, KeyJobs.Template(key.Class, key.Type, key.Curve), WrappingKey.Modulus);

            WrappedKeyReadBack back = KeyJobs.ReadBack(wrapped, WrappingKey);

            Assert.Equal((2, 1, HsmHelper.SecretType.WrappedKey), (back.Version, back.Flag, back.Type));
            Assert.Equal((key.Algorithm, key.Curve, key.Bits), (back.Algorithm, back.Curve, back.KeyBits));
            byte[] unwrapped = key.Type switch
            {
                CKK.CKK_AES => back.Key,
                CKK.CKK_EC => InnerOctets(InnerOctets(back.Key, 2), 1),   // the private scalar
                _ => InnerOctets(back.Key, 2),                              // the PKCS#1 key
            };
            Assert.Equal(key.Type == CKK.CKK_EC ? ec.ExportParameters(true).D : key.Type == CKK.CKK_AES ? aes : rsa.ExportRSAPrivateKey(), unwrapped);
        }
    }

    [Fact]
    public void AesAndRsaWrapsRoundTripOnlyWithTheirKeys()
    {
        byte[] data = RandomNumberGenerator.GetBytes(40), aesKey = RandomNumberGenerator.GetBytes(16);

        Assert.Equal(data, HsmHelper.UnwrapWithAes(HsmHelper.WrapWithAes(data, aesKey), aesKey));
        Assert.Equal(data, HsmHelper.UnwrapWithRsa(HsmHelper.WrapWithRsa(data, WrappingKey.Modulus), WrappingKey.Modulus, WrappingKey.D));

        Assert.Null(HsmHelper.UnwrapWithAes(HsmHelper.WrapWithAes(data, aesKey), RandomNumberGenerator.GetBytes(16)));
        RSAParameters other = RSA.Create(2048).ExportParameters(true);
        Assert.Null(HsmHelper.UnwrapWithRsa(HsmHelper.WrapWithRsa(data, WrappingKey.Modulus), other.Modulus, other.D));
    }

    [Fact]
    public void KeyUsageElementIsReadOverInAWrappedKey()
    {
        byte[] wrapped = HsmHelper.WrapKey(RSA.Create(2048).ExportRSAPrivateKey(), KeyJobs.Template(CKO.CKO_PRIVATE_KEY, CKK.CKK_RSA), WrappingKey.Modulus);
        var elements = ((Asn1Sequence)Asn1Object.FromByteArray(wrapped)).ToArray().ToList();
        elements.Insert(elements.Count - 1, new DerTaggedObject(true, 5, new DerBitString(new byte[] { 0x20, 0x00 })));  // before the [4] size
        byte[] withUsage = new DerSequence(elements.ToArray()).GetDerEncoded();

        Assert.Equal(2048, KeyJobs.ReadBack(withUsage, WrappingKey).KeyBits);
        int index = 0;
        HsmHelper.ParseWrappedKeyVersionAndFlag(withUsage, ref index, out _, out _);
        HsmHelper.ExtractWrappedKeysAndType(withUsage, ref index, out _, out _, out _, out int bits);
        Assert.Equal(2048, bits);
    }

    [Fact]
    public void ConverterAcceptsPemDerAndPkcs12()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        KeyJobs.WriteSamples(folder, "sample");
        byte[] Verify(string file, string kind, string password = null) => KeyJobs.Verify(File.ReadAllBytes(Path.Combine(folder, file)), kind, password);

        byte[] sec1 = File.ReadAllBytes(Path.Combine(folder, "ec.der"));
        Assert.All(new[] { Verify("ec.pem", "ec-private"), Verify("ec.der", "ec-private"), Verify("ec-pkcs8.der", "ec-private"), Verify("ec.pfx", "ec-private", "sample") },
            converted => Assert.Equal(sec1, converted));
        byte[] pkcs1 = File.ReadAllBytes(Path.Combine(folder, "rsa.der"));
        Assert.All(new[] { Verify("rsa.pem", "rsa-private"), Verify("rsa.der", "rsa-private"), Verify("rsa.pfx", "rsa-private", "sample") },
            converted => Assert.Equal(pkcs1, converted));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "rsa-public.der")), Verify("rsa-public.der", "rsa-public"));
        Assert.Equal(Verify("ec-public.pem", "ec-public"), Verify("cert.pfx", "ec-public", "sample"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "aes.key")), Verify("aes.key", "aes"));

        byte[] certificate = File.ReadAllBytes(Path.Combine(folder, "cert.der"));
        Assert.All(new[] { Verify("cert.pem", "cert"), Verify("cert.der", "cert"), Verify("cert.pfx", "cert", "sample") },
            converted => Assert.Equal(certificate, converted));
    }

    [Fact]
    public void ConverterRefusesKeysThatDoNotMatchTheTemplateAndMalformedFiles()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        KeyJobs.WriteSamples(folder, "sample");
        byte[] ec = File.ReadAllBytes(Path.Combine(folder, "ec.pem")), rsa = File.ReadAllBytes(Path.Combine(folder, "rsa.der"));
        byte[] Convert(byte[] data, CKO objectClass, CKK keyType, string label = null, ulong bits = 0) =>
            SecurityObjectConverter.VerifyAndConvertKey(KeyJobs.Template(objectClass, keyType, label, modulusBits: bits), data,
                new PemReader(new StreamReader(new MemoryStream(data))), data);

        Assert.Equal("Unexpected key curve OID: 1.2.840.10045.3.1.7.  Expected OID: 1.3.132.0.34",
            Assert.Throws<ArgumentException>(() => Convert(ec, CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, "1.3.132.0.34")).Message);
        Assert.Equal("Wrong key size 2048.  Expected 3072",
            Assert.Throws<ArgumentException>(() => Convert(rsa, CKO.CKO_PRIVATE_KEY, CKK.CKK_RSA, bits: 3072)).Message);
        Assert.Equal("Wrong key type. Expected RSA Private Key.",
            Assert.Throws<ArgumentException>(() => Convert(ec, CKO.CKO_PRIVATE_KEY, CKK.CKK_RSA)).Message);
        Assert.Equal("Wrong key size 128 bits (16 bytes).  Expected size: AES256 (32 bytes).",
            Assert.Throws<ArgumentException>(() => KeyJobs.Verify(new byte[16], "aes")).Message);

        byte[] unknownPem = Encoding.ASCII.GetBytes("-----BEGIN SOMETHING-----\nAAAA\n-----END SOMETHING-----\n");
        byte[] corruptPem = Encoding.ASCII.GetBytes("-----BEGIN EC PRIVATE KEY-----\nMIIBbroken==\n-----END EC PRIVATE KEY-----\n");
        Assert.Equal("Unrecognized file format. Expected formats are DER or PEM.",
            Assert.Throws<ArgumentException>(() => Convert(unknownPem, CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, KeyJobs.P256CurveOid)).Message);
        Assert.StartsWith("problem creating EC private key",
            Assert.Throws<PemException>(() => Convert(corruptPem, CKO.CKO_PRIVATE_KEY, CKK.CKK_EC, KeyJobs.P256CurveOid)).Message);
        Assert.Equal("Wrong object type. A valid certificate is expected.",
            Assert.Throws<ArgumentException>(() => SecurityObjectConverter.VerifyAndConvertCertificate(ec)).Message);
    }
}
