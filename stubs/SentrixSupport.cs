// Stand-in for the SentriX support assembly (namespace SentrixSupport), which is not available here.
// Only the members the library calls, written from its callers:
//   BCHelper    curve sizes by OID or by explicit parameters, and r|s to a DER ECDSA signature;
//   SentrixPki  the KDF salt of a DSX field, array joining, the content of a certificate extension,
//               and an ECDSA P-256 check of a raw r|s signature over a SHA-256 hash;
//   DsxHelper   the DSX container of a group join request and response: Encryption builds one, Parse reads it.
//               A response carries its payload for the target's EC key: ECDH with an ephemeral P-256 key,
//               the ANSI X9.63 KDF with SHA-256 (shared data = StretchSalt(field name)) to a 256-bit AES key,
//               then AES-CBC with PKCS#7 padding and IV = SHA-256(key)[0..16], which is what the HSM's
//               CKM_ECDH1_DERIVE (CKD_SHA256_KDF) and CKM_AES_CBC_PAD undo in HSM.ExtractDsxData.
//               The group public key of a response is the public key of its group certificate.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;

namespace SentrixSupport
{
    public static class BCHelper
    {
        /// <summary>Returns the length in bytes of a private key on the named curve; the field size in bits and the name go out. 0 for an unknown curve.</summary>
        public static int GetCurveInfoByOid(string oid, out int curveBits, out string curveName)
        {
            var curveOid = new DerObjectIdentifier(oid);
            X9ECParameters curve = ECNamedCurveTable.GetByOid(curveOid);
            curveName = ECNamedCurveTable.GetName(curveOid);
            curveBits = curve?.Curve.FieldSize ?? 0;
            return curve == null ? 0 : (curve.N.BitLength + 7) / 8;
        }

        /// <summary>Returns the length in bytes of a private key on the curve of explicit X9.62 parameters; the field size in bits goes out. 0 when they cannot be read.</summary>
        public static int GetCurveLengthByParameters(byte[] derExplicitParams, out int curveBits)
        {
            try
            {
                X9ECParameters curve = X9ECParameters.GetInstance(Asn1Object.FromByteArray(derExplicitParams));
                curveBits = curve.Curve.FieldSize;
                return (curve.N.BitLength + 7) / 8;
            }
            catch (Exception)
            {
                curveBits = 0;
                return 0;
            }
        }

        /// <summary>Turns r|s (each mpiLength bytes) into DER SEQUENCE { INTEGER r, INTEGER s }.</summary>
        public static byte[] GetAsnSignature(byte[] rawRs, int mpiLength)
        {
            var r = new Org.BouncyCastle.Math.BigInteger(1, rawRs, 0, mpiLength);
            var s = new Org.BouncyCastle.Math.BigInteger(1, rawRs, mpiLength, mpiLength);
            return new DerSequence(new DerInteger(r), new DerInteger(s)).GetDerEncoded();
        }
    }

    public static class SentrixPki
    {
        public static byte[] StretchSalt(string fieldName) => SHA256.HashData(Encoding.UTF8.GetBytes(fieldName));

        public static byte[] AppendArray(byte[] first, byte[] second) => first.Concat(second).ToArray();

        /// <summary>Strips the DER tag and length of one element and returns its content.</summary>
        public static byte[] GetPkiTagData(byte[] extRawData)
        {
            int offset = 2, length = extRawData[1];
            if (length > 0x80)
            {
                int lengthBytes = length & 0x7F;
                length = 0;
                for (int i = 0; i < lengthBytes; i++)
                    length = 256 * length + extRawData[offset++];
            }
            if (offset + length > extRawData.Length)
                throw new ArgumentException("Truncated DER element");
            return extRawData[offset..(offset + length)];
        }

        /// <summary>Checks an ECDSA P-256 signature (r|s) over a SHA-256 hash; publicKey is the uncompressed point.</summary>
        public static bool VerifySignature(byte[] publicKey, byte[] signature, byte[] hash)
        {
            using ECDsa ecdsa = ECDsa.Create(PublicKeyParameters(publicKey));
            return ecdsa.VerifyHash(hash, signature);
        }

