/*
 * Builds the update-task view, handles control requests (cancel, pause, resume, close), reacts to
 * system suspend and resume, and decides which scheduled tasks are created or removed. Most shared
 * state lives in singletons. UpateTaskListDataBase holds the task stage, status list, session id
 * and launch mode, EnvironmentManager holds the suspend and resume flags, and PluginController
 * carries out cancels and pauses. A suspend records the current stage and cancels any checking or
 * downloading. The later resume waits, re-runs the task list check, then cancels keep-alive and
 * unloads the addin. UnloadAddin and CancelKeepAlive refuse while a ThirdRequest, a delayed
 * restart or a running instance is active.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Vantage.SystemUpdateAddin.Defer;
using Evritra.Vantage.SystemUpdateAddin.Dock;
using Evritra.Vantage.SystemUpdateAddin.GeneralService;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.RegistryUtil;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.Util;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Joins each persisted status entry with its update bean from the plugin database and
        /// returns one response item per match. Returns null only when the status list itself is
        /// null; if nothing matches, it returns an empty array.
        /// </summary>
        private Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem[] GetUpdateTaskList()
        {
            UpdateStatusItem[] updateTaskList = Tvsu.Engine.UpateTaskListDataBase.Instance.GetUpdateStatusList();
            if (updateTaskList != null)
            {
                Dictionary<string, Tvsu.Beans.Update> packageID2UpdateTable = new Dictionary<string, Tvsu.Beans.Update>();
                Dictionary<Tvsu.Beans.Update, string> update2PackageIDTable = new Dictionary<Tvsu.Beans.Update, string>();
                // Both lookup tables start empty and are filled by reference; only the
                // package-id-to-update table is read below.
                PluginDataBase.Instance.GetPluginDataBase(ref packageID2UpdateTable, ref update2PackageIDTable);

                // Counts only emitted items, so indices stay contiguous. With statuses [A, B, C]
                // where B has no plugin entry, A gets "0" and C gets "1".
                int i = 0;
                ArrayList updateInfoList = new ArrayList();
                foreach (UpdateStatusItem updateStatusItem in updateTaskList)
                {
                    // Status entries whose package id is unknown to the plugin database are
                    // dropped silently rather than reported.
                    if (packageID2UpdateTable.ContainsKey(updateStatusItem.PackageID))
                    {
                        Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem packageItem = new Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem();
                        packageItem.PackageItemIndex = i.ToString();
                        packageItem.PackageID = updateStatusItem.PackageID;
                        packageItem.PackageState = UpateTaskListDataBase.GetStatusStringForResponse(updateStatusItem.Status);
                        // Compares the raw stored status, not the mapped response string. After a
                        // restart, an item still stored as installing is reported as "installing",
                        // whatever GetStatusStringForResponse returned.
                        if (updateStatusItem.Status == UpdateTaskStatus.installing.ToString())
                        {
                            if (Tvsu.Util.SystemStateManager.IsSystemRestarted())
                            {
                                packageItem.PackageState = "installing";
                            }
                        }

                        Tvsu.Beans.Update update = packageID2UpdateTable[updateStatusItem.PackageID];
                        packageItem.PackageName = update.Package.Name;
                        packageItem.PackageDisplayName = update.Title;
                        packageItem.PackageVersion = update.Package.Version;
                        packageItem.DiskSpaceRequired = update.DiskSpaceNeeded.ToString();
                        packageItem.PackageVendor = update.Package.Vendor.VendorValue;

                        // The install date comes from a second lookup in the engine database, not
                        // from the plugin bean used for the other fields.
                        Tvsu.Beans.Update updateInfo = Tvsu.Engine.DataBase.Instance.GetUpdate(update);
                        // InstallDate is treated as a tick count and written in the sortable "s"
                        // pattern. A value of 0 gives "0001-01-01T00:00:00".
                        packageItem.InstallDate = new DateTime(updateInfo.InstallDate).ToString("s");
                        logger.Info(string.Format("GetUpdateTaskList package installdate: {0}, package id:{1}", updateInfo.InstallDate, updateStatusItem.PackageID));

                        IList readmeList = update.GetReadmeFiles();
                        // Only the first readme entry is considered; any others are ignored.
                        if (readmeList.Count > 0)
                        {
                            Telrevex.FileDownloader.FileToDownloadBean readMeInfo = (Telrevex.FileDownloader.FileToDownloadBean)readmeList[0];
                            if (readMeInfo != null)
                            {
                                //we do not support html readme format on Windows XP wmi inteface
                                if (readMeInfo.ServerPath.EndsWith(".html") == false || Tvsu.Environment.EnvironmentManager.Instance.IsReadmeHtmlSupported)
                                {
                                    packageItem.ReadmeUrl = readMeInfo.ServerPath;
                                }
                            }
                        }

                        // The severity type is written to both PackageType and PackageSeverity.
                        // The separate Type field below comes from Package.PackageType instead.
                        if (update.Package.Severity != null)
                        {
                            packageItem.PackageType = update.Package.Severity.Type.ToString();
                            packageItem.PackageSeverity = update.Package.Severity.Type.ToString();
                        }

                        if (update.Package.Reboot != null)
                        {
                            packageItem.PackageRebootType = update.Package.Reboot.Type.ToString();
                        }

                        if (update.Package.ReleaseDate != null)
                        {
                            packageItem.PackageReleaseDate = update.Package.ReleaseDate.Date.ToString();
                        }

                        if (update.Package.PackageType != null)
                        {
                            packageItem.Type = update.Package.PackageType.Type.ToString();
                        }
                        packageItem.PackageSize = update.DownloadSize.ToString();

                        updateInfoList.Add(packageItem);
                        i++;
                    }
                }

                // The typed overload of ToArray builds a PackageItem[], so the `as` cast does not
                // yield null here.
                return updateInfoList.ToArray(typeof(Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem)) as Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem[];
            }
            else
            {
                // A null status list is passed through as null, so callers must tell "no list"
                // apart from an empty array.
                return null;
            }
        }

        /// <summary>
        /// Maps the stored launch mode string to a Trigger value. It falls back to Manual when the
        /// string is null or empty, or when it does not parse.
        /// </summary>
        public MetricEventFactory.Constants.Trigger GetTrigger()
        {
            MetricEventFactory.Constants.Trigger trigger = MetricEventFactory.Constants.Trigger.Manual;
            String triggerStr = Tvsu.Engine.UpateTaskListDataBase.Instance.GetLaunchMode();
            if (!string.IsNullOrEmpty(triggerStr))
            {
                try
                {
                    // Enum.Parse is case-sensitive here, so a stored value that differs only in
                    // case from a member name fails and is logged.
                    trigger = (MetricEventFactory.Constants.Trigger)Enum.Parse(typeof(MetricEventFactory.Constants.Trigger), triggerStr);
                }
                catch
                {
                    logger.Info("Fail to parse " + triggerStr + " to trigger");
                }
            }
            return trigger;
        }

        /// <summary>
        /// Drops pending package ids that no longer appear in a fresh available-updates query, and
        /// removes them from the task database too. This only happens when the database says a
        /// refresh is needed; otherwise the input array is returned unchanged. On any exception the
        /// input array is returned, because pendingList is only reassigned at the end.
        /// </summary>
        async private Task<string[]> GetRefreshedPendingUpdateList(string[] tempPendingList)
        {
            string[] pendingList = tempPendingList;
            try
            {
                if (UpateTaskListDataBase.Instance.NeedToRefreshUpdateList())
                {
                    logger.Info("Refresh pending update list begin!");
                    // ToList throws on a null input array; the catch below logs it and null is
                    // returned.
                    List<string> arrayPendingList = tempPendingList.ToList<string>();
                    List<string> newPendingList = new List<string>();
                    Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationRequest requestXml = new UpdateInformationRequest();
                    requestXml.Language = "en";

                    // The query uses a fixed "en" language and the RUNASIMP execute type. Its
                    // result is only used to test which pending ids are still offered.
                    var dynResponse = await SystemUpdate_GetAvailableUpdates(requestXml, mydelegate,
            Telrevex.Util.Enum.ExecuteType.RUNASIMP, true, false);

                    UpdateInformationResponse xmlResponse = dynResponse;
                    List<string> removelist = new List<string>();
                    // Pending ids are kept in their original order, without duplicates. Pending
                    // [A, B, A] against available [A, C] gives newPendingList [A] and removelist
                    // [B].
                    if (xmlResponse.UpdateInfo != null && xmlResponse.UpdateInfo.Length != 0)
                    {
                        foreach (string packageId in arrayPendingList)
                        {
                            bool found = false;
                            foreach (UpdateInformation updateInfo in xmlResponse.UpdateInfo)
                            {
                                if (packageId == updateInfo.PackageID)
                                {
                                    found = true;
                                    break;
                                }
                            }

                            if (found == false)
                            {
                                removelist.Add(packageId);
                            }
                            else if (newPendingList.Contains(packageId) == false)
                            {
                                newPendingList.Add(packageId);
                            }
                        }
                    }
                    else
                    {
                        // An empty or missing answer counts as "nothing available": every pending
                        // id is removed and the returned list is empty.
                        removelist = arrayPendingList;
                    }

                    if (removelist.Count > 0)
                    {
                        // Removal is persisted only when something is dropped, so an unchanged
                        // list causes no database write.
                        UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(removelist.ToArray());
                    }

                    pendingList = newPendingList.ToArray();
                    logger.Info("Refresh pending update list end!");
                }
            }
            catch (Exception e)
            {
                logger.Severe("Exception: GetRefreshedPendingUpdateList " + e.Message);
            }
            return pendingList;
        }


        /// <summary>
        /// Applies the general directory permission setup, then checks permissions on the
        /// GeneralDownload folder under the common application data folder. There is no catch here,
        /// so exceptions reach the caller.
        /// </summary>
        public void CheckDirectoryPermission()
        {
            Telrevex.Util.Utilities.SetDirectoryPermission();
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage", "AddinData", "ZenviDex", "GeneralDownload");
            Telrevex.Util.Utilities.CheckDirectoryPermission(folder);
        }

        /// <summary>
        /// Sets up the schedule state for this machine. It may create a once task, then either
        /// creates the plugin schedule (not LDM) or removes plugin tasks (LDM). Defer settings are
        /// cleared when their owner does not match the current controller. Exceptions are logged
        /// and also sent as a metric, so the caller never sees them.
        /// </summary>
        public void CreateScheduleSubscription()
        {
            try
            {
                // Permission setup runs only when the schedule app-data folder is missing, so an
                // existing folder is left as it is.
                if (!Directory.Exists(ConfigScheduleTaskSubscription.GetAppDataFolder()))
                    Telrevex.Util.Utilities.SetDirectoryPermission();

                // The start is local time. If it is 10:00 now, the once task starts at 11:30 on a
                // build reported as Win11 and at 10:05 otherwise.
                if (NeedCreateOnceTask())
                {
                    if (IsWin11())
                    {
                        CreateOnceTask(DateTime.Now.AddMinutes(90));
                    }
                    else
                    {
                        CreateOnceTask(DateTime.Now.AddMinutes(5));
                    }
                }

                if (Tvsu.Environment.EnvironmentManager.Instance.IsControlledByLDM() == false)
                {
                    // if controlled by cloud and LDM is leaving, clear the defer and disable settings
                    if (IsDeferTaskCreatedByLDM())
                    {
                        _DeferUpdatesAgent?.ClearDeferSettings();
                        _ScheduleUpdateAgent?.DeleteDeferTask();
                        Defer.DeferralContext.Instance().Clear();
                    }
                    // The plugin task schedule is (re)created in the non-LDM branch whether or not
                    // the LDM defer cleanup ran.
                    _ScheduleUpdateAgent?.CreateTaskSchedule();
                }
                else
                {
                    // if controlled by LDM clear all scheduled tasks created in plugin
                    _ScheduleUpdateAgent?.DeleteScheduleTaskForLDM();
                    // A defer task that LDM created is kept while LDM is in control; only
                    // plugin-owned defer settings and tasks are cleared.
                    if (IsDeferTaskCreatedByLDM() == false)
                    {
                        _DeferUpdatesAgent?.ClearDeferSettings();
                        _ScheduleUpdateAgent?.DeleteDeferTask();
                    }
                }
            }
            catch (Exception e)
            {
                // The same message is formatted twice: once for the log and once for the
                // schedule-subscription metric.
                logger.Info(string.Format("Exception while handling CreateSchedule exception info:{0}", e.ToString()));
                SendScheduleSubscriptionMetric(string.Format("Exception while handling CreateSchedule exception info:{0}", e.ToString()));
            }
        }

        /// <summary>
        /// Hands the CREATEONCE command and the start time, formatted with the sortable "s"
        /// pattern, to ConfigScheduleTaskSubscription.
        /// </summary>
        private static void CreateOnceTask(DateTime startTime)
        {
            ConfigScheduleTaskSubscription.Execute(new string[] { "CREATEONCE", startTime.ToString("s") });
        }

        /// <summary>
        /// Creates the pending-update once task, due one minute from now, only when the Task
        /// Scheduler has no task at PendingUpdateOnceTaskPath. An existing task is left untouched
        /// and just logged.
        /// </summary>
        private static void CreatePendingUpdateOnceScheduleTask()
        {
            using (Microsoft.Win32.TaskScheduler.TaskService taskService = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                using (Microsoft.Win32.TaskScheduler.Task task = taskService.GetTask(ConfigScheduleTaskSubscription.PendingUpdateOnceTaskPath))
                {
                    // GetTask returns null for a missing path. A using block over a null reference
                    // is allowed in C# and simply skips Dispose.
                    if (task == null)
                    {
                        logger.Info(string.Format("CreatePendingUpdateOnceScheduleTask - Create " + ConfigScheduleTaskSubscription.PendingUpdateOnceTaskPath + " task!"));
                        ConfigScheduleTaskSubscription.Execute(new string[] { "CREATE_PENDING_ONCE", DateTime.Now.AddMinutes(1).ToString("s") });
                    }
                    else
                    {
                        logger.Info(string.Format("CreatePendingUpdateOnceScheduleTask - " + ConfigScheduleTaskSubscription.PendingUpdateOnceTaskPath + " is exist!"));
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a once task must be created, using a registry marker so the plugin XML
        /// is probed only once. LDM control or the preload-only folder always give false. If the
        /// marker is already set, the answer is false. If the marker is empty and the XML exists,
        /// the answer is true only when the plugin's run-once task exists and never ran; otherwise
        /// the marker is written. If the marker is empty and the XML is missing, the answer is
        /// true.
        /// </summary>
        private bool NeedCreateOnceTask()
        {
            if (Tvsu.Environment.EnvironmentManager.Instance.IsControlledByLDM())
            {
                return false;
            }
            if (Directory.Exists(_FolderOnlyHaveInPreloadOS))
            {
                return false;
            }

            bool OnceSchtaskCreated = false;

            // Check the OnceTaskCreated registry as well
            string updateOnceTaskPluginPath = _ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();
            // The XML path lookup above sits outside this try, so its exceptions propagate to
            // CreateScheduleSubscription. Failures inside the try leave the result false.
            try
            {

                RegistryHelper regHelper = new RegistryHelper();
                string onceTaskCreated = regHelper.QueryValue("HKLM\\SOFTWARE\\Evritra\\SystemUpdateAddin\\scheduler", "OnceTaskCreated", false);

                if (File.Exists(updateOnceTaskPluginPath))
                {
                    // Returns before the marker is written. The marker stays empty and the same
                    // check repeats on the next call until the run-once task has run or
                    // disappears.
                    if (PluginRunOnceTaskExistsAndNeverRan() && string.IsNullOrEmpty(onceTaskCreated))
                    {
                        return true;
                    }

                    if (string.IsNullOrEmpty(onceTaskCreated))
                    {
                        // Mark the registry so that we don't probe the xml on the next law.
                        regHelper.WriteValue("HKLM\\SOFTWARE\\Evritra\\SystemUpdateAddin\\scheduler",
                            "OnceTaskCreated",
                            "True",
                            false,
                            RegistryValueType.REG_SZ);
                    }
                }
                else
                {
                    // The one-time scheduled task description XML doesn't exist.
                    if (string.IsNullOrEmpty(onceTaskCreated))
                    {
                        // A missing XML with no marker means no once task was ever set up, so one
                        // is requested. The marker is not written on this path.
                        OnceSchtaskCreated = true;
                    }
                }
            }
            catch
            {
            }

            return OnceSchtaskCreated;
        }

        /// <summary>
        /// Asks ConfigScheduledTask about a single fixed plugin run-once task path and returns its
        /// answer unchanged.
        /// </summary>
        private static bool PluginRunOnceTaskExistsAndNeverRan()
        {
            if (ConfigScheduledTask.ConfigScheduledTask.PluginRunOnceTaskExistsAndNeverRan("Evritra\\ImController\\Plugins\\EvritraSystemUpdatePlugin_TVSUUpdateTask_Once"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads CurrentBuildNumber from the registry and treats any build of 21000 or higher as
        /// Win11. For example, "22000" gives true and "19045" gives false. A registry read failure
        /// gives false.
        /// </summary>
        private static bool IsWin11()
        {
            bool isWin11 = false;
            try
            {
                // Win11: 21996
                string currentBuildNumber = Telrevex.Util.RegistryUtilities.ReadSZ(Telrevex.Util.RegistryUtilities.REGUTIL_KEYS.REGUTIL_KEY_LOCAL_MACHINE, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber");
                int buildNumber = int.MaxValue;
                // TryParse writes 0 into buildNumber when the string is null or not numeric, so
                // the int.MaxValue start value never survives a failed parse. That case yields
                // false.
                int.TryParse(currentBuildNumber, out buildNumber);
                if (buildNumber >= 21000)
                {
                    isWin11 = true;
                }
            }
            catch
            {
            }
            return isWin11;
        }

        /// <summary>
        /// Translates a client id into the app name used elsewhere in the agent. A null or empty id
        /// gives null; the four known ids map to their constants.
        /// </summary>
        public string GetAppNameFromClientId(string clientId)
        {
            string appName = null;
            if (String.IsNullOrEmpty(clientId) == false)
            {
                // Unknown ids fall through the switch, so the id itself is returned. "Other" gives
                // "Other".
                appName = clientId;
                switch (clientId)
                {
                    case "Commercial":
                        appName = CURRENT_LE_UAP_NAME;
                        break;
                    case "Consumer":
                        appName = CURRENT_UAP_NAME;
                        break;
                    case "Baiying":
                        appName = CURRENT_BAIYING_APP_NAME;
                        break;
                    case CLIENTID_LDM:
                        appName = CURRENT_LDM_APP_NAME;
                        break;
                }
            }
            return appName;
        }

        /// <summary>
        /// Marks packages as Selected in the task database when they were downloaded or prefetched
        /// but are not in the order list. If there is no order list at all, every package in
        /// DownloadAndInstallList is marked. A null DownloadAndInstallList changes nothing, and
        /// exceptions are only logged.
        /// </summary>
        private void RefreshUpdateTaskListAfterOrder(Tvsu.Beans.Update[] DownloadAndInstallList, Tvsu.Beans.Update[] OrderList)
        {
            try
            {
                ArrayList packageListToUpdateState = new ArrayList();
                if (DownloadAndInstallList != null)
                {
                    if (OrderList != null)
                    {
                        // The comparison runs only when the download list is strictly longer.
                        // Download [A, B, C] with order [A, C] marks B. Lists of equal length mark
                        // nothing, even if their ids differ.
                        if (DownloadAndInstallList.Length > OrderList.Length)
                        {
                            foreach (Tvsu.Beans.Update downloadPackage in DownloadAndInstallList)
                            {
                                bool found = false;
                                foreach (Tvsu.Beans.Update orderPackage in OrderList)
                                {
                                    if (downloadPackage.Package.Id == orderPackage.Package.Id)
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                if (found == false)
                                {
                                    //Set state=Selected
                                    packageListToUpdateState.Add(downloadPackage);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only Prefetched packages,but no OrderList
                        packageListToUpdateState.AddRange(DownloadAndInstallList);
                    }
                }
                if (packageListToUpdateState.Count > 0)
                {
                    foreach (Tvsu.Beans.Update updateItem in packageListToUpdateState.ToArray(typeof(Tvsu.Beans.Update)) as Tvsu.Beans.Update[])
                    {
                        // Packages are matched by Package.Id. The third argument is passed as
                        // false for every status change made here.
                        UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(updateItem.Package.Id, UpdateTaskStatus.Selected, false);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Info("Exception RefreshUpdateTaskListAfterOrder :" + e.Message);
            }
        }

        /// <summary>
        /// Dispatches a control request by its type string and reports the outcome in
        /// controlreturn. A null request, or an unrecognized type, gives a response whose
        /// controlreturn is unset. A null control member throws inside the try, and the exception
        /// is only logged.
        /// </summary>
        public ControlUpdateResponse SystemUpdate_ControlUpdateProgress(ControlUpdateRequest requestXml)
        {
            ControlUpdateResponse response = new ControlUpdateResponse();
            try
            {
                if ((requestXml != null))
                {
                    ControlReturn controlReturn = new ControlReturn();
                    bool pauseVBSFlag = false;
                    // CancelDownload and InstallCancel block the calling thread until the
                    // running-instance flag clears. The other cases return right away.
                    switch (requestXml.control.type)
                    {
                        case "CancelSearch":
                            String bufferUpdateTaskStage = Tvsu.Engine.UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                            if (bufferUpdateTaskStage == UpdateTaskStage.checking.ToString())
                            {
                                // This flag is set only when the stored stage is checking, so
                                // other code can tell a user cancel from a normal end of the
                                // check.
                                IsCancelingWhenChecking = true;
                                logger.Info(string.Format("IsCancelingWhenChecking set true!"));
                            }
                            PluginController.Instance.Cancel("Search");
                            controlReturn.type = "CancelSearch";
                            controlReturn.Status = Result.Success.ToString();
                            response.controlreturn = controlReturn;
                            // CancelSearch always reports Success, whatever Cancel("Search")
                            // achieved. It then resets the session id to 0.
                            Tvsu.Engine.UpateTaskListDataBase.Instance.SetUpdateTaskSessionId(0);

                            // Clear UpdateInfo in xml to avoid competition between CheckForUpdatesThread and CancelSearch Thread. Sql is not using the xml to read the updatelist anyway.
                            CheckForUpdatesResult checkForUpdatesResult = new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.CheckForUpdatesResult();
                            // The stored result carries the numeric value of CancelledByUser as a
                            // string, with no update list.
                            checkForUpdatesResult.Status = Convert.ToUInt32(Tvsu.Logic.ProgressThread.ResultStatus.CancelledByUser).ToString();
                            checkForUpdatesResult.UpdateInfo = null;
                            UpateTaskListDataBase.Instance.SetCheckForUpdatesResult(checkForUpdatesResult);

                            break;

                        case "PauseDownload":
                            pauseVBSFlag = PluginController.Instance.PauseDownload();
                            controlReturn.type = "PauseDownload";
                            if (pauseVBSFlag)
                            {
                                controlReturn.Status = Result.Success.ToString();
                            }
                            else
                            {
                                controlReturn.Status = Result.Failure.ToString();
                            }
                            response.controlreturn = controlReturn;

                            break;

                        case "ResumeDownload":
                            pauseVBSFlag = PluginController.Instance.ResumeDownload();
                            controlReturn.type = "ResumeDownload";
                            if (pauseVBSFlag)
                            {
                                controlReturn.Status = Result.Success.ToString();
                            }
                            else
                            {
                                controlReturn.Status = Result.Failure.ToString();
                            }
                            response.controlreturn = controlReturn;

                            break;

                        case "CancelDownload":
                            pauseVBSFlag = PluginController.Instance.Cancel("Download");
                            controlReturn.type = "CancelDownload";
                            if (pauseVBSFlag == true)
                            {
                                controlReturn.Status = Result.Success.ToString();
                            }
                            else
                            {
                                controlReturn.Status = Result.Failure.ToString();
                            }
                            response.controlreturn = controlReturn;

                            // The stage is reset and the status list cleared only when the cancel
                            // succeeded. A failed cancel leaves the task list as it was.
                            if (pauseVBSFlag == true)
                            {
                                UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
                                UpateTaskListDataBase.Instance.ClearUpdateStatusList();
                            }

                            // This polls every 100 ms with no timeout. If the running flag never
                            // clears, the request thread never returns.
                            while (GetInstanceRunningValue())
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            break;

                        case "InstallCancel":
                            pauseVBSFlag = PluginController.Instance.Cancel("Install");
                            controlReturn.type = "InstallCancel";
                            if (pauseVBSFlag == true)
                            {
                                controlReturn.Status = Result.Success.ToString();
                            }
                            else
                            {
                                controlReturn.Status = Result.Failure.ToString();
                            }
                            response.controlreturn = controlReturn;
                            while (GetInstanceRunningValue())
                            {
                                System.Threading.Thread.Sleep(100);
                            }

                            break;
                        // CloseUI reports the cancel result but, unlike the download and install
                        // cancels, does not wait for running instances.
                        case "CloseUI":
                            pauseVBSFlag = PluginController.Instance.Cancel("CloseUI");
                            controlReturn.type = "CloseUI";
                            if (pauseVBSFlag == true)
                            {
                                controlReturn.Status = Result.Success.ToString();
                            }
                            else
                            {
                                controlReturn.Status = Result.Failure.ToString();
                            }
                            response.controlreturn = controlReturn;
                            break;
                    }
                } /// end of "if (requestXml != null)"
            }
            catch (Exception e)
            {
                // The log line includes the request object itself, formatted through its ToString.
                logger.Info(string.Format("Exception while handling ControlUpdateProgress contract request.\r\n{0}\r\n exception info:{1}", requestXml, e.ToString()));
            }

            return response;
        }

        /// <summary>
        /// Reacts to system suspend. It starts background install detection, records the suspend in
        /// EnvironmentManager, and stops whatever stage is active. Checking and downloading are
        /// cancelled and the running flag is cleared. Installing is only flagged, so
        /// HandleResumeEvent knows to leave it alone.
        /// </summary>
        public void HandleSuspendEvent()
        {
            try
            {
                logger.Info("HandleSuspendEvent");

                // Detect Install background to set standby status.
                UpateTaskListDataBase.Instance.BeginToDetectInstall(new detectInstallProgressDelegate(SystemUpdate_DetectInstallCallBack));

                string state = Tvsu.Engine.UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                logger.Info($"HandleSuspendEvent - current stage is {state}");

                // The flag is cleared first so a value from an earlier suspend cannot carry into
                // this one. It is set again only in the installing branch.
                EnvironmentManager.Instance.IsSuspendWhenInstall = false;
                EnvironmentManager.Instance.IsSystemSuspend = true;
                EnvironmentManager.Instance.IsSystemResume = false; 

                // Stages are compared as strings, because GetUpdateTaskStage returns the enum name
                // rather than the enum value.
                if (UpdateTaskStage.downloading.ToString() == state)
                {
                    PluginController.Instance.Cancel("Download");
                    Set_IsInstancesRunning(false);
                }
                else if (UpdateTaskStage.checking.ToString() == state)
                {
                    PluginController.Instance.Cancel("Search");
                    Set_IsInstancesRunning(false);
                }
                else if (UpdateTaskStage.installing.ToString() == state)
                {
                    EnvironmentManager.Instance.IsSuspendWhenInstall = true;
                }
            }
            catch (Exception e)
            {
                logger.Severe("Exception: SystemUpdateAgent-HandleSuspendEvent " + e.Message);
            }
        }

        /// <summary>
        /// Reacts to system resume. It records the resume, waits, and re-runs the task-list check,
        /// then clears the running flag, cancels keep-alive and unloads the addin. As an async void
        /// method it cannot be awaited. Everything before the first await, including the
        /// Thread.Sleep, runs on the caller's thread.
        /// </summary>
        async public void HandleResumeEvent()
        {
            try
            {
                EnvironmentManager.Instance.IsSystemSuspend = false;
                EnvironmentManager.Instance.IsSystemResume = true;
                EnvironmentManager.Instance.ResumeDateTime = DateTime.Now;

                logger.Info("HandleResumeEvent");

                // Returning from inside the try skips the cleanup after the catch. After an
                // install-time suspend, the running flag, keep-alive and addin stay as they were.
                if (EnvironmentManager.Instance.IsSuspendWhenInstall)
                {
                    return;
                }

                // The wait is 5 seconds when either desktop app process is found and 120 seconds
                // otherwise. In both cases the current thread is blocked.
                if (IsVantageRunning() || (Tvsu.Util.Tools.IsVantage3Running()))
                {
                    System.Threading.Thread.Sleep(5000);
                }
                else
                {
                    System.Threading.Thread.Sleep(120000);
                }

                // This early return also skips the cleanup below, so the instance already running
                // keeps its own flag and keep-alive.
                if (Get_IsInstancesRunning())
                {
                    logger.Info("HandleResumeEvent - Instances is running!");
                    return;
                }

                if (string.IsNullOrEmpty(MetricEventFactory.LaunchMode))
                {
                    MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.Manual.ToString();
                }

                // Keep-alive is requested before the check so the addin is not unloaded while
                // CheckUpdateTasklist runs. It is released by CancelKeepAlive below.
                AddinEnvironment.RequestKeepAlive();

                await CheckUpdateTasklist(null);
            }
            catch (Exception e)
            {
                logger.Severe("Exception: SystemUpdateAgent-HandleResumeEvent " + e.Message);
            }

            // Reached after a completed check or a caught exception. The flag is cleared before
            // CancelKeepAlive and UnloadAddin, because both refuse while an instance is reported
            // as running.
            logger.Info("HandleResumeEvent - Set IsInstancesRunning as false");
            Set_IsInstancesRunning(false);

            CancelKeepAlive();
            UnloadAddin();
        }

        /// <summary>
        /// Exits the addin environment only when nothing still needs it, and returns true only in
        /// that case. Each refusal, and any exception, returns false with the addin left loaded.
        /// </summary>
        public bool UnloadAddin(bool forContract = false)
        {
            try
            {
                Boolean isInThirdRequest = ContractAgent.CheckThirdRequestRunning();
                if (isInThirdRequest == true)
                {
                    return false;
                }

                if (_isDelayedRestartRunning)
                {
                    logger.Info(String.Format("The delayed restart is running, not to unload plugin"));
                    return false;
                }

                if (GetInstanceRunningValue())
                {
                    logger.Info(String.Format("Could not Unload the Addin, there is an instance running"));
                    return false;
                }

                // Callers serving a contract pass true to skip the desktop app process check. The
                // other refusals still apply.
                if (!forContract)
                {
                    if (IsVantageRunning() || (Tvsu.Util.Tools.IsVantage3Running()))
                    {
                        return false;
                    }
                }

                logger.Info("Unload SystemUpdatePlugin");

                logger.Info(string.Format("CheckThirdRequestRunning: {0}", isInThirdRequest));

                // Exit is the last step, reached only after every check above has passed.
                AddinEnvironment.Exit();
                return true;
            }
            catch (Exception e)
            {
                logger.Severe("Exception is generated when UnloadPlugin : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Releases the keep-alive requested by the addin under the same refusal rules as
        /// UnloadAddin. It adds a dock WMI check and drops the desktop app process check. It
        /// returns true only when AddinEnvironment.CancelKeepAlive was called.
        /// </summary>
        public bool CancelKeepAlive()
        {
            try
            {
                Boolean isInThirdRequest = ContractAgent.CheckThirdRequestRunning();
                if (isInThirdRequest == true)
                {
                    return false;
                }

                if (_isDelayedRestartRunning)
                {
                    logger.Info(String.Format("The delayed restart is running, not to CancelKeepAlive addin"));
                    return false;
                }

                // isDockWMIRunning is read while holding isDockWMILock, so the check sees the
                // value under the same lock the dock code exposes.
                lock (DockAutoUpdate.isDockWMILock)
                {
                    if (Dock.DockAutoUpdate.isDockWMIRunning)
                    {
                        logger.Info(String.Format("Dock WMI function is running, not to CancelKeepAlive addin"));
                        return false;
                    }
                }

                if (GetInstanceRunningValue())
                {
                    logger.Info(String.Format("Could not CancelKeepAlive the Addin, there is an instance running"));
                    return false;
                }

                logger.Info("Cancel keepalive SystemUpdateAddin");

                logger.Info(string.Format("CheckThirdRequestRunning: {0}", isInThirdRequest));

                AddinEnvironment.CancelKeepAlive();
                return true;
            }
            catch (Exception e)
            {
                logger.Severe("Exception is generated when CancelKeepAlive : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Each factory below builds a new collaborator from concrete wrappers; none of them caches
        /// its result. This one passes an EnvironmentUtilitiesWrapper to DeferUpdatesAgent.Create.
        /// </summary>
        private DeferUpdatesAgent CreateDeferAgent()
        {
            return DeferUpdatesAgent.Create(new Common.telrevex_util.EnvironmentUtilitiesWrapper());
        }

        /// <summary>
        /// Wraps a new RegistryHelper for AD policy reads.
        /// </summary>
        private IADPolicyAgentWrapper CreateADPolicyAgentWrapper()
        {
            return new ADPolicyAgentWrapper(new RegistryHelper());
        }

        /// <summary>
        /// Builds the schedule agent through its Create method with a new environment wrapper, the
        /// same way the defer agent is built.
        /// </summary>
        private ScheduleUpdateBaseAgent CreateScheduleAgent()
        {
            return ScheduleUpdateBaseAgent.Create(new Common.telrevex_util.EnvironmentUtilitiesWrapper());
        }

        /// <summary>
        /// The reader gets a file wrapper, the shared EnvironmentManager instance, a new
        /// ConfigScheduleTaskSubscription and this agent's logger.
        /// </summary>
        private ScheduleUpdateXMLReader CreateScheduleXMLReader()
        {
            FileWrapper fileWrapper = new FileWrapper();
            ConfigScheduleTaskSubscription configSchedule = new ConfigScheduleTaskSubscription();
            return new ScheduleUpdateXMLReader(fileWrapper, Tvsu.Environment.EnvironmentManager.Instance, configSchedule, logger);
        }

        /// <summary>
        /// Combines registry access and schedule tool wrappers for the active-hours logic, logging
        /// through this agent's logger.
        /// </summary>
        private IScheduleUpdateActiveHours CreateScheduleUpdateActiveHours()
        {
            var registryWrapper = new RegistryHelper();
            var toolScheduleWrapper = new Tool_ScheduleWrapper();
            return new ScheduleUpdateActiveHours(registryWrapper, toolScheduleWrapper, logger);
        }

        /// <summary>
        /// Returns true when at least one process with the fixed desktop app name exists. Lookup
        /// exceptions are logged and treated as "not running".
        /// </summary>
        private bool IsVantageRunning()
        {
            try
            {
                Process[] processesVantage = Process.GetProcessesByName("Evritra.Discovery");
                if (processesVantage != null && processesVantage.Length >= 1)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Severe("Exception is generated when UnloadPlugin : " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the installed version of the app package with the given family name, or an empty
        /// string when none is found or the lookup throws. A non-empty simulated version in
        /// EnvironmentManager overrides the lookup for every family name.
        /// </summary>
        private string GetCurrentUWPVersion(string familyName)
        {
            if (!string.IsNullOrEmpty(Tvsu.Environment.EnvironmentManager.Instance.SimulatedUapVersion))
            {
                return Tvsu.Environment.EnvironmentManager.Instance.SimulatedUapVersion;
            }

            string version = "";
            try
            {
                Telrevex.DataTypes.PackageLocator pLocator = new Telrevex.DataTypes.PackageLocator();
                // A null package information result means the family is not installed, and the
                // empty string is returned.
                Telrevex.DataTypes.PackageInformation pInformation = pLocator.GetInstalledPackagesByFmailyName(familyName);
                if (pInformation != null)
                {
                    version = pInformation.AppVersion.ToString();
                }
            }
            catch (Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("Failed to get " + familyName + " version," + e.Message);
            }

            return version;
        }

        /// <summary>
        /// Tries three package family names in order and returns the first non-empty version.
        /// isForEnterprise is reset to false and becomes true only when the first two are empty and
        /// the third one supplies a version.
        /// </summary>
        private string GetCurrentVantageVersion(ref bool isForEnterprise)
        {
            string currentVantageVersion = string.Empty;
            isForEnterprise = false;

            // When a simulated version is set, the first lookup already returns it, so
            // isForEnterprise stays false.
            currentVantageVersion = GetCurrentUWPVersion(UAP_FAMILYNAME);
            if (string.IsNullOrEmpty(currentVantageVersion))
            {
                currentVantageVersion = GetCurrentUWPVersion(UAP_FAMILYNAME_BETA);
            }
            if (string.IsNullOrEmpty(currentVantageVersion))
            {
                currentVantageVersion = GetCurrentUWPVersion(UAP_VANTAGE_LE_FAMILYNAME);
                if (!string.IsNullOrEmpty(currentVantageVersion))
                {
                    isForEnterprise = true;
                }
            }
            return currentVantageVersion;
        }
    }
}
