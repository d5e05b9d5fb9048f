using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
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
            certificate = SelfSigned("Program.Tests web apps");
            key = (RSA)certificate.PrivateKey;
            if (trusted)
                using (var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                }
        }

        /// <summary>A self-signed certificate of the name, with its private key; a host's (the name its IP address) names it as its alternative name too.</summary>
        public static X509Certificate2 SelfSigned(string name, bool host = false)
        {
            var keys = new RsaKeyPairGenerator();
            keys.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), 2048, 25));
            var pair = keys.GenerateKeyPair();
            var subject = new X509Name("CN=" + name);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetIssuerDN(subject);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(pair.Public);
            if (host)
                generator.AddExtension(X509Extensions.SubjectAlternativeName, false,
                    new GeneralNames(new[] { new GeneralName(GeneralName.IPAddress, name), new GeneralName(GeneralName.DnsName, name) }));
            var issued = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(name, new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(issued) });
            using (var pfx = new MemoryStream())
            {
                store.Save(pfx, "test".ToCharArray(), new SecureRandom());
                return new X509Certificate2(pfx.ToArray(), "test", X509KeyStorageFlags.Exportable);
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
