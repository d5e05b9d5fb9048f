// Stand-in for Evritra.CertificateValidation (the Windows signature checks of the update engine and the add-ins).
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Evritra.CertificateValidation
{
    /// <summary>
    /// The signers whose signatures are trusted: the certificates of the Trusted Publishers store
    /// (current user or machine), and the thumbprints fetched by FileValidator.FetchAdditionalThumbPrint.
    /// </summary>
    internal static class TrustedPublishers
    {
        private static readonly HashSet<string> additional = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void Add(string thumbprint)
        {
            lock (additional)
            {
                additional.Add(thumbprint.Replace(" ", ""));
            }
        }

        internal static bool IsTrusted(X509Certificate2 signer)
        {
            lock (additional)
            {
                if (additional.Contains(signer.Thumbprint))
                {
                    return true;
                }
            }
            foreach (StoreLocation location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                X509Store store = new X509Store(StoreName.TrustedPublisher, location);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, signer.Thumbprint, false).Count > 0)
                    {
                        return true;
                    }
                }
                finally
                {
                    store.Close();
                }
            }
            return false;
        }
    }
}
