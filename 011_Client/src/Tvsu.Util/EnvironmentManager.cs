/*
 * Holds the process-wide configuration for the update client. It is a lazily created singleton
 * whose constructor loads application settings into a hashtable. Most string and integer
 * properties then read that table and fall back to a fixed default when a key is missing. Other
 * values are read from the registry on every access, such as the policy repository location and
 * the package-type filters. Offer and capability flags are computed once and cached in nullable
 * fields, partly from the externally set CurrentUapVersion. An optional properties file can
 * overwrite public properties by reflection, and static fields hold session state and working-file
 * paths under the add-in data folder.
 */
using Evritra.VantageService.Utilities.RegistryUtil;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Xml;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.FileDownloader;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.FileDownloader;
using Telrevex.Util;
using Telrevex.Util.Log;
using Environment = System.Environment;

namespace Tvsu.Environment
{
    /// <summary>
    /// This class react to all the environment consideration.
    /// Sample: Connection consideration, network management considerartion, Language consideration, Download path management, and so on
    /// </summary>
    public class EnvironmentManager : IEnvironmentManager
    {
        #region Constants
        /// <summary>
        /// Keys into _appSettings. Each settings-backed property looks up its own key, so a key
        /// must match what SUAppSettings.GetSettings puts in the table. If it doesn't, the property
        /// quietly returns its default instead of the configured value.
        /// </summary>
        private const string VALUE_VERSION = "Version";
        private const string VALUE_BUILD_DATE = "BuildDate";
        private const string VALUE_CLIENT_LEVEL = "ClientLevel";
        private const string VALUE_DISABLE = "Disable";
        private const string VALUE_DOMAIN = "Domain";
        private const string VALUE_SELECTION_SERVER = "SelectionServer";
        private const string VALUE_LOG_FILENAME = "LogFileName";
        private const string VALUE_LOG_LEVEL = "LogLevel";
        private const string VALUE_KEEP_INSTALLER_FILE = "KeepInstallerFile";
        private const string VALUE_IGNORE_CRC = "IgnoreRMLicCRCSize";
        private const string VALUE_DEBUG_ENABLE = "DebugEnable";
        private const string VALUE_LOG_ENABLE = "LogEnable";
        private const string VALUE_UNC_USERNAME = "UncUserName";
        private const string VALUE_UNC_PASSWORD = "UncPassword";
        private const string VALUE_SIMULATED_UAP_VERSION = "SimulatedUapVersion";

        // Content mode handling (Active or Passive)
        private const string VALUE_CONTENT_MODE = "ContentMode";

        // Local path to store the update
        private const string VALUE_REPO_LOCATION = "RepositoryLocation";

        // Blocksize of data downloaded from the repository
        private const string VALUE_BLOCK_SIZE = "HTTPSPackageBlockSize";

        // Retry limit count to attempt to retrieve subscription data
        private const string VALUE_RETRY_LIMIT = "HTTPSRetryLimit";

        // Wait time between attempts to retrieve subscription data
        private const string VALUE_RETRY_WAITTIME = "HTTPSRetryWaitTime";

        /// <summary>
        /// The package server name is rewritten from http to https on read. The connection-attempts
        /// key is shared by two properties, UNCMaxAttempts and CSMaxAttempts.
        /// </summary>
        private const string VALUE_PACKAGE_SERVER_NAME = "HTTPSPackageServerName";
        private const string VALUE_CONNECTION_MAX_ATTEMPTS = "ConnectionMaxAttempts";
        private const string VALUE_SUPPORTED_DOCKS_URL = "SupportedDocksURL";
        private const string VALUE_COMMERCIAL_SUPPORTED_DOCKS_URL = "CommercialSupportedDocksURL";
        private const string VALUE_APPLICATION_LIST_URL = "ApplicationListURL";
        
        /// <summary>
        /// The only public key constant. The default Hashtable comparer is case-sensitive, so the
        /// lower-case spelling must match the stored key exactly for PackageSignature to see it.
        /// </summary>
        public const string VALUE_PACKAGE_SIGNATURE = "packageSignature";
        /// <summary>
        /// This key and value name are used by PolicyRepositoryLocation when
        /// EnvironmentUtilities.IsVantageLEInstalled() is false. The commercial pair below is used
        /// when it is true.
        /// </summary>
        private const string strADPolicyRegistryKey = @"Software\Policies\Evritra\E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string strRepositoryLocationRegistryValueName = "F5D7BFC9-1AA2-43F2-8D63-2131C65C991D";
        /// <summary>
        /// Public because other code can read the same policy key. In this class it is the root for
        /// the repository value and for every package-type filter value read by GetPackageFilter
        /// and GetAutoPackageFilter.
        /// </summary>
        public const string strCommercialADPolicyRegistryKey = @"Software\Policies\Evritra\Commercial Vantage";
        private const string strCommercialRepositoryLocationRegistryValueName = "LocalRepository";

        /// <summary>
        /// Registry value names under the commercial policy key, each formed as
        /// filter.severity.type. The Checked methods use this unprefixed set when their isAuto
        /// argument is false.
        /// </summary>
        private const string strCommercialPackageTypeFilter = "SystemUpdateFilter";
        private const string strCommercialPackageTypeCriticalApplication = "SystemUpdateFilter.critical.application";
        private const string strCommercialPackageTypeCriticalBIOS = "SystemUpdateFilter.critical.BIOS";
        private const string strCommercialPackageTypeCriticalDriver = "SystemUpdateFilter.critical.driver";
        private const string strCommercialPackageTypeCriticalFirmware = "SystemUpdateFilter.critical.firmware";
        private const string strCommercialPackageTypeCriticalOthers = "SystemUpdateFilter.critical.others";
        private const string strCommercialPackageTypeOptionalApplication = "SystemUpdateFilter.optional.application";
        private const string strCommercialPackageTypeOptionalBIOS = "SystemUpdateFilter.optional.BIOS";

        private const string strCommercialPackageTypeOptionalDriver =
            "SystemUpdateFilter.optional.driver";

        private const string strCommercialPackageTypeOptionalFirmware =
            "SystemUpdateFilter.optional.firmware";

        private const string strCommercialPackageTypeOptionalOthers =
            "SystemUpdateFilter.optional.others";

        private const string strCommercialPackageTypeRecommendedApplication =
            "SystemUpdateFilter.recommended.application";

        private const string strCommercialPackageTypeRecommendedBIOS = "SystemUpdateFilter.recommended.BIOS";

        private const string strCommercialPackageTypeRecommendedDriver =
            "SystemUpdateFilter.recommended.driver";

        private const string strCommercialPackageTypeRecommendedFirmware =
            "SystemUpdateFilter.recommended.firmware";

        private const string strCommercialPackageTypeRecommendedOthers =
            "SystemUpdateFilter.recommended.others";

        /// <summary>
        /// The same severity and type grid prefixed with Auto. The Checked methods pick these names
        /// when isAuto is true, and AutoPackageTypeFilterValue reads the bare prefix as a tri-state
        /// value.
        /// </summary>
        private const string strCommercialAutoPackageTypeFilter = "AutoSystemUpdateFilter";
        private const string strCommercialAutoPackageTypeCriticalApplication = "AutoSystemUpdateFilter.critical.application";
        private const string strCommercialAutoPackageTypeCriticalBIOS = "AutoSystemUpdateFilter.critical.BIOS";
        private const string strCommercialAutoPackageTypeCriticalDriver = "AutoSystemUpdateFilter.critical.driver";
        private const string strCommercialAutoPackageTypeCriticalFirmware = "AutoSystemUpdateFilter.critical.firmware";
        private const string strCommercialAutoPackageTypeCriticalOthers = "AutoSystemUpdateFilter.critical.others";
        private const string strCommercialAutoPackageTypeOptionalApplication = "AutoSystemUpdateFilter.optional.application";
        private const string strCommercialAutoPackageTypeOptionalBIOS = "AutoSystemUpdateFilter.optional.BIOS";
        private const string strCommercialAutoPackageTypeOptionalDriver = "AutoSystemUpdateFilter.optional.driver";
        private const string strCommercialAutoPackageTypeOptionalFirmware = "AutoSystemUpdateFilter.optional.firmware";
        private const string strCommercialAutoPackageTypeOptionalOthers = "AutoSystemUpdateFilter.optional.others";

        private const string strCommercialAutoPackageTypeRecommendedApplication =
            "AutoSystemUpdateFilter.recommended.application";

        private const string strCommercialAutoPackageTypeRecommendedBIOS = "AutoSystemUpdateFilter.recommended.BIOS";

        private const string strCommercialAutoPackageTypeRecommendedDriver =
            "AutoSystemUpdateFilter.recommended.driver";

        private const string strCommercialAutoPackageTypeRecommendedFirmware =
            "AutoSystemUpdateFilter.recommended.firmware";

