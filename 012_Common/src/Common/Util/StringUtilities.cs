using System;
using System.Collections.Generic;
using System.Globalization;

namespace Telrevex.Util
{
    /// <summary>
    /// String helpers: comparisons and the return-code lists of the package descriptors
    /// ("0,1,3010": numbers, decimal or 0x-hex, separated by commas, semicolons or blanks).
    /// </summary>
    public class StringUtilities
    {
        private static readonly char[] RC_SEPARATORS = { ',', ';', ' ', '\t' };

        public static bool Compare(string first, string second, bool ignoreCase)
        {
            return string.Compare(first, second, ignoreCase, CultureInfo.InvariantCulture) == 0;
        }

        /// <summary>
        /// True if the string is a non-empty list of return codes
        /// </summary>
        public static bool ValidateReturnCode(string returnCodes)
        {
            long value;
            string[] codes = SplitCodes(returnCodes);
            if (codes.Length == 0)
            {
                return false;
            }
            foreach (string code in codes)
            {
                if (!TryParseCode(code, out value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True if the string is a non-empty list of failure bit masks
        /// </summary>
        public static bool ValidateRCfailure(string failureCodes)
        {
            return ValidateReturnCode(failureCodes);
        }

        /// <summary>
        /// The return codes of the list; the entries that are not numbers are left out
        /// </summary>
        public static long[] ExtractDataFromRCString(string returnCodes)
        {
            List<long> result = new List<long>();
            foreach (string code in SplitCodes(returnCodes))
            {
                long value;
                if (TryParseCode(code, out value))
                {
                    result.Add(value);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// The failure bit masks of the list
        /// </summary>
        public static long[] ExtractDataFromRCFailureString(string failureCodes)
        {
            return ExtractDataFromRCString(failureCodes);
        }

        private static string[] SplitCodes(string codes)
        {
            return codes == null ? new string[0] : codes.Split(RC_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool TryParseCode(string code, out long value)
        {
            if (code.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return long.TryParse(code.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }
            return long.TryParse(code, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// Checks of downloaded files.
    /// </summary>
    public class StringUtil
    {
        /// <summary>
        /// True if the file exists and its hash is the expected CRC, if any (FileDownloaderProcess empties the CRC of a file
        /// it downloads without a check, e.g. a readme or licence)
        /// </summary>
        public static bool CheckFileCRC(string filePath, string crc)
        {
            return System.IO.File.Exists(filePath) && (string.IsNullOrEmpty(crc) || CrcGenerator.ValidateCrc(filePath, crc, true));
        }
    }
}
