/*
 * Reads product settings from the Windows registry into a caller-supplied hashtable keyed by
 * setting name, and writes user-changed values back out as a .reg file. RegistrySetting holds a
 * table of KeySetting entries, each naming a subkey and value; its constructor stamps all of them
 * with one hive, base key and key type, and ReadRegistry asks each entry for its Value, which
 * calls the static Settings readers. LocalRegistrySetting is a lazily created singleton for the
 * machine preferences. Its ReadRegistry sets every entry's _saveback to true, and a later
 * RegistrySetting.ReadRegistry on another source clears it for each setting that source supplies,
 * so the local read has to come first. WriteRegistry then emits only the entries still marked. The
 * Settings readers try the given key and then a Wow6432Node variant, and MatchingTable records
 * which registry location a found value came from.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.IO;
using Microsoft.Win32;

using Tvsu.Gur;

namespace Tvsu.Environment
{
    /// <summary>
    /// Exception type with only the three standard constructors; it carries no data beyond message
    /// and inner exception, so it is told apart purely by its type.
    /// </summary>
    public class EnvManRebootException : Exception
    {
        public EnvManRebootException()
        {
        }

        public EnvManRebootException(string message)
          : base(message)
        {
        }

        public EnvManRebootException(string message, Exception cause)
          : base(message, cause)
        {
        }
    }
    /// <summary>
    /// Same shape as EnvManRebootException: only the standard constructors, distinguished by type
    /// alone.
    /// </summary>
    public class EnvManShutDownException : Exception
    {
        public EnvManShutDownException()
        {
        }

        public EnvManShutDownException(string message)
          : base(message)
        {
        }

        public EnvManShutDownException(string message, Exception cause)
          : base(message, cause)
        {
        }
    }
    /// <summary>
    /// Describes one registry value: _name is its key in the settings hashtable, _subkey and _field
    /// locate it, and _root, _key and _keytype are assigned later by the RegistrySetting
    /// constructor, not here.
    /// </summary>
    public class KeySetting
    {
        /// <summary>
        /// Starts as an empty string so KeyPath can concatenate it before RegistrySetting assigns
        /// the real key type.
        /// </summary>
        public string _keytype = "";

        public string _root;
        public string _key;

        public EnviromentSettingName _name;
        /// <summary>
        /// Filled only by AryStrLocalRepositoriesSetting.Value, mapping slot number (1 to 20) to
        /// the raw value read; it is replaced on every read.
        /// </summary>
        public Hashtable hashRepSet;
        /// <summary>
        /// Set to true for every entry by LocalRegistrySetting.ReadRegistry and cleared by
        /// RegistrySetting.ReadRegistry when another source supplies the setting;
        /// LocalRegistrySetting.WriteRegistry writes only entries still true.
        /// </summary>
        public Boolean _saveback;

        protected string _subkey;
        public string _field;
        protected bool _isStringArray;
        protected bool _isRootKey;

        /// <summary>
        /// With isRootKey true, KeyPath leaves out _keytype; the table uses this only for
        /// LanguageOverride, whose subkey is empty, so its path is the bare base key.
        /// </summary>
        public KeySetting(EnviromentSettingName name, string subkey, string field, bool isStringArray, bool isRootKey)
        {
            this._name = name;
            this._subkey = subkey;
            this._field = field;
            this._isStringArray = isStringArray;
            this._isRootKey = isRootKey;
        }

        // constructors
        // for getting keyname, field, and value for each key
        public KeySetting(EnviromentSettingName name, string subkey, string field, bool isStringArray)
        {
            this._name = name;
            this._subkey = subkey;
            this._field = field;
            this._isStringArray = isStringArray;
            this._isRootKey = false;
        }

        /// <summary>
        /// Example: _key "Base", _keytype "\Preferences", _subkey "\UserSettings\General" gives
        /// "Base\Preferences\UserSettings\General"; a root-key entry with an empty subkey gives
        /// just "Base".
        /// </summary>
        public string KeyPath
        {
            get
            {
                if (this._isRootKey)
                {
                    return this._key + this._subkey;
                }
                else
                {
                    return this._key + this._keytype + this._subkey;
                }
            }
        }

        /// <summary>
        /// Reads the registry afresh on every access, with no caching: string-array entries yield
        /// string[] from getRegistryValueSZM, the rest a string. Any exception, including the
        /// deliberate "Key not found", becomes null, so null means missing or unreadable.
        /// </summary>
        public virtual Object Value
        {
            get
            {
                try
                {
                    if (_isStringArray)
                    {
                        return Settings.getRegistryValueSZM(_root, this.KeyPath, _field);
                    }
                    else
                    {
                        return Settings.getRegistryValueSZ(_root, this.KeyPath, _field);
                    }
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Reads numbered values _field1 through _field20 under one subkey and merges them into a
    /// single string array; the isStringArray flag is ignored here.
    /// </summary>
    public class AryStrLocalRepositoriesSetting : KeySetting
    {
        public AryStrLocalRepositoriesSetting(EnviromentSettingName name, string subkey, string field, bool isStringArray)
          : base(name, subkey, field, isStringArray)
        {
        }

        public override Object Value
        {
            get
            {
                ArrayList myValue1 = new ArrayList();
                Hashtable myValue2 = new Hashtable();
                hashRepSet = new Hashtable();

                // Fixed upper bound of 20 slots; each slot is read on its own and failures are
                // swallowed, so gaps in the numbering are allowed.
                int countAryStrLocalRepositories = 20;
                string[] aryStrLocalRepositories;

                for (int i = 1; i <= countAryStrLocalRepositories; i++)
                {
                    try
                    {
                        // Builds the same path as the non-root KeyPath; the value name is the
                        // field plus the slot number, e.g. "RepositoryLocation3".
                        string dircName = Settings.getRegistryValueSZ(_root, this._key + this._keytype + this._subkey, this._field + i.ToString());
                        if (dircName != null)
                        {
                            // Stores the untrimmed value, blanks included, before any filtering,
                            // so hashRepSet shows every slot that returned something.
                            hashRepSet.Add(i, dircName);
                            dircName = dircName.Trim();
                            // Blank values are dropped. The lookup uses the upper-cased name while
                            // the stored key keeps its case. An exact repeat of a lower-case
                            // "d:\r" therefore misses the lookup, makes myValue2.Add throw, and is
                            // skipped by the catch before reaching myValue1, so exact repeats
                            // never appear twice.
                            if ((dircName.Length > 0) && !myValue2.ContainsKey(dircName.ToUpper()))
                            {
                                myValue2.Add(dircName, dircName);
                                myValue1.Add(dircName);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // myValue1 and myValue2 grow together, so the counts match; when nothing usable
                // was found the result is null rather than an empty array.
                if (myValue2.Count > 0)
                {
                    aryStrLocalRepositories = new string[myValue2.Count];
                    myValue1.CopyTo(aryStrLocalRepositories);
                    return aryStrLocalRepositories;

                }
                else
                {
                    return null;
                }

            }

        }
    }

    /// <summary>
    /// Base source of settings: a table of entries plus a read that overrides values already in the
    /// hashtable.
    /// </summary>
    public class RegistrySetting
    {
        /// <summary>
        /// Instance field initializer, so each RegistrySetting gets its own KeySetting objects,
        /// which the constructor then mutates. Entries are read and written in this order.
        /// </summary>
        protected KeySetting[] _settings = {
    new KeySetting(EnviromentSettingName.LocalRepositoryBlockSize, "\\UCSettings\\LocalRepository", "BlockSize" , false),
      new KeySetting(EnviromentSettingName.RecoveryFlag, "\\UCSettings\\General", "RecoveryFlag" , false),
      new KeySetting(EnviromentSettingName.ClientLevel, "\\UCSettings\\General", "ClientLevel" , false),
      new KeySetting(EnviromentSettingName.ContactQuest, "\\UCSettings\\General", "ContactQuest" , false),
      new KeySetting(EnviromentSettingName.Disable, "\\UCSettings\\General", "Disable" , false),
      new KeySetting(EnviromentSettingName.LanguageOverride, "", "LanguageOverride" , false, true),
      new KeySetting(EnviromentSettingName.Domains, "\\UCSettings\\Connection\\Domains", "Domain" , true),
      new KeySetting(EnviromentSettingName.SelectionServer, "\\UCSettings\\Connection", "SelectionServer" , false),
      new KeySetting(EnviromentSettingName.LoggerFileName, "\\UCSettings\\Log", "FileName" , false),
      new KeySetting(EnviromentSettingName.LoggerLevel, "\\UCSettings\\Log", "Level" , false),
      new KeySetting(EnviromentSettingName.HTTPSPackageBlockSize, "\\UCSettings\\HTTPSPackageSettings", "BlockSize" , false),
      new KeySetting(EnviromentSettingName.HTTPSPackageRetryLimit, "\\UCSettings\\HTTPSPackageSettings", "RetryLimit" , false),
      new KeySetting(EnviromentSettingName.HTTPSPackageRetryWaitTime, "\\UCSettings\\HTTPSPackageSettings", "RetryWaitTime", false),
      new KeySetting(EnviromentSettingName.HTTPSPackageServerName, "\\UCSettings\\HTTPSPackageSettings", "ServerName" , false),
      new KeySetting(EnviromentSettingName.HTTPSPackageDomains, "\\UCSettings\\HTTPSPackageSettings", "Domains" , true),
      new KeySetting(EnviromentSettingName.HTTPSHelloBlockSize, "\\UCSettings\\HTTPSHelloSettings", "BlockSize" , false),
      new KeySetting(EnviromentSettingName.HTTPSHelloRetryLimit, "\\UCSettings\\HTTPSHelloSettings", "RetryLimit" , false),
      new KeySetting(EnviromentSettingName.HTTPSHelloRetryWaitTime, "\\UCSettings\\HTTPSHelloSettings", "RetryWaitTime" , false),
      new KeySetting(EnviromentSettingName.HTTPSHelloServerName, "\\UCSettings\\HTTPSHelloSettings", "ServerName" , false),
      new KeySetting(EnviromentSettingName.HTTPSHelloDomains, "\\UCSettings\\HTTPSHelloSettings", "Domains" , true),
      new KeySetting(EnviromentSettingName.InvokeStyle, "\\UCSettings\\RunTime", "InvokeStyle" , false),
      new KeySetting(EnviromentSettingName.HelpFileName, "\\UCSettings\\RunTime", "HelpFileName" , false),
      new KeySetting(EnviromentSettingName.MTM, "\\UCSettings\\RunTime", "MTM" , false),
      new KeySetting(EnviromentSettingName.NLSOS, "\\UCSettings\\RunTime", "NLSOS" , false),
      new KeySetting(EnviromentSettingName.QOS, "\\UCSettings\\RunTime", "QOS" , false),
      new KeySetting(EnviromentSettingName.NLSOSLang, "\\UCSettings\\RunTime", "NLSOSLang" , false),
      new KeySetting(EnviromentSettingName.QOSLang, "\\UCSettings\\RunTime", "QOSLang" , false),
      new KeySetting(EnviromentSettingName.ActiveLanguage, "\\UCSettings\\RunTime", "ActiveLanguage" , false),
      new KeySetting(EnviromentSettingName.Valid_TimeSpan, "\\UCSettings\\DeferredPackages", "Valid_TimeSpan" , false),
      new KeySetting(EnviromentSettingName.IgnoreRMLicCRCSize, "\\UserSettings\\General", "IgnoreRMLicCRCSize" , false),
      new KeySetting(EnviromentSettingName.AskBeforeClosing, "\\UserSettings\\General", "AskBeforeClosing" , false),
      new KeySetting(EnviromentSettingName.KeepInstallerFile, "\\UserSettings\\General", "KeepInstallerFile" , false),
      new KeySetting(EnviromentSettingName.DisplayInformationScreen, "\\UserSettings\\General", "DisplayInformationScreen" , false),
      new KeySetting(EnviromentSettingName.DisplayLicenseNotice, "\\UserSettings\\General", "DisplayLicenseNotice" , false),
      new KeySetting(EnviromentSettingName.DisplayLicenseNoticeSU, "\\UserSettings\\General", "DisplayLicenseNoticeSU" , false),
      new KeySetting(EnviromentSettingName.UNCMaxAttempts, "\\UserSettings\\General", "UNCMaxAttempts" , false),
      new KeySetting(EnviromentSettingName.DebugEnable, "\\UserSettings\\General", "DebugEnable" , false),
      new KeySetting(EnviromentSettingName.LogEnable, "\\UserSettings\\General", "LogEnable" , false),
      new KeySetting(EnviromentSettingName.NotifyInterval, "\\UserSettings\\General", "NotifyInterval" , false),
      new AryStrLocalRepositoriesSetting(EnviromentSettingName.AryStrLocalRepositories, "\\UserSettings\\General", "RepositoryLocation" , false),
      new KeySetting(EnviromentSettingName.User, "\\UserSettings\\Connection", "User" , false),
      new KeySetting(EnviromentSettingName.Password, "\\UserSettings\\Connection", "Password" , false),

      new KeySetting(EnviromentSettingName.CSMaxAttempts, "\\UserSettings\\Connection", "CSMaxAttempts" , false),
      new KeySetting(EnviromentSettingName.SchedulerAbility, "\\UserSettings\\Scheduler","SchedulerAbility", false),
      new KeySetting(EnviromentSettingName.SchedulerLock, "\\UserSettings\\Scheduler","SchedulerLock", false),
      new KeySetting(EnviromentSettingName.SchedulerSearchMode, "\\UserSettings\\Scheduler","SearchMode", false),
      new KeySetting(EnviromentSettingName.SchedulerNotifyOptions, "\\UserSettings\\Scheduler","NotifyOptions", false),
      new KeySetting(EnviromentSettingName.SchedulerFrecuency, "\\UserSettings\\Scheduler","Frequency", false),
      new KeySetting(EnviromentSettingName.SchedulerRunOn, "\\UserSettings\\Scheduler","RunOn", false),
      new KeySetting(EnviromentSettingName.SchedulerRunAt, "\\UserSettings\\Scheduler","RunAt", false),
      new KeySetting(EnviromentSettingName.Extras, "\\UserSettings\\General","ExtrasTab", false),
      new KeySetting(EnviromentSettingName.IgnoreLocalLicense, "\\UserSettings\\General", "IgnoreLocalLicense", false),
      new KeySetting(EnviromentSettingName.ContentMode, "\\UserSettings\\General", "ContentMode", false),
      new KeySetting(EnviromentSettingName.DeclinedOffer, "\\UserSettings\\General", "DeclinedOffer", false),
      new KeySetting(EnviromentSettingName.MetricsEnabled, "\\UserSettings\\General", "MetricsEnabled", false)
    };

        /// <summary>
        /// Gives every entry the same hive, base key and key type; LocalRegistrySetting passes
        /// "\Preferences" as the key type.
        /// </summary>
        public RegistrySetting(String root, String key, String keytype)
        {
            for (int i = 0; i < _settings.Length; i++)
            {
                this._settings[i]._root = root;
                this._settings[i]._key = key;
                this._settings[i]._keytype = keytype;
            }
        }

        /// <summary>
        /// Merges only values this source actually has, overwriting earlier ones, so a source read
        /// later wins for the settings it defines; missing values are skipped without error.
        /// </summary>
        public virtual void ReadRegistry(Hashtable settings)
        {
            for (int i = 0; i < _settings.Length; i++)
            {
                // Each access of Value is a separate registry read; a found setting is read up to
                // three times in this method.
                if (_settings[i].Value != null)
                {
                    if (!(settings.ContainsKey(_settings[i]._name)))
                    {
                        settings.Add(_settings[i]._name, _settings[i].Value);
                    }
                    else
                    {
                        settings[_settings[i]._name] = _settings[i].Value;
                    }

                    //Update saveback flag in LocalRegistrySetting as well
                    KeySetting wKeySetting = LocalRegistrySetting.Instance.GetKeySetting(_settings[i]._name);
                    if (wKeySetting != null)
                    {
                        wKeySetting._saveback = false;
                    }
                }
            }
        }

        /// <summary>
        /// No-op in the base class; PolicyRegistrySetting inherits it, so nothing is written for
        /// that source.
        /// </summary>
        public virtual void WriteRegistry(Hashtable settings)
        {
        }
    }

    /// <summary>
    /// Machine-level preferences source, created once and reached through Instance.
    /// </summary>
    public class LocalRegistrySetting : RegistrySetting
    {
        private static LocalRegistrySetting instance = null;

        public static LocalRegistrySetting Instance
        {
            get
            {
                // Created on first access with the HKEY_LOCAL_MACHINE hive, the product's Software
                // base key and key type "\Preferences".
                if (instance == null)
                {
                    instance = new LocalRegistrySetting("HKEY_LOCAL_MACHINE", @"Software\Evritra\System Update", @"\Preferences");
                }
                return instance;
            }
        }
        private LocalRegistrySetting(String root, String key, String keytype) : base(root, key, keytype)
        {
        }

        /// <summary>
        /// Unlike the base read, every setting must be present: SchedulerRunOn and SchedulerRunAt
        /// fall back to an empty string, and any other missing value throws. Entries read before
        /// the failure stay in the hashtable.
        /// </summary>
        public override void ReadRegistry(Hashtable settings)
        {
            for (int i = 0; i < _settings.Length; i++)
            {
                // Marks every entry for write-back before reading; other sources clear the mark
                // later for the settings they supply.
                _settings[i]._saveback = true;
                if (_settings[i].Value != null)
                {
                    // The indexer returns null for an absent key, so absent names go through Add
                    // and present ones are overwritten.
                    if (settings[_settings[i]._name] == null)
                    {
                        settings.Add(_settings[i]._name, _settings[i].Value);
                    }
                    else
                    {
                        settings[_settings[i]._name] = _settings[i].Value;
                    }
                }
                else if (("SchedulerRunOn" == this._settings[i]._name.ToString()) ||
                        ("SchedulerRunAt" == this._settings[i]._name.ToString()))
                {
                    if (settings[_settings[i]._name] == null)
                    {
                        settings.Add(_settings[i]._name, "");
                    }
                    else
                    {
                        settings[_settings[i]._name] = "";
                    }
                }
                else
                {

                    // Stops at the first missing required setting; the remaining entries are
                    // neither read nor marked for saveback.
                    throw new Exception("Read registry " + this._settings[i]._name.ToString() + " failed!");
                }
            }
        }

        /// <summary>
        /// Builds .reg text grouped by section for the local settings the user may change and
        /// writes it to a file in the app data folder.
        /// </summary>
        public override void WriteRegistry(Hashtable settings)
        {
            Dictionary<string, List<string>> sections = new Dictionary<string, List<string>>();
            for (int i = 0; i < _settings.Length; i++)
            {
                // Skips entries supplied by another source (_saveback false), those with no value,
                // those outside "UserSettings" (the UCSettings and root-key entries) and the
                // repository list, whose hashtable value is a string array.
                if (_settings[i]._saveback && settings[_settings[i]._name] != null && _settings[i].KeyPath.Contains("UserSettings")
                     && _settings[i]._name != EnviromentSettingName.AryStrLocalRepositories)
                {
                    // Section header in .reg form, e.g.
                    // "[HKEY_LOCAL_MACHINE\Base\Preferences\UserSettings\General]".
                    string section = "[" + this._settings[i]._root + "\\" + this._settings[i].KeyPath + "]";
                    // On 64-bit Windows the header points at the Wow6432Node view; Replace is
                    // case-sensitive, so it only matches the base key spelled exactly as given.
                    if (System.Environment.Is64BitOperatingSystem)
                        section = section.Replace(@"Software\Evritra", @"SOFTWARE\Wow6432Node\Evritra");
                    // Groups value lines by section so each header is written once; both branches
                    // produce the same "Field"="value" line.
                    if (!sections.ContainsKey(section))
                    {
                        List<string> lines = new List<string>();
                        lines.Add("\"" + this._settings[i]._field + "\"=\"" + EscapeRegValue(settings[_settings[i]._name]) + "\"");
                        sections[section] = lines;
                    }
                    else
                    {
                        sections[section].Add("\"" + this._settings[i]._field + "\"=\"" + EscapeRegValue(settings[_settings[i]._name]) + "\"");
                    }
                }
            }

            //write to file
            if (sections.Count > 0)
            {
                // Passing false overwrites any earlier file; if the writer cannot be created, the
                // exception leaves this method.
                StreamWriter sw1 = new StreamWriter(Path.Combine(EnvironmentManager.GetAppDataFolder(), "tempregsaveback.reg"), false);
                try
                {
                    // The embedded "\n" plus WriteLine leaves a blank line after the header line.
                    sw1.WriteLine("Windows Registry Editor Version 5.00\n");
                    // A section header with no values, which on import only makes sure the
                    // UserSettings key exists.
                    if (System.Environment.Is64BitOperatingSystem)
                        sw1.WriteLine("[HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Evritra\\System Update\\Preferences\\UserSettings]\n");
                    else
                        sw1.WriteLine("[HKEY_LOCAL_MACHINE\\SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings]\n");
                    foreach (KeyValuePair<string, List<string>> keyValue in sections)
                    {
                        sw1.WriteLine(keyValue.Key);
                        foreach (string value in keyValue.Value)
                        {
                            sw1.WriteLine(value);
                        }
                        sw1.WriteLine();
                    }
                }
                catch (System.Exception) { }
                // Runs after write errors have been swallowed, so the file may be partial but the
                // handle is released.
                sw1.Close();
            }
        }

        /// <summary>
        /// Escapes backslashes before quotes so the backslashes added for quotes are not doubled:
        /// a"b\c becomes a\"b\\c. A null value returns null, which string concatenation turns into
        /// an empty string.
        /// </summary>
        private static string EscapeRegValue(object value)
        {
            string s = value?.ToString();
            return s?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Linear search by name over this instance's table; returns null when the name is absent.
        /// </summary>
        public KeySetting GetKeySetting(EnviromentSettingName keyname)
        {
            for (int i = 0; i < _settings.Length; i++)
            {
                if (_settings[i]._name == keyname)
                {
                    return _settings[i];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Policy source: inherits the lenient base read, which only overrides values it finds, and the
    /// no-op write.
    /// </summary>
    public class PolicyRegistrySetting : RegistrySetting
    {

        public PolicyRegistrySetting(String root, String key, String keytype) : base(root, key, keytype)
        {
        }
    }

    /// <summary>
    /// Four static lists indexed in parallel: a value name, a variable name, a level and a path
    /// suffix. SetKeyLevel only updates the level of entries already present.
    /// </summary>
    public class MatchingTable
    {

        private static ArrayList KeyName = new ArrayList();
        private static ArrayList VariableName = new ArrayList();
        private static ArrayList KeyLevel = new ArrayList();
        private static ArrayList KeyPath = new ArrayList();

        public MatchingTable()
        {
        }

        /// <summary>
        /// Records where a value was found as a level from 6 down to 1; among the prefixes checked,
        /// the first one matched wins. Example: root HKEY_CURRENT_USER with key
        /// "Software\Policies\&lt;vendor&gt;\System Update\Preferences" gives level 5.
        /// </summary>
        public static void SetKeyLevel(String root, String key, String field)
        {
            try
            {
                int i = 0;
                for (i = 0; i < KeyName.Count; i++)
                {
                    // Matches an entry whose name equals the field and whose stored path is a
                    // suffix of the key, both compared case-insensitively; only the first match is
                    // updated.
                    if (KeyName[i].ToString().Trim().ToLower() == field.Trim().ToLower() && key.Trim().ToLower().EndsWith(KeyPath[i].ToString().Trim().ToLower()))
                    {
                        // Both the built path and the prefixes are lower-cased, so the comparison
                        // ignores case. When the caller passed a key with Wow6432Node inserted,
                        // none of these prefixes match and the level stays unchanged.
                        string path = root.ToLower().Trim() + @"\" + key.ToLower().Trim();
                        if (path.StartsWith(@"HKEY_LOCAL_MACHINE\Software\Policies\Evritra\System Update".ToLower().Trim()))
                        {
                            KeyLevel[i] = 6;
                            return;
                        }
                        else if (path.StartsWith(@"HKEY_CURRENT_USER\Software\Policies\Evritra\System Update".ToLower().Trim()))
                        {
                            KeyLevel[i] = 5;
                            return;
                        }
                        else if (path.StartsWith(@"HKEY_LOCAL_MACHINE\Software\Policies\Evritra\System Update\User Defaults".ToLower().Trim()))
                        {
                            KeyLevel[i] = 4;
                            return;
                        }
                        else if (path.StartsWith(@"HKEY_LOCAL_MACHINE\Software\Evritra\System Update".ToLower().Trim()))
                        {
                            KeyLevel[i] = 3;
                            return;
                        }
                        else if (path.StartsWith(@"HKEY_CURRENT_USER\Software\Evritra\System Update".ToLower().Trim()))
                        {
                            KeyLevel[i] = 2;
                            return;
                        }
                        else if (path.StartsWith(@"HKEY_LOCAL_MACHINE\Software\Evritra\System Update\User Defaults".ToLower().Trim()))
                        {
                            KeyLevel[i] = 1;
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

    }

    /// <summary>
    /// Static registry readers used by KeySetting.Value; the instance only carries a path string
    /// set by its constructors.
    /// </summary>
    public class Settings
    {
        private static Tvsu.Util.Log.TvsuLogger logger = Tvsu.Util.Log.TvsuLogger.Instance;

        protected String path;


        public Settings()
        {
            path = "";
        }

        public Settings(String filepath)
        {
            path = filepath;
        }

        /// <summary>
        /// Maps an exact, case-sensitive hive name to its RegistryKey; any other string returns
        /// null.
        /// </summary>
        public static Microsoft.Win32.RegistryKey  getRegistryKey(string root) 
        {
            Microsoft.Win32.RegistryKey key = null;

            switch (root)
            {
                case "HKEY_CLASSES_ROOT":
                    key = Microsoft.Win32.Registry.ClassesRoot;
                    break;
                case "HKEY_CURRENT_USER":
                    key = Microsoft.Win32.Registry.CurrentUser;
                    break;
                case "HKEY_LOCAL_MACHINE":
                    key = Microsoft.Win32.Registry.LocalMachine;
                    break;
                case "HKEY_USERS":
                    key = Microsoft.Win32.Registry.Users;
                    break;
                case "HKEY_CURRENT_CONFIG":   
                    key = Microsoft.Win32.Registry.CurrentConfig;
                    break;
            }
            return key;
        
        }
        
        /// <summary>
        /// Lookup order: with RegSwitch on, try the key as given; if it is not found and the key
        /// has no Wow6432Node, insert "\Wow6432Node" before the first backslash and try again. With
        /// RegSwitch off, only that variant is tried. A found value is decoded with
        /// Encoding.Default, trailing NULs are removed, and its source is passed to MatchingTable.
        /// </summary>
        public static string getRegistryValueSZ(String root, String key, String field)
        {
            string value = null;

            // some keys on System32 will be redirected to the .\Wow6432Node in 64-bit system , so need to check this key again.
            bool isExist = false;
            // Holds the path actually opened, which may differ from key once the Wow6432Node
            // variant is used.
            string ke = key;

            try
            {
                Tvsu.Gur.Wow64.DisableRedirection();

                if (EnvironmentManager.RegSwitch)
                {
                    isExist = Wow64RegistryKey.OpenRegKey(root, ke, field);
                }
                if (!isExist && !key.ToLower().Contains("wow6432node"))
                {
                    int position = key.ToLower().IndexOf(@"\");    //\\software\\evritra\\system update ....
                    if (-1 != position)
                    {
                        ke = key.Insert(position, @"\Wow6432Node");//exmaple: do the replace : the keypath became :\\software\\wow6432node\\evritra\\system update ...
                        isExist = Wow64RegistryKey.OpenRegKey(root, ke, field);
                    }
                }
                if (isExist)
                {
                    byte[] re = Wow64RegistryKey.QueryRegValue(root, ke, field, RegType.STRING);
                    // Redirection is turned back on only in this branch, after the query.
                    Wow64.EnableRedirection();

                    if (re != null)
                    {
                        value = System.Text.Encoding.Default.GetString(re).TrimEnd('\0');
                        MatchingTable.SetKeyLevel(root, ke, field);
                    }
                    else
                        isExist = false;
                }
                // A missing value under the local Preferences path throws, which KeySetting.Value
                // turns into null and LocalRegistrySetting.ReadRegistry into a failure; other
                // missing values return null.
                if (!isExist && root == "HKEY_LOCAL_MACHINE")
                {
                    if (key.StartsWith(@"Software\Evritra\System Update\Preferences"))
                    {
                        throw new Exception("Key not found");
                    }

                }
            }
            catch (Exception e)
            {
                logger.Fine("getRegistryValueSZ exception occured: " + e.Message);
                // Logs at Fine level and rethrows, so callers still see the failure.
                throw e;
            }

            return value;

        }

        /// <summary>
        /// Static buffers shared across calls: getRegistryValueSZM returns val1, which is assigned
        /// only when a query returns data.
        /// </summary>
        private static string val = "";

        /// <summary>
        /// Paths under the app data folder, computed once when the class is first used.
        /// </summary>
        public static string RegFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session\\su.reg");
        private static string[] val1;
        private static string UserSettingsRegFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), "usersettings.reg");

        /// <summary>
        /// Multi-string reader using the same lookup order as getRegistryValueSZ; it throws
        /// whenever the value is not found, whatever the hive. Example: bytes "a\0b\0\0" decode to
        /// ["a","b"] once trailing NULs are trimmed and the rest is split on NUL.
        /// </summary>
        public static  string[] getRegistryValueSZM(String root, String key, String field)
        {
            bool isExist = false;
            string ke = key;

            try
            {
                Wow64.DisableRedirection();
                if (EnvironmentManager.RegSwitch)
                {
                    isExist = Wow64RegistryKey.OpenRegKey(root, ke, field);
                }
                if (!isExist && !key.ToLower().Contains("wow6432node"))
                {
                    int position = key.ToLower().IndexOf(@"\");
                    if (-1 != position)
                    {
                        ke = key.Insert(position, @"\Wow6432Node");
                        isExist = Wow64RegistryKey.OpenRegKey(root, ke, field);
                    }
                }

                if (isExist)
                {
                    byte[] re = Wow64RegistryKey.QueryRegValue(root, ke, field, RegType.STRINGARRAY);
                    if (re != null)
                    {
                        val = System.Text.Encoding.Default.GetString(re);
                        val1 = val.TrimEnd('\0').Split('\0');
                    }
                }

                if (!isExist)
                {
                    throw new Exception("Field doesn't exist");
                }

            }
            catch (Exception e)
            {
                logger.Fine("getRegistryValueSZM exception occured: " + e.Message);
                throw e;
            }

            return val1;

        }
        /// <summary>
        /// DWORD reader with the same lookup order; BitConverter reads the first four bytes, and a
        /// null or short result throws, which is rethrown as a generic exception. A missing value
        /// also throws.
        /// </summary>
        public static int getRegistryValueDWord(String root, String key, String field)
        {
            int value = 0;

            bool isExist = false;
            string ke = key;

            try
            {
                Wow64.DisableRedirection();

                if (EnvironmentManager.RegSwitch)
                {
                    isExist = Wow64RegistryKey.OpenRegKey(root, ke, field);
                }
                if (!isExist && !key.ToLower().Contains("wow6432node"))
                {
                    int position = key.ToLower().IndexOf(@"\");
                    if (-1 != position)
                    {
                        ke = key.Insert(position, @"\Wow6432Node");
                        isExist = Wow64RegistryKey.OpenRegKey(root, ke, field);
                    }
                }
                if (isExist)
                {
                    try
                    {
                        value = BitConverter.ToInt32(Wow64RegistryKey.QueryRegValue(root, ke, field, RegType.INT32), 0);
                    }
                    catch (Exception)
                    {
                        throw new Exception(" The convert is not exist");
                    }
                }
                if (!isExist)
                {
                    throw new Exception("Key doesn't exist");
                }

            }
            catch (Exception e)
            {
                logger.Fine("getRegistryValueDWord exception occured: " + e.Message);
                throw e;
            }

            return value;

        }
        /// <summary>
        /// Binary reader with the same lookup order; returns the raw bytes as queried, throws when
        /// the value is not found, and re-enables redirection only when it is.
        /// </summary>
        public static byte[] getRegistryValueBinary(String root, String key, String field)
        {
            byte[] value = null;

            bool isExist = false;
            string ke = key;

            try
            {
                Wow64.DisableRedirection();
                if (EnvironmentManager.RegSwitch)
                {
                    isExist = Wow64RegistryKey.OpenRegKey(root, ke, field);
                }
                if (!isExist && !key.ToLower().Contains("wow6432node"))
                {
                    int position = key.ToLower().IndexOf(@"\");
                    if (-1 != position)
                    {
                        ke = key.Insert(position, @"\Wow6432Node");
                        isExist = Wow64RegistryKey.OpenRegKey(root, ke, field);
                    }
                }

                if (isExist)
                {
                    value = Wow64RegistryKey.QueryRegValue(root, ke, field, RegType.BYTEARRAY);
                    Wow64.EnableRedirection();
                }

                if (!isExist)
                {
                    throw new Exception("Field doesn't exist");
                }

            }
            catch (Exception e)
            {
                logger.Fine("getRegistryValueBinary exception occured: " + e.Message);
                throw e;
            }

            return value;

        }
    }
}
