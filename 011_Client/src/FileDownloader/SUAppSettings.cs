/*
 * Fills a Hashtable with SystemUpdate settings from three sources read in a fixed order: the
 * appSettings of the assembly's .dll.config, config.json in the add-in data folder, then
 * SignatureConfig.xml if it is trusted and not expired. Later sources overwrite earlier ones key
 * by key, so the signature file has the final say. The first two sources are read only for the
 * names in _keyList through SetSettings, which stores Domain and RepositoryLocation as string
 * arrays and other keys as strings. GetAppSetting reads one raw value straight from the
 * .dll.config.
 */
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Telrevex.Util;

namespace Tvsu.Environment
{
    /// <summary>
    /// The class contains SystemUpdate Ap configuration.
    /// </summary>
    public class SUAppSettings
    {
        /// <summary>
        /// Keys that SetSettings asks each source for; RepositoryLocation is also looked up as
        /// RepositoryLocation1 to RepositoryLocation20.
        /// </summary>
        string[] _keyList =  {
                              "BuildDate",
                              "Version",
                              "SelectionServer",
                              "Domain",
                              "HTTPSPackageBlockSize",
                              "HTTPSRetryLimit",
                              "HTTPSRetryWaitTime",
                              "HTTPSPackageServerName",
                              "ContentMode",
                              "DebugEnable",
                              "LogEnable",
                              "RepositoryLocation",
                              "ConnectionMaxAttempts",
                              "IgnoreRMLicCRCSize",
                              "MetricsEnabled",
                              "KeepInstallerFile",
                              "ClientLevel",
                              "Disable",
                              "LogLevel",
                              "LogFileName",
                              "UncUserName",
                              "UncPassword",
                            "SimulatedUapVersion",
                            "SupportedDocksURL",
                            "CommercialSupportedDocksURL",
                            "ApplicationListURL"
        };

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>

        public SUAppSettings()
        {
        }

        /// <summary>
        /// A null table is ignored; otherwise it is cleared first so entries from an earlier call
        /// do not survive, and the call order below sets precedence.
        /// </summary>
        public void GetSettings(Hashtable settings)
        {
            if (settings == null)
            {
                return;
            }

            settings.Clear();
            GetSettingsFromFileConfig(settings);
            GetSettingsFromJsonConfig(settings);
            GetSettingsFromPackageSignatureConfig(settings);
        }

        private void GetSettingsFromJsonConfig(Hashtable settings)
        {
            // A missing file is skipped; the JSON must be one flat object whose values are
            // strings.
            var file = Path.Combine(Telrevex.Util.Utilities.AddinDataFolder, "config.json");
            if (File.Exists(file))
            {
                using (StreamReader reader = File.OpenText(file))
                using (JsonTextReader jsonReader = new JsonTextReader(reader))
                {
                    var serializer = new JsonSerializer();
                    var jsonSettings = serializer.Deserialize<Dictionary<string, string>>(jsonReader);
                    // A JSON body of null leaves the settings from the file config in place.
                    if (jsonSettings == null)
                    {
                        return;
                    }
                    foreach (var jsonKey in jsonSettings?.Keys)
                    {
                        SetSettings(settings, (key) => jsonSettings.TryGetValue(key, out var value) ? value : string.Empty);
                    }
                }
            }
        }

        private void GetSettingsFromFileConfig(Hashtable settings)
        {

            // The config file sits beside the executing assembly and is named after its simple
            // name, so an assembly "Foo, Version=..." maps to Foo.dll.config.
            Uri u = new Uri(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath));
            Configuration config0_old;
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = Path.Combine(u.LocalPath, Assembly.GetExecutingAssembly().FullName.Split(',')[0] + ".dll.config");
            config0_old = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            if (config0_old.HasFile)
            {
                AppSettingsSection appSection = config0_old.GetSection("appSettings") as AppSettingsSection;
                // A missing section or key gives an empty string, which SetSettings treats as
                // absent.
                SetSettings(settings, key => appSection?.Settings[key]?.Value ?? string.Empty);
            }
        }

