/*
 * Acts as a single shared entry point that scans for, downloads and installs updates and controls
 * whichever task is running. Instance builds the object once and runs StartApplication, which
 * loads the environment manager, stops early when the configuration marks the application
 * disabled, then sets up logging, the database and the update language. Each public operation
 * creates a Task subclass, stores it in the shared task field, fills its Request and Deferred
 * lists, calls StartExecution and turns the ArrayList in Response into an Update array.
 * GetApplicableUpdates then drops updates with missing or bad external files, removes duplicate
 * IDs, applies the package-type and severity policy and records history. IsTaskRunning,
 * CancelCurrentTask, PauseCurrentTask and getCurrentTaskProgress act on whatever task was stored
 * last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Engine.Process;
using Tvsu.Environment;
using Tvsu.Util.Log;
using Tvsu.Util;
using Common.telrevex_util;
using Tvsu.Sdk.Event;
using Telrevex.Helpcenter;
using Telrevex.UNC_Authenticator;
using Tvsu.Engine.Task;
using Telrevex.Util;
using Telrevex.Util.Log;
using Telrevex.XmlPackageProcessor;
using Telrevex.FileDownloader;
using System.ServiceProcess;
using Tvsu.UpdateHistory;
using ExecuteType = Telrevex.Util.Enum.ExecuteType;
using searchingFolderDelegate = Telrevex.Helpcenter.LocalRepository.searchingFolderDelegate;

namespace Tvsu.Sdk
{
    /**
     * 	<b>MT or MTM:</b> Machine Type and Model Type.
     */
    public class SuSdk
    {
         /// <summary>
         /// Created lazily by the Instance getter and set back to null by ShutDownApplication, so
         /// the next Instance access builds and starts a new object.
         /// </summary>
         private static SuSdk instance = null;
         private TvsuLogger tvsuLogger;
         private DataBase db;
         private EnvironmentManager env;
         private UNCAuthenticator unc;
         /// <summary>
         /// Replaced by every operation that starts work, so the status, cancel and pause methods
         /// always refer to the task started most recently, not to one chosen by the caller.
         /// </summary>
         private Task task;

         private const string PRODUCT_KEY = "SOFTWARE\\Evritra\\System Update";
         private const string VALUE_DIRECTORY = "InstallationDir";
         private const string LAUNCHED = "LastLaunchedArgs";
         private const string keyname = "disabled";
         private const string APPNAME = "Tvsu";
         private static string startMode = "";
         private const string REGISTRY_SUBKEY = "SOFTWARE\\Evritra\\MND\\TVSUAPPLICATION\\";  //registry for UMO message showing
         private const string UNC = "NetPath";

         /// <summary>
         /// Set to true by CheckRebootStatus when any update handed to an install method has the
         /// INSTALL_AFTER_REBOOT status.
         /// </summary>
         private bool isInstallAfterReboot = false;

         /// <summary>
         /// Static, so the value is shared by every caller and survives ShutDownApplication and the
         /// creation of a new instance; the setter stores any string without checking it.
         /// </summary>
         public static string StartMode
         {
             get
             {
                 return startMode;
             }
             set
             {
                 startMode = value;
             }
         }

         private string appName = "TVSUAPPLICATION";

         /**
          *  Verifies if Tvsu is enabled or disabled
          */

         public bool IsAplicationEnabled()
         {
             // The comparison ignores case, so "yes" or "Yes" also disables the application; any
             // other value, including null, counts as enabled.
             try
             {
                 if ((String.Compare(env.Disable, "YES", true) == 0))
                     return false;
             }
             catch (NullReferenceException ex)
             {
                 Console.WriteLine(ex.Message.ToString());
             }
             return true;
         }

         /**
          *  Private constructor because this is a SINGLETON
          */
         private SuSdk()
         {
         }

         private static object lockInstance = new object();

         public static SuSdk Instance
         {
             get
             {
                 // Assigns the field before StartApplication runs, so a ShutDownApplication call
                 // made during start-up clears it again and the next access starts over.
                 if (instance == null)
                 {
                     instance = new SuSdk();
                     instance.StartApplication();
                 }
                 return instance;
             }
         }

        /**
         *  Init the application.
         */
        private void StartApplication()
        {
            tvsuLogger = TvsuLogger.Instance;
            env = Tvsu.Environment.EnvironmentManager.Instance;
            
            try
            {
                // Logged at Severe rather than Info, so the runtime version appears in the log
                // whatever level is configured later in this method.
                tvsuLogger.Severe("Application runs with the framework: " + System.Environment.Version.ToString());
            }
            catch (Exception ex)
            {
                tvsuLogger.Severe("Unable to detect the version", ex);
            }

            //Verify if the application is disabled
            if (!IsAplicationEnabled())
            {
                // Shuts down, closes the logger and ends a helper server process before leaving
                // the environment; the kill delegate is optional and is skipped when it is not
                // set.
                ShutDownApplication();
                tvsuLogger.Warning("The application is disabled, then we must finish right here.");

                tvsuLogger.Close();
                if (null != DllImportWrapper.KillProcessFunc)
                {
                    DllImportWrapper.KillProcessFunc("UNCServer.exe");
                }
                Tools.SUExitEnvironment();
            }

            //set the logger properties
            TvsuLogger.LogName = env.LoggerFileName;
            // Runs after the early log lines, so those lines use the logger's earlier name and
            // level and only later messages use the configured ones.
            TvsuLogger.LogLevel = env.LoggerLevel;

            db = DataBase.Instance;
            // Sets a static value, so every Update created afterwards uses the active language of
            // the resource manager.
            Beans.Update.Language = Nls.NlsResources.Instance.ActiveLanguage;
            tvsuLogger.Info("Starting the Application");
        }

        /**
		 * 
		 * @param ArrayList of Update
		 * @return Update[]
		 */
        private Update[] ArrayListToUpdate(ArrayList alist)
        {
            // A null list gives an empty array rather than null, so callers can read Length
            // without a null check; ToArray(typeof(Update)) throws InvalidCastException if any
            // element is not an Update.
            if (alist != null)
                return (Update[])alist.ToArray(typeof(Update));
            return (Update[])new ArrayList().ToArray(typeof(Update));
        }

        public void ShutDownApplication()
        {
            // A failure in either close step is only logged; the finally block still clears the
            // singleton.
            try
            {
                db.ShutDownDataBase();
                env.closeEM();
                
                tvsuLogger.Info("Shut Down the Application");
            }
            catch (Exception e)
            {
                tvsuLogger.Severe("Error shutting down the application", e);
            }
            finally
            {
                instance = null;
            }
        }
        

        /**
		 *	To get the applicable updates for current system.
		 */
        public Update[] GetApplicableUpdates(searchingFolderDelegate spd, showErrMsgDelegate sed, ExecuteType executeType, bool isCmdNeedFilter)
        {
            // Validates the configured server before any search task is created, so a bad URL
            // fails fast with HelpCenterInvalidServerException.
            bool isNonTBHardware = EnvironmentManager.IsOfferEnabled();
            CheckServerURL();

            tvsuLogger.Info("Get Applicable Updates");


            // The first argument is true only for the scheduler notify mode; the two delegates are
            // set before StartExecution so the task can report folders being searched and show
            // errors.
            task = new ApplicableUpdatesTask(executeType == ExecuteType.SchedulerNotify, isCmdNeedFilter);
            task.spDelegate = spd;
            task.seDelegate = sed;
            task.StartExecution();
            tvsuLogger.Info("Return Applicable Updates");
            //clean up updates that are unable to download
            ArrayList arrApplicableUpdates = RemoveDownloadFailedUpdates((ArrayList)task.Response);

            //clean up updates that don't meet configured package type
            Update[] applicableUpdates = ArrayListToUpdate(RemoveUpdatesByPackageTypePolicy(arrApplicableUpdates, executeType, isCmdNeedFilter));
            // Records the updates that are left after both filters, so the history lists only what
            // is actually offered.
            SaveApplicableUpdatesInHistoryDatabase(applicableUpdates);

            // A session error is thrown only when nothing applicable remains; when at least one
            // update survives, the error is not raised here.
            if (applicableUpdates.Length == 0 && task.Session.Gex != null)
                throw task.Session.Gex;

            if (applicableUpdates.Length != 0 && HasCriticalUpdates(applicableUpdates))
            { }
            else
            {
                try
                {
                    foreach (string repository in EnvironmentManager.Instance.AryStrLocalRepositories)
                    {
                        if (repository.ToUpper() == "SUPPORTCENTER")
                        {
                            break;
                        }
                    }
                }
                catch { }
            }

            return applicableUpdates;
        }

        private void SaveApplicableUpdatesInHistoryDatabase(Update[] updates)
        {
            // Each update gets an "Applicable" entry with an empty reason; the WMI export runs
            // once after the loop, and only when the installed-product check in
            // EnvironmentUtilities returns true.
            UpdateHistoryManager updateHistoryManager = new UpdateHistoryManager();
            foreach (var update in updates)
            {
                updateHistoryManager.SaveUpdateHistory(update, "Applicable", "");
            }

            if (Telrevex.Util.EnvironmentUtilities.IsVantageLEInstalled())
                updateHistoryManager.ExportUpdateHistoryToWmi();
        }

        /// <summary>
        /// Accepts only absolute HTTPS URLs whose host matches a configured domain. An entry
        /// without a leading dot must equal the host, ignoring case. An entry with a leading dot
        /// matches any host ending in it: ".a.b" accepts "x.a.b" but not "a.b" itself, and "a.b"
        /// accepts only "a.b". An unparsable or relative value, a plain HTTP URL or an empty domain
        /// list all lead to the exception.
        /// </summary>
        private void CheckServerURL()
        {
            Uri server;
            if (!Uri.TryCreate(EnvironmentManager.Instance.SelectionServer, UriKind.Absolute, out server) || server.Scheme != Uri.UriSchemeHttps
                || !EnvironmentManager.Instance.Domains.Any(domain => server.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) || (domain.StartsWith(".") && server.Host.EndsWith(domain, StringComparison.OrdinalIgnoreCase))))
            {
                tvsuLogger.Severe("The server URL is invalid, pls check the configuration and try again!:" + EnvironmentManager.Instance.SelectionServer);
                throw new HelpCenterInvalidServerException();
            }
        }

        /// <summary>
        /// Removes Updates from the list that have their external files missing or have files with wrong CRC.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private ArrayList RemoveDownloadFailedUpdates(ArrayList list)
        {
            if (list != null)
            {
                // The list is changed in place. When an update is removed, i is stepped back so
                // the element that moves into its slot is checked next. For example, with [A, B,
                // C] and B failing, i goes from 1 to 0 and then back to 1, so C is checked next.
                for (int i = 0; i < list.Count; i++)
                {
                    Update update = (Update)list[i];
                    if (update != null)
                    {
                        FileToDownloadBean[] externalFiles = update.GetExternalFiles();
                        for (int j = 0; update != null && j < externalFiles.Length; j++)
                        {
                            FileToDownloadBean file = externalFiles[j];
                            // The first external file that is missing or fails its CRC check
                            // removes the whole update, and the break skips that update's
                            // remaining files.
                            if (!File.Exists(file.LocalPath) || !StringUtil.CheckFileCRC(file.LocalPath, file.CRC))
                            {
                                list.RemoveAt(i--);
                                string notApplicableReason = "ExternalFileNotExist";
                                // The reason separates a file that is absent
                                // ("ExternalFileNotExist") from one that exists but whose CRC
                                // differs ("ExternalFileCrcNotMatch").
                                if (File.Exists(file.LocalPath))
                                    notApplicableReason = "ExternalFileCrcNotMatch";
                                new UpdateHistoryManager().SaveUpdateHistory(update, "NotApplicable", notApplicableReason);
                                tvsuLogger.Logger.Log(Level.WARNING, String.Format("The update {0} download failed, the file {1} does not exist or the file's CRC is incorrect..", update.Title, update.LocalPath));
                                break;
                            }
                        }
                    }
                }
            }

            // Null entries and a null list pass through unchanged, because both loops and the
            // de-duplication skip them.
            return RemoveDuplicateIDs(list);
        }

        /// <summary>
        /// Removes updates that don't meet the configured package type policy
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private ArrayList RemoveUpdatesByPackageTypePolicy(ArrayList list, ExecuteType executeType, bool isCmdNeedFilter)
        {
            // A new list is built only when a filter applies; otherwise the input list, which may
            // be null, is returned as it is.
            ArrayList applicableUpdates = new ArrayList();
            bool isAllPackageTypeChecked = false;
            switch (executeType)
            {
                case ExecuteType.SchedulerAutoDownload:
                case ExecuteType.Core:
                    // Scheduler auto-download always filters, and Core filters only when
                    // isCmdNeedFilter is set. If no auto filter value is stored, the manual policy
                    // (isAuto false) applies when package-type filtering is enabled. If the stored
                    // value is true, the auto policy (isAuto true) applies. If it is false,
                    // nothing is filtered.
                    if (executeType == ExecuteType.SchedulerAutoDownload || (executeType == ExecuteType.Core && isCmdNeedFilter))
                    {
                        if (!EnvironmentManager.Instance.AutoPackageTypeFilterValue.HasValue)
                        {
                            if (EnvironmentManager.Instance.PackageTypeFilterEnabled)
                            {
                                isAllPackageTypeChecked = true;
                                if (list != null)
                                {
                                    // Null entries are dropped when filtering, because only
                                    // non-null updates that pass the policy are copied into the
                                    // new list.
                                    for (int i = 0; i < list.Count; i++)
                                    {
                                        Update update = (Update)list[i];
                                        if (update != null && CheckIfUpdateMeetConfiguredPackageTypePolicy(update, false))
                                        {
                                            applicableUpdates.Add(list[i]);
                                        }
                                    }
                                }
                            }
                        }
                        else if (EnvironmentManager.Instance.AutoPackageTypeFilterValue.GetValueOrDefault())
                        {
                            isAllPackageTypeChecked = true;
                            if (list != null)
                            {
                                for (int i = 0; i < list.Count; i++)
                                {
                                    Update update = (Update)list[i];
                                    if (update != null && CheckIfUpdateMeetConfiguredPackageTypePolicy(update, true))
                                    {
                                        applicableUpdates.Add(list[i]);
                                    }
                                }
                            }
                        }
                    }
                    break;
                // The update operator mode always uses the manual policy, and only when
                // package-type filtering is enabled.
                case ExecuteType.UpdateCoreOperator:
                    if (EnvironmentManager.Instance.PackageTypeFilterEnabled)
                    {
                        isAllPackageTypeChecked = true;
                        if (list != null)
                        {
                            for (int i = 0; i < list.Count; i++)
                            {
                                Update update = (Update)list[i];
                                if (update != null && CheckIfUpdateMeetConfiguredPackageTypePolicy(update, false))
                                {
                                    applicableUpdates.Add(list[i]);
                                }
                            }
                        }
                    }
                    break;
            }

            // Covers every execute type not listed above, as well as the listed cases whose
            // settings turned filtering off.
            if (!isAllPackageTypeChecked)
            {
                applicableUpdates = list;
            }

            return applicableUpdates;
        }

        private static bool IsAutoUpdateDockForCommercial(bool forDockFirmware)
        {
            var envUtilWrapper = new EnvironmentUtilitiesWrapper();
            // Returns true only when the update is for dock firmware and the wrapper reports that
            // only the one product is installed; creates a new wrapper on each call.
            return forDockFirmware && envUtilWrapper.IsOnlyVantageLEInstalled();
        }
        
        ///// <summary>
        ///// check if the update's package type and severity is in config file
        ///// </summary>
        ///// <param name="packageType"></param>
        ///// <param name="severityElement"></param>
        ///// <param name="isAuto"></param>
        ///// <returns></returns>
        public bool CheckIfPackageTypeAndSeverityMeetConfiguredPackageTypePolicy(PackageType packageType, SeverityElement severityElement, bool isAuto)
        {
            // Works as a lookup table. APPLICATION, BIOS, DRIVER and FIRMWARE each have a column,
            // and any other package type falls into Others. The severity picks Critical, Optional
            // or Recommended, and that cell's EnvironmentManager check is called with isAuto. For
            // example, DRIVER with Recommended and isAuto true asks
            // RecommendedDriverChecked(true). A null severity or any other severity type leaves
            // the result false.
            bool result = false;
            if (PackageType.APPLICATION == packageType)
            {
                if (null != severityElement)
                {
                    switch (severityElement.Type)
                    {
                        case SeverityType.Critical:
                            if (EnvironmentManager.Instance.CriticalApplicationChecked(isAuto))
                                result = true;
                            break;
                        case SeverityType.Optional:
                            if (EnvironmentManager.Instance.OptionalApplicationChecked(isAuto))
                                result = true;
                            break;
                        case SeverityType.Recommended:
                            if (EnvironmentManager.Instance.RecommendedApplicationChecked(isAuto))
                                result = true;
                            break;
                    }
                }
            }
            else if (PackageType.BIOS == packageType)
            {
                if (null != severityElement)
                {
                    switch (severityElement.Type)
                    {
                        case SeverityType.Critical:
                            if (EnvironmentManager.Instance.CriticalBIOSChecked(isAuto))
                                result = true;
                            break;
                        case SeverityType.Optional:
                            if (EnvironmentManager.Instance.OptionalBIOSChecked(isAuto))
                                result = true;
                            break;
                        case SeverityType.Recommended:
                            if (EnvironmentManager.Instance.RecommendedBIOSChecked(isAuto))
                                result = true;
                            break;
                    }
                }
            }
            else if (PackageType.DRIVER == packageType)
            {
                if (null != severityElement)
                {
                    switch (severityElement.Type)
                    {
                        case SeverityType.Critical:
                            if (EnvironmentManager.Instance.CriticalDriverChecked(isAuto))
                                result = true;
                            break;
                        case SeverityType.Optional:
                            if (EnvironmentManager.Instance.OptionalDriverChecked(isAuto))
                                result = true;
                            break;
                        case SeverityType.Recommended:
                            if (EnvironmentManager.Instance.RecommendedDriverChecked(isAuto))
                                result = true;
                            break;
                    }
                }
            }
            else if (PackageType.FIRMWARE == packageType)
            {
                if (null != severityElement)
                {
                    switch (severityElement.Type)
                    {
                        case SeverityType.Critical:
                            if (EnvironmentManager.Instance.CriticalFirmwareChecked(isAuto))
                                result = true;
                            break;
                        case SeverityType.Optional:
                            if (EnvironmentManager.Instance.OptionalFirmwareChecked(isAuto))
                                result = true;
                            break;
                        case SeverityType.Recommended:
                            if (EnvironmentManager.Instance.RecommendedFirmwareChecked(isAuto))
                                result = true;
                            break;
                    }
                }
            }
            else
            {
                if (null != severityElement)
                {
                    switch (severityElement.Type)
                    {
                        case SeverityType.Critical:
                            if (EnvironmentManager.Instance.CriticalOthersChecked(isAuto))
                                result = true;
                            break;
                        case SeverityType.Optional:
                            if (EnvironmentManager.Instance.OptionalOthersChecked(isAuto))
                                result = true;
                            break;
                        case SeverityType.Recommended:
                            if (EnvironmentManager.Instance.RecommendedOthersChecked(isAuto))
                                result = true;
                            break;
                    }
                }
            }



            return result;
        }
        

        /// <summary>
        /// Check if an update and its related updates meet the package type policy configured.
        /// </summary>
        /// <param name="update"></param>
        /// <returns></returns>
        private bool CheckIfUpdateMeetConfiguredPackageTypePolicy(Update update, bool isAuto)
        {
            // Both flags start true, so an update without co-requisites is judged on its own
            // package alone.
            bool isUpdateMeetPackageType = true;
            bool isCoreqUpdateMeetPackageType = true;
            if (update == null)
                return false;

            // An update with no package or no package type never passes, whatever the
            // configuration says.
            if (update.Package != null && update.Package.PackageType != null)
                isUpdateMeetPackageType = CheckIfPackageTypeAndSeverityMeetConfiguredPackageTypePolicy(update.Package.PackageType.Type, update.Package.Severity, isAuto);               
            else
                isUpdateMeetPackageType = false;

            if (isUpdateMeetPackageType)
            {
                if (update.Detector != null && update.Detector.CoreqUpdates != null)
                {
                    // Co-requisites are checked recursively with the same isAuto, and the first
                    // failing one rejects the parent. For example, a driver that passes but has a
                    // co-requisite BIOS update with an unchecked severity is rejected as a whole.
                    for (int i = 0; i < update.Detector.CoreqUpdates.Length; i++)
                    {
                        if (!CheckIfUpdateMeetConfiguredPackageTypePolicy(update.Detector.CoreqUpdates[i], isAuto))
                        {
                            isCoreqUpdateMeetPackageType = false;
                            break;
                        }
                    }
                }
            }
            return isUpdateMeetPackageType && isCoreqUpdateMeetPackageType;
        }

        /// <summary>
        /// Removes duplicate update IDs.
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>
        private ArrayList RemoveDuplicateIDs(ArrayList arr)
        {
            if (arr != null)
            {
                // Keeps the first occurrence of each ID, comparing lower-cased IDs, and removes
                // later ones in place; j is stepped back after a removal so the shifted element is
                // still compared. For example, [X, x, Y] becomes [X, Y]. Entries that are null are
                // never removed.
                for (int i = 0; i < arr.Count; i++)
                {
                    Update update1 = (Update)arr[i];
                    for (int j = i + 1; j < arr.Count; j++)
                    {
                        Update update2 = (Update)arr[j];
                        if (update1 != null && update2 != null && update1.Id.ToLower() == update2.Id.ToLower())
                        {
                            arr.RemoveAt(j--);
                        }
                    }
                }
            }
            return arr;
        }

        public Update[] InstallUpdates(Update[] updatesInstall, Update[] updatesDefer, downloadingDelegate downDelegate)
        {
        
            tvsuLogger.Info("Install Updates");
            // Runs before the task is created, so the reboot flag reflects this request.
            CheckRebootStatus(updatesInstall);
           


            // InstallDeferred is false here, so this path installs the requested updates, and the
            // deferred array goes to the task separately.
            task = new InstallUpdatesTask(downDelegate, true);
            ((InstallUpdatesTask)task).InstallDeferred = false;
            task.Deferred = updatesDefer;
            task.Request = updatesInstall;

            task.StartExecution();

            tvsuLogger.Info("Return install Updates");
            return ArrayListToUpdate((ArrayList)task.Response);            
        }

        /// <summary>
        /// Method to allow the user to download the updates.
        /// Takes input form the addIn and will downloaded the updates
        /// </summary>
        /// <param name="updates"></param>
        /// <returns></returns>
        public Update[] DownloadUpdates(Update[] updatesInstall, Update[] updatesDefer, downloadingDelegate downDelegate)
        {
            tvsuLogger.Info("Download Updates");


            task = new DownloadUpdatesTask(downDelegate, true);
            task.Deferred = updatesDefer;
            task.Request = updatesInstall;

            task.StartExecution();


            tvsuLogger.Info("Return download Updates");
            Update[] updates = null;
            // When the task reports cancellation the method returns null instead of an array, so
            // callers must check for null as well as for an empty result.
            if (!task.isCancel)
            {
                //task is cancelled, sometimes response is not null
                updates = ArrayListToUpdate((ArrayList)task.Response);
            }

            return updates;
        }

        /// <summary>
        /// Continue to install updates with packages in the databse with the status of DOWNLOADED
        /// </summary>
        /// <returns></returns>
        public Update[] ContinueToInstallUpdates(Update[] updatesInstall)
        {
            tvsuLogger.Info("Continue to install updates");

            // Gets no delegate and no deferred list; only the requested updates are handed to the
            // task.
            task = new ContinueInstallUpdatesTask();
            task.Request = updatesInstall;
            task.StartExecution();

            tvsuLogger.Info("Finish installing updates");
            return ArrayListToUpdate((ArrayList)task.Response);
        }

        public Update[] InstallDeferredUpdates(Update[] updatesInstall)
        {
            tvsuLogger.Info("Install Deferred Updates");
            CheckRebootStatus(updatesInstall);
          

            // No progress delegate is given, and InstallDeferred is true so the task treats
            // Request as deferred updates to install.
            task = new InstallUpdatesTask(null, true);
            ((InstallUpdatesTask)task).InstallDeferred = true;
            task.Request = updatesInstall;

            task.StartExecution();

            tvsuLogger.Info("Return Install Deferred Updates");
            return ArrayListToUpdate((ArrayList)task.Response);            
        }
        
        private void CheckRebootStatus(Update[] ups)
        {
           
            if (ups != null)
            {
                // Stops at the first update with the after-reboot status; a null array or an empty
                // array leaves the flag as it was.
                foreach (Update the_update in ups)
                {
                    if (the_update.Status == UpdateStatus.INSTALL_AFTER_REBOOT)
                    {
                        isInstallAfterReboot = true;
                        break;
                    }
                }
            }
        }

        public TaskEvent getCurrentTaskProgress()
        {
            // The task field is null until one of the task-starting methods has run, so calling
            // this first throws NullReferenceException.
            return task.Progress;
        }

        public string GetReadme(Update update)
        {
            return GetLicenseOrReadme(update, true);
        }

        public string GetLicense(Update update)
        {
            return GetLicenseOrReadme(update, false);
        }

        private string GetLicenseOrReadme(Update update, bool ReadmeFile)
        {
            tvsuLogger.Fine("Getting the license for update: " + update);
            tvsuLogger.Fine("Getting the Readme files: " + ReadmeFile);


            IList splist = new ArrayList();
            FileToDownloadBean readmefile = null;
            string localfilepath = "";
            // The single-element list becomes the download task's Request, so at most this one
            // update's document is fetched.
            splist.Add(update);

            if (ReadmeFile)
            {
                // Only the first readme or license bean is used; a null bean returns null without
                // trying a download.
                readmefile = (FileToDownloadBean)update.GetReadmeFiles()[0];
                if (readmefile == null)
                {
                    tvsuLogger.Fine("the readme file bean is null");
                    return null;
                }
                else
                {
                    localfilepath = readmefile.LocalPath;
                }
            }
            else
            {
                readmefile = (FileToDownloadBean)update.GetLicenseFiles()[0];
                if (readmefile == null)
                {
                    tvsuLogger.Fine("the readme file bean is null");
                    return null;
                }
                else
                {
                    localfilepath = readmefile.LocalPath;
                }
            }



            // The method returns a local path, not the text. An existing file is returned at once,
            // and the download runs only when the file is absent.
            if (File.Exists(localfilepath))
                return localfilepath;



            // The flag from the environment is passed to the download task, and Readme tells the
            // task which document to fetch.
            task = new DocsDownloadTask(env.IgnoreRMLicCRCSize);
            ((DocsDownloadTask)task).Readme = ReadmeFile;
            task.Request = splist;
            task.StartExecution();


            // The file is checked again after the download. Null means it still does not exist,
            // which covers a failed or cancelled download.
            if (File.Exists(localfilepath))
                return localfilepath;

            return null;
        }

        public void ReloadUpdateData()
        {
            db.LoadUpdateData();
        }

        /**
		 * Gets Updates based on status.
		 * @param status
		 * @return
		 */
        public Update[] GetUpdatesByStatus(UpdateStatus status)
        {
            // The database result is cast to ArrayList, and a null result becomes an empty array
            // through ArrayListToUpdate.
            return ArrayListToUpdate((ArrayList)db.GetUpdateWithStatus(status));
        }

        /**
		 *  Obtains the System Properties from the system properties page.
		 */
        public SystemProperties GetSystemProperties()
        {
            // Checks the server and runs a HelloTask before the operating system, language and
            // machine type are copied from the environment manager.
            CheckServerURL();
            tvsuLogger.Info("Get the System Properties");
            task = new HelloTask();

            task.StartExecution();

            SystemProperties osa = new SystemProperties();
            osa.Os = env.QOS;
            osa.OsLanguage = env.QOSLang;
            osa.Mtm = env.MTM;
            tvsuLogger.Info("Return the System Properties");
            return osa;
        }

        public SystemProperties GetMTMProperties()
        {

            tvsuLogger.Info("Get the System Properties");
            try
            {
                // Waits for the first process whose name compares equal to "IA", for at most 120 *
                // 1000 ms, which is two minutes. No server check or task runs on this path.
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    if (StringUtilities.Compare(process.ProcessName, "IA", true))
                    {
                        process.WaitForExit(120 * 1000);
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // A failure while listing processes or waiting is only logged, and the properties
                // are still returned.
                tvsuLogger.Severe("An error occurred while checking if IA is running.");
            }
           
            SystemProperties osa = new SystemProperties();
            osa.Os = env.QOS;
            osa.OsLanguage = env.QOSLang;
            osa.Mtm = env.MTM;
            tvsuLogger.Info("Return the System Properties");
            return osa;
        }

        /**
         *	Checks if the current task is running.  
         */
        public bool IsTaskRunning()
        {
            if (task == null)
            {
                tvsuLogger.Finest("The task is not running and is null");
                return false;
            }
            tvsuLogger.Finest("Is the task running? " + task.Running);

            // Before any task has been started this returns false rather than throwing.
            return task.Running;
        }

        /**
		 * Method for cancelling the current task.
		 */
        public void CancelCurrentTask()
        {
            if (task == null)
                return;

            tvsuLogger.Info("Cancelling the current Task");

            task.Cancel();
        }

        /**
         * 	Method for Declining the package given as arg
         * 	
         *     @param TVUpdate object
         * 
         */
        public void DeclineUpdate(Update update)
        {
            tvsuLogger.Info("Decline update");
            try
            {
                // A failure is logged and not rethrown, so the caller cannot tell from this method
                // whether the status changed.
                db.ChangeStatus(update, UpdateStatus.DECLINED);

            }
            catch (Exception e)
            {
                tvsuLogger.Severe("Unable to decline the update", e);
            }
            tvsuLogger.Info("Decline update success");
        }

        /**
         * 	Method for Restoring packages declined earlier
         * 	
         *     @param TVUpdate array
         * 
         */
        public void RestoreDeclinedUpdates(Update[] updates)
        {
            tvsuLogger.Info("Restore Declined updates");
            try
            {
                // The loop is inside the try, so an exception stops the remaining updates from
                // being restored; a null array is caught and logged in the same way.
                foreach (Update update in updates)
                    db.ChangeStatus(update, UpdateStatus.PICK_LIST);
            }
            catch (Exception e)
            {
                tvsuLogger.Severe("Unable to restore the declined update", e);
            }
            tvsuLogger.Info("Restore Declined updates success");
        }

        public void DeleteExpiredAndNotSupportedUpdates()
        {
            tvsuLogger.Info("Deleting expired and not supported");
            db.DeleteExpiredAndNotSupportedUpdates();
            tvsuLogger.Info("Deleting expired and not supported success");
        }

        private bool HasCriticalUpdates(Update[] ups)
        {
            bool has_critical = false;

            foreach (Update the_update in ups)
            {
                // Only visible updates that are neither DECLINED nor DEFERRED can count; the first
                // one with Critical severity ends the search.
                if (!the_update.Package.Hide && the_update.Status != UpdateStatus.DECLINED && the_update.Status != UpdateStatus.DEFERRED)
                    if (the_update.Package.Severity != null && Telrevex.XmlPackageProcessor.SeverityType.Critical == the_update.Package.Severity.Type)
                    {
                        has_critical = true;
                        break;
                    }
            }

            return has_critical;
        }
        public void ReloadUpdates(Update[] updArr)
        {
            db.ReloadUpdates(updArr);
        }
        public void DeletePauseUpdates()
        {
            db.DeletePauseUpdates();
        }

        /**
         * 	Method for Pausing the task given as arg
         * 	
         *     @param TVUpdate object
         * 
         */
        public bool PauseCurrentTask(bool bPause)
        {
            // Returns false when no task has been started; otherwise bPause is passed through and
            // the task's own result is returned.
            if (task == null)
                return false;

            tvsuLogger.Info("Pausing the current Task");

            return task.Pause(bPause);
        }
    }
}