        private const string strCommercialAutoPackageTypeRecommendedOthers =
            "AutoSystemUpdateFilter.recommended.others";

        private const string UNCSERVER = "UNCServer";
        private const string TRUE = "TRUE";
        private const string FALSE = "FALSE";
        /// <summary>
        /// Upper-case tokens used for comparisons and defaults. Most readers upper-case the stored
        /// text before comparing, so "yes" and "Yes" match YES. IsMetricsEnabled does not, and
        /// compares exactly.
        /// </summary>
        private const string YES = "YES";
        private const string NO = "NO";
        private const string HTTP_MANUAL = "TVSUWeb/2";
        private const string HTTP_COMMAND_LINE = "TVSUWeb/2";
        private const string HTTP_ACTIVE_UPDATE = "TVSUWeb/2";
        private const string HTTP_SCHEDULER = "TVSUWeb/2";

        #endregion

        #region Instance, Fields and Variables
        /// <summary>
        /// Set once by the Instance getter and kept for the life of the process. Nothing in this
        /// class resets it.
        /// </summary>
        private static EnvironmentManager instance = null;
        private static TvsuLogger logger = TvsuLogger.Instance;
        /// <summary>
        /// Built during type initialization from Utilities.AddinDataFolder. The file is therefore
        /// looked for in the add-in data folder, not next to the executable.
        /// </summary>
        private static readonly string PROPERTIES_FILE = Path.Combine(Utilities.AddinDataFolder, "test.properties");
        /// <summary>
        /// The only delimiter, so each properties line must contain exactly one '='. A value
        /// holding another '=' splits into three parts and is treated as a format error.
        /// </summary>
        private static readonly char[] PROPERTIES_PAIR_DELIMITER = new char[] { '=' };
        private static bool bSaveSession = false;
        /// <summary>
        /// Tri-state cache for IsShortnameDisabled. Null means neither registry location has
        /// supplied a value yet, so the registry is read again on the next call.
        /// </summary>
        private static bool? bShortnameDisalbed = null;
        /// <summary>
        /// Cache filled by GetAppDataFolder. An empty string means the folder has not been resolved
        /// and created yet.
        /// </summary>
        private static string appDataFoler = string.Empty;
        private static string localappDataFoler = string.Empty;
        /// <summary>
        /// Cache for IsOfferEnabled. Null means not yet computed. The public BOfferEnabled setter
        /// can preset a value, which is then returned without reading the file, registry or
        /// download.
        /// </summary>
        private static bool? bOfferEnabled = null;
        /// <summary>
        /// UpdatesSignatureFailed restores the updates which signature verification failed.
        /// </summary>
        private static List<string> updatesSignatureFailed = new List<string>();
        /// <summary>
        /// Captured once in the constructor. Later changes to the process working directory are not
        /// reflected in CurrentDirectory.
        /// </summary>
        private static string strCurrentDirectory = string.Empty;
        private string path;
        /// <summary>
        /// The table behind most configuration properties, filled in the constructor by
        /// SUAppSettings. Values are read with ToString, except the domain and repository entries,
        /// which are cast to string[]. Those two entries must therefore hold arrays.
        /// </summary>
        private Hashtable _appSettings = new Hashtable();
        private Hashtable _settings = new Hashtable();
        private string[] level = new string[6];
        private string[] regroot = new string[6];
        private string[] type = new string[6];
        private enum RegLevel
        {
            ComputerPolicies = 1,
            UserPolicies,
            DefaultUserPolicies,
            ComputerPreferences,
            UserPreferences,
            DefaultUserPreferences
        }

        /// <summary>
        /// Set by other code to the host version string. The capability getters below replace
        /// commas with dots and parse it with System.Version. An empty value skips their version
        /// checks, so each getter keeps its default.
        /// </summary>
        public static string CurrentUapVersion { get; set; } = string.Empty;

        public static string IsPreloadSystem { get; set; } = string.Empty;

        /// <summary>
        /// InstallcommandFilePath 
        /// </summary>
        private static string installcommandFilePath = GetAppDataFolder() + "session\\installcommand.txt";
        /// <summary>
        /// commandflagFilePath 
        /// </summary>
        private static string commandFlagFilePath = GetAppDataFolder() + "session\\commandflag.txt";
        /// <summary>
        /// InstallRCFilePath 
        /// </summary>
        private static string installRCFilePath = GetAppDataFolder() + "session\\installrc.txt";
        /// <summary>
        /// rcflagFilePath 
        /// </summary>
        private static string rcFlagFilePath = GetAppDataFolder() + "session\\rcflag.txt";
        /// <summary>
        /// rundll32FailFilePath 
        /// </summary>
        private static string rundll32failFilePath = GetAppDataFolder() + "rundll32fail.txt";

        /// <summary>
        /// A bare file name resolved against InstallDirectory by MappingInterfacePath, so the file
        /// is expected beside the executing assembly.
        /// </summary>
        private static string mappingInterfaceFile = "MappingInterface.xml";
        private bool repositorySwitch = false;

        /// <summary>
        /// Property indicating if the UI is opened
        /// </summary>
        private static bool regSwitch = false;
        // Keep the status if the note will display on first key press
        // window activated
        private static bool isFirstTimeScheduler = false;

        /// <summary>
        /// indicates whether the package is launched by tvsu
        /// </summary>
        private static bool packageFromUser = false;

        /// <summary>
        ///  variable used to store the status whether license display is required while rollback
        /// </summary>
        private static bool bRollbackLicenseDisplay = false;

        /// <summary>
        /// variable to identify if it is a default update
        /// </summary>
        private static bool bDefaultUpdate = false;

        /// <summary>
        /// variable to identify if it is a OOBE update
        /// </summary>
        private static bool bOOBEUpdate = false;

        /// <summary>
        /// update list to hold updates other than the core ones for OOBE
        /// </summary>
        private static Update[] upList = null;

        /// <summary>
        /// offer package
        /// </summary>
        private static Update offerPackage = null;

        // Session variables
        private static string _currentDetectMethod = string.Empty;
        /// <summary>
        /// Kept as a string with its own default of 8192. It is independent of
        /// HTTPSPackageBlockSize, which defaults to 4096 and comes from the settings table.
        /// </summary>
        private string _localRepositoryBlockSize = "8192";
        private string qOSLang = "";
        private string qOS = "";
        private string mtm = "";
        private string dockMachineType = "";
        private string nlsOS = "";
        private string nlsOSLang = "";
        private string nlsOSNLang = "";
        #endregion        

        private string _helpFileName = "SystemUpdateHelp.chm";
        private string _valid_TimeSpan = "90";
        private string _activeLanguage = "EN";
        private string _user = "";
        private string _password = "";
        private String _uncUserName = "";
        private String _uncPassword = "";
        /// <summary>
        /// Fallback used by MetricsEnabled only when the settings table has no MetricsEnabled
        /// entry.
        /// </summary>
        private string _metricsEnabled = "NO";
        /// <summary>
        /// Static although it is exposed through the instance property IsLicenseShowed. The other
        /// static fields behind instance properties, such as _isInstallerExecuted and
        /// _installerName, work the same way, so the values live at type level.
        /// </summary>
        private static bool _isLicenseShowed = false;

        private static bool _isInstallerExecuted = false;
        private static string _installerName = string.Empty;
        private static string _installResultDesc = string.Empty;
        private DateTime _resumeDateTime = DateTime.MinValue;
        /// <summary>
        /// Empty means the sign-in state has not been queried. IsLIDLoggedIn fills it with "yes" or
        /// "no" on first read.
        /// </summary>
        private static string _isLIDLoggedIn = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        private EnvironmentManager()
        {
            // Every step that loads configuration sits in one try block. A failure at any point
            // leaves _appSettings with whatever was loaded so far, and the properties fall back to
            // their defaults for missing keys.
            try
            {
                // Recorded before any other work, so CurrentDirectory reports the directory the
                // process started in.
                strCurrentDirectory = System.Environment.CurrentDirectory;

                logger.Logger.Log(Level.CONFIG, "Starting Environment Manager...");
                // Directory permissions are set before settings are loaded and before the add-in
                // folder is used for logs and session files.
                Utilities.SetDirectoryPermission();

                // additional settings with default values
                _appSettings = new Hashtable();

                // GetSettings fills the table that was just created. Every settings-backed
                // property depends on this call having completed.
                SUAppSettings appSetting = new SUAppSettings();
                appSetting.GetSettings(_appSettings);                

                _settings = new Hashtable();
                // Marks the static RegSwitch flag as on whenever the singleton is built. Code that
                // reads RegSwitch sees true after the first access to Instance.
                RegSwitch = true;

                // Hands the shared logger to CrcGenerator so its messages go to the same log as
                // this class.
                CrcGenerator.Logger = logger.Logger;                

            }
            catch (Exception ex)
            {
                // Logs the exception message and a fixed message, then continues. Construction
                // never fails from here, and the singleton still gets created with partial or
                // empty settings.
                logger.Logger.Log(Level.SEVERE, ex.Message);
                logger.Logger.Log(Level.SEVERE, "Error loading properties from configuration file");
            }
            // Runs outside the try block, so the previous run's trace file is removed even when
            // loading settings failed. Each process therefore starts with no old trace in the logs
            // folder.
            if (File.Exists(Path.Combine(EnvironmentManager.GetAppDataFolder(), @"logs\ApplicabilityRulesTrace.txt")))
            {
                FileInfo fi = new FileInfo(Path.Combine(EnvironmentManager.GetAppDataFolder(), @"logs\ApplicabilityRulesTrace.txt"));
                fi.Delete();
                // Path.Combine with a single element returns that element unchanged, so the
                // message is just the concatenated folder and file text.
                logger.Info("File " + Path.Combine(new string[] { EnvironmentManager.GetAppDataFolder() + @"\logs\ApplicabilityRulesTrace.txt has been deleted." }));
            }
        }