        private void GetSettingsFromPackageSignatureConfig(Hashtable settings)
        {

            var file = Path.Combine(Telrevex.Util.Utilities.AddinDataFolder, "SignatureConfig.xml");
            if (File.Exists(file))
            {
                string cfgFileToString = File.ReadAllText(file, System.Text.Encoding.UTF8);
                XMLFileValidator xmlFileValidator = new XMLFileValidator();
                XmlDocument packageSignatureConfigXml = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                packageSignatureConfigXml.LoadXml(cfgFileToString);
                // Settings from this file are used only when the validator reports the document as
                // Trusted.
                if (xmlFileValidator.GetTrustStatus(packageSignatureConfigXml) == TrustStatus.Trusted)
                {
                    var root = packageSignatureConfigXml.DocumentElement;
                    // The root's first attribute must be validDate, parsed with en-US culture, and
                    // must lie in the future; otherwise the whole file is ignored, and a malformed
                    // date makes DateTime.Parse throw.
                    if (root.Attributes.Count > 0 && root.Attributes[0].Name.Equals("validDate") && DateTime.Parse(root.Attributes[0].Value, new CultureInfo("en-us")) > DateTime.Now)
                    {
                        foreach (XmlNode node in root.ChildNodes)
                        {
                            // Accepts only Setting elements with exactly two attributes, name then
                            // value in that order; the value is stored as a plain string, even for
                            // Domain or RepositoryLocation, and the name need not be in _keyList.
                            if (node.Name.Equals("Setting") && node.Attributes.Count == 2 && node.Attributes[0].Name.Equals("name") && node.Attributes[1].Name.Equals("value"))
                            {
                                settings[node.Attributes[0].InnerText] = node.Attributes[1].InnerText;
                            }
                        }
                    }
                }
            }
        }

                /// <summary>
                /// Blank or whitespace values leave a key untouched, so a value from an earlier
                /// source survives.
                /// </summary>
                private void SetSettings(Hashtable settings, Func<string, string> getValue)
        {
            foreach (string key in _keyList)
            {
                string value = getValue(key);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (key == "Domain")
                    {
                        // No trimming, so "a.com, b.com" becomes "a.com" and " b.com".
                        string[] values = value.Split(',');
                        settings[key] = values;
                    }
                    else
                    {
                        // RepositoryLocation is wrapped in a one-element array, so it has the same
                        // type as the numbered form below.
                        settings[key] = key == "RepositoryLocation" ? new string[] { value } : (object)value;
                    }
                }
                else
                {//"RepositoryLocation" have more than 1 setting.
                    // Numbered keys are collected in order and gaps are allowed:
                    // RepositoryLocation1 and RepositoryLocation3 give a two-element array, and
                    // RepositoryLocation21 is never read. If none is set, the key is left alone.
                    if (key == "RepositoryLocation")
                    {
                        List<string> pathlist = new List<string>();
                        int maxcnt = 20;//max 20 locations setting currently.
                        for (int i = 1; i <= maxcnt; i++)
                        {
                            value = getValue(key + i.ToString());
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                pathlist.Add(value);
                            }
                        }
                        if (pathlist.Count > 0)
                        {
                            string[] values = new string[pathlist.Count];
                            pathlist.CopyTo(values);
                            settings[key] = values;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the config file again on each call and returns null when the file is missing or
        /// the key has no value; the value is returned raw, with no splitting.
        /// </summary>
        public string GetAppSetting(string key)
        {
            string value = null;
            Uri u = new Uri(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath));
            Configuration config0_old;
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = Path.Combine(u.LocalPath, Assembly.GetExecutingAssembly().FullName.Split(',')[0] + ".dll.config");
            config0_old = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            if (config0_old.HasFile)
            {
                AppSettingsSection appSection = config0_old.GetSection("appSettings") as AppSettingsSection;
                if (appSection.Settings[key] != null && appSection.Settings[key].Value != null)
                {
                    value = appSection.Settings[key].Value;
                }
            }

            return value;
        }
    }
}
