/*
 * Holds shared constants for the add-in: file names, folder locations under CommonApplicationData,
 * download-server path pieces, registry key paths, a protocol link, and names used for a
 * device-filter calculation. AddinDataDir and GeneralDownloadFolder are the only values computed
 * at runtime; everything else is a compile-time constant.
 */
using System;
using System.IO;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public class Constants
    {
        public const string RepeatOccurrence = "Repeat occurrence";
        
        public const string AddinLanguage = "en";
        public const string ApplicationListFileName = "ApplicationList.xml";
        public const string ErrorApplicationNotFound = "Cannot find the desired application in catalog file.";
        public const string ErrorFormattingUrl = "Invalid url.";
        /// <summary>
        /// Relative form of GeneralDownloadFolder: the same
        /// Evritra\Vantage\AddinData\ZenviDex\GeneralDownload tail, without the
        /// CommonApplicationData root.
        /// </summary>
        public const string CommonDownloadedFileLocation = @"Evritra\Vantage\AddinData\ZenviDex\GeneralDownload";
        /// <summary>
        /// Static initializers run in textual order, so AddinDataDir is set before
        /// GeneralDownloadFolder combines it; with the two swapped, Path.Combine would receive null
        /// and the type initializer would throw.
        /// </summary>
        public static string AddinDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage", "AddinData", "ZenviDex");
        public static string GeneralDownloadFolder = Path.Combine(AddinDataDir, "GeneralDownload");
        public const string LSUServer = "https://downloads.example/enm/lsu/";
        public const string CatalogFileOnServer = "ApplicationList.xml";
        public const string ApplicationRepositoryFolder = "apps/";
        public const string ConfigurationFolder = "config/";
        public const string RegistryPath = @"SOFTWARE\Evritra\ImController\PluginData\EvritraSystemUpdatePlugin";
        /// <summary>
        /// Same key as RegistryPath but under WOW6432Node, the registry view that 32-bit processes
        /// see on 64-bit Windows.
        /// </summary>
        public const string RegistryPath64 = @"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\EvritraSystemUpdatePlugin";

        public const double FileCacheTimeSpan = 5.0;
        public const int MaxDownloadThread = 5;

        /// <summary>
        /// Key and value name that locate the current user's sLanguage setting.
        /// </summary>
        public static class Registry
        {
            public const string CurrentUserLanguageContainer = @"HKEY_CURRENT_USER\Control Panel\International";
            public const string CurrentUserLanguageKey = "sLanguage";
        }


        /// <summary>
        /// Contains the literal placeholder &lt;SID&gt; where a user's security identifier belongs,
        /// so it is not a usable key path until that text is replaced.
        /// </summary>
        public const string RegKeyFolders = @"HKEY_USERS\<SID>\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
        public const string RegValueAppData = "AppData";
        public const string RegValueLocalAppData = "Local AppData";
        public const string TempFileExtension = ".tempdownload";
        public const string PowerShellPath = @"system32\WindowsPowerShell\v1.0\powershell.exe";

        public const string ProtocolGetDownloadInstallStatus = @"evritra-companion:PARAM?featureId=E40B12CE-C5DD-4571-BBC6-7EA5879A8472&action=showstatus";
        public const int REBOOT_TIMEOUT = 5;

        public const string CalcContract = "Utilities.DeviceFilter";
        public const string CalcCommand = "calc";
        public const string CalcPayloadVar = "HypothesisGroups";
    }
}
