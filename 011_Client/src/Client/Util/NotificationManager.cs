/*
 * Builds the user-facing text for update and restart notifications and queues the post-install
 * toast. GetStringRepository supplies localized strings: it reads the user's preferred language
 * under impersonation and maps it to a short folder code through GetLocaleFromCultureInfo. It then
 * loads the matching TranslatedResources.rpo, falling back to the English folder. Each public text
 * method starts from a hard-coded English default and replaces it only when a repository loads, so
 * a missing resource file or a caught exception still yields readable text. A new repository is
 * built from disk on every call, and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Evritra.VantageService.Utilities.RegistryUtil;
using Common.IOWrappers;
using Common;
using Common.telrevex_util;
using System.Globalization;
using Tvsu.Engine;
using Tvsu.Util.Log;
using Telrevex.Nls;
using Telrevex.XmlPackageProcessor;
using Evritra.VantageService.Utilities.Messaging;
using Evritra.VantageService.Utilities.Contract.Messaging;
using Evritra.VantageService.Utilities;

namespace Tvsu.Util
{
    public class NotificationManager
    {
        /// <summary>
        /// These constants are the target app and requesting component for the queued post-install
        /// message.
        /// </summary>
        private const string CompanionApp = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string LSUComponent = "EvritraSystemUpdateAddin";
        /// <summary>
        /// This id is the one passed to MessagingHelper.QueueMessage.
        /// </summary>
        private const string AfterInstallUpdatesMessageId = "79F9CD0E-F140-4C1C-8B28-38C24A49C727";

        private static TvsuLogger logger = TvsuLogger.Instance;
        /// <summary>
        /// Computed once, when the type is first used, from the app-data folder plus session and
        /// resources; GetCustomizedLogoName searches only this folder.
        /// </summary>
        private static string ResourceFolder = Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "session", "resources");

        /// <summary>
        /// Queues the message only when both the IsProcessRunningByName check and the Tools check
        /// return false. Whether the message was queued is only logged, never returned.
        /// </summary>
        public static void PopupToastMessageAfterInstall()
        {
            if (!IsProcessRunningByName("Evritra.Discovery") 
                && !Tools.IsVantage3Running())
            {
                MessageQueueRequest req = new MessageQueueRequest();
                req.Id = AfterInstallUpdatesMessageId;
                req.FileLocation = string.Empty;
                req.AssociatedApp = CompanionApp;
                req.RequestingComponent = LSUComponent;
                req.Resources = new Substitution[] { };

                using (CancellationTokenSource tokenSource = new CancellationTokenSource())
                {
                    // The call passes only the id and the target app, and its bool result is used
                    // just for the log lines below.
                    var queued = MessagingHelper.QueueMessage(AfterInstallUpdatesMessageId, null, CompanionApp);
                    if (queued)
                    {
                        logger.Info("Message 79F9CD0E-F140-4C1C-8B28-38C24A49C727 queued successfully");
                    }
                    else
                    {
                        logger.Info("Message 79F9CD0E-F140-4C1C-8B28-38C24A49C727 has not queued");
                    }
                }
            }

        }

        /// <summary>
        /// Builds the sentence telling the user what 'Later' does. It returns an empty string when
        /// no repository loads, because the English fallbacks below apply only to keys missing from
        /// a repository that did load.
        /// </summary>
        public static string GetRebootWarningMessage(bool supportDefer, bool supportLater, uint? deferTime, uint? deferLimit, uint? deferAttemptsRemaining)
        {
            StringRepository stringRepository = GetStringRepository();
            string warningMessage = string.Empty;
            if (stringRepository != null)
            {
                string laterMessage;
                // TryGetString returns false for a missing key, and the English template with its
                // {0} placeholder is used instead.
                if (!stringRepository.TryGetString("reboot_warning_later_time", out laterMessage))
                {
                    laterMessage = "Pressing 'Later' will defer the update for {0} minute(s).";
                }
                string deferMessage;
                if (!stringRepository.TryGetString("reboot_warning_later_time", out deferMessage))
                {
                    deferMessage = "Pressing 'Later' will defer the update for {0} minute(s).";
                }
                string reachDeferLimitMessage;
                if (!stringRepository.TryGetString("reboot_warning_defer_limit", out reachDeferLimitMessage))
                {
                    reachDeferLimitMessage = "Your administrator only allows {0} deferral(s).";
                }
                string deferAttemptsMessage;
                if (!stringRepository.TryGetString("reboot_warning_defer_attempts", out deferAttemptsMessage))
                {
                    deferAttemptsMessage = "You have {0} left.";
                }

                // Defer takes precedence over later. Example: deferTime 30, deferLimit 3 and
                // deferAttemptsRemaining 2 give "Pressing 'Later' will defer the update for 30
                // minute(s). Your administrator only allows 3 deferral(s). You have 2 left." A
                // null deferTime uses 60 minutes.
                if (supportDefer)
                {
                    warningMessage = string.Format(deferMessage, deferTime ?? 60u);
                    // The limit sentences are appended only when both the limit and the remaining
                    // count are known; if either is null, only the defer-time sentence remains.
                    if (deferLimit != null && deferAttemptsRemaining != null)
                    {
                        reachDeferLimitMessage = string.Format(reachDeferLimitMessage, (uint)deferLimit);
                        deferAttemptsMessage = string.Format(deferAttemptsMessage, (uint)deferAttemptsRemaining);
                        // With no attempts left, the defer-time sentence is dropped, leaving "
                        // Your administrator only allows 3 deferral(s). You have 0 left." The
                        // leading space is trimmed later by GetUpdateMessage.
                        if ((uint)deferAttemptsRemaining == 0)
                        {
                            warningMessage = string.Empty;
                        }
                        warningMessage += " " + reachDeferLimitMessage + " " + deferAttemptsMessage;
                    }
                }
                else if (supportLater)
                {
                    // The later path always states 120 minutes, and no parameter changes that
                    // value.
                    warningMessage = string.Format(laterMessage, 120);
                }
            }

            return warningMessage;
        }

        /// <summary>
        /// Returns the message body (a header plus bulleted update titles), the restart-choice
        /// sentence, and whether any listed update forces a restart. AvailableupdateList must be
        /// non-null whenever updatelist is non-null, because it is queried for every id.
        /// </summary>
        public static ValueTuple<string, string, bool> GetUpdateMessage(string[] updatelist, Dictionary<string, Beans.Update> AvailableupdateList, bool supportDefer, bool supportLater, uint? deferTime, uint? deferLimit, uint? deferAttemptsRemaining, bool onlyShowRebootPackage)
        {
            char bulletPrefix = '•';
            bool rebootPackageExisted = false;
            string message = string.Empty;
            // default value
            message = "New updates are ready to install. Please leave your device on and plugged in." + "\n\n";

            // GetRebootWarningMessage loads the string repository itself, and the block below
            // loads it again, so the resource file is read twice per call.
            string reboot_choice_message = GetRebootWarningMessage(supportDefer, supportLater, deferTime, deferLimit, deferAttemptsRemaining);
            try
            {
                StringRepository stringRepository = GetStringRepository();
                if (stringRepository != null)
                {
                    reboot_choice_message = (supportDefer || supportLater) ? reboot_choice_message : string.Empty;
                    // If the lookup throws, the catch keeps the English header set above.
                    message = stringRepository["reboot_message"] + "\n\n";
                }
            }
            catch (Exception e)
            {
                logger.Info(string.Format("Exception GetUpdateRebootMessage:{0}", e.ToString()));
            }

            if (updatelist != null)
            {
                bool bFirst = true;
                foreach (string id in updatelist)
                {
                    if (AvailableupdateList.ContainsKey(id))
                    {
                        // Only the three Force reboot types count. Any other type, or a missing
                        // Package or Reboot, gives false through the null-conditional chain.
                        bool isRebootPackage = (AvailableupdateList[id].Package?.Reboot?.Type == RebootType.ForceWarn
                            || AvailableupdateList[id].Package?.Reboot?.Type == RebootType.ForceNoWarn
                            || AvailableupdateList[id].Package?.Reboot?.Type == RebootType.ForceWarnImmediately);

                        // This flag is set for every matched reboot package, whatever
                        // onlyShowRebootPackage says.
                        if (isRebootPackage && !rebootPackageExisted)
                        {
                            rebootPackageExisted = true;
                        }

                        // With onlyShowRebootPackage true, updates that are not reboot packages
                        // are left out of the list. Ids that are not in the dictionary are skipped
                        // silently.
                        if (!onlyShowRebootPackage || isRebootPackage)
                        {
                            if (bFirst)
                            {
                                bFirst = false;
                            }
                            else
                            {
                                // The separator goes before every title except the first, so there
                                // is no trailing line break. Example: titles A and B give "•
                                // A\r\n• B" after the header.
                                message += "\r\n";
                            }

                            // Requires Package, Title and at least one Descs entry to be present,
                            // and always uses the first entry.
                            message += bulletPrefix + " " + AvailableupdateList[id].Package.Title.Descs[0].Value;
                        }
                    }
                }
            }

            // TrimStart removes the leading space left when the remaining deferral count is zero.
            return new ValueTuple<string, string, bool>(message, reboot_choice_message.TrimStart(' '), rebootPackageExisted);
        }

        /// <summary>
        /// Returns true when at least one process has this name. An exception from the process
        /// query is logged and reported as false.
        /// </summary>
        private static bool IsProcessRunningByName(string processName)
        {
            bool existed = false;
            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                if (processes != null && processes.Length > 0)
                {
                    logger.Info("find process: " + processName + " by IsProcessRunningByName.");
                    existed = true;
                }
            }
            catch (Exception e)
            {
                logger.Info(string.Format("Exception IsProcessRunningByName:{0}", e.ToString()));
            }

            return existed;
        }

        /// <summary>
        /// Maps a culture name to the folder code used under resources/translated. For example,
        /// "zh-CN" gives "chs", "zh-TW" gives "cht", "ja-JP" gives "jp", "pt-BR" gives "ptb" and
        /// "nb-NO" gives "no". A null or empty name gives an empty string.
        /// </summary>
        private static string GetLocaleFromCultureInfo(string localename)
        {
            string locale = string.Empty;
            string name = localename;
            try
            {
                if (!string.IsNullOrEmpty(name))
                {
                    if (name.StartsWith("zh-", StringComparison.OrdinalIgnoreCase))
                    {
                        if (name.StartsWith("zh-cn", StringComparison.OrdinalIgnoreCase))
                        {
                            locale = "chs";
                        }
                        else
                        {
                            // Any other zh- name, such as zh-HK, maps to cht.
                            locale = "cht";
                        }
                    }
                    else if (name.Equals("ja-JP", StringComparison.OrdinalIgnoreCase) || name.Equals("ja", StringComparison.OrdinalIgnoreCase))
                    {
                        locale = "jp";
                    }
                    else if (name.Equals("pt-br", StringComparison.OrdinalIgnoreCase))
                    {
                        locale = "ptb";
                    }
                    else if (name.Equals("nb-no", StringComparison.OrdinalIgnoreCase) || name.Equals("nb", StringComparison.OrdinalIgnoreCase))
                    {
                        locale = "no";
                    }
                    else
                    {
                        // Every other name keeps only the part before the first hyphen, so "pt-PT"
                        // becomes "pt", "de-DE" becomes "de" and "en" stays "en".
                        var split = name.Split('-');
                        if (split != null && split.Count() >= 1)
                        {
                            locale = split[0] ?? name;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Info(string.Format("Exception GetLocaleFromCultureInfo:{0}", e.ToString()));
            }

            return locale;
        }

        /// <summary>
        /// Returns null when neither the locale file nor the English file exists, or when any
        /// exception occurs, so callers must handle null.
        /// </summary>
        private static StringRepository GetStringRepository()
        {
            StringRepository stringRepository = null;

            try
            {
                string locale = string.Empty;
                // Impersonation is optional: each delegate is called only if it is set, so the
                // preferred language is read as the logged-on user when possible.
                if (DllImportWrapper.StartImpersonateLoggedOnUserFunc != null)
                {
                    DllImportWrapper.StartImpersonateLoggedOnUserFunc();
                }
                CultureInfo culture;
                try
                {
                    culture = new CultureInfo(PreferredLanguageUtilities.GetPreferredLanguage());
                    logger.Info("get preferred language name is " + culture.Name);
                }
                finally
                {
                    // Because this runs in finally, impersonation stops even if the language
                    // lookup or the CultureInfo constructor throws; that exception then reaches
                    // the outer catch.
                    if (DllImportWrapper.StopImpersonateLoggedOnUserFunc != null)
                    {
                        DllImportWrapper.StopImpersonateLoggedOnUserFunc();
                    }
                }

                if (!string.IsNullOrEmpty(culture.Name))
                {
                    locale = GetLocaleFromCultureInfo(culture.Name);
                    logger.Info(string.Format("get locale should be:[{0}]", locale));
                    // An "id" locale is replaced by "en" unless CurrentAppName matches the one app
                    // name that keeps it.
                    if (locale == "id" && UpateTaskListDataBase.Instance.CurrentAppName != "Evritra Vantage")
                    {
                        locale = "en";
                        logger.Info(string.Format("overwrite locale to:[{0}]", locale));
                    }
                    string filePath = Path.Combine(Tvsu.Environment.EnvironmentManager.InstallDirectory, "resources", "translated", locale, "strings", "TranslatedResources.rpo");
                    logger.Info(string.Format("resource file path should be:[{0}]", filePath));
                    // A missing locale folder falls back to English, and if that file is missing
                    // too the method returns null.
                    if (File.Exists(filePath))
                    {
                        stringRepository = new StringRepository(filePath);
                    }
                    else
                    {
                        filePath = Path.Combine(Tvsu.Environment.EnvironmentManager.InstallDirectory, "resources", "translated", "en", "strings", "TranslatedResources.rpo");
                        if (File.Exists(filePath))
                            stringRepository = new StringRepository(filePath);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Info(string.Format("Exception GetStringRepository:{0}", e.ToString()));
            }

            return stringRepository;
        }

        /// <summary>
        /// timeOut is in minutes from now; for example, 15 at 14:00 gives a restart time of 14:15.
        /// </summary>
        public static string GetForceRebootMessage(int timeOut)
        {
            string time;
            string message;

            DateTime dt = DateTime.Now;
            dt = dt.AddMinutes(timeOut);
            // This first time string uses the current culture's short format. It stays in the
            // English default if the block below throws.
            time = dt.ToShortTimeString();
            message = string.Format("The installed updates will restart your system at {0}. \n\nIf you have already saved your work, you can restart immediately by clicking \"Reboot now\".", time);
            try
            {
                RegistryHelper regHelper = new RegistryHelper();
                // The user's own short-time pattern from the registry is applied with the
                // preferred-language culture, so the displayed time follows the user's settings.
                string strShortTime = regHelper.QueryValue(@"HKEY_CURRENT_USER\Control Panel\International", "sShortTime", true);
                CultureInfo culture = new CultureInfo(PreferredLanguageUtilities.GetPreferredLanguage());
                // The time is recomputed from DateTime.Now here, so it can differ slightly from
                // the time in the default text.
                dt = DateTime.Now;
                dt = dt.AddMinutes(timeOut);
                time = dt.ToString(strShortTime, culture);
                StringRepository stringRepository = GetStringRepository();
                // If no repository loads, the message keeps the English default built earlier, and
                // the reformatted time is not used.
                if (stringRepository != null)
                {
                    message = string.Format(
                                    stringRepository["Force_RebootSystem_WithMinutes"],
                                    time)
                              + "\n\n"
                              + stringRepository["Force_RebootSystem_MessageBox_Content"];
                }
            }
            catch (Exception e)
            {
                logger.Info(string.Format("Exception Get reboot delayed package force reboot message:{0}", e.ToString()));
            }

            return message;
        }

        /// <summary>
        /// Returns an empty string when no repository loads or when the lookup throws.
        /// </summary>
        public static string GetStringFromNLSRepository(string key)
        {
            string value = "";
            try
            {
                StringRepository stringRepository = GetStringRepository();

                if (stringRepository != null)
                {
                    // Format is called with no arguments, so doubled braces in the value collapse
                    // to single ones. A placeholder such as {0} throws here, which ends in the
                    // empty result.
                    value = string.Format(stringRepository[key]);
                }
            }
            catch (Exception e)
            {
                logger.Info(string.Format("Exception Get value from key:{0} -> {1} error:", key, e.ToString()));
            }

            return value;
        }

        /// <summary>
        /// Returns the same short code GetStringRepository derives, or an empty string when no
        /// language is set or anything fails. It runs without impersonation and without the "id"
        /// override.
        /// </summary>
        public static string GetCurrentLocale()
        {
            try
            {
                string value = PreferredLanguageUtilities.GetPreferredLanguage();
                if (!string.IsNullOrEmpty(value))
                {
                    var cultureInfo = new CultureInfo(value);
                    return GetLocaleFromCultureInfo(cultureInfo.Name);
                }
            }
            catch
            {
                logger.Info("fail to get current locale");
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the file name only when exactly one match exists; zero or several matches, or an
        /// error, give null.
        /// </summary>
        public static string GetCustomizedLogoName(IDirectoryWrapper directoryWrapper)
        {
            string foundCustomizedLogoName = null;
            try
            {
                string[] listResourceLogoFile = directoryWrapper.GetFiles(ResourceFolder, "companylogo.*").Where(filePath =>
                {
                    bool valid = false;
                    string logoFileName = Path.GetFileName(filePath);
                    if (!string.IsNullOrEmpty(logoFileName))
                    {
                        // Exactly one dot is allowed, so "companylogo.png" passes and
                        // "companylogo.old.png" is dropped.
                        valid = logoFileName.Split('.').Length == 2;
                    }

                    return valid;
                }).ToArray();

                if (listResourceLogoFile.Length == 1)
                {
                    foundCustomizedLogoName = Path.GetFileName(listResourceLogoFile[0]);
                    logger.Info("logo name found: " + foundCustomizedLogoName);
                }
            }
            catch (Exception e)
            {
                logger.Info("error when searching customized logo name: " + e.Message);
            }

            return foundCustomizedLogoName;
        }
    }
}
