// Stand-in for Evritra.CertificateValidation's XML check: a document is trusted when it carries one XML signature
// (XML-DSig) that verifies with the X.509 certificate in its KeyInfo, and that certificate is valid and chains to a
// root this machine trusts (SignedXml.CheckSignature; under Mono, Mono's certificate stores).
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        Trusted,
        NotTrusted
    }

    public class XMLFileValidator
    {
        public TrustStatus GetTrustStatus(XmlDocument document)
        {
            XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count != 1)
                return TrustStatus.NotTrusted;

            var signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)signatures[0]);
            X509Certificate2 certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                .SelectMany(data => data.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
            return certificate != null && signedXml.CheckSignature(certificate, false) ? TrustStatus.Trusted : TrustStatus.NotTrusted;
        }
    }
}
