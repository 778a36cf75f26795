using System;
using System.Security.Cryptography.X509Certificates;

namespace AlbeRo.LumenX.Utilities.License
{
    public static class HpaFindCert
    {
        /// <summary>
        /// Finds the one certificate whose subject contains subjectPattern in the personal certificate store
        /// (the current user's, and on Windows the machine's too).
        /// </summary>
        /// <exception cref="InvalidOperationException">No certificate matches, or several do ("Multiple ...").</exception>
        public static void VerifyCertInStore(string subjectPattern, out X509Certificate2 cert)
        {
            var found = new X509Certificate2Collection();
            StoreLocation[] locations = OperatingSystem.IsWindows()
                ? new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine }
                : new[] { StoreLocation.CurrentUser };
            foreach (StoreLocation location in locations)
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                found.AddRange(store.Certificates.Find(X509FindType.FindBySubjectName, subjectPattern, false));
            }

            if (found.Count == 0)
            {
                throw new InvalidOperationException("No certificate found in store that matches " + subjectPattern);
            }
            if (found.Count > 1)
            {
                throw new InvalidOperationException("Multiple certificates found in store that match " + subjectPattern);
            }
            cert = found[0];
        }
    }
}
