/*
 * Runs update searches and download-and-install passes for a partial agent class, entered from
 * scheduled task events or from dock, command-line and scheduler triggers. OnScheduleEvent sorts
 * out which scheduled task fired, handles policy, installation and concurrency checks, then either
 * replays a stored deferred request or hands off to SearchAndDownloadInstallUpdates. That method
 * prepares the update task list for its trigger, fetches the available updates, filters them and
 * passes the result to DownloadAndInstallByParam. The shared _triggerType field is set for one
 * search pass and reset in a finally block. The keep-alive request, the instance-running flag and
 * the schedule status are paired with their cancel, clear or stop calls on most exit paths.
 */
#region

using Evritra.Vantage.SystemUpdateAddin.Config;
using Evritra.Vantage.SystemUpdateAddin.Defer;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.Util;
using Tvsu.UpdateHistory;
using Telrevex.Util;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using ThreadStatus = Tvsu.Logic.ProgressThread.ThreadStatus;
using ResultStatus = Tvsu.Logic.ProgressThread.ResultStatus;
using ExecuteType = Telrevex.Util.Enum.ExecuteType;
using SchedulePackageType = Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.SchedulePackageType;
using RecommendedSwitch = Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.RecommendedSwitch;
using PackageTypeSwitch = Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.PackageTypeSwitch;

#endregion

namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Wraps each package ID in an Item marked for download and install and sends them as one
        /// request. Returns the ThreadStatus from the result tuple, or default(ThreadStatus) when
        /// the list is null or empty, the call returns null, or an exception is caught and logged.
        /// </summary>
        private async Task<ThreadStatus> DownloadAndInstallUpdatesByList(string[] updatelist, ConfirmOptions confirmOptions = null)
        {
            ThreadStatus threadStatusToReturn = default(ThreadStatus);
            try
            {
                if ((updatelist != null) && (updatelist.Length != 0))
                {
                    var appList = new System.Collections.ArrayList();

                    foreach (var packageName in updatelist)
                    {
                        var app = new Item { PackageID = packageName };
                        app.action = DownloadInstallAciton.DownloadAndInstall.ToString();
                        appList.Add(app);
                    }
                    DownloadAndInstallRequest request = new DownloadAndInstallRequest();
                    request.UpdateItem = (appList.ToArray(typeof(Item)) as Item[]);

                    var resultTuple = await DownloadAndInstallUpdatesAndHandleResult(request, 0, null, mydelegate, false, confirmOptions);
                    var threadStatus = resultTuple?.Item2;
                    // A null tuple yields a null Item2, so the default value set above is kept.
                    threadStatusToReturn = threadStatus ?? threadStatusToReturn;
                }
            }
            catch (Exception de)
            {
                logger.Info("DownloadAndInstallUpdatesByList exception: " + de.ToString());
            }
            return threadStatusToReturn;
        }

        /// <summary>
        /// Only the scheduler, dock and command-line execute types get their own preparation step.
        /// Every type then shares the search, filter and install steps.
        /// </summary>
        public async Task SearchAndDownloadInstallUpdates(
            ExecuteType executeType, string DockId,
            bool supportDefer, System.Action<SystemUpdateOptions>[] systemUpdateOptions, AutoUpdateRequest autoUpdateRequest = null, string clientId = null, bool supportLater = false, TriggerType triggerType = TriggerType.Unknown, bool autoClose = false, bool downloadBeforeConfirm = false)
        {
            // Stored on the instance so code running during this pass can read the trigger. The
            // finally block resets it to Unknown.
            _triggerType = triggerType;
            try
            {
                AddinEnvironment.RequestKeepAlive();
                logger.Info(executeType.ToString() + " Search and DownloadInstallUpdates start!");

                // Stays true unless a command-line request names include, exclude, reboot type or
                // package type filters.
                bool searchAllUpdates = true;
                if (executeType == ExecuteType.ClickDockAutoUpdate)
                {
                    UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDockUpdate();
                }
                else if (executeType == ExecuteType.Scheduler)
                {
                    string updateType = SchedulePackageType.Critical.ToString();
                    string includeRecommendedStatus = RecommendedSwitch.ON.ToString();
                    Dictionary<string, PackageTypeSwitch> scheduleupdates = new Dictionary<string, PackageTypeSwitch>();
                    // Fills updateType, includeRecommendedStatus and scheduleupdates through ref
                    // and the dictionary. When it returns false, the task stage goes back to idle
                    // and the method returns early. The finally block still resets the trigger and
                    // cancels the keep-alive, but the end log line is skipped.
                    if (IsNeedSchedulerAndGetSchedulerInfo(ref updateType, ref includeRecommendedStatus, scheduleupdates, EnvironmentManager.IsFirstTimeScheduler))
                    {
                        UpateTaskListDataBase.Instance.CreatUpateTaskListBeforeSchedulerSearch(EnvironmentManager.IsFirstTimeScheduler);
                        // Cleared after the first scheduler task list is created, so later runs
                        // skip first-time handling.
                        EnvironmentManager.IsFirstTimeScheduler = false;
                    }
                    else
                    {
                        UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
                        return;
                    }
                }
                else if (executeType == ExecuteType.CMDAutoUpdate)
                {
                    var appName = GetAppNameFromClientId(clientId);
                    UpateTaskListDataBase.Instance.CreatUpateTaskListBeforeCmdAutoUpdate(appName);
                    // Each check uses null-conditional access, so a null request or null array
                    // compares as null > 0, which is false. Example: a request with only Exclude =
                    // ["x"] makes searchAllUpdates false.
                    if (autoUpdateRequest?.Include?.Length > 0 || autoUpdateRequest?.Exclude?.Length > 0 ||
                        autoUpdateRequest?.RebootType?.Length > 0 || autoUpdateRequest?.PackageType?.Length > 0)
                    {
                        searchAllUpdates = false;
                    }
                }

                logger.Info("start to get available updates");
                UpdateInformationRequest updateInformationRequest = new UpdateInformationRequest();
                updateInformationRequest.Language = GetCurrentUserLanguage();
                UpdateInformationResponse updateInformationResponse = await SystemUpdate_GetAvailableUpdates(updateInformationRequest, mydelegate, executeType, searchAllUpdates, true);

                // Command-line runs skip history filtering. Other runs drop packages that the
                // update history map marks as installed last time.
                if (executeType != ExecuteType.CMDAutoUpdate)
                {
                    var updateHistoryMap = UpdateHistoryRecorder.Instance.GetUpdateHistoryMap();
                    if (updateHistoryMap != null)
                    {
                        RemoveInstalledLastTimePackage(updateInformationResponse, updateHistoryMap);
                    }
                }

                // An empty result only turns a Succeed status into NoUpdateAvailable. Other
                // statuses, such as failures, pass through unchanged. The status is stored as the
                // numeric enum value in string form.
                if (updateInformationResponse.UpdateInfo == null || updateInformationResponse.UpdateInfo.Length == 0)
                {
                    if (updateInformationResponse.Status == Convert.ToUInt32(ResultStatus.Succeed).ToString())
                    {
                        updateInformationResponse.Status = Convert.ToUInt32(ResultStatus.NoUpdateAvailable).ToString();
                    }
                }
                if (executeType == ExecuteType.ClickDockAutoUpdate)
                {
                    // The dock ID is passed with the response, so the dock handling sees the
                    // filtered list.
                    HandleDockWMI(updateInformationResponse, DockId);
                }
                await DownloadAndInstallByParam(executeType, supportDefer, updateInformationResponse, systemUpdateOptions, autoUpdateRequest, supportLater, autoClose, downloadBeforeConfirm);

            }
            catch (Exception exception)
            {
                logger.Info("SearchAndDownloadInstallUpdates exception: " + exception.ToString());
            }
            finally
            {
                _triggerType = TriggerType.Unknown;
                CancelKeepAlive();
            }
            logger.Info(executeType.ToString() + " Search and DownloadInstallUpdates end!");
        }

        /// <summary>
        /// Event names are compared case-insensitively except for the OnceTaskName check that sets
        /// the first-time flag, which uses an exact ordinal match.
        /// </summary>
        public async Task OnScheduleEvent(string scheduleEventName)
        {
            logger.Info("OnScheduleEvent() Start:" + scheduleEventName);
            try
            {
                SetMetricsPreference();
                // Applies to the weekly task, and to the defer task when the defer task was not
                // created by LDM. On an LDM-controlled machine, these tasks and the defer settings
                // are removed instead of run.
                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.WeeklyTaskName.ToLowerInvariant() || (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.DeferTaskName.ToLowerInvariant() && !IsDeferTaskCreatedByLDM()))
                {
                    if (EnvironmentManager.Instance.IsControlledByLDM())
                    {
                        _ScheduleUpdateAgent?.DeleteScheduleTaskForLDM();
                        _DeferUpdatesAgent?.ClearDeferSettings();
                        _ScheduleUpdateAgent?.DeleteDeferTask();
                        // This return is inside the try block, so the flag reset, keep-alive
                        // cancel, status stop and unload at the end of the method do not run on
                        // this path.
                        return;
                    }
                }

                // Only checked when the machine is not LDM-controlled. If none of the three client
                // apps is installed, the run is reported as not started and the addin unloads.
                if (!EnvironmentManager.Instance.IsControlledByLDM() && !EnvironmentUtilities.IsVantageInstalled() && !EnvironmentUtilities.IsVantageLEInstalled() && !EnvironmentUtilities.IsBaiyingInstalled())
                { // Check if Vantage or VantageLE or Baiying is installed, and message in log file.
                    logger.Info("OnScheduleEvent: Vantage not installed!");
                    SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: Vantage not installed! error while starting schedule task");
                    Set_IsInstancesRunning(false);
                    UnloadAddin(false); //Unload Addin if Vantage is not installed
                    return;
                }

                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.PendingUpdateOnceTaskName.ToLowerInvariant())
                {
                    // The pending-once task is removed before the run goes ahead. Later, this
                    // event name is excluded from the search branch.
                    ConfigScheduleTaskSubscription.Execute( new[] {"DELETE_PENDING_ONCE"} );
                }
                if (string.Compare(scheduleEventName, ConfigScheduleTaskSubscription.OnceTaskName) == 0)
                {
                    EnvironmentManager.IsFirstTimeScheduler = true;
                }
                // Waits for another running instance. There are up to five checks 60 seconds
                // apart, about five minutes in total. If the flag is still set after the last
                // check, the event is reported as not run and abandoned without clearing the flag.
                bool instanceRunningFlag = Get_IsInstancesRunning();
                if (instanceRunningFlag)
                {
                    int maxAttempt = 5;
                    for (int attempt = 0; instanceRunningFlag && attempt < maxAttempt; attempt++)
                    {
                        logger.Info($"OnScheduleEvent: instances is running! waiting it finished. Attempt: {attempt}");
                        await Task.Delay(60 * 1000);
                        instanceRunningFlag = Get_IsInstancesRunning();
                    }

                    if (instanceRunningFlag)
                    {
                        logger.Info("OnScheduleEvent: instances is still running!");
                        SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: instances is still running! error while starting schedule task");
                        return;

                    }
                    else
                    {
                        logger.Info("OnScheduleEvent: instances finish running");
                    }
                }

                // From here on, each exit path calls OnScheduleUpdateStop to balance this start.
                ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStart();

                // One-shot tasks are deleted before the update runs, so they do not fire again.
                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.DeferTaskName.ToLowerInvariant())
                {
                    ConfigScheduleTaskSubscription.Execute( new[] {"DELETEDEFER"} );
                }
                else if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.OnceTaskName.ToLowerInvariant())
                {
                    // A disabled run-once task gets the full cleanup before returning: the flag is
                    // cleared, the task status is updated, the schedule status is stopped and the
                    // addin unloads.
                    if (IsRunOnceTaskDisabled())
                    {
                        SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: IsRunOnceTaskDisabled returned true!");
                        Set_IsInstancesRunning(false);
                        ConfigScheduleTaskSubscription.UpdateRunOnceScheduledTaskStatus();
                        ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
                        UnloadAddin(false);
                        return;
                    }
                    else
                    {
                        ConfigScheduleTaskSubscription.Execute( new[] {"DELETEONCE"} );
                    }
                }

                // Marks metric events from this run as schedule-triggered.
                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.ScheduleTrigger.ToString();
                AddinEnvironment.RequestKeepAlive();
                Action<SystemUpdateOptions>[] systemUpdateOptions = GetScheduleUpdateOptions();

                await CheckUpdateTasklist(systemUpdateOptions);
                // An LDM-created defer task replays the request saved in DeferralContext. The
                // request is read before Clear is called, and the context is cleared before the
                // install starts.
                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.DeferTaskName.ToLowerInvariant() && IsDeferTaskCreatedByLDM())
                {
                    var downloadAndInstallRequest = DeferralContext.Instance().Data.downloadAndInstallRequest;
                    DeferralContext.Instance().Clear();
                    await DownloadAndInstallUpdatesAndHandleResult(downloadAndInstallRequest, 0, CLIENTID_LDM, null, true, null);
                }
                else if (UpateTaskListDataBase.Instance.GetUpdateTaskStage() == UpdateTaskStage.idle.ToString() &&
                         scheduleEventName.ToLowerInvariant() != ConfigScheduleTaskSubscription.PendingUpdateOnceTaskName.ToLowerInvariant())
                {
                    // Only reached when the task stage is idle and the event is not the
                    // pending-once task. Any other stage means a task list is already in progress,
                    // so no new search starts.
                    bool supportDefer = IsDeferSupported(scheduleEventName);
                    TriggerType type = TriggerType.Unknown;
                    if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.WeeklyTaskName.ToLowerInvariant())
                    {
                        type = TriggerType.AutoUpdate;
                        // A weekly run that has already taken place stops here with the usual
                        // cleanup.
                        if (WeeklyTaskHasRun())
                        {
                            logger.Info("The weekly task has already run");
                            Set_IsInstancesRunning(false);
                            CancelKeepAlive();
                            ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
                            UnloadAddin(false);
                            return;
                        }
                        // A pending defer task takes priority over the weekly run.
                        // OnScheduleEventFinished handles the exit.
                        if (_ScheduleUpdateAgent.IsDeferTaskExist())
                        {
                            logger.Info("The weekly task will not run because the defer task exists");
                            OnScheduleEventFinished();
                            return;
                        }
                    }
                    else if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.DeferTaskName.ToLowerInvariant())
                    {
                        type = TriggerType.DeferTask;
                    }
                    else if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.OnceTaskName.ToLowerInvariant())
                    {
                        type = TriggerType.RunonceTask;
                    }

                    var rr = new RegistryUtil.RegistryHelper();
                    // Records the current local time in sortable "s" format as LastScheduleRunning
                    // before the search begins.
                    rr.WriteValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin", "LastScheduleRunning", System.DateTime.Now.ToString("s"), false, RegistryUtil.RegistryValueType.SZ);

                    // Example: on a later scheduler run where the defer agent has no
                    // DeferUpdateEnabled value, autoClose is true. It is false on the first-time
                    // run, or when a defer setting has a value. A null defer agent counts as
                    // having no value.
                    bool autoClose = !EnvironmentManager.IsFirstTimeScheduler && !(_DeferUpdatesAgent?.DeferUpdateEnabled.HasValue ?? false);
                    // On the first-time run, downloading before confirmation is always off.
                    // Otherwise it follows the policy wrapper.
                    bool downloadBeforeConfirm = !EnvironmentManager.IsFirstTimeScheduler && _ADPolicyAgentWrapper.DownloadBeforeConfirm;
                    // supportLater is also false on the first-time scheduler run.
                    await SearchAndDownloadInstallUpdates(ExecuteType.Scheduler, null, supportDefer, systemUpdateOptions,
                        null, null, !EnvironmentManager.IsFirstTimeScheduler, type, autoClose, downloadBeforeConfirm);
                }
                systemUpdateOptions = null;

            }
            catch (System.Exception ex)
            {
                string exinfo = string.Format("Exception while handling OnScheduleEvent:  \r\n exception info:{0}", ex.ToString());
                logger.Info(exinfo);
                SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: General Exception - " + exinfo);

            }

            // Reached after normal completion and after a caught exception. The flag is cleared,
            // the keep-alive is cancelled, the schedule status is stopped and the addin unloads.
            Set_IsInstancesRunning(false);
            CancelKeepAlive();
            ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
            UnloadAddin(false);
        }
        
    }
}
