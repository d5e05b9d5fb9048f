using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Program.Tests.CoreOffline
{
    /// <summary>
    /// A publisher of web-app configs and manifests: a self-signed certificate, put in the current user's
    /// TrustedPublisher store (where the signature check looks) for the test's duration unless it is to be untrusted.
    /// </summary>
    sealed class TrustedSigner : IDisposable
    {
        readonly X509Certificate2 certificate;
        readonly RSA key;
        readonly bool trusted;

        public TrustedSigner(bool trusted = true)
        {
            this.trusted = trusted;
            var keys = new RsaKeyPairGenerator();
            keys.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), 2048, 25));
            var pair = keys.GenerateKeyPair();
            var name = new X509Name("CN=Program.Tests web apps");
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(pair.Public);
            certificate = new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private)).GetEncoded());
            key = DotNetUtilities.ToRSA((RsaPrivateCrtKeyParameters)pair.Private);
            if (trusted)
                using (var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                }
        }

        /// <summary>The document with one enveloped signature over the whole of it, carrying the certificate.</summary>
        public string Sign(string xml)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            var signed = new SignedXml(document) { SigningKey = key };
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signed.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signed.GetXml(), true));
            return document.OuterXml;
        }

        public void Dispose()
        {
            if (trusted)
                using (var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(certificate);
                }
        }
    }
}
