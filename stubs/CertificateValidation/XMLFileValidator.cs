// Stand-in for Evritra.CertificateValidation (the Windows signature checks of the update engine and the add-ins).
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Evritra.CertificateValidation
{
    /// <summary>
    /// Checks the XML signature of a document: one enveloped signature over the whole document,
    /// made by the certificate it carries, and that certificate a trusted publisher.
    /// </summary>
    public class XMLFileValidator
    {
        public TrustStatus GetTrustStatus(string path)
        {
            if (!File.Exists(path))
            {
                return TrustStatus.FileNotFound;
            }
            XmlDocument document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            try
            {
                // the file itself: Load(string) reads a URI, where "\" of a Windows-named path would turn into "/"
                using (FileStream stream = File.OpenRead(path))
                {
                    document.Load(stream);
                }
            }
            catch (UnauthorizedAccessException)
            {
                return TrustStatus.AccessDenied;
            }
            catch (XmlException)
            {
                return TrustStatus.DonotTrust;
            }
            return GetTrustStatus(document);
        }

        public TrustStatus GetTrustStatus(XmlDocument document)
        {
            try
            {
                XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                {
                    return TrustStatus.DonotTrust;
                }
                SignedXml signedXml = new SignedXml(document);
                signedXml.LoadXml((XmlElement)signatures[0]);
                bool wholeDocument = false;
                foreach (Reference reference in signedXml.SignedInfo.References)
                {
                    wholeDocument |= reference.Uri == "";
                }
                X509Certificate2 signer = null;
                foreach (KeyInfoClause clause in signedXml.KeyInfo)
                {
                    KeyInfoX509Data data = clause as KeyInfoX509Data;
                    if (data != null && data.Certificates != null && data.Certificates.Count > 0)
                    {
                        signer = new X509Certificate2((X509Certificate)data.Certificates[0]);
                    }
                }
                if (!wholeDocument || signer == null || !signedXml.CheckSignature(signer, true))
                {
                    return TrustStatus.DonotTrust;
                }
                return TrustedPublishers.IsTrusted(signer) ? TrustStatus.Trusted : TrustStatus.DonotTrust;
            }
            catch (Exception)
            {
                return TrustStatus.DonotTrust;
            }
        }
    }
}