        internal static ECParameters PublicKeyParameters(byte[] point)
        {
            if (point == null || point.Length != 65 || point[0] != 0x04)
                throw new ArgumentException("Expected an uncompressed P-256 point");
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = point[1..33], Y = point[33..] },
            };
        }
    }

    public enum DsxMode
    {
        JoinRequest,
        JoinResponse,
    }

    public class DsxObject
    {
        public string FieldName { get; set; }
        public byte[] DataDecryptPublicKey { get; set; }
        public byte[] Data { get; set; }
        public X509Certificate2 TpmCertificate2 { get; set; }
        public X509Certificate2 SourceCertificate2 { get; set; }
        public X509Certificate2 TargetCertificate2 { get; set; }
        public X509Certificate2 GroupCert { get; set; }
        public byte[] GroupPublicKey { get; set; }
    }

    public static class DsxHelper
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("DSX1");

        /// <summary>
        /// Builds a DSX container. The callers pass null for sourcePrivateKey and for the three certificate chains;
        /// the stand-in takes no other value there.
        /// </summary>
        public static void Encryption(DsxMode mode, byte[] tpmCertificate, byte[] sourcePublicKey, byte[] sourcePrivateKey,
            byte[] targetPublicKey, byte[] payload, string fieldName, X509Certificate2 sourceCertificate,
            X509Certificate2Collection sourceChain, X509Certificate2 targetCertificate, X509Certificate2Collection targetChain,
            byte[] groupCertificate, X509Certificate2Collection groupChain, ref byte[] output)
        {
            if (sourcePrivateKey != null || sourceChain != null || targetChain != null || groupChain != null)
                throw new NotSupportedException("The DSX stand-in takes no source key or certificate chains");

            byte[] ephemeralPoint = null, data = null;
            if (mode == DsxMode.JoinResponse)
            {
                if (targetCertificate == null || payload == null || groupCertificate == null)
                    throw new ArgumentException("A join response needs a target certificate, a payload and a group certificate");
                using ECDiffieHellman target = ECDiffieHellman.Create(SentrixPki.PublicKeyParameters(targetPublicKey));
                using ECDiffieHellman ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                ECParameters ephemeralKey = ephemeral.ExportParameters(false);
                ephemeralPoint = new byte[] { 0x04 }.Concat(ephemeralKey.Q.X).Concat(ephemeralKey.Q.Y).ToArray();
                byte[] sharedSecret = ephemeral.DeriveRawSecretAgreement(target.PublicKey);
                byte[] key = SHA256.HashData(sharedSecret.Concat(new byte[] { 0, 0, 0, 1 }).Concat(SentrixPki.StretchSalt(fieldName)).ToArray());
                using Aes aes = Aes.Create();
                aes.Key = key;
                data = aes.EncryptCbc(payload, SHA256.HashData(key)[..16], PaddingMode.PKCS7);
            }

            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write((byte)mode);
                writer.Write(fieldName);
                foreach (byte[] field in new[] { tpmCertificate, sourceCertificate.RawData, targetCertificate?.RawData, groupCertificate, ephemeralPoint, data })
                {
                    writer.Write(field?.Length ?? -1);
                    writer.Write(field ?? Array.Empty<byte>());
                }
            }
            output = stream.ToArray();
        }

        /// <summary>Reads a DSX container; throws when it is not one or is cut short.</summary>
        public static void Parse(byte[] dsxBytes, out DsxObject dsx)
        {
            using var reader = new BinaryReader(new MemoryStream(dsxBytes));
            if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
                throw new InvalidDataException("Not a DSX container");
            reader.ReadByte();
            dsx = new DsxObject { FieldName = reader.ReadString() };
            byte[][] fields = new byte[6][];
            for (int i = 0; i < fields.Length; i++)
            {
                int length = reader.ReadInt32();
                fields[i] = length < 0 ? null : reader.ReadBytes(length);
                if (fields[i] != null && fields[i].Length != length)
                    throw new EndOfStreamException("DSX container cut short");
            }
            if (reader.BaseStream.Position != dsxBytes.Length || fields[1] == null)
                throw new InvalidDataException("Malformed DSX container");
            dsx.TpmCertificate2 = Certificate(fields[0]);
            dsx.SourceCertificate2 = Certificate(fields[1]);
            dsx.TargetCertificate2 = Certificate(fields[2]);
            dsx.GroupCert = Certificate(fields[3]);
            dsx.GroupPublicKey = dsx.GroupCert?.GetPublicKey();
            dsx.DataDecryptPublicKey = fields[4];
            dsx.Data = fields[5];
        }

        private static X509Certificate2 Certificate(byte[] der) => der == null ? null : X509CertificateLoader.LoadCertificate(der);
    }
}
