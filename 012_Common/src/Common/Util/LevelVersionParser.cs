using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Telrevex.Util
{
    /// <summary>
    /// Matches the level and version patterns of the package descriptors against the values of the machine:
    /// "X" is X, "X^" X or later, "^X" up to X, "A^B" from A to B, and a pattern with '*' is a wildcard.
    /// Levels compare as text with their numbers by value (GJET84WW &lt; GJET100WW), versions part by part (1.9 &lt; 1.10).
    /// </summary>
    public class LevelVersionParser
    {
        private const char RANGE = '^';
        private const char WILDCARD = '*';

        public static bool parseLevel(string pattern, string level)
        {
            return Match(pattern, level, CompareLevel);
        }

        public static bool parseVersion(string pattern, string version)
        {
            return Match(pattern, version, CompareVersion);
        }

        public static bool parseOsLang(string pattern, string osLang)
        {
            return pattern != null && osLang != null && WildcardMatch(pattern.Trim(), osLang.Trim());
        }

        /// <summary>
        /// True if the machine type model starts with the supported system (a machine type or a wildcard)
        /// </summary>
        public static bool parseSypportedSystems(string pattern, string mtm)
        {
            if (pattern == null || mtm == null)
            {
                return false;
            }
            pattern = pattern.Trim();
            return pattern.Length > 0 && (pattern.IndexOf(WILDCARD) >= 0 ? WildcardMatch(pattern, mtm.Trim()) : mtm.Trim().StartsWith(pattern, StringComparison.OrdinalIgnoreCase));
        }

        private static bool Match(string pattern, string value, Comparison<string> compare)
        {
            if (pattern == null || value == null)
            {
                return false;
            }
            pattern = pattern.Trim();
            value = value.Trim();
            if (pattern.IndexOf(WILDCARD) >= 0)
            {
                return WildcardMatch(pattern, value);
            }
            int range = pattern.IndexOf(RANGE);
            if (range < 0)
            {
                return compare(value, pattern) == 0;
            }
            string low = pattern.Substring(0, range).Trim();
            string high = pattern.Substring(range + 1).Trim();
            return (low.Length == 0 || compare(value, low) >= 0) && (high.Length == 0 || compare(value, high) <= 0);
        }

        private static bool WildcardMatch(string pattern, string value)
        {
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$";
            return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private static int CompareVersion(string first, string second)
        {
            string[] a = first.Split('.');
            string[] b = second.Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int result = CompareLevel(i < a.Length ? a[i].Trim() : "0", i < b.Length ? b[i].Trim() : "0");
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        /// <summary>
        /// Compares text ignoring case, runs of digits by their value
        /// </summary>
        private static int CompareLevel(string first, string second)
        {
            int i = 0, j = 0;
            while (i < first.Length && j < second.Length)
            {
                if (char.IsDigit(first[i]) && char.IsDigit(second[j]))
                {
                    int startI = i, startJ = j;
                    while (i < first.Length && char.IsDigit(first[i])) i++;
                    while (j < second.Length && char.IsDigit(second[j])) j++;
                    string numberA = first.Substring(startI, i - startI).TrimStart('0');
                    string numberB = second.Substring(startJ, j - startJ).TrimStart('0');
                    int result = numberA.Length != numberB.Length ? numberA.Length.CompareTo(numberB.Length) : string.CompareOrdinal(numberA, numberB);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    int result = char.ToUpperInvariant(first[i]).CompareTo(char.ToUpperInvariant(second[j]));
                    if (result != 0)
                    {
                        return result;
                    }
                    i++;
                    j++;
                }
            }
            return (first.Length - i).CompareTo(second.Length - j);
        }
    }
}
