// Stand-in for Evritra.CertificateValidation (the Windows signature checks of the update engine and the add-ins).
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Evritra.CertificateValidation
{
    /// <summary>
    /// Checks the Authenticode signature of a file (exe, dll, msi built as PE): the PKCS#7 signature must verify,
    /// the signed digest must be the digest of the file, and the signer must be a trusted publisher.
    /// </summary>
    public static class FileValidator
    {
        /// <summary>
        /// Environment variable naming the URL of the third-party thumbprint list (one thumbprint a line)
        /// </summary>
        private const string THUMBPRINT_LIST_URL = "EVRITRA_THUMBPRINT_LIST_URL";

        private const uint PE_SIGNATURE = 0x4550;
        private const ushort PE32_PLUS = 0x20B;

        public static TrustStatus GetTrustStatus(string path)
        {
            if (!File.Exists(path))
            {
                return TrustStatus.FileNotFound;
            }
            byte[] file;
            try
            {
                file = File.ReadAllBytes(path);
            }
            catch (UnauthorizedAccessException)
            {
                return TrustStatus.AccessDenied;
            }
            try
            {
                return IsSignedByTrustedPublisher(file) ? TrustStatus.Trusted : TrustStatus.DonotTrust;
            }
            catch (Exception)
            {
                return TrustStatus.DonotTrust;
            }
        }

        /// <summary>
        /// Downloads the list of additionally trusted signer thumbprints into the folder and trusts them
        /// </summary>
        public static bool FetchAdditionalThumbPrint(string folder)
        {
            string url = Environment.GetEnvironmentVariable(THUMBPRINT_LIST_URL);
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            string list = Path.Combine(folder, "thumbprints.txt");
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, list);
                }
                foreach (string line in File.ReadAllLines(list))
                {
                    if (line.Trim().Length > 0)
                    {
                        TrustedPublishers.Add(line.Trim());
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsSignedByTrustedPublisher(byte[] file)
        {
            int pe = BitConverter.ToInt32(file, 0x3C);
            if (BitConverter.ToUInt32(file, pe) != PE_SIGNATURE)
            {
                return false;
            }
            int optionalHeader = pe + 24;
            int checksum = optionalHeader + 64;
            int securityEntry = optionalHeader + (BitConverter.ToUInt16(file, optionalHeader) == PE32_PLUS ? 144 : 128);
            int certificates = BitConverter.ToInt32(file, securityEntry);
            int certificatesSize = BitConverter.ToInt32(file, securityEntry + 4);
            if (certificates <= securityEntry || certificatesSize <= 8 || certificates + certificatesSize > file.Length)
            {
                return false;
            }
            // WIN_CERTIFICATE: length, revision, type, then the PKCS#7 SignedData
            byte[] pkcs7 = new byte[BitConverter.ToInt32(file, certificates) - 8];
            Array.Copy(file, certificates + 8, pkcs7, 0, pkcs7.Length);
            SignedCms signedData = new SignedCms();
            signedData.Decode(pkcs7);
            signedData.CheckSignature(true);
            SignerInfo signer = signedData.SignerInfos[0];

            // the signed SpcIndirectDataContent ends with the digest of the file
            byte[] content = signedData.ContentInfo.Content;
            using (HashAlgorithm hash = HashAlgorithm.Create(signer.DigestAlgorithm.FriendlyName))
            {
                int size = hash.HashSize / 8;
                if (content.Length < size + 2 || content[content.Length - size - 2] != 0x04 || content[content.Length - size - 1] != size)
                {
                    return false;
                }
                // the image without its checksum, its certificate table entry and the certificate table
                hash.TransformBlock(file, 0, checksum, null, 0);
                hash.TransformBlock(file, checksum + 4, securityEntry - checksum - 4, null, 0);
                hash.TransformBlock(file, securityEntry + 8, certificates - securityEntry - 8, null, 0);
                hash.TransformFinalBlock(file, certificates + certificatesSize, file.Length - certificates - certificatesSize);
                for (int i = 0; i < size; i++)
                {
                    if (hash.Hash[i] != content[content.Length - size + i])
                    {
                        return false;
                    }
                }
            }
            return TrustedPublishers.IsTrusted(signer.Certificate);
        }
    }
}
