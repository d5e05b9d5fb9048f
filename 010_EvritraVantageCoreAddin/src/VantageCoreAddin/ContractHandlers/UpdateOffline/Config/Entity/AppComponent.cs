/*
 * Maps one "App" XML element to an object for XmlSerializer and normalizes values as they are read
 * back. Hash, manifest hash and file name come out lowercased. The percent attribute is parsed,
 * clamped and truncated into a nullable float. ExtractVersionFromString separately turns free-form
 * version text into a System.Version, falling back to 0.0.0.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.Contracts;
using System.Diagnostics.Eventing;
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using System.Text.RegularExpressions;
using Evritra.VantageService.Utilities;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    [XmlRoot("App")]
    public class AppComponent : FilterAble
    {
        private string _hash;
        private string _manifestHash;

        [XmlAttribute("manifestHash")]
        public string ManifestHash
        {
            // Lowercasing on read lets this compare directly with the lowercase hex from
            // CvHelper.GetFileHash; null stays null.
            get => _manifestHash?.ToLowerInvariant(); set => _manifestHash = value;
        }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("percent")]
        public string PercentAttrib
        {
            // Written with three decimals in the invariant culture, so 12.345 becomes "12.345"; a
            // null Percent gives a null attribute value.
            get => Percent?.ToString("F3", CultureInfo.InvariantCulture);
            set
            {
                if (float.TryParse(value,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var temp))
                {
                    // Out-of-range values are clamped and the rest truncated, not rounded, to
                    // three decimals: "150" gives 100, "-3" gives 0, and "12.34567" gives
                    // Floor(12345.67)/1000 = 12.345.
                    Percent = temp switch
                    {
                        float percent when percent < 0 => 0,
                        float percent when percent > 100 => 100,
                        var percent => (float)(Math.Floor(percent * 1000) / 1000)
                    };
                }
                else
                {
                    // Any text that does not parse, including null or empty, clears Percent
                    // instead of keeping an earlier value.
                    Percent = null;
                }
            }
        }

        [XmlIgnore]
        public float? Percent { get; set; }

        [XmlAttribute("hash")]
        public string Hash
        {
            get => _hash?.ToLowerInvariant(); set => _hash = value;
        }

        private string _fileName;

        [XmlAttribute("fileName")]
        public string FileName
        {
            get => _fileName?.ToLowerInvariant();
            set => _fileName = value;
        }

        [XmlAttribute("rollbackFrom")]
        public string RollbackFrom { get; set; }

        public static Version ExtractVersionFromString(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return new Version("0.0.0");
            }

            // The lookahead requires the digits to end the string or be followed by a character
            // other than a dot or digit. So "1.2.3-beta" yields "1.2.3", while "1.2.3.4.5" matches
            // nothing. "7" matches but fails Version.TryParse, which needs at least two parts, so
            // it gives 0.0.0.
            Match match = Regex.Match(version, @"^(\d+(\.\d+){0,3})(?=$|[^.\d])");
            // System.Version is spelled out because a bare Version inside this class names the
            // string property.
            if (match.Success && System.Version.TryParse(match.Value, out Version v))
            {
                return v;
            }

            return new Version("0.0.0");
        }
    }
}