        /// <summary>
        /// Instance Getter
        /// </summary>
        public static EnvironmentManager Instance
        {
            get
            {
                // Logged on every access, including the many internal calls through
                // EnvironmentManager.Instance.
                logger.Finest("Getting an Environment Manager instace.");
                // The instance is created lazily on first read and reused afterward. The
                // constructor's side effects, such as deleting the trace file, happen once per
                // process.
                if (instance == null)
                {
                    instance = new EnvironmentManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// If the properties file exists, key-value pairs will be loaded
        /// assuming the key matches the private variable name of EnvManager.
        /// Note: This method must be called before the first reference to Environment Manager
        /// </summary>
        /// <returns>true if the properties file was loaded, false otherwise</returns>
        public static bool CheckForPropertiesFile()
        {
            // A missing file is not an error. It simply returns false and changes nothing.
            if (!File.Exists(PROPERTIES_FILE))
            {
                // Properties file doesn't exist
                return false;
            }

            StreamReader objReader = null;
            try
            {
                // The true argument lets StreamReader detect a byte-order mark, so UTF-8 or UTF-16
                // files with a BOM are read correctly.
                objReader = new StreamReader(PROPERTIES_FILE, true);
                string strLine;
                // Reads until Peek reports end of stream. Each line is handled independently, in
                // file order.
                while (objReader.Peek() != -1)
                {
                    // Only the whole line is trimmed, not the key and value. "LoggerLevel = FINE"
                    // yields the key "LoggerLevel " with a trailing space, which matches no
                    // property.
                    strLine = objReader.ReadLine().Trim();

                    // Skip comment line or blank line
                    if (strLine.StartsWith("#") || strLine.Length <= 0)
                    {
                        continue;
                    }

                    // Only pairs of properties and values (separated by equal) 
                    // will be supported.
                    string[] values = strLine.Split(PROPERTIES_PAIR_DELIMITER);
                    // Stops at the first malformed line. For example, "SelectionServer=a=b" splits
                    // into three parts and returns false. Lines before it have already been
                    // applied and stay in effect.
                    if (values.Length != 2)
                    {
                        // Wrong format
                        return false;
                    }

                    try
                    {
                        // An unknown key, a read-only property or a type mismatch throws here. The
                        // error is logged and loading stops with false.
                        SetEnvironmentManagerProperty(values[0], values[1]);
                    }
                    catch (Exception e)
                    {
                        logger.Logger.Log(Level.SEVERE, e.Message.ToString());
                        // Invalid key or value
                        return false;
                    }
                }
                // True only when every non-comment line was applied.
                return true;
            }
            catch
            {
                // Any other failure, such as an I/O error while opening or reading, returns false
                // without logging.
                return false;
            }
            finally
            {
                // Closes the reader on every path, including the early returns inside the loop.
                if (objReader != null)
                {
                    objReader.Close();
                }
            }
        }

        /// <summary>
        /// Set the private variable of EnvironmentManager
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Value"></param>
        private static void SetEnvironmentManagerProperty(string Key, string Value)
        {
            string[] strArrValues = null;

            // Special hadling for updating Domains from properties file
            if (Key.EndsWith("Domains"))
            {
                // Keys ending in "Domains" get a space-separated array.
                // "HTTPSPackageDomains=.a.com .b.com" becomes two entries. Two spaces in a row
                // produce an empty entry, because Split keeps empty strings.
                strArrValues = Value.Split(' ');
            }

            // GetProperty finds only public properties, matched by exact case. An unknown name
            // returns null, so the SetValue below throws and CheckForPropertiesFile reports
            // failure.
            PropertyInfo prop = typeof(EnvironmentManager).GetProperty(Key);
            if(strArrValues!=null)
            {
                logger.Logger.Log(Level.CONFIG, "Property-> " + Key + " is going to be updated with the values->" + strArrValues);
                // Passing Instance creates the singleton if it does not exist yet, which runs the
                // constructor and loads settings first. Static properties ignore the target
                // object.
                prop.SetValue(Instance, strArrValues, null);
            }else
            {
                logger.Logger.Log(Level.CONFIG, "Property-> " + Key + " is going to be updated with the value->" + Value);
                // The plain string must fit the property's type. It works for string properties
                // such as LoggerLevel, but a bool or string[] property other than the Domains keys
                // makes SetValue throw.
                prop.SetValue(Instance, Value, null);
            }
        }

        /// <summary>
        /// Install Folder Getter
        /// </summary>
        public static string InstallDirectory
        {
            get
            {
                // The directory of the executing assembly with a trailing separator. File names
                // can then be appended directly or combined with Path.Combine.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + System.IO.Path.DirectorySeparatorChar;
            }
        }

        public static string UncServerProcess
        {
            get
            {
                // Returns the same literal as the UNCSERVER constant.
                return "UNCServer";
            }
        }

        public string Version
        {
            get
            {
                // Read-only. The value comes only from the settings table, and is empty when the
                // key is absent.
                if (_appSettings.ContainsKey(VALUE_VERSION))
                {
                    return _appSettings[VALUE_VERSION].ToString();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the flag checking whether to validate package signature or not
        /// </summary>
        public bool PackageSignature
        {
            get
            {
                // A missing key means signatures are validated. A stored value goes through
                // Convert.ToBoolean, which accepts "True" or "False" in any case.
                if (_appSettings.ContainsKey(VALUE_PACKAGE_SIGNATURE))
                {
                    return Convert.ToBoolean(_appSettings[VALUE_PACKAGE_SIGNATURE]);
                }
                return true;
            }

            // The setter discards its value. A PackageSignature line in the properties file is
            // accepted without error but has no effect.
            set
            {
                // do not allow to write the packageSignature flag somewhere
            }
        }

        public string BuildDate
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_BUILD_DATE))
                {
                    return _appSettings[VALUE_BUILD_DATE].ToString();
                }
                return string.Empty;
            }
        }

        public static bool PackageFromUser
        {
            get { return packageFromUser; }
            set { packageFromUser = value; }
        }

        public static bool BRollbackLicenseDisplay
        {
            get { return bRollbackLicenseDisplay; }
            set { bRollbackLicenseDisplay = value; }
        }

        public static bool BDefaultUpdate
        {
            get { return bDefaultUpdate; }
            set { bDefaultUpdate = value; }
        }

        public static bool IsFirstTimeScheduler
        {
            get { return isFirstTimeScheduler; }
            set { isFirstTimeScheduler = value; }
        }

        public static bool BOOBEUpdate
        {
            get { return bOOBEUpdate; }
            set { bOOBEUpdate = value; }
        }

        public static Update[] UpdatesToInstallForOOBE
        {
            get { return upList; }
            set { upList = value; }
        }

        public static Update OfferPackage
        {
            get { return offerPackage; }
            set { offerPackage = value; }
        }

        public static bool? BOfferEnabled
        {
            get { return bOfferEnabled; }
            set { bOfferEnabled = value; }
        }

        public static List<string> UpdatesSignatureFailed
        {
            get { return updatesSignatureFailed; }
            set { updatesSignatureFailed = value; }
        }

        public static string CurrentDirectory
        {
            get { return strCurrentDirectory; }
        }

        public string DefaultLanguage
        {
            get
            {
                // Both language properties return constants, so nothing in configuration can
                // change them.
                return "EN";
            }
        }

        public string LanguageOverride
        {
            get
            {
                return string.Empty;
            }
        }

        public string Vendor
        {
            // Fixed vendor string, which also decides the value Skin returns.
            get { return "THINK"; }
        }

        public string HTTPCustomHeader
        {
            get { return "TVSUWeb/2"; }
        }

        public static bool RegSwitch
        {
            get { return regSwitch; }
            set { regSwitch = value; }
        }

        public static Hashtable RegistryLevelTable
        {
            // Created lazily on first read, so callers always receive a usable table, never null.
            get { if (registryLevelTable == null) registryLevelTable = new Hashtable(); return registryLevelTable; }
        }
        private static Hashtable registryLevelTable;


        public static bool SaveSession
        {
            get { return bSaveSession; }
            set { bSaveSession = value; }
        }


        /// <summary>
        /// The index (based on the XML structure) of the current detect method being used.
        /// </summary>
        public string CurrentDetectMethod
        {
            get { return _currentDetectMethod; }
            set { _currentDetectMethod = value; }
        }

        #region methods

        /// <summary>
        /// Code Used for UT
        /// </summary> 
        public void closeEM()
        {
            logger.Logger.Log(Level.CONFIG, "Closing Environment Manager.");
        }

        public bool IsControlledByLDM()
        {
            // Not cached. Every call queries the registry, and this method is used by several
            // getters, including PolicyRepositoryLocation and the package filters.
            bool controlledByLdm = false;
            try
            {
                RegistryHelper registryHelper = new RegistryHelper();
                // Reads SUOnLDM under the plugin key through RegistryHelper. The result may be
                // null when the value is absent.
                object controlObject = registryHelper.QueryValue(@"HKLM\SOFTWARE\Evritra\UDC\Plugins\038831f0-10dc-4b50-86ac-b72aefce3f18",
                    "SUOnLDM", true);
                // A string "1" and an integer 1 both give "1" from ToString, so either storage
                // form counts as controlled. A missing value, 0 or any other text leaves false.
                if (controlObject?.ToString() == "1")
                {
                    controlledByLdm = true;
                }
            }
            catch (Exception e)
            {
                // A registry error is logged and treated as not controlled.
                logger.Logger.Log(Level.CONFIG, "exception when query the registry key indicating if su is controled by LDM.");
            }
            return controlledByLdm;
        }

        /// <summary>
        /// Gets the current addin's AppData Folder
        /// </summary>
        /// <returns> EvritraSystemUpdateAddIn addin data path</returns>
        public string GetAddinAppDataFolder()
        {
            // Instance wrapper around the static, cached GetAppDataFolder.
            return EnvironmentManager.GetAppDataFolder();
        }

        public string GetAppProgramDataFolder()
        {
            // The machine-wide application data folder from the platform. It is not cached and is
            // not the add-in folder.
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// Get The local app data folder 
        /// Path is ...\Lenovo\Vantage\AddinData\EvritraSystemUpdateAddin
        /// </summary>
        /// <returns>String path</returns>
        public static string GetAppDataFolder()
        {
            // After the first call, the cached path is returned without touching the file system.
            if (!string.Equals(appDataFoler, string.Empty))
            {
                return appDataFoler;
            }
            // The folder is created before the path is cached, so every file path built from the
            // result has an existing parent folder.
            Utilities.CreateSystemAddinDataFolder();
            // The trailing separator lets callers append names directly, as the session file paths
            // do with "session\\installcommand.txt".
            appDataFoler = Utilities.AddinDataFolder + System.IO.Path.DirectorySeparatorChar;
            return appDataFoler;
        }

        /// <summary>
        /// Checks for the NtfsDisable8dot3NameCreation registry key value
        /// 1 - Disabled (Return True)
        /// 0 - Enabled  (Return False)
        /// </summary>
        /// <returns>true or false</returns>
        public static bool? IsShortnameDisabled()
        {
            // Only a non-null result is cached. If neither key holds the value, each call reads
            // the registry again.
            if (bShortnameDisalbed != null)
            {
                return bShortnameDisalbed;
            }

            //Getting the NtfsDisable8dot3NameCreation registry key value (for 32 bit systems)
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Policies\\Control\\FileSystem", false);
            // First candidate, under the Policies branch. A value found here may be overridden by
            // the second key.
            if (regKey != null)
            {
                if (regKey.GetValue("NtfsDisable8dot3NameCreation") != null)
                {
                    // Only the text "1" means disabled. Any other stored value, for example 0 or
                    // 2, sets false.
                    if (regKey.GetValue("NtfsDisable8dot3NameCreation").ToString() == "1")
                    {
                        bShortnameDisalbed = true;
                    }
                    else
                    {
                        bShortnameDisalbed = false;
                    }
                }
                regKey.Close();
            }

            // Getting the NtfsDisable8dot3NameCreation registry key value (for 64 bit systems)
            regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\FileSystem", false);
            // Read after the Policies key, so when both keys hold the value, this one wins. For
            // example, Policies 1 and Control 0 give false.
            if (regKey != null)
            {
                if (regKey.GetValue("NtfsDisable8dot3NameCreation") != null)
                {
                    if (regKey.GetValue("NtfsDisable8dot3NameCreation").ToString() == "1")
                    {
                        bShortnameDisalbed = true;
                    }
                    else
                    {
                        bShortnameDisalbed = false;
                    }
                }
                regKey.Close();
            }
            // Null when neither key holds the value, so callers must handle three states.
            return bShortnameDisalbed;
        }

        public static bool IsOfferEnabled()
        {
            // Cached after the first full evaluation. Later calls skip the marker file, the
            // registry and the download.
            if (bOfferEnabled != null)
            {
                return (bool)bOfferEnabled;
            }
            else
            {
                // Defaults to enabled. Each check below can only turn it off, and any unexpected
                // failure leaves it on.
                bOfferEnabled = true;
            }
            // A missing marker file disables offers outright, and that result is cached.
            if (!File.Exists("C:\\WINDOWS\\CSUP.TXT"))
            {
                bOfferEnabled = false;
                return (bool)bOfferEnabled;
            }
            RegistryKey regKey = null;
            // On a 64-bit OS the Wow6432Node paths are opened explicitly. Otherwise the plain
            // paths are opened.
            if (System.Environment.Is64BitOperatingSystem) //take account of OS-bitness
            {
                regKey = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Wow6432Node\Policies\Evritra\System Update\UserSettings\General");

                // The first key that exists decides the result and returns, even when it lacks an
                // OfferEnabled value, which keeps the default true. Only a value reading "NO" in
                // any case disables offers.
                if (regKey != null)
                {
                    if (regKey.GetValue("OfferEnabled") != null && NO == regKey.GetValue("OfferEnabled").ToString().ToUpper())
                    {
                        bOfferEnabled = false;
                    }
                    regKey.Close();
                    return (bool)bOfferEnabled;
                }

                // Checked only when the policy key does not exist.
                regKey =
                    Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Wow6432Node\Evritra\System Update\Preferences\UserSettings\General");
                if (regKey != null)
                {
                    if (regKey.GetValue("OfferEnabled") != null && NO == regKey.GetValue("OfferEnabled").ToString().ToUpper())
                    {
                        bOfferEnabled = false;
                    }
                    regKey.Close();
                    return (bool)bOfferEnabled;
                }
            }
            else
            {
                // Same policy-then-preference order as the 64-bit branch, without the Wow6432Node
                // segment.
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Evritra\System Update\UserSettings\General");

                if (regKey != null)
                {
                    if (regKey.GetValue("OfferEnabled") != null && NO == regKey.GetValue("OfferEnabled").ToString().ToUpper())
                    {
                        bOfferEnabled = false;
                    }
                    regKey.Close();
                    return (bool)bOfferEnabled;
                }

                regKey =
                    Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General");
                if (regKey != null)
                {
                    if (regKey.GetValue("OfferEnabled") != null && NO == regKey.GetValue("OfferEnabled").ToString().ToUpper())
                    {
                        bOfferEnabled = false;
                    }
                    regKey.Close();
                    return (bool)bOfferEnabled;
                }
            }

            // download the subscription file
            // if not found by reg, try to download subscription file
            FileToDownloadBean fb = new FileToDownloadBean();
            // The subscription file is downloaded only when none of the registry keys exists.
            try
            {
                fb.ServerPath = "https://download.evritra.com/pccbbs/thinkvantage_en/metroapps/systemupdate/systemupdatesubscription.xml";
                fb.LocalPath = EnvironmentManager.GetAppDataFolder() + @"session\systemupdatesubscription.xml";
                // Removes any earlier copy, so a failed download cannot leave a stale file to be
                // parsed below.
                if (File.Exists(fb.LocalPath))
                {
                    File.Delete(fb.LocalPath);
                }
                GeneralDownloader gd = new GeneralDownloader();
                gd.Download(fb);
                if (File.Exists(fb.LocalPath))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // With no resolver, loading does not fetch external DTDs or entities
                    // referenced by the downloaded file.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(fb.LocalPath);
                    // Looks for the DisplayOffers setting anywhere under the subscription's
                    // setting list. A missing node keeps offers enabled.
                    XmlNode offerSetting = xmlDoc.DocumentElement.SelectSingleNode("//SystemUpdateSubscription//SettingList//Setting[@key='DisplayOffers']");
                    // Only "NO", after trimming and upper-casing, disables offers. "no " counts,
                    // but "false" does not.
                    if (offerSetting != null && NO == offerSetting.InnerText.Trim().ToUpper())
                    {
                        bOfferEnabled = false;
                    }
                }
            }
            catch (Exception)
            {
                // no exception is anticipated
            }
            // Download or parse failures fall through to here with the default true still set.
            return (bool)bOfferEnabled;
        }

        /// <summary>
        /// Indicates if metrics attribute is set to true
        /// </summary>
        /// <returns></returns>
        public static bool IsMetricsEnabled()
        {
            // An exact, case-sensitive comparison. A MetricsEnabled value of "yes" returns false.
            if (YES == EnvironmentManager.Instance.MetricsEnabled)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This method is used to check if the directory is network shared one.
        /// </summary>
        /// <param name="location">directory</param>
        /// <returns></returns>
        private bool IsNetworkShared(string location)
        {
            // Paths shorter than two characters cannot hold a UNC prefix or a drive letter and
            // colon.
            if (location.Length < 2)
            {
                return false;
            }

            // For "Z:\repo" the prefix is "Z:". For "\\server\share" it is two backslashes.
            string compare = location.Substring(0, 2);

            // Check for already mapped or un-mapped share.
            if (compare.Equals(@"\\"))
            {
                return true;
            }

            // Check for mapped share.
            try
            {
                string result = "";
                // Looks up HKEY_CURRENT_USER\Network\<drive letter> and its RemotePath. For
                // "Z:\repo" the key is Network\Z, and a non-empty RemotePath marks the drive as
                // mapped.
                result = Settings.getRegistryValueSZ("HKEY_CURRENT_USER", @"Network\" + compare[0], "RemotePath");
                if ((result != null) && (result.Length > 0))
                {
                    // Mapped share drive.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // A registry error treats the location as local.
                return false;
            }
        }

        public static void Main(string[] args)
        {
            // Creates the singleton, sets credentials through the encoding setter, and then calls
            // closeEM, which only writes a log entry.
            EnvironmentManager env = EnvironmentManager.Instance;
            env.Password = "<password>";
            env.User = "testuser";
            env.closeEM();
        }

        public bool RepositorySwitch
        {
            get { return repositorySwitch; }
            set { repositorySwitch = value; }
        }

        /// <summary>
        /// Key: Uptime In days;
        /// Value: Uptime in days;
        /// </summary>
        public string Uptime
        {
            get { return uptime; }
            set { uptime = value; }
        }

        string uptime = string.Empty;

        public string LocalRepositoryBlockSize
        {
            get { return _localRepositoryBlockSize; }
            set { _localRepositoryBlockSize = value; }
        }

        public string ClientLevel
        {
            get
            {
                // Like the other settings-backed properties, a missing key returns the default.
                // The setter changes the in-memory table for the rest of the process.
                if (_appSettings.ContainsKey(VALUE_CLIENT_LEVEL))
                {
                    return _appSettings[VALUE_CLIENT_LEVEL].ToString();
                }
                return string.Empty;
            }

            set
            {
                _appSettings[VALUE_CLIENT_LEVEL] = value;
            }
        }

        public string Disable
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_DISABLE))
                {
                    return _appSettings[VALUE_DISABLE].ToString();
                }
                // Defaults to NO when the key is absent.
                return NO;
            }

            set
            {
                _appSettings[VALUE_DISABLE] = value;
            }
        }

        public string[] Domains
        {
            get
            {
                // The stored entry must be a string[], such as the array built from a "Domains"
                // line in the properties file. A string entry would make this cast throw.
                if (_appSettings.ContainsKey(VALUE_DOMAIN))
                {
                    return (string[])_appSettings[VALUE_DOMAIN];
                }

                // A new array is returned on each call, so callers that modify it do not change
                // later results. The defaults match HTTPSPackageDomains, which reads the same key.
                const string defaultDomain1 = ".evritra.com";
                const string defaultDomain2 = ".ibm.com";

                return new string[] { defaultDomain1, defaultDomain2 };
            }

            set
            {
                _appSettings[VALUE_DOMAIN] = value;
            }
        }

        public string SelectionServer
        {
            get
            {
                // Only the stored value is upgraded to https. The default returned below is used
                // when the key is absent.
                if (_appSettings.ContainsKey(VALUE_SELECTION_SERVER))
                {
                    var server = _appSettings[VALUE_SELECTION_SERVER].ToString();
                    // Accept only https in reg key
                    if (server.ToLower().StartsWith("http") && !server.ToLower().StartsWith("https"))
                    {
                        server = "https"
                        + server.Substring(server.ToLower().IndexOf("http") + 4);
                    }
                    return server;
                }
                // Used when the key is absent.
                return "https://download.evritra.com/catalog/";
            }

            set
            {
                _appSettings[VALUE_SELECTION_SERVER] = value;
            }
        }

        public string LoggerFileName
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_LOG_FILENAME))
                {
                    return _appSettings[VALUE_LOG_FILENAME].ToString();
                }
                // Default log file name when the settings table has no entry.
                return "tvsu.log";
            }

            set
            {
                _appSettings[VALUE_LOG_FILENAME] = value;
            }
        }

        public string LoggerLevel
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_LOG_LEVEL))
                {
                    return _appSettings[VALUE_LOG_LEVEL].ToString();
                }
                // Default log level text when the key is absent.
                return "INFO";
            }

            set
            {
                _appSettings[VALUE_LOG_LEVEL] = value;
            }
        }
        /// <summary>
        /// Null until the first read. The computed flag is then reused for the life of the
        /// instance.
        /// </summary>
        private bool? _isDownloadFailStatusSupported = null;

        public bool IsDownloadFailedStatusSupported
        {
            get
            {
                // The cache is set to false before any check. If a later step throws, for example
                // Version.Parse on a malformed version, later reads return false instead of
                // evaluating again.
                if (_isDownloadFailStatusSupported == null)
                {
                    _isDownloadFailStatusSupported = false;
                    // This host check runs before the version comparison, so these installs get
                    // true even when CurrentUapVersion is empty or below the thresholds.
                    if (EnvironmentUtilities.IsBaiyingInstalled() || IsControlledByLDM())       // when Baiying or LDM install SU, SU support download failed status.
                    {
                        _isDownloadFailStatusSupported = true;
                    }
                    else if (!string.IsNullOrEmpty(CurrentUapVersion))
                    {
                        // "10,2305,1,0" becomes 10.2305.1.0. Without IsVantageLEInstalled it is
                        // compared with 10.2305.0.0 and gives true. With it, the threshold is
                        // 10.2306.0.0 and the result is false.
                        var uapVersion = System.Version.Parse(CurrentUapVersion.Replace(",", "."));
                        var supportVersionForV11 = System.Version.Parse("10.2305.0.0");
                        var supportVersionForV12 = System.Version.Parse("10.2306.0.0");
                        // for LEV11 release, SU support DownloadFailed status when UAP >= 10.2305.0.0
                        // for LEV12 release, SU support DownloadFailed status when UAP >= 10.2306.0.0
                        _isDownloadFailStatusSupported = EnvironmentUtilities.IsVantageLEInstalled() ?
                            uapVersion >= supportVersionForV12 : uapVersion >= supportVersionForV11;
                    }
                }
                // Stays false when no host check matches and CurrentUapVersion is empty.
                return (bool)_isDownloadFailStatusSupported;
            }
        }

        private bool? _isShowRealResultSupported = null;

        public bool IsShowRealResultSupported
        {
            get
            {
                if (_isShowRealResultSupported == null)
                {
                    // Three sources can enable the flag: the named app at a sufficient version,
                    // LDM control, or the host version. Without any of them it stays false.
                    _isShowRealResultSupported = false;
                    if (UpateTaskListDataBase.Instance.CurrentAppName == "联想百应")
                    {
                        var baiyingVersion = EnvironmentUtilities.BaiyingVersion();
                        // A non-empty version of at least 2.4.0 enables the flag. Version.Parse
                        // needs at least a major and minor part.
                        if (!string.IsNullOrEmpty(baiyingVersion) && (System.Version.Parse(baiyingVersion) >= System.Version.Parse("2.4.0")))
                        {
                            _isShowRealResultSupported = true;
                        }
                    }
                    // True from the app check or from IsControlledByLDM skips the version test.
                    if (_isShowRealResultSupported == true || IsControlledByLDM())       // when LDM install SU, SU support showing the real result.
                    {
                        _isShowRealResultSupported = true;
                    }
                    else if (!string.IsNullOrEmpty(CurrentUapVersion))
                    {
                        // With IsVantageLEInstalled, "10.2311.0.0" passes the 10.2310.0.0
                        // threshold and gives true. Without it, the same value is below
                        // 10.2312.0.0 and gives false.
                        var uapVersion = System.Version.Parse(CurrentUapVersion.Replace(",", "."));
                        var supportVersionForV11 = System.Version.Parse("10.2312.0.0");
                        var supportVersionForV12 = System.Version.Parse("10.2310.0.0");
                        // for LEV11 release, SU support showing the real result when UAP >= 10.2312.0.0
                        // for LEV12 release, SU support showing the real result when UAP >= 10.2310.0.0
                        _isShowRealResultSupported = EnvironmentUtilities.IsVantageLEInstalled() ?
                            uapVersion >= supportVersionForV12 : uapVersion >= supportVersionForV11;
                    }
                }
                return (bool)_isShowRealResultSupported;
            }
        }

        private bool? _isReadmeHtmlSupported = null;

        public bool IsReadmeHtmlSupported
        {
            get
            {
                if (_isReadmeHtmlSupported == null)
                {
                    // Unlike the other capability flags, this one defaults to true, so an empty
                    // CurrentUapVersion enables readme html.
                    _isReadmeHtmlSupported = true;
                    if (!string.IsNullOrEmpty(CurrentUapVersion))
                    {
                        // The threshold is chosen by IsVantageInstalled, not IsVantageLEInstalled.
                        // For example, "10.2400.0.0" passes with IsVantageInstalled (10.2312.0.0)
                        // and fails without it (10.2401.0.0).
                        var uapVersion = System.Version.Parse(CurrentUapVersion.Replace(",", "."));
                        var supportVersionForV11 = System.Version.Parse("10.2312.0.0");
                        var supportVersionForV12 = System.Version.Parse("10.2401.0.0");
                        // for LEV11 release, SU support readme html when UAP >= 10.2312.0.0
                        // for later release (LEV12 or newer), SU support readme html when UAP >= 10.2401.0.0
                        _isReadmeHtmlSupported = EnvironmentUtilities.IsVantageInstalled() ?
                            uapVersion >= supportVersionForV11 : uapVersion >= supportVersionForV12;
                    }
                }
                return (bool)_isReadmeHtmlSupported;
            }
        }

        private bool? _isAutoUdpateCancelSupported = null;
        public bool IsAutoUdpateCancelSupported
        {
            get
            {
                if (_isAutoUdpateCancelSupported == null)
                {
                    // Defaults to true. Only IsVantageInstalled together with a version below
                    // 10.2403.0.0 makes it false; for example, "10.2402.9.0" gives false.
                    _isAutoUdpateCancelSupported = true;
                    if (!string.IsNullOrEmpty(CurrentUapVersion))
                    {
                        var uapVersion = System.Version.Parse(CurrentUapVersion.Replace(",", "."));
                        var supportVersion = System.Version.Parse("10.2403.0.0");
                        
                        // Without IsVantageInstalled the result is true for any parsable version.
                        // A malformed version string still throws from Parse.
                        _isAutoUdpateCancelSupported = EnvironmentUtilities.IsVantageInstalled() ?
                            uapVersion >= supportVersion : true;
                        
                    }
                }
                return (bool)_isAutoUdpateCancelSupported;
            }
        }

        public int HTTPSPackageBlockSize
        {
            // Reads the block size in bytes. A missing or unparsable value yields 4096.
            get
            {
                // Size in Bytes, default value is 4KB
                return ConvertAppSettingsToInt(VALUE_BLOCK_SIZE, 4 * (1024));
            }
        }

        public int HTTPSPackageRetryLimit
        {
            get
            {
                // Defaults to 0 when the key is absent or is not an integer.
                return ConvertAppSettingsToInt(VALUE_RETRY_LIMIT);
            }
        }

        public int HTTPSPackageRetryWaitTime
        {
            get
            {
                // Defaults to 0 in the same way, so callers receive 0 whenever the setting is
                // missing.
                return ConvertAppSettingsToInt(VALUE_RETRY_WAITTIME);
            }
        }

        public string HTTPSPackageServerName
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_PACKAGE_SERVER_NAME))
                {
                    var server = _appSettings[VALUE_PACKAGE_SERVER_NAME].ToString();
                    // Accept only https in reg key
                    if (server.ToLower().StartsWith("http") && !server.ToLower().StartsWith("https"))
                    {
                        server = "https"
                        + server.Substring(server.ToLower().IndexOf("http") + 4);
                    }
                    return server;
                }
                // Default server base used when no setting exists.
                return "https://download.evritra.com/ibmdl/pub/";
            }
            set
            {
                _appSettings[VALUE_PACKAGE_SERVER_NAME] = value;
            }
        }

        public string[] HTTPSPackageDomains
        {
            get
            {
                // Shares the Domain key with Domains, so writing either property changes both.
                if (_appSettings.ContainsKey(VALUE_DOMAIN))
                {
                    return (string[])_appSettings[VALUE_DOMAIN];
                }

                return new string[] { ".evritra.com", ".ibm.com" };
            }

            set
            {
                _appSettings[VALUE_DOMAIN] = value;
            }
        }

        private int ConvertAppSettingsToInt(string stringKey, int defaultValue = 0)
        {
            // Starts from the default so a missing key returns it directly.
            int convertedValue = defaultValue;
            if (_appSettings.ContainsKey(stringKey))
            {
                // TryParse sets the out value to 0 on failure, so the default must be assigned
                // again. "abc" for the block size returns 4096, not 0. Negative numbers such as
                // "-1" parse and are returned unchanged.
                if (!int.TryParse(_appSettings[stringKey].ToString(), out convertedValue))
                {
                    // Safety measure for any case of mis-configuration
                    convertedValue = defaultValue;
                }
            }
            return convertedValue;
        }

        public string Skin
        {
            get
            {
                // Vendor returns a constant, so this always yields "THINK". The EVRITRA branch
                // applies only if Vendor changes.
                string vendorStr = Vendor;
                if (vendorStr == "THINK" || vendorStr == "EVRITRA")
                {
                    return vendorStr;
                }
                else
                {
                    return "THINK";
                }
            }
        }

        public string MTM
        {
            get
            {
                return mtm;
            }

            set
            {
                mtm = value;
            }
        }

        public string DockMachineType
        {
            get
            {
                return dockMachineType;
            }

            set
            {
                dockMachineType = value;
            }
        }

        
        public string NLSOS
        {
            get
            {
                return nlsOS;
            }
            set
            {
                nlsOS = value;
            }
        }

        
        public string NLSOSNLang
        {
            get
            {
                return nlsOSNLang;
            }
            set
            {
                nlsOSNLang = value;
            }
        }

     
        public string QOS
        {
            get
            {
                return qOS;
            }
            set
            {
                qOS = value;
            }
        }

     
        public string NLSOSLang
        {
            get
            {
                return nlsOSLang;
            }
            set
            {
                nlsOSLang = value;
            }
        }

        
        public string QOSLang
        {
            get
            {
                return qOSLang;
            }
            set
            {
                qOSLang = value;
            }
        }

        public string HelpFileName
        {
            get
            {
                return _helpFileName;
            }
            set
            {
                _helpFileName = value;
            }
        }

        public string Valid_TimeSpan
        {
            get
            {
                return _valid_TimeSpan;
            }
            set
            {
                _valid_TimeSpan = value;
            }
        }

        public string ActiveLanguage
        {
            get
            {
                return _activeLanguage;
            }
            set
            {
                _activeLanguage = value;
            }
        }

        public string KeepInstallerFile
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_KEEP_INSTALLER_FILE))
                {
                    return _appSettings[VALUE_KEEP_INSTALLER_FILE].ToString();
                }
                return string.Empty;
            }

            set
            {
                _appSettings[VALUE_KEEP_INSTALLER_FILE] = value;
            }
        }

        public string[] AryStrLocalRepositories
        {
            get
            {
                // A repository location from policy replaces the configured list and is returned
                // as a single-element array. Under LDM control the policy lookup returns null, so
                // configuration is used.
                string policyRepositoryLocation = PolicyRepositoryLocation;
                if (policyRepositoryLocation != null)
                {
                    return new string[] { policyRepositoryLocation };
                }
                if (_appSettings.ContainsKey(VALUE_REPO_LOCATION))
                {
                    // The entry must be a string[]. When the key is absent, the default single
                    // entry below is used.
                    return (string[])_appSettings[VALUE_REPO_LOCATION];
                }

                const string lrReponame = "SUPPORTCENTER";

                return new string[] { lrReponame };
            }

            set
            {
                _appSettings[VALUE_REPO_LOCATION] = value;
            }
        }

        public string NetworkShareFolder
        {
            get
            {
                // Each read re-evaluates the repository list, including the policy registry read
                // and the LDM query. It returns the first entry that is a UNC path or a mapped
                // drive.
                foreach (string repo in AryStrLocalRepositories)
                {
                    if (IsNetworkShared(repo))
                    {
                        return repo;
                    }
                }
                // Null when no repository is on a network share.
                return null;
            }
            // Assignments are ignored because the value is always derived from the repository
            // list.
            set
            {
                // no-op
            }
        }

        public bool IgnoreRMLicCRCSize
        {
            get
            {
                // True only when the key exists and its text reads YES in any case. A missing key
                // or any other text gives false.
                return _appSettings.ContainsKey(VALUE_IGNORE_CRC) && _appSettings[VALUE_IGNORE_CRC].ToString().ToUpper().Equals(YES);
            }
            set
            {
                // Stores the YES or NO token, so the getter's comparison round-trips.
                _appSettings[VALUE_IGNORE_CRC] = value ? YES : NO;
            }
        }

        public string UNCMaxAttempts
        {
            get
            {
                // The same key and default as CSMaxAttempts, so the two properties always agree.
                if (_appSettings.ContainsKey(VALUE_CONNECTION_MAX_ATTEMPTS))
                {
                    return _appSettings[VALUE_CONNECTION_MAX_ATTEMPTS].ToString();
                }
                return "2";
            }
            set
            {
                _appSettings[VALUE_CONNECTION_MAX_ATTEMPTS] = value;
            }
        }

        public string SupportedDocksURL
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_SUPPORTED_DOCKS_URL))
                {
                    // An empty string when the key is absent.
                    return _appSettings[VALUE_SUPPORTED_DOCKS_URL].ToString();
                }
                return "";
            }
            set
            {
                _appSettings[VALUE_SUPPORTED_DOCKS_URL] = value;
            }
        }

        // Adding a new link and var to be used by commercial build
        public string CommercialSupportedDocksURL
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_COMMERCIAL_SUPPORTED_DOCKS_URL))
                {
                    return _appSettings[VALUE_COMMERCIAL_SUPPORTED_DOCKS_URL].ToString();
                }
                return "";
            }
            set
            {
                _appSettings[VALUE_COMMERCIAL_SUPPORTED_DOCKS_URL] = value;
            }
        }

        // The app components' catalog (ApplicationList.xml), where it is not the default's
        public string ApplicationListURL
        {
            get
            {
                // Returns null rather than an empty string when no URL is configured. Callers can
                // tell "not set" apart from a configured empty value.
                return _appSettings.ContainsKey(VALUE_APPLICATION_LIST_URL) ? _appSettings[VALUE_APPLICATION_LIST_URL].ToString() : null;
            }
        }

        public string DebugEnable
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_DEBUG_ENABLE))
                {
                    return _appSettings[VALUE_DEBUG_ENABLE].ToString();
                }
                // Both flags default to NO.
                return NO;
            }
            set
            {
                _appSettings[VALUE_DEBUG_ENABLE] = value;
            }
        }

        public string LogEnable
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_LOG_ENABLE))
                {
                    return _appSettings[VALUE_LOG_ENABLE].ToString();
                }
                return NO;
            }
            set
            {
                _appSettings[VALUE_LOG_ENABLE] = value;
            }
        }

        private bool _isSystemSuspend = false;
        private bool _isSuspendWhenInstall = false;
        private bool _isSystemResume = false;

        // Value used to pass the information if the commandline is /telrevex or scheduler or /cm                    
        private const string TELREVEX_MODE = "/telrevex";
        private const string SCHEDULER_MODE = "scheduler";
        private const string COMMAND_LINE_MODE = "/cm";


        public bool IsSystemSuspend
        {
            get { return _isSystemSuspend; }
            set { _isSystemSuspend = value; }
        }

        public bool IsSuspendWhenInstall
        {
            set { _isSuspendWhenInstall = value; }
            get { return _isSuspendWhenInstall; }
        }

        public bool IsSystemResume
        {
            get { return _isSystemResume; }
            set { _isSystemResume = value; }
        }

        public DateTime ResumeDateTime
        {
            get { return _resumeDateTime; }
            set { _resumeDateTime = value; }
        }

        public string MetricsEnabled
        {
            // The settings entry takes precedence. Once the table holds MetricsEnabled, the setter
            // writes only the fallback field and has no visible effect.
            get { return _appSettings.ContainsKey("MetricsEnabled") ? _appSettings["MetricsEnabled"].ToString() : _metricsEnabled; }
            set { _metricsEnabled = value; }
        }

        public string PolicyRepositoryLocation
        {
            get
            {
                // check if ProductRelease is LDM or not
                if (IsControlledByLDM())
                {
                    // Under LDM control no policy location is reported, so configured repositories
                    // are used instead.
                    return null;
                }

                string repositoryLocationValue = null;
                try
                {
                    var regKey = strADPolicyRegistryKey;
                    var repositoryLocationName = strRepositoryLocationRegistryValueName;
                    // EnvironmentUtilities.IsVantageLEInstalled switches both the key path and the
                    // value name to the commercial pair.
                    if (EnvironmentUtilities.IsVantageLEInstalled())
                    {
                        regKey = strCommercialADPolicyRegistryKey;
                        repositoryLocationName = strCommercialRepositoryLocationRegistryValueName;
                    }
                    
                    // The key is opened read-only in the process's default registry view. A
                    // missing key leaves the result null.
                    var localKey = Registry.LocalMachine.OpenSubKey(regKey, false);
                    if (localKey != null)
                    {
                        var value = localKey.GetValue(repositoryLocationName);
                        if (value != null)
                        {
                            // Any stored type is turned into text. An empty string value counts as
                            // a location and replaces the configured repositories.
                            repositoryLocationValue = value.ToString();
                        }
                        localKey.Close();
                    }
                }
                catch (Exception e)
                {
                    // Registry errors are logged and give null, the same as no policy.
                    logger.Info("UpdateRepositoryLocationPolicy Exception：" + e.Message);
                }

            // Logged on every read, including when the result is null.
            logger.Info("Start UpdatePolicy - RepositoryLocation: " + repositoryLocationValue);
            return repositoryLocationValue;
            }
        }

        public bool PackageTypeFilterEnabled
        {
            // Reads the top-level manual filter switch through the two-state reader, so absence
            // and errors both give false.
            get => GetPackageFilter(strCommercialPackageTypeFilter);
        }
        
        private bool GetPackageFilter(string valueKey)
        {
            //check if ProductRelease is LDM or not
            if (IsControlledByLDM())
            {
                // Under LDM control every package filter reads as unchecked.
                return false;
            }

            bool packageFilterResult = false;
            try
            {
                using (var localKey =
                    Registry.LocalMachine.OpenSubKey(strCommercialADPolicyRegistryKey,
                        false))
                {
                    if (localKey != null)
                    {
                        // Only a stored value whose text is exactly "1" gives true. DWORD 1
                        // becomes "1" and passes; "true" or 0 give false; a missing value gives
                        // null, which fails the comparison.
                        packageFilterResult =
                            localKey.GetValue(valueKey)?.ToString().Equals("1") == true;

                        // Reads the value a second time to log it next to the computed result.
                        logger.Info("EnvironmentManager GetPackageFilter " + valueKey + " \n" +
                            $" GetValue： {localKey.GetValue(valueKey)} \n" +
                            $"packageFilterResult: {packageFilterResult}");
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are reported as an exception metric instead of logged, and the result
                // stays false.
                SendAdPolicyPackageTypeExceptionMetric($"EnvironmentManager UpdatePackageTypePolicy retrieve package {valueKey}type filter Exception：" + e.Message);
            }

            return packageFilterResult;
        }

        public bool? AutoPackageTypeFilterValue
        {
            get => GetAutoPackageFilter(strCommercialAutoPackageTypeFilter);
        }

        private bool? GetAutoPackageFilter(string valueKey)
        {
            //check if ProductRelease is LDM or not
            if (IsControlledByLDM())
            {
                // Under LDM control this returns false, not null, so callers cannot tell it apart
                // from a policy explicitly set to something other than "1".
                return false;
            }

            // Null is returned when the key or value is absent or the read fails, which lets
            // callers tell "no policy" apart from "off".
            bool? autoPackageFilterResult = null;
            try
            {
                using (var localKey =
                    Registry.LocalMachine.OpenSubKey(strCommercialADPolicyRegistryKey,
                        false))
                {
                    if (localKey != null)
                    {
                        var regValue = localKey.GetValue(valueKey);
                        if (regValue != null)
                        {
                            // Any present value becomes true for "1" and false otherwise. For
                            // example, 0 gives false rather than null.
                            autoPackageFilterResult =
                            (regValue.ToString().Equals("1"));
                        }

                        logger.Info("EnvironmentManager GetAutoPackageFilter " + valueKey + " \n" +
                            $" GetValue： {localKey.GetValue(valueKey)} \n" +
                            $"packageFilterResult: {autoPackageFilterResult}");
                    }
                }
            }
            catch (Exception e)
            {
                SendAdPolicyPackageTypeExceptionMetric($"EnvironmentManager UpdateAutoPackageTypePolicy retrieve package {valueKey}type filter Exception：" + e.Message);
            }

            return autoPackageFilterResult;
        }

        private void SendAdPolicyPackageTypeExceptionMetric(string reason)
        {
            // Sends one exception metric tagged RetrievePackageType with the given reason text.
            NewMetricCollection.Exception(new Tvsu.Util.MetricEventFactory.ExceptionEventTaskParams()
                                {
                                    ExceptionInfo = reason,
                                    ExceptionType = "RetrievePackageType"
                                }, "");
        }

        public bool CriticalApplicationChecked(bool isAuto)
        {
            // Each Checked method maps isAuto to one value name and uses the two-state reader. For
            // example, CriticalBIOSChecked(true) reads AutoSystemUpdateFilter.critical.BIOS under
            // the commercial policy key, and false there or under LDM control means unchecked.
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeCriticalApplication : strCommercialPackageTypeCriticalApplication);
        }

        public bool CriticalBIOSChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeCriticalBIOS : strCommercialPackageTypeCriticalBIOS);
        }

        public bool CriticalDriverChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeCriticalDriver : strCommercialPackageTypeCriticalDriver);
        }

        public bool CriticalFirmwareChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeCriticalFirmware : strCommercialPackageTypeCriticalFirmware);
        }

        public bool CriticalOthersChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeCriticalOthers : strCommercialPackageTypeCriticalOthers);
        }

        public bool OptionalApplicationChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeOptionalApplication : strCommercialPackageTypeOptionalApplication);
        }

        public bool OptionalBIOSChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeOptionalBIOS : strCommercialPackageTypeOptionalBIOS);
        }

        public bool OptionalDriverChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeOptionalDriver : strCommercialPackageTypeOptionalDriver);
        }

        public bool OptionalFirmwareChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeOptionalFirmware : strCommercialPackageTypeOptionalFirmware);
        }
        
        public bool OptionalOthersChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeOptionalOthers : strCommercialPackageTypeOptionalOthers);
        }

        public bool RecommendedApplicationChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeRecommendedApplication : strCommercialPackageTypeRecommendedApplication);
        }

        public bool RecommendedBIOSChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeRecommendedBIOS : strCommercialPackageTypeRecommendedBIOS);
        }

        public bool RecommendedDriverChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeRecommendedDriver : strCommercialPackageTypeRecommendedDriver);

        }

        public bool RecommendedFirmwareChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeRecommendedFirmware : strCommercialPackageTypeRecommendedFirmware);

        }

        public bool RecommendedOthersChecked(bool isAuto)
        {
            return GetPackageFilter(isAuto ? strCommercialAutoPackageTypeRecommendedOthers : strCommercialPackageTypeRecommendedOthers);
        }
        
        public string UncUserName
        {
            get
            {
                // Configured UNC credentials come from the settings table, unlike User and
                // Password, which live in fields.
                if (_appSettings.ContainsKey(VALUE_UNC_USERNAME))
                {
                    return _appSettings[VALUE_UNC_USERNAME].ToString();
                }
                return "";
            }
            set { _appSettings[VALUE_UNC_USERNAME] = value; }
        }

        public string UncPassword
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_UNC_PASSWORD))
                {
                    return _appSettings[VALUE_UNC_PASSWORD].ToString();
                }
                return "";
            }
            set { _appSettings[VALUE_UNC_PASSWORD] = value; }
        }

        public string SimulatedUapVersion
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_SIMULATED_UAP_VERSION))
                {
                    // Held only in the settings table, with an empty default. Nothing in this
                    // class copies it into CurrentUapVersion.
                    return _appSettings[VALUE_SIMULATED_UAP_VERSION].ToString();
                }
                return "";
            }
            set
            {
                _appSettings[VALUE_SIMULATED_UAP_VERSION] = value;
            }
        }

        public string User
        {
            set { _user = value; }
            get { return _user; }
        }
        /// <summary>
        /// base64 to plain text.
        /// </summary>
        /// <param name="pw">pw</param>
        /// <returns>pw</returns>
        private String getPassWord(String pw)
        {
            // Reverses setPassWord: base64 to bytes, then one char per byte.
            String retStr;
            try
            {
                // base64 to binary and then binary to unicode

                byte[] bytes = Convert.FromBase64String(pw);

                // Each byte becomes the char with the same code, 0 to 255. For example, bytes 97
                // and 98 give "ab".
                char[] outChars = new char[bytes.Length];
                for (int i = 0; i < bytes.Length; i++)
                {
                    outChars[i] = (char)bytes[i];
                }
                retStr = new String(outChars);
            }
            catch (Exception e)
            {
                // Bad base64 is logged as severe and yields an empty string instead of throwing.
                logger.Severe("Password has been corrupted at registry!!!\n" + e.Message);
                retStr = "";
            }
            return retStr;//pw
        }

        /// <summary>
        /// plain text to base64
        /// </summary>
        /// <param name="pw">pw</param>
        /// <returns>new password</returns>
        private String setPassWord(String pw)
        {
            // Encodes each char as one byte and then converts to base64. For example, "ab" gives
            // bytes 97 and 98 and returns "YWI=".
            String newpw = pw;
            char[] chars = newpw.ToCharArray();

            // unicode to binary.
            // characters outside the single-byte range raise an overflow exception.
            byte[] bytes = new byte[chars.Length];
            for (int i = 0; i < newpw.Length; i++)
            {
                bytes[i] = Convert.ToByte(chars[i]);
            }

            // return base64 binary encoded string
            return Convert.ToBase64String(bytes);
        }

        public string Password
        {
            set
            {
                // The field always holds the base64 form. Assigning a string with a char above 255
                // throws out of this setter and leaves the old value.
                _password = setPassWord(value);
            }
            get
            {
                // Decodes on every read. The initial empty field decodes to an empty array, so an
                // unset password reads as "".
                return getPassWord(_password); ;
            }
        }

        /// <summary>
        /// Property to get CSMaxAttempts
        /// </summary>
        public string CSMaxAttempts
        {
            get
            {
                // Shares the connection-attempts key with UNCMaxAttempts, so setting either
                // changes both.
                if (_appSettings.ContainsKey(VALUE_CONNECTION_MAX_ATTEMPTS))
                {
                    return _appSettings[VALUE_CONNECTION_MAX_ATTEMPTS].ToString();
                }
                return "2";
            }
            set
            {
                _appSettings[VALUE_CONNECTION_MAX_ATTEMPTS] = value;
            }
        }

        /// <summary>
        /// Property to get ContentMode
        /// </summary>
        public string ContentMode
        {
            get
            {
                if (_appSettings.ContainsKey(VALUE_CONTENT_MODE))
                {
                    return _appSettings[VALUE_CONTENT_MODE].ToString();
                }
                // Defaults to "Active" when the key is absent.
                return "Active";
            }
            set
            {
                _appSettings[VALUE_CONTENT_MODE] = value;
            }
        }

        /// <summary>
        /// Property to know if the installer has been executed or not
        /// </summary>
        public bool IsInstallerExecuted
        {
            get
            {
                // Backed by a static field, so the value is shared at type level rather than
                // stored per object.
                return _isInstallerExecuted;
            }
            set
            {
                _isInstallerExecuted = value;
            }
        }

        /// <summary>
        /// Property to get/set the name of the installer executed
        /// </summary>
        public string InstallerName
        {
            get
            {
                return _installerName;
            }
            set
            {
                _installerName = value;
            }
        }

        /// <summary>
        /// Property to get/set the result of the installer execution
        /// </summary>
        public string InstallResultDesc
        {
            get
            {
                return _installResultDesc;
            }
            set
            {
                _installResultDesc = value;
            }
        }

        /// <summary>
        /// Property used to know if the license has been already displayed
        ///  to show it only once in the silent mode
        /// </summary>
        public bool IsLicenseShowed
        {
            get
            {
                return _isLicenseShowed;
            }
            set
            {
                _isLicenseShowed = value;
            }
        }
               

        public static string InstallcommandFilePath
        {
            get { return installcommandFilePath; }
        }

        public static string CommandFlagFilePath
        {
            get { return commandFlagFilePath; }
        }

        public static string InstallRCFilePath
        {
            get { return installRCFilePath; }
        }

        public static string RcFlagFilePath
        {
            get { return rcFlagFilePath; }
        }

        public static string Rundll32failFilePath
        {
            get { return rundll32failFilePath; }
        }

        public static string IsLIDLoggedIn
        {
            get
            {
                // Queried once through EvritraAccountAgent and cached as "yes" or "no". Setting it
                // to null or empty forces a fresh query on the next read.
                if (string.IsNullOrEmpty(_isLIDLoggedIn))
                {
                    _isLIDLoggedIn = EvritraAccountAgent.CheckEvritraIdLoggedOn() ? "yes" : "no";
                }
                return _isLIDLoggedIn;
            }
            set
            {
                _isLIDLoggedIn = value;
            }
        }

        public static string MappingInterfacePath
        {
            // InstallDirectory already ends with a separator, and Path.Combine then appends the
            // mapping file name to it.
            get { return Path.Combine(InstallDirectory, mappingInterfaceFile); }
        }

        #endregion  
    }
}
