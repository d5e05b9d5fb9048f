/*
 * Decides which requested updates a scheduled or dock-triggered run may install, then runs the
 * download-and-install flow with its reboot confirmation and handles what follows when the user
 * defers, postpones or cancels. OrderBeforeSchedulerDownloadAndInstall checks the ids against the
 * plugin database, the package-type policy and the ignore list, orders them and records them in
 * the update task list. DownloadAndInstallAction installs the list SeparateListByRebootType marks
 * as normal first, then gates the rest behind IsContinueAfterPopNotifyMessageBox; a declined
 * dialog leads to CreateDeferTask or CreateLaterTask and removes those ids from the task list. The
 * _triggerType field, _DeferUpdatesAgent, the IsCheckingOrInstalling flag and the
 * UpateTaskListDataBase singleton are shared across these methods.
 */
using Common;
using Common.telrevex_util;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Vantage.RpcClient;
using Evritra.Vantage.SystemUpdateAddin.Config;
using Evritra.Vantage.SystemUpdateAddin.Defer;
using Evritra.Vantage.SystemUpdateAddin.Later;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.ProcessUtil;
using Newtonsoft.Json;
using SUMessageBox;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Tvsu.Beans;
using Tvsu.Coreq;
using Tvsu.Engine;
using Tvsu.Environment;
using static Tvsu.Logic.ProgressThread;
using Tvsu.Sdk;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.DataTypes;
using Telrevex.Util;
using Telrevex.Util.Enum;
using Telrevex.XmlPackageProcessor;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        #region before scheduler download and install
        // Used for have a check before trigger scheduler download and install action
        // Designed to check ignore list and other policies
        // Will return the list which can be download and installed
        public string[] OrderBeforeSchedulerDownloadAndInstall(ArrayList updatelist, ExecuteType executeType)
        {
            // Ids are added only in the last loop, after ordering, so an exception anywhere
            // earlier makes the method return an empty array rather than a partial list.
            ArrayList resultList = new ArrayList();
            try
            {
                logger.Info("OrderBeforeSchedulerDownloadAndInstall begin");
                Dictionary<string, Update> AvailableupdateList = new Dictionary<string, Update>();
                Dictionary<Update, string> Unsupportedupdate = new Dictionary<Update, string>();
                // Fills AvailableupdateList keyed by package id; the unsupported map is filled too
                // but not read here. A requested id missing from AvailableupdateList is dropped
                // without logging by the check below.
                PluginDataBase.Instance.GetPluginDataBase(ref AvailableupdateList, ref Unsupportedupdate);

                ArrayList filteredUpdateList = new ArrayList();

                // For below order check is AU or Dock schedule,
                // since SUWeb Action will not call this function
                IgnoredUpdateResponse ignoredUpdates = GetIgnoredUpdates();

                //order check
                foreach (string packageid in updatelist)
                {
                    if (AvailableupdateList.ContainsKey(packageid))
                    {
                        //for dock
                        if (executeType == ExecuteType.Dock)
                        {
                            // Dock runs take every known package with no type-policy, severity or
                            // ignore-list check.
                            filteredUpdateList.Add(AvailableupdateList[packageid]);
                        }
                        else // AU schedule and Scheduler trigger DownloadAndInstall
                        {
                            bool isPackageTypeFilterOn = false;
                            bool ignoreSeverity = false;

                            // AU decision table: AutoPackageTypeFilterValue true turns the filter
                            // on and ignores severity; null falls back to PackageTypeFilterEnabled
                            // with severity honored; false turns the filter off whatever
                            // PackageTypeFilterEnabled says. Example: null with
                            // PackageTypeFilterEnabled true gives filter on and ignoreSeverity
                            // false.
                            if (executeType == ExecuteType.AU)
                            {
                                //for AU case EnvironmentManager.Instance.PackageTypeFilterEnabled should not be false
                                //but for some historical issue, the config may be false, need overwrite the config
                                if ((EnvironmentManager.Instance.AutoPackageTypeFilterValue == null
                                    && EnvironmentManager.Instance.PackageTypeFilterEnabled)
                                    || EnvironmentManager.Instance.AutoPackageTypeFilterValue == true)
                                {
                                    isPackageTypeFilterOn = true;
                                    ignoreSeverity = EnvironmentManager.Instance.AutoPackageTypeFilterValue == true;
                                }
                            }
                            else
                            {
                                // Non-AU, non-dock runs take PackageTypeFilterEnabled as is and
                                // never ignore severity.
                                isPackageTypeFilterOn = EnvironmentManager.Instance.PackageTypeFilterEnabled;
                            }

                            // Three ways in, tried in order: the package meets the configured type
                            // and severity policy (checked only when the filter is on), the
                            // package is Critical, or no ignore-list entry has the same package
                            // name. So a critical package passes even when ignored, and with the
                            // filter off every non-ignored package passes; only a non-critical,
                            // ignored package that fails the policy is left out.
                            if (isPackageTypeFilterOn && SuSdk.Instance.CheckIfPackageTypeAndSeverityMeetConfiguredPackageTypePolicy(AvailableupdateList[packageid].Package.PackageType.Type, AvailableupdateList[packageid].Package.Severity, ignoreSeverity))
                            {
                                //not ignored package
                                //direct add
                                filteredUpdateList.Add(AvailableupdateList[packageid]);
                            }
                            else if (AvailableupdateList[packageid].Package.Severity.Type == SeverityType.Critical)
                            {
                                //ignore policy not trigger
                                //if driver not match package policy, also allow to install
                                //but critical packages will ignore the ignore list
                                filteredUpdateList.Add(AvailableupdateList[packageid]);
                            }
                            else if (!ignoredUpdates.IgnoredUpdates.Any(x => x.PackageName == AvailableupdateList[packageid].Package.Name))
                            {
                                //driver not match ignore policy and not in ignore list, also allow to install
                                //for CQD test
                                filteredUpdateList.Add(AvailableupdateList[packageid]);
                            }
                        }
                    }
                }

                // Every element added above is an Update, so the typed ToArray succeeds; an empty
                // result still flows through ordering and the task-list write as an empty array.
                Update[] updates = filteredUpdateList.ToArray(typeof(Update)) as Update[];
                // The returned ids follow the order produced by OrderOfInstallProcessor, not the
                // order the caller passed in.
                Update[] orderedupdates = new OrderOfInstallProcessor().ProcessUpdates(updates);

                // Records the ordered updates in the update task list; the cancel paths of
                // DownloadAndInstallAction later remove ids from this list.
                UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(orderedupdates, 0);

                //refresh table after order, prepare for action's call, avoid some ui issue if call fails
                RefreshUpdateTaskListAfterOrder(updates, orderedupdates);

                foreach (Update update in orderedupdates)
                {
                    // Only package ids are returned, the same form DownloadAndInstallAction
                    // accepts as its updatelist.
                    resultList.Add(update.Package.Id);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a non-string element in updatelist failing the foreach
                // cast, is logged and swallowed, and the caller receives an empty array.
                logger.Info("OrderBeforeSchedulerDownloadAndInstall exception: " + e.ToString());
            }

            return resultList.ToArray(typeof(string)) as string[];
        }
        #endregion
        #region download and install action
        // Designed to cover all the case

        /// <summary>
        /// download and intall action, for AU and pending 
        /// </summary>
        /// <param name="supportDefer">if support defer, for AU it's first time ,set false, for pending we set true.</param>
        /// <param name="downloadBeforeConfirm">if yes, download and install all available updates and let the install process ask for confirmation</param>
        /// <returns></returns>
        public async Task DownloadAndInstallAction(string[] updatelist, bool supportDefer = false,
            bool forDockFirmware = false, Action<SystemUpdateOptions>[] systemUpdateOptions = null,
            bool supportLater = false, TriggerType triggerType = TriggerType.Unknown, bool autoClose = true,
            bool downloadBeforeConfirm = false)
        {
            try
            {
                // A caller-supplied trigger overrides the field for the length of this call and
                // the finally block resets it to Unknown; passing Unknown leaves whatever value
                // the field already holds untouched.
                if (triggerType != TriggerType.Unknown) { _triggerType = triggerType; }
                logger.Info($"Starting DownloadAndInstallAction supportDefer: {supportDefer}, supportLater: {supportLater}, autoClose: {autoClose}");
                // CancelScheduledDownloadAndInstallHandler from these options runs on every
                // declined dialog below and is also handed to the confirm options.
                SystemUpdateOptions options = SystemUpdateOptions.ConfigOptionsOrDefault(systemUpdateOptions);

                bool noRebootPackagesExist = false;
                bool packagesCanBeDeferredExist = false;

                bool hasRebootDelayed = false;

                string[] normalupdatelist = null;
                string[] forcedupdatelist = null;

                // normalupdatelist and the three flags come back through ref; the returned
                // dictionary maps known ids to their Update and feeds the dialog text and the
                // AC-power filter.
                Dictionary<string, Update> AvailableupdateList = SeparateListByRebootType(updatelist, ref normalupdatelist, ref hasRebootDelayed, ref noRebootPackagesExist, ref packagesCanBeDeferredExist);

                if (downloadBeforeConfirm)
                {
                    // Keeps only ids known to the database, in caller order, and hands everything
                    // to a single call with ConfirmOptions, so no local dialog, defer or later
                    // handling happens on this path. DetectDND is off for SUHelper, PendingTask
                    // and RunonceTask triggers, the same rule the other branch uses for its popup.
                    string[] availableupdatelist = updatelist.Where(id => AvailableupdateList.ContainsKey(id)).ToArray();
                    ConfirmOptions confirmOptions = new ConfirmOptions
                    {
                        SupportDefer = supportDefer,
                        SupportLater = supportLater,
                        AutoClose = autoClose,
                        ShowRebootDelayed = hasRebootDelayed && IsVantageSupportRebootDelayed(),
                        AvailableUpdateList = null,
                        AppName = UpateTaskListDataBase.Instance.GetUpdateTaskAppName(),
                        DetectDND = _triggerType != TriggerType.SUHelper && _triggerType != TriggerType.PendingTask && _triggerType != TriggerType.RunonceTask,
                        CancelScheduleUpdateHandler = options.CancelScheduledDownloadAndInstallHandler
                    };
                    await DownloadAndInstallUpdatesByList(availableupdatelist, confirmOptions);
                }
                else
                {
                    // Stays Uninitialized when there are no normal updates, so the Isolated check
                    // below can only fire after a real normal-update run.
                    ThreadStatus downloadStatus = ThreadStatus.Uninitialized;

                    if (normalupdatelist != null && normalupdatelist.Length > 0)
                    {
                        logger.Info("Start to download and install normal updates");
                        downloadStatus = await DownloadAndInstallUpdatesByList(normalupdatelist);
                    }

                    // An Isolated result ends the whole action before any reboot dialog; the
                    // finally block still resets the trigger type.
                    if (downloadStatus == ThreadStatus.Isolated)
                    {
                        IsCheckingOrInstalling = false;
                        return;
                    }

                    // The forced list is every requested id not in normalupdatelist, including ids
                    // absent from AvailableupdateList. Example: updatelist [A, B, C] with
                    // normalupdatelist [A] gives [B, C]; a null normalupdatelist gives all three.
                    List<string> tempList = new List<string>();
                    foreach (string temp in updatelist)
                    {
                        if (normalupdatelist == null || !normalupdatelist.Contains(temp))
                        {
                            tempList.Add(temp);
                        }
                    }

                    forcedupdatelist = tempList.ToArray();

                    // The reboot-delayed path is taken only when some package is reboot-delayed
                    // and IsVantageSupportRebootDelayed accepts the installed app version;
                    // otherwise the branch further down asks instead.
                    if (hasRebootDelayed && IsVantageSupportRebootDelayed())
                    {
                        // pending task start download and install defautly allow to disturb for rebootdelayed packages
                        var downloadWithoutPopup = (_triggerType == TriggerType.SUHelper || _triggerType == TriggerType.PendingTask || _triggerType == TriggerType.RunonceTask) ? 0 : 1;
                        // The fourth boolean argument is detectDND: false for SUHelper,
                        // PendingTask and RunonceTask triggers, so DND is not checked for those
                        // runs, and true for every other trigger.
                        Win32DialogResult dialogResult = IsContinueAfterPopNotifyMessageBox(forcedupdatelist, AvailableupdateList, supportDefer,
                            UpateTaskListDataBase.Instance.GetUpdateTaskAppName(), downloadWithoutPopup != 0, supportLater, autoClose);

                        // Metrics are sent only when supportLater is set;
                        // SendMetricClickRebootNotification decides which results reset the later
                        // counter.
                        SendMetricClickRebootNotification(dialogResult, supportLater);

                        if (dialogResult == Win32DialogResult.OK_YES)
                        {
                            // Accepting clears the deferral state and also sends DELETEDEFER, the
                            // counterpart of the CREATEDEFER command that CreateLaterTask uses.
                            if (supportDefer)
                            {
                                _DeferUpdatesAgent?.Clear();
                                ConfigScheduleTaskSubscription.Execute(new string[] { "DELETEDEFER" });
                            }
                            // Runs only after the user accepts: on battery or unknown power each
                            // reboot-delayed package and its child updates are marked cancelled
                            // and taken out of the list before installing.
                            forcedupdatelist = FilterRebootDelayedPackageIfNoACadapter(forcedupdatelist, AvailableupdateList);
                            // When the task list asks for it, the app is opened on its status page
                            // before installing starts; the launch result is not checked.
                            if (UpateTaskListDataBase.Instance.GetIsLaunchVantage())
                            {
                                LaunchVantageWithParameter("evritra-companion:PARAM?featureId=E40B12CE-C5DD-4571-BBC6-7EA5879A8472&action=showstatus");
                            }

                            // The filter can empty the list, for example when every forced id is
                            // reboot-delayed and the machine is on battery; then nothing is
                            // installed.
                            if (forcedupdatelist != null && forcedupdatelist.Length > 0)
                            {
                                await DownloadAndInstallUpdatesByList(forcedupdatelist);
                            }
                        }
                        else
                        {
                            // User clicked Later, start the defer scheduler
                            if (dialogResult == Win32DialogResult.Later)
                            {
                                logger.Info("User selected Later");
                                // With supportDefer the defer agent's own schedule and counter are
                                // used; otherwise a fixed 120-minute later task is created.
                                if (supportDefer) // Windows update normal reboot
                                {
                                    CreateDeferTask();
                                }
                                else
                                {
                                    CreateLaterTask(); //tpm upgrade
                                }
                            }
                            else if (dialogResult == Win32DialogResult.Timeout_Later)
                            {
                                // A dialog that timed out on Later gets the 120-minute later task
                                // even when supportDefer is set, and the defer counter is not
                                // touched.
                                logger.Info("Dialog auto closed with Later selected");
                                CreateLaterTask();
                            }
                            else if (dialogResult == Win32DialogResult.Timeout_Cancel)
                            {
                                // A timeout on Cancel schedules nothing; the shared cleanup below
                                // still runs.
                                logger.Info("Dialog auto closed with Cancel selected");
                            }
                            else
                            {
                                logger.Info("User cancelled installation");
                                // DND cancellations are counted in metrics; only a DeferTask
                                // trigger reschedules, so a deferred run that meets DND is retried
                                // later instead of being dropped.
                                if (dialogResult == Win32DialogResult.CanceledForDND)
                                {
                                    logger.Info("Update cancelled as notifications are not allowed.");
                                    NewMetricCollection.UpdateCanceledInDNDMode();

                                    if (_triggerType == TriggerType.DeferTask)
                                    {
                                        // Defer Task could be still running in DND Mode
                                        CreateLaterTask();
                                    }
                                }
                            }
                            // Shared cleanup for every non-OK result: the caller's cancel handler
                            // runs, the forced ids leave the task list, and CheckAndNotify runs on
                            // the trimmed list.
                            options.CancelScheduledDownloadAndInstallHandler?.Invoke();
                            UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(forcedupdatelist);
                            UpateTaskListDataBase.Instance.CheckAndNotify();
                        }
                    }
                    else
                    {
                        // Reached when no package is reboot-delayed or the app version does not
                        // support them; the dialog appears only if some ids remain besides the
                        // normal ones.
                        if (forcedupdatelist != null && forcedupdatelist.Length > 0)
                        {
                            logger.Info("Start to download and install force reboot or force shutdown updates");

                            // pending task start download and install defautly allow to disturb for rebootdelayed packages
                            var downloadWithoutPopup = (_triggerType == TriggerType.SUHelper || _triggerType == TriggerType.PendingTask || _triggerType == TriggerType.RunonceTask) ? 0 : 1;
                            // Same dialog arguments and DND rule as the reboot-delayed branch.
                            Win32DialogResult dialogResult = IsContinueAfterPopNotifyMessageBox(forcedupdatelist, AvailableupdateList, supportDefer,
                                UpateTaskListDataBase.Instance.GetUpdateTaskAppName(), downloadWithoutPopup != 0, supportLater, autoClose);

                            SendMetricClickRebootNotification(dialogResult, supportLater);

                            if (dialogResult == Win32DialogResult.OK_YES)
                            {
                                // Unlike the reboot-delayed branch, accepting here neither sends
                                // DELETEDEFER nor applies the AC-power filter; the forced list is
                                // installed as is.
                                if (supportDefer)
                                {
                                    _DeferUpdatesAgent?.Clear();
                                }
                                await DownloadAndInstallUpdatesByList(forcedupdatelist);
                            }
                            else
                            {
                                // User clicked Later, start the defer scheduler
                                if (dialogResult == Win32DialogResult.Later)
                                {
                                    logger.Info("User selected Later");
                                    if (supportDefer) // Windows update normal reboot
                                    {
                                        CreateDeferTask();
                                    }
                                    else
                                    {
                                        CreateLaterTask(); //tpm upgrade
                                    }
                                }
                                else if (dialogResult == Win32DialogResult.Timeout_Later)
                                {
                                    logger.Info("Dialog auto closed with Later selected");
                                    CreateLaterTask();
                                }
                                else if (dialogResult == Win32DialogResult.Timeout_Cancel)
                                {
                                    logger.Info("Dialog auto closed with Cancel selected");
                                }
                                else
                                {
                                    logger.Info("User cancelled installation");
                                    if (dialogResult == Win32DialogResult.CanceledForDND)
                                    {
                                        logger.Info("Update cancelled as notifications are not allowed.");
                                        NewMetricCollection.UpdateCanceledInDNDMode();

                                        if (_triggerType == TriggerType.DeferTask)
                                        {
                                            // Defer Task could be still running in DND Mode
                                            CreateLaterTask();
                                        }
                                    }
                                }
                                // The same cleanup as in the reboot-delayed branch: cancel
                                // handler, task-list removal, then CheckAndNotify.
                                options.CancelScheduledDownloadAndInstallHandler?.Invoke();
                                UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(forcedupdatelist);
                                UpateTaskListDataBase.Instance.CheckAndNotify();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged by message only and not rethrown; execution continues to
                // the flag reset after the finally block.
                logger.Info("DownloadAndInstallAction exception: " + e.Message.ToString());
            }
            finally
            {
                if (triggerType != TriggerType.Unknown) { _triggerType = TriggerType.Unknown; }
            }

            // Reached after normal completion or a caught exception; the Isolated early return
            // clears the flag itself before returning.
            IsCheckingOrInstalling = false;
        }

        /// <summary>
        /// Nothing is reported unless supportLater is set. Each report sends the current
        /// later-click count first; Later then increments it, while Yes, Cancel and Close reset it.
        /// Timeout and DND results match no case, so they neither report nor change the count.
        /// Example from a count of 0: Later, Later, Yes reports 0, 1, 2 and then resets.
        /// </summary>
        private void SendMetricClickRebootNotification(Win32DialogResult dialogResult, bool supportLater)
        {
            if (supportLater)
            {
                switch (dialogResult)
                {
                    case Win32DialogResult.OK_YES:
                        NewMetricCollection.ClickRebootNotification(Tvsu.Util.MetricEventFactory.Constants.RebootNotificationAction.Yes, LaterContext.Instance().ClickedLaterCount);
                        LaterContext.Instance().ResetClickedLaterCount();
                        break;
                    case Win32DialogResult.Later:
                        NewMetricCollection.ClickRebootNotification(Tvsu.Util.MetricEventFactory.Constants.RebootNotificationAction.Later, LaterContext.Instance().ClickedLaterCount);
                        LaterContext.Instance().IncClickedLaterCount();
                        break;
                    case Win32DialogResult.NO_Cancel:
                        NewMetricCollection.ClickRebootNotification(Tvsu.Util.MetricEventFactory.Constants.RebootNotificationAction.Cancel, LaterContext.Instance().ClickedLaterCount);
                        LaterContext.Instance().ResetClickedLaterCount();
                        break;
                    case Win32DialogResult.Close:
                        NewMetricCollection.ClickRebootNotification(Tvsu.Util.MetricEventFactory.Constants.RebootNotificationAction.Close, LaterContext.Instance().ClickedLaterCount);
                        LaterContext.Instance().ResetClickedLaterCount();
                        break;
                }
            }
        }

        /// <summary>
        /// Schedules the next deferred attempt DeferTime minutes from now, or 60 when there is no
        /// defer agent, in which case the null-conditional calls schedule and decrement nothing.
        /// Example: DeferTime 30 creates a task 30 minutes ahead and the counter drops by one.
        /// </summary>
        private void CreateDeferTask(bool decreaseDeferCount = true)
        {
            uint deferTimeInDuration = _DeferUpdatesAgent?.DeferTime ?? 60u;
            DateTime deferTime = DateTime.Now.AddMinutes(deferTimeInDuration);
            // The time uses the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss in local time with no
            // offset.
            _DeferUpdatesAgent?.CreateTaskScheduler(deferTime.ToString("s"));
            if (decreaseDeferCount)
            {
                _DeferUpdatesAgent?.DecrementDeferCounter();
            }
        }

        /// <summary>
        /// Schedules a deferred run 120 minutes from now through the CREATEDEFER command,
        /// independent of the defer agent's DeferTime and counter.
        /// </summary>
        private void CreateLaterTask()
        {
            logger.Info("Create defer task for selecting later");
            ConfigScheduleTaskSubscription cst = new ConfigScheduleTaskSubscription();
            string[] stringargs = { "CREATEDEFER", DateTime.Now.AddMinutes(120).ToString("s") };
            cst.Run(stringargs);
        }

        // If user selected "continue later", no RebootDelayed packages can be installed until AC adapter plugged in
        private string[] FilterRebootDelayedPackageIfNoACadapter(string[] forcedupdatelist, Dictionary<string, Update> availableupdateList)
        {
            // Phase markers are set before the power check, so they are logged even when nothing
            // ends up filtered.
            KeyProcessLogger.Instance.SetCurrentUpdatePhase(UpdatePhase.BeforeInstall);
            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.IgnoreRebootDelayPackagesDueToUnpluggedPower);
            // On AC power this copy of the input is returned unchanged.
            List<string> filteredupdatelist = forcedupdatelist.ToList();
            // Any status other than Online, including Unknown, is treated as unplugged.
            if (SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Online)
            {
                List<string> ignorelist = new List<string>();
                List<string> actionlist = new List<string>();
                // Ids missing from the dictionary are kept. Each reboot-delayed package adds
                // itself and, recursively, its child updates to ignorelist.
                foreach (var i in forcedupdatelist)
                {
                    availableupdateList.TryGetValue(i, out Update u);
                    if (u != null && u.Package.Reboot.Type == RebootType.RebootDelayed)
                    {
                        ProcessACNotPluggedIgnoreUpdate(u, ignorelist, forcedupdatelist, availableupdateList);
                    }
                }

                // Rebuilds the list in its original order without the ignored ids. Example: [A
                // reboot-delayed, B force-reboot] on battery gives [B]; a child id of A in the
                // list would be removed too.
                foreach (var i in forcedupdatelist)
                {
                    if (!ignorelist.Contains(i))
                    {
                        actionlist.Add(i);
                    }
                }
                filteredupdatelist = actionlist;
            }
            return filteredupdatelist.ToArray();
        }
        /// <summary>
        /// Marks one update, and recursively its children, as cancelled: adds its id to ignoreList,
        /// saves a Canceled history entry, sets status and install date in the database and flags
        /// the task entry IgnoredDueToACNotPlugged. Children get this treatment whatever their own
        /// reboot type.
        /// </summary>
        private void ProcessACNotPluggedIgnoreUpdate(Update updt, List<string> ignoreList, string[] forcedupdatelist, Dictionary<string, Update> availableupdateList)
        {
            logger.Info("Ignore to install reboot delayed package due to AC adapter not plugged in:" + updt.Id);
            ignoreList.Add(updt.Id);
            // Loading the detector is outside the try, so a failure here propagates to the caller,
            // while a failure walking the child updates is only logged and the parent is still
            // cancelled.
            updt.LoadUpdateDetector(false);
            try
            {
                if (updt.Detector != null && updt.Detector.ChildUpdates != null)
                {
                    foreach (Update cu in updt.Detector.ChildUpdates)
                    {
                        ProcessACNotPluggedIgnoreUpdate(cu, ignoreList, forcedupdatelist, availableupdateList);
                    }
                }
            }
            catch
            {
                //do nothing when can't load child updates
                logger.Info("got exception when load child updates of package " + updt.Id);
            }

            // The same local-time tick value goes to the Update object and, through
            // ChangeInstallDate, to the database.
            updt.Status = UpdateStatus.CancelAvailable;
            updt.InstallDate = DateTime.Now.Ticks;
            new UpdateHistoryManager().SaveUpdateHistory(updt, "Canceled", "");
            DataBase.Instance.ChangeInstallDate(updt);
            DataBase.Instance.ChangeStatus(updt, UpdateStatus.CancelAvailable);
            UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(updt.Id, UpdateTaskStatus.IgnoredDueToACNotPlugged, true);

            // key process log
            KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(updt.Id, updt.Source, updt.Package.Reboot.Type, updt.Package.Version, updt.Title);
            KeyProcessLogger.Instance.LogFailInfo("The update package installation was aborted due to unplugged power");
            // The history is exported to WMI only when the LE app is installed, and this happens
            // once per cancelled update, each child included.
            if (EnvironmentUtilities.IsVantageLEInstalled())
            {
                new UpdateHistoryManager().ExportUpdateHistoryToWmi();
            }
        }

        private bool IsVantageSupportRebootDelayed()
        {
            bool result = false;
            string currentVersion = string.Empty;
            try
            {
                bool isLEApp = false;
                currentVersion = GetCurrentVantageVersion(ref isLEApp);
                if (!string.IsNullOrEmpty(currentVersion))
                {
                    Version temp = Version.Parse(currentVersion.Replace(",", "."));
                    if (isLEApp)
                    {
                        result = true;
                    }
                    // To check current vantage version is support reboot delayed packages
                    else if (temp.CompareTo(Version.Parse("4.15.0.0")) > 0)
                    {
                        result = true;
                    }
                }
                else
                {
                    // Baiying app already support reboot delayed packages 
                    if (EnvironmentUtilities.IsBaiyingInstalled())
                    {
                        result = true;
                    }
                }
            }
            catch (Exception)
            {

            }
            // The result is logged on every path, including after a swallowed exception.
            logger.Info("Vantage " + (result ? "support" : "not support") + " reboot delayed packages");
            return result;
        }
        /// <summary>
        /// The launch runs while impersonating the logged-on user when the wrapper supplies that
        /// function; the stop call sits after the catch, so it also runs when the launch throws.
        /// </summary>
        private uint LaunchVantageWithParameter(string param)
        {
            logger.Info("Called LaunchVantageWithParameter, parameter:" + param);
            uint hResult = 0;
            if (DllImportWrapper.StartImpersonateLoggedOnUserFunc != null)
            {
                DllImportWrapper.StartImpersonateLoggedOnUserFunc();
            }
            try
            {
                // Dispatches on CurrentAppName; a name matching no case launches nothing.
                string appName = UpateTaskListDataBase.Instance.CurrentAppName;
                switch (appName)
                {
                    case CURRENT_UAP_NAME:
                        // The release package family is preferred; the beta family is tried only
                        // when the release one is not installed.
                        if (new PackageLocator().IsUWPInstalled(UAP_FAMILYNAME))
                        {
                            LaunchVantage(UAP_FAMILYNAME, param);
                        }
                        else if (new PackageLocator().IsUWPInstalled(UAP_FAMILYNAME_BETA))
                        {
                            LaunchVantage(UAP_FAMILYNAME_BETA, param);
                        }
                        break;
                    case CURRENT_LE_UAP_NAME:
                        logger.Info("E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8 is installed, trying to launch with protocol evritra-vantage3:system-updates?action=showstatus");
                        // This case ignores param and uses its own fixed protocol string.
                        if (new PackageLocator().IsUWPInstalled(UAP_VANTAGE_LE_FAMILYNAME))
                        {
                            LaunchVantage(UAP_VANTAGE_LE_FAMILYNAME, "evritra-vantage3:system-updates?action=showstatus");
                        }
                        break;
                    case CURRENT_BAIYING_APP_NAME:
                        logger.Info("Baiying is installed, trying to launch with protocol evritra-baiying:system-updates");
                        // The protocol is opened by starting explorer.exe from the Windows folder,
                        // only after ValidateExecutable accepts that path; otherwise a warning is
                        // logged and nothing starts.
                        string windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                        string exeFullPath = Path.Combine(windowsFolder, @"explorer.exe");
                        if (Tvsu.Util.ProcessLauncher.ValidateExecutable(exeFullPath))
                        {
                            InteropsHelper.CreateProcess(exeFullPath, windowsFolder, "evritra-baiying:system-updates");
                        }
                        else
                        {
                            logger.Warning($"Validate Signature failed for: {exeFullPath}");
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception while trying to launch Vantage Application " + ex.Message);
            }
            if (DllImportWrapper.StopImpersonateLoggedOnUserFunc != null)
            {
                DllImportWrapper.StopImpersonateLoggedOnUserFunc();
            }
            return hResult;
        }

        /// <summary>
        /// Activates the package's App entry with the protocol argument; the activation's out
        /// result is discarded, so a failed activation goes unnoticed here.
        /// </summary>
        private void LaunchVantage(string familyName, string param)
        {
            uint hResult = 0;
            if (new PackageLocator().IsUWPInstalled(familyName))
            {
                logger.Info(familyName + " is installed, trying to launch with appUserModelId: " + familyName + "!App " + param);
                ApplicationActivationHelper.ActivateApplication(familyName + "!App", param, ActivateOptions.None, out hResult);
            }
        }
        // true is downloadAndInstall, false is CancelAction
        public bool IsContinueToRebootSystem(int timeOut, string appName = null)
        {
            // Returns true only when the user confirms a reboot: exit code -4 from the helper
            // dialog, or Yes/OK in the fallback message box. ClickRebootDialog records the outcome
            // on both paths.
            bool ret = false;
            string message = NotificationManager.GetForceRebootMessage(timeOut);

            // An explicit appName wins; otherwise the task list's current app name is used.
            string title = appName != null ? appName : UpateTaskListDataBase.Instance.CurrentAppName;
            //adapt to differnt UWP version
            if (title.ToLower().Equals("Baiying".ToLower()))
            {
                // A title matching that string in any casing is replaced by the
                // CURRENT_BAIYING_APP_NAME constant.
                title = CURRENT_BAIYING_APP_NAME;
            }

            //if case triggered by AU, launch Source must be Companion, we don't come here, so we add additional logic here
            string currentVersion = string.Empty;
            try
            {
                //To check what the update task is AU (update source is not Companion) or not
                if (appName == null)
                {
                    bool isLEApp = false;
                    currentVersion = GetCurrentVantageVersion(ref isLEApp);
                    if (!string.IsNullOrEmpty(currentVersion))
                    {
                        Version temp = Version.Parse(currentVersion.Replace(",", "."));
                        // To check which right title for the current version
                        if (!isLEApp && temp.CompareTo(Version.Parse("4.8.92.0")) < 0)
                        {
                            title = OLD_UAP_NAME;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            bool isRTL = false;
            // The check is an exact match, so only the bare codes ar and he switch to
            // right-to-left; a regional form such as ar-SA does not.
            string locale = NotificationManager.GetCurrentLocale();
            if (!string.IsNullOrEmpty(locale))
            {
                //currently, we only have these two language RTL
                if (locale.Equals("ar") || locale.Equals("he"))
                {
                    isRTL = true;
                }
            }

            // The helper executable is looked up next to this assembly; its trust status decides
            // between the helper process and the plain message box.
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SUMessageBox.exe");
            if (FileValidator.GetTrustStatus(path) == TrustStatus.Valid)
            {
                using (var pl = new Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher())
                {
                    // The request is serialized twice: ToJson produces JSON text, and
                    // SerializeObject wraps that text as a quoted JSON string whose escapes
                    // CovertJsonToAgrumentString then adjusts.
                    string json = JsonConvert.SerializeObject(new SUMessageBox.SUMessageBoxRequest
                    {
                        Title = title,
                        Message = message,
                        PrimaryButton = NotificationManager.GetStringFromNLSRepository("REBOOT_NOW_TEXT"),
                        IsCloseBtnVisible = false,
                        RightToLeft = isRTL,
                        CompanyName = _ADPolicyAgentWrapper.CompanyName,
                        CompanyLogoName = NotificationManager.GetCustomizedLogoName(new Common.IOWrappers.DirectoryWrapper()),
                        AccCloseName = NotificationManager.GetStringFromNLSRepository("acc_close"),
                        AccCompanyLogoName = NotificationManager.GetStringFromNLSRepository("acc_company_logo")
                    }.ToJson());
                    // The helper is started through LaunchUserProcess and this thread blocks on
                    // WaitForExit with no timeout, so the call returns only after the dialog
                    // process ends.
                    var process = pl.LaunchUserProcess(path, CovertJsonToAgrumentString(json), null, true, false);
                    var handle = process.Handle;
                    process.WaitForExit();
                    int exitCode = (sbyte)process.ExitCode; // the exit code's low byte: all a process gives back outside Windows
                    // Only -4 counts as confirmation; every other value is logged and returns
                    // false. Because of the sbyte cast, an exit code of 252 also becomes -4.
                    if (!exitCode.Equals(-4))
                    {
                        logger.Info("Reboot Dialog Exit abnormal with ExitCode: " + exitCode.ToString());
                        ret = false;
                    }
                    else
                    {
                        //ok
                        if (exitCode == -4)
                        {
                            ret = true;
                        }
                    }
                }
            }
            else
            {
                // When the helper fails the trust check, a Yes/No message box is shown on the
                // default desktop under impersonation instead.
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Certificate validation failed - {path}");

                using (var impersonateHepler = new ImpersonateHelper())
                {
                    DialogResult result = MessageBox.Show(message, title, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    if (DialogResult.OK == result || DialogResult.Yes == result)
                    {
                        ret = true;
                    }
                }
            }

            // Recorded for both the helper and the message-box path.
            MetricCollectionSub.ClickRebootDialog(ret);
            return ret;
        }

        /// <summary>
        /// Example: a newline in Message is written by ToJson as a backslash followed by n; the
        /// second serialization escapes that backslash, giving two backslashes and n, and the
        /// replace collapses them back to one backslash and n. Carriage returns are handled the
        /// same way.
        /// </summary>
        private static string CovertJsonToAgrumentString(string json)
        {
            // The new line in json text would be treated as end of process input newline
            // So we need to replace double escape newlines with \n
            return json.Replace("\\\\n", "\\n").Replace("\\\\r", "\\r");
        }
        #endregion

        /* Left out of the build: ZenviDex/RebootAgent.cs holds the DownloadAndInstallUpdatesByList and ZenviDex/SystemUpdateAgent.RollbackAndRestart.cs the DownloadAndInstallUpdatesAndHandleResult the add-in uses.
        #region download and install updates by list
        public async Task<ThreadStatus> DownloadAndInstallUpdatesByList(string[] updatelist, ConfirmOptions confirmOptions = null)
        {
            KeyProcessLogger.Instance.SetCurrentUpdatePhase(UpdatePhase.Install);
            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.PrepareDownload);
            DownloadAndInstallRequest request = XmlHelper.BuildXml(updatelist);
            UpdateHistoryManager updateHistoryManager = new UpdateHistoryManager();
            UpdateStatus status = UpdateStatus.None;

            if (confirmOptions != null)
            {
                confirmOptions.AvailableUpdateList = request.InstallOptions.UpdateInfos.Select(x => x.Package.Name).ToArray();
            }

            var response = await DownloadAndInstallUpdatesAndHandleResult(request, 0, "", null, confirmOptions: confirmOptions);
            if (response.Item1 != null)
            {
                DownloadAndInstallResponse downloadAndInstallResponse = response.Item1;
                // 1. Add update create time which is specified by upe
                request.InstallOptions.UpdateInfos.ForEach(updatePackage =>
                {
                    var found = downloadAndInstallResponse.UpdateResults?.FirstOrDefault(x => x.Package.Name == updatePackage.Package.Name);
                    updatePackage.UpeCreateTime = found?.UpeCreateTime ?? DateTime.MaxValue;
                });

                // 2. Log update history
                List<UpdateResult> results = XmlHelper.ConvertResultListFromEnd(downloadAndInstallResponse.UpdateResults).ToList();
                if (results != null)
                {
                    foreach (UpdateResult r in results.Where(x => !x.IsFromCloud))
                    {
                        if (Enum.TryParse(r.Result, true, out UpdateStatus s))
                        {
                            status = s;
                        }
                        else
                        {
                            status = UpdateStatus.None;
                        }
                        updateHistoryManager.SaveUpdateHistory(r.Package.Name, status, r.Message);
                    }
                }

                if (request.InstallOptions.UpdateInfos.Any(x => x.Downloaded && x.Installed))
                {
                    DataBase.Instance.UpdateEvritraSystemUpdateLastRunDate();
                }

                if (EnvironmentUtilities.IsVantageLEInstalled())
                {
                    updateHistoryManager.ExportUpdateHistoryToWmi();
                }

                // 3. Process cancel log
                var requestedCancelledCount = request.InstallOptions.UpdateInfos.Count(x =>
                    x.Status == UpdateStatus.Cancelled &&
                    (x.Package.Reboot.Type == RebootType.ForceShutdown ||
                    x.Package.Reboot.Type == RebootType.ForceReboot) &&
                    x.Downloaded == false &&
                    x.Installed == false);
                KeyProcessLogger.Instance.LogDevCommConfighint(
                    $"Number of force reboot/shutdown packages requested: {requestedCancelledCount}");

                KeyProcessLogger.Instance.LogKeyProcessState(TvsuKeyProcessState.CancelByUser);

                // 4. Metric collection
                if (confirmOptions != null)
                {
                    NewMetricCollection.UserActionMetricEvent(string.Empty, string.Empty,
                        confirmOptions.IsScheduled ? Tvsu.Util.MetricEventFactory.Constants.UserActionEventType.Scheduled : Tvsu.Util.MetricEventFactory.Constants.UserActionEventType.Started,
                        !confirmOptions.IsScheduled, forceReboot: results.Any(x => x.Package.Reboot.Type == RebootType.ForceReboot));
                }
                else
                {
                    NewMetricCollection.UserActionMetricEvent(string.Empty, string.Empty,
                        Tvsu.Util.MetricEventFactory.Constants.UserActionEventType.Scheduled, false,
                        forceReboot: results.Any(x => x.Package.Reboot.Type == RebootType.ForceReboot));
                }

                foreach (var r in request.InstallOptions.UpdateInfos)
                {
                    NewMetricCollection.ReportInstallSummary(r, r.DownloadSize);
                }

                return response.Item2;
            }
            else
            {
                return response.Item2;
            }
        }

        public async Task<Tuple<DownloadAndInstallResponse, ThreadStatus>> DownloadAndInstallUpdatesAndHandleResult(DownloadAndInstallRequest requestXml, uint sessionId, string clientId, Action<Evritra.VantageService.Utilities.Contract.Response> intermediateResponseFunction, bool isForContract = false, ConfirmOptions confirmOptions = null)
        {
            if (requestXml == null || requestXml.InstallOptions == null || requestXml.InstallOptions.UpdateInfos == null || requestXml.InstallOptions.UpdateInfos.Count == 0)
            {
                return new Tuple<DownloadAndInstallResponse, ThreadStatus>(null, ThreadStatus.Failure);
            }
            return await Task.Run(async () =>
            {
                UpdatesProcessor updatesProcessor = new UpdatesProcessor(requestXml.InstallOptions, _versionsHolder, sessionId, clientId, intermediateResponseFunction, isForContract, confirmOptions);

                ThreadStatus progressThreadResult = await updatesProcessor.ExecuteProcess();
                var subscribedResult = updatesProcessor.GetRebootReminderResult();

                //WARNING: PackageOps::Run() is called in progressThreadResult, so this assert will assert in PackageOps.Undo().
                //If PackageOps.Undo() is called before all updates are processed, it will fail.
                await updatesProcessor.EndProcess(progressThreadResult).ConfigureAwait(false);

                DownloadAndInstallResponse installResponse = new DownloadAndInstallResponse(subscribedResult);
                installResponse.ResultsFromEnd = new ReadOnlyCollection<UpdateResult>(updatesProcessor._updateResults.ToList());

                installResponse.InstallDate = DateTime.Now;
                return new Tuple<DownloadAndInstallResponse, ThreadStatus>(installResponse, progressThreadResult);
            });
        }

        #endregion
        */

        #region Event handler for dialog.
        public Win32DialogResult IsContinueAfterPopNotifyMessageBox(string[] updatelist, Dictionary<string, Update> AvailableupdateList,
            bool supportDefer = false, string appName = null, bool detectDND = false, bool supportLater = false, bool autoClose = true, bool onlyShowRebootPackage = true)
        {
            // The defer counter, DeferTime and DeferLimit come from the defer agent and are all
            // null when there is none; GetUpdateMessage turns them and the update list into two
            // strings and a flag.
            uint? _deferCounter = _DeferUpdatesAgent?.GetDeferCounter();
            (string, string, bool) updateNotification = NotificationManager.GetUpdateMessage(updatelist, AvailableupdateList, supportDefer, supportLater, _DeferUpdatesAgent?.DeferTime, _DeferUpdatesAgent?.DeferLimit, _deferCounter, onlyShowRebootPackage);

            // ShowPopup receives those two strings and the flag together with the caller's defer,
            // later, DND and auto-close settings; its Win32DialogResult drives the branches in
            // DownloadAndInstallAction.
            return ShowPopup(supportDefer, supportLater, updateNotification.Item1, updateNotification.Item2, appName, detectDND, autoClose, updateNotification.Item3);
        }
        #endregion
    }
}
