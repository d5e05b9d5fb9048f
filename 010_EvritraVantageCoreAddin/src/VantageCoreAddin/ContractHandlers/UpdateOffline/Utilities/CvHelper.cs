/*
 * Hashing and content checks used by the update code. It computes SHA-256 hex digests of files and
 * strings, and parses XML text to ask XMLFileValidator for its trust status. It also tests whether
 * a host resolves to a 10.x.x.x address, and strips characters XML cannot hold. The methods are
 * independent, except that IsXmlStringTrusted runs SanitizeXmlString before parsing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public static class CvHelper
    {
        public static bool CheckFileHash(string filePath, string hash)
        {
            if (!File.Exists(filePath))
                return false;

            // The comparison ignores case, so an expected hash in upper or lower case matches; a
            // missing or unreadable file gives false.
            return GetFileHash(filePath)?.Equals(hash, StringComparison.InvariantCultureIgnoreCase) == true;
        }

        public static bool IsXmlStringTrusted(string xmlContent, out string debugInfo)
        {
            debugInfo = string.Empty;
            if (string.IsNullOrEmpty(xmlContent))
            {
                debugInfo = "empty xmlContent for Validation, returning false";
                return false;
            }

            // DTDs are rejected and no resolver is set, so parsing never fetches external
            // entities. Whitespace is preserved so the validator sees the text as read. Malformed
            // XML makes Load throw out of this method instead of returning false.
            var xmlDoc = new XmlDocument {PreserveWhitespace = true, XmlResolver = null};
            var settings = new XmlReaderSettings {DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null};
            using (var sr = new StringReader(SanitizeXmlString(xmlContent)))
            using (var reader = XmlReader.Create(sr, settings))
            {
                xmlDoc.Load(reader);
            }

            var trustStatus = new XMLFileValidator().GetTrustStatus(xmlDoc);
            // Only the first 50 characters of the content go into the debug text.
            debugInfo = $"fileTrust status to {xmlContent.Substring(0, Math.Min(50, xmlContent.Length))}:{trustStatus}";
            return trustStatus == TrustStatus.Trusted;
        }


        public static string GetFileHash(string filePath)
        {
            try
            {
                using (var sha256Hash = SHA256.Create())
                using (var fileStream = File.OpenRead(filePath))
                {
                    // The 32 digest bytes become 64 lowercase hex characters, for example "AB-CD"
                    // turns into "abcd"; any failure returns null.
                    return BitConverter.ToString(sha256Hash.ComputeHash(fileStream))
                        .Replace("-", string.Empty)
                        .ToLowerInvariant();
                }
            }
            catch
            {
                // ignored
            }
            return null;
        }

        public static string GetStringHash(params string[] inputs)
        {
            try
            {
                using (var sha256Hash = SHA256.Create())
                {
                    var sourceBytes = Encoding.UTF8.GetBytes(string.Concat(inputs));
                    // Unlike GetFileHash, this keeps BitConverter's uppercase hex. Inputs are
                    // joined with no separator, so ("ab","c") and ("a","bc") hash the same.
                    return BitConverter.ToString(sha256Hash.ComputeHash(sourceBytes)).Replace("-", string.Empty);
                }
            }
            catch
            {
                // ignored
            }
            return null;
        }

        public static bool IsInternalHost(string fetchServer = null)
        {
            try
            {
                // With no server, the fixed default host is resolved; only the first address
                // returned is tested.
                var ipAddresses = Dns.GetHostAddresses(fetchServer == null ? "content.example" : new Uri(fetchServer).Host);
                if (ipAddresses.Length == 0)
                    return false;

                return Regex.IsMatch(string.Format("{0}", ipAddresses[0]),
                    @"^10\.\b((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.|$)){3}\b");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Get Host Addresses Failed! exception:" + e.Message);
                return false;
            }
        }

        public static string SanitizeXmlString(string text)
        {
            // Characters are checked one at a time, so the characters IsXmlChar rejects are
            // dropped, and because that check rejects surrogate halves, both halves of any
            // surrogate pair are dropped too.
            return new string(text.Where(XmlConvert.IsXmlChar).ToArray());
        }
    }
}
