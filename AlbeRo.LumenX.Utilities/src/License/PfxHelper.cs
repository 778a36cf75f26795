using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace AlbeRo.LumenX.Utilities.License
{
    public static class PfxHelper
    {
        /// <summary>
        /// Builds the chain of a certificate (DER, or the end certificate of a PFX opened with the password) up to a
        /// root that this machine's certificate stores trust. Revocation is not checked.
        /// </summary>
        public static CertChainState VerifyCertificateChain(byte[] certificateData, string password)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            X509Certificate2 certificate;
            if (X509Certificate2.GetCertContentType(certificateData) == X509ContentType.Pkcs12)
            {
                X509Certificate2Collection pfx = X509CertificateLoader.LoadPkcs12Collection(certificateData, password);
                certificate = pfx.FirstOrDefault(item => item.HasPrivateKey) ?? pfx[0];
                chain.ChainPolicy.ExtraStore.AddRange(pfx);
            }
            else
            {
                certificate = X509CertificateLoader.LoadCertificate(certificateData);
            }

            return chain.Build(certificate) ? CertChainState.Valid : CertChainState.Invalid;
        }
    }
}
