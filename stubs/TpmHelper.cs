// Stand-in for the PC's TPM as the SentriX support code uses it (SentrixSupport.TpmHelper); no TPM is here.
// Its own key (the key the TPM certificate is issued for) is the EC private key in the PEM file
// SentrixTpm.key of the working directory, laid there by whoever provisions the machine.
//   GetUserPin  gives the HSM user PIN kept in the HSM configuration file (as text; nothing is sealed);
//   VerifyTpm   checks that a TPM certificate carries the public key of the stand-in's own key.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SentrixSupport
{
    public static class TpmHelper
    {
        public const string KeyFile = "SentrixTpm.key";

        public static string GetUserPin(string hsmConfigFile)
        {
            string pin = File.ReadAllText(hsmConfigFile).Trim();
            if (pin.Length == 0)
                throw new InvalidDataException("No user PIN in " + hsmConfigFile);
            return pin;
        }

        public static void VerifyTpm(X509Certificate2 tpmCert)
        {
            if (!File.Exists(KeyFile))
                throw new CryptographicException("TPM not present");
            using ECDsa tpmKey = ECDsa.Create();
            tpmKey.ImportFromPem(File.ReadAllText(KeyFile));
            using ECDsa certificateKey = tpmCert.GetECDsaPublicKey();
            if (certificateKey == null || !certificateKey.ExportSubjectPublicKeyInfo().SequenceEqual(tpmKey.ExportSubjectPublicKeyInfo()))
                throw new CryptographicException("The TPM certificate is not issued for this TPM's key");
        }
    }
}
