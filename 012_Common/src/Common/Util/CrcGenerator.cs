using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Telrevex.Util.Log;

namespace Telrevex.Util
{
    /// <summary>
    /// Computes and checks the hashes ("CRC") of the package files: 40 hex digits are a SHA-1, 64 a SHA-256.
    /// </summary>
    public class CrcGenerator
    {
        private static ILogger logger = new NullLogger();

        public static ILogger Logger
        {
            set { logger = value ?? new NullLogger(); }
        }

        /// <summary>
        /// True if the hash of the file is the expected CRC
        /// </summary>
        public static bool ValidateCrc(string filePath, string crc, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(crc) || !File.Exists(filePath))
            {
                return false;
            }
            crc = crc.Trim();
            string actual;
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                actual = crc.Length == 40 ? Hash(SHA1.Create(), stream) : Hash(SHA256.Create(), stream);
            }
            bool valid = string.Compare(actual, crc, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == 0;
            if (!valid)
            {
                logger.Log(Level.Warning, "CRC of " + filePath + " is " + actual + ", expected " + crc);
            }
            return valid;
        }

        public static string GetSHA256Hash(string filePath)
        {
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return GetSHA256Hash(stream);
            }
        }

        public static string GetSHA256Hash(Stream stream)
        {
            return Hash(SHA256.Create(), stream);
        }

        private static string Hash(HashAlgorithm algorithm, Stream stream)
        {
            using (algorithm)
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in algorithm.ComputeHash(stream))
                {
                    hex.Append(b.ToString("X2"));
                }
                return hex.ToString();
            }
        }
    }
}
