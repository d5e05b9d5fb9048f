using ConfigScheduledTask;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Vantage.SystemUpdateAddin.Defer;
using Evritra.Vantage.SystemUpdateAddin.Hypothesis;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.ProcessUtil;
using ProcessLauncher = Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.Util;
using Telrevex.Util;
using Telrevex.XmlPackageProcessor;
using Telrevex.Util.Enum;
using System.Net.Http;
using Common.IOWrappers;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Maps the two popup options to a button set: later without defer gives YesNoCancel, defer
        /// gives YesNo, and neither gives OKCancel. ShowPopup then reads the button set as a layout
        /// and not as literal Yes/No captions.
        /// </summary>
        private MessageBoxButtons GetPopupButtonOption(bool supportDefer, bool supportLater)
        {
            MessageBoxButtons msgbtn = MessageBoxButtons.OKCancel;
            // Null when no defer agent exists. In that case the defer branch below keeps YesNo,
            // because only a known attempt count can reduce it to OK.
            uint? deferAttempt = _DeferUpdatesAgent?.GetDeferAttempt();
            if (supportLater && !supportDefer)
            {
                msgbtn = MessageBoxButtons.YesNoCancel;
            }
            else if (supportDefer)
            {
                msgbtn = MessageBoxButtons.YesNo;
                // The count is unsigned, so "<= 0" means exactly zero. For example, supportDefer
                // true with 0 attempts left gives OK, so the user can no longer postpone, while 2
                // attempts left gives YesNo.
                if (deferAttempt.HasValue && deferAttempt.Value <= 0)
                {
                    msgbtn = MessageBoxButtons.OK;
                }
            }
            return msgbtn;
        }

        /// <summary>
        /// Shows the install prompt and returns the user's choice as a Win32DialogResult. It starts
        /// as NO_Cancel and is replaced by the helper's exit code or by the fallback message box's
        /// answer.
        /// </summary>
        private SUMessageBox.Win32DialogResult ShowPopup(bool supportDefer, bool supportLater, string message, string
            warning, string appName = null, bool detectDND = false, bool autoClose = true, bool hasRestartUpdate = true)
        {

            SUMessageBox.Win32DialogResult result = SUMessageBox.Win32DialogResult.NO_Cancel;

            // An explicit appName is used as the title. Otherwise the current app name from the
            // task database is used, and only in that case can the version check below replace it.
            string title = appName != null ? appName : UpateTaskListDataBase.Instance.CurrentAppName; /* use current appName by default */

            // A case-insensitive match on this fixed name is swapped for the
            // CURRENT_BAIYING_APP_NAME constant, so the DND branch further down can match it by
            // exact equality.
            if (title.ToLower().Equals("Baiying".ToLower()))
            {
                title = CURRENT_BAIYING_APP_NAME;
            }

            try
            {
                if (appName == null)
                {
                    bool isLE = false;
                    string version = GetCurrentVantageVersion(ref isLE);
                    if (!string.IsNullOrEmpty(version))
                    {
                        Version cv = Version.Parse(version.Replace(",", "."));
                        if (!isLE && cv.CompareTo(Version.Parse("4.8.92.0")) < 0)
                        {
                            title = OLD_UAP_NAME;
                        }
                    }
                }
            }
            catch (Exception) { }

            bool isRtol = false;
            string locale = NotificationManager.GetCurrentLocale();
            if (!string.IsNullOrEmpty(locale))
            {
                // Arabic and Hebrew locales set the right-to-left layout flag for the popup.
                if (locale.Equals("ar") || locale.Equals("he"))
                {
                    isRtol = true;
                }
            }

            string execPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SUMessageBox.exe");
            // The helper executable is expected next to this assembly and is launched only when
            // its signature validates. Any other trust status takes the message-box fallback at
            // the end of the method.
            bool certValidated = FileValidator.GetTrustStatus(execPath) == TrustStatus.Valid;
            bool showDND = false;
            // The "cancel due to Do Not Disturb" option is shown only when the caller asks for
            // detection. Each known title reads its own hypothesis setting, and any other title
            // leaves it off.
            if (detectDND)
            {
                if (title == CURRENT_UAP_NAME)
                {
                    showDND = HypothesisSettings.GetInstance().CancelUpdateDueToDND;
                }
                else if (title == CURRENT_LE_UAP_NAME)
                {
                    // For the LE title, the setting also needs a dock-attach trigger or an unset
                    // defer-enabled value. The LDM title below needs only the unset defer value.
                    showDND = HypothesisSettings.GetInstance().LE_CancelUpdateDueToDND && (_triggerType == TriggerType.DockAttachEvent || !_DeferUpdatesAgent.DeferUpdateEnabled.HasValue);
                }
                else if (title == CURRENT_BAIYING_APP_NAME)
                {
                    showDND = HypothesisSettings.GetInstance().Baiying_CancelUpdateDueToDND;
                }
                else if (title == CURRENT_LDM_APP_NAME)
                {
                    showDND = HypothesisSettings.GetInstance().LDO_CancelUpdateDueToDND && !_DeferUpdatesAgent.DeferUpdateEnabled.HasValue;
                }
            }
            if (certValidated)
            {
                using (ProcessLauncher launcher = new ProcessLauncher())
                {
                    SUMessageBox.SUMessageBoxRequest request = new SUMessageBox.SUMessageBoxRequest();
                    request.Title = title;
                    request.Message = message;
                    request.Warning = warning;
                    request.RightToLeft = isRtol;
                    request.CompanyName = _ADPolicyAgentWrapper.CompanyName;
                    request.CompanyLogoName = NotificationManager.GetCustomizedLogoName(new DirectoryWrapper());
                    request.AccCloseName = NotificationManager.GetStringFromNLSRepository("acc_close");
                    request.AccCompanyLogoName = NotificationManager.GetStringFromNLSRepository("acc_company_logo");
                    request.CancelInDND = showDND;
                    request.AutoClose = autoClose;
                    // The primary button says "install and restart" when the update set includes a
                    // restart update. Otherwise it shows the plain install-now text.
                    request.PrimaryButton = hasRestartUpdate ? NotificationManager.GetStringFromNLSRepository("install_and_restart") : NotificationManager.GetStringFromNLSRepository("AU_INSTALL_NOW_TEXT");

                    // Turns the abstract button set into helper fields. OK hides the close button
                    // and leaves only the primary button. YesNo becomes primary plus "later" with
                    // no close button. YesNoCancel shows cancel, later and close.
                    switch (GetPopupButtonOption(supportDefer, supportLater))
                    {
                        case MessageBoxButtons.OK:
                            request.IsCloseBtnVisible = false;
                            break;
                        case MessageBoxButtons.OKCancel:
                            request.SecondaryButton = NotificationManager.GetStringFromNLSRepository("CANCEL_TEXT");
                            break;
                        case MessageBoxButtons.YesNo:
                            request.ThirdButton = NotificationManager.GetStringFromNLSRepository("later_text");
                            request.IsCloseBtnVisible = false;
                            break;
                        case MessageBoxButtons.YesNoCancel:
                            request.SecondaryButton = NotificationManager.GetStringFromNLSRepository("CANCEL_TEXT");
                            request.ThirdButton = NotificationManager.GetStringFromNLSRepository("later_text");
                            break;
                        default:
                            request.SecondaryButton = NotificationManager.GetStringFromNLSRepository("NO_TEXT");
                            request.IsCloseBtnVisible = false;
                            break;
                    }
                    // The request's JSON form is serialized again and converted into a
                    // command-line argument string for the helper process.
                    string message_arg = CovertJsonToAgrumentString(JsonConvert.SerializeObject(request.ToJson()));

                    Process sumsgbox = launcher.LaunchUserProcess(execPath, message_arg,
                        null, true, false);
                    var handle = sumsgbox.Handle;
                    // Blocks the calling thread until the user answers or the helper exits by
                    // itself.
                    sumsgbox.WaitForExit();
                    // Example: a raw exit code of 249 (0xF9) becomes sbyte -7, and so does an int
                    // exit code of -7 (0xFFFFFFF9).
                    var ret = (int)(sbyte)sumsgbox.ExitCode; // the exit code's low byte: all a process gives back outside Windows

                    // Only this fixed set of codes is treated as real dialog answers and cast
                    // directly to the enum. Any other exit code, including 0 or a crash code,
                    // falls to the UnExpected branch.
                    if (ret.Equals(-7)
                        || ret.Equals(-4)
                        || ret.Equals(-5)
                        || ret.Equals(-3)
                        || ret.Equals(-8)
                        || ret.Equals(-9)
                        || ret.Equals(-10))
                    {
                        result = (SUMessageBox.Win32DialogResult)ret;
                    }
                    else
                    {
                        logger.Info("Popup Dialog Exit abnormal with ExitCode: " + ret.ToString());
                        result = SUMessageBox.Win32DialogResult.UnExpected; // no answer (Environment.Exit(1) would end the service's process)
                    }
                }
            }
            else
            {
                // In the fallback, the later option is forced off, so the plain message box shows
                // at most OKCancel or YesNo. DND and the custom labels are lost.
                LogUtil.Logger.Error("Certificate validation failed - " + execPath);
                using (ImpersonateHelper helper = new ImpersonateHelper())
                {
                    DialogResult rc = MessageBox.Show(message, title, GetPopupButtonOption(supportDefer, false), MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    // OK or Yes counts as consent, and every other button, including No and
                    // Cancel, is reported as UserCancel.
                    result = (rc == DialogResult.OK || rc == DialogResult.Yes ? SUMessageBox.Win32DialogResult.OK : SUMessageBox.Win32DialogResult.UserCancel);
                }
            }
            return result;
        }

        /// <summary>
        /// This is a toplevel function to read plugin database and initiate CheckUpdates. Can be called in a separate thread by caller
        /// </summary>
        /// <returns></returns>
        public async Task OnUserLoginEvent()
        {
            try
            {
                // With no supported app installed and no LDM control, there is nothing to update.
                // The running flag is cleared and the add-in unloads immediately, skipping the
                // five-minute wait at the end.
                if (!EnvironmentUtilities.IsVantageInstalled() && !EnvironmentUtilities.IsVantageLEInstalled() && !EnvironmentUtilities.IsBaiyingInstalled() && !EnvironmentManager.Instance.IsControlledByLDM())
                {
                    logger.Info("OnRegistryChangeEvent Vantage not installed!");
                    Set_IsInstancesRunning(false);
                    UnloadAddin(false);
                    return;
                }

                // Another logon or check is already in progress. This returns without unloading,
                // so the running instance keeps control of the add-in's lifetime.
                if (Get_IsInstancesRunning())
                {
                    logger.Info("userloginaction instances is running!");
                    return;
                }

                // Offline, only local work is possible: install detection runs. If the stage is
                // pending reboot, pending install or paused, a one-time schedule task is created
                // so the pending work resumes later. The add-in then unloads at once.
                if (!IsNetworkAvailable())
                {
                    logger.Info("OnUserLoginEvent internet is not connected start!");

                    AddinEnvironment.RequestKeepAlive();
                    UpateTaskListDataBase.Instance.BeginToDetectInstall(SystemUpdate_DetectInstallCallBack);

                    string updatestage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                    logger.Info("OnUserLoginEvent get update task stage :" + updatestage);
                    if (UpdateTaskStage.TaskPendingReboot.ToString() == updatestage || UpdateTaskStage.TaskPendingInstall.ToString() == updatestage || UpdateTaskStage.TaskUpdatePaused.ToString() == updatestage)
                    {
                        logger.Info("OnUserLoginEvent Create PendingUpdateOnceScheduleTask!");
                        CreatePendingUpdateOnceScheduleTask();
                    }
                   
                    logger.Info("OnUserLoginEvent internet is not connected end!");
                    Set_IsInstancesRunning(false);
                    CancelKeepAlive();
                    UnloadAddin(false);
                    return;
                }

                // Marks later metric events from this run as logon-triggered.
                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.LOGON.ToString();

                if (IsNeedRunScheduleTask())
                {
                    // A weekly run appears missed, so the weekly schedule event is replayed in its
                    // place. The running flag is cleared first, probably so the schedule path is
                    // not blocked by it.
                    logger.Info($"There is possible schedule task missing, so try to run additional schedule task!");
                    Set_IsInstancesRunning(false);
                    await OnScheduleEvent(ConfigScheduleTaskSubscription.WeeklyTaskName);
                }
                else
                {
                    // The flag is set before the long check so that concurrent logon events return
                    // at the instances-running guard above.
                    Set_IsInstancesRunning(true);
                    AddinEnvironment.RequestKeepAlive();
                    await CheckUpdateTasklist();
                }
            }
            catch (Exception e)
            {
                // Exceptions are only logged. Control then falls through to the same delayed
                // cleanup as a normal run.
                logger.Info("userloginaction Exception: " + e.ToString());
            }

            Set_IsInstancesRunning(false);
            logger.Info("OnUserLoginEvent wait 5 minutes to unload.");
            // Waits 300000 ms (5 minutes) with keep-alive still requested before cancelling it and
            // unloading the add-in.
            await Task.Delay(300000);
            CancelKeepAlive();
            UnloadAddin(false);
        }

       


        /// <summary>
        /// Determine whether it is possible schedule task might be missing, and need run the schedule task additionnally.
        /// </summary>
        /// <returns></returns>
        private bool IsNeedRunScheduleTask()
        {
            // Returns true only when the registry's "LastScheduleRunning" time is older than the
            // weekly task's LastRunTime. An empty value, a missing task or any parse or COM
            // exception yields false.
            bool needrun = false;
            try
            {
                string strTime = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.KeyLMSYSOPTPluginVer, "SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin", "LastScheduleRunning");
                if(string.IsNullOrEmpty(strTime))
                {
                    return false;
                }

                // The recorded time is parsed with the current culture. A malformed value throws
                // and lands in the empty catch, which returns false.
                DateTime dtLastRec = DateTime.Parse(strTime);

                if (Tool_Schedule.IsExists(_ScheduleWeeklyTaskName, _ScheduleTaskPath))
                {
                    TaskScheduler.IRegisteredTaskCollection tcoll = Tool_Schedule.GetAllTasks(_ScheduleTaskPath);
                    if (tcoll != null)
                    {
                        // The Task Scheduler COM collection is indexed from 1 to Count inclusive,
                        // hence the loop bounds.
                        for (int i = 1; i <= tcoll.Count; i++)
                        {
                            TaskScheduler.IRegisteredTask taskItem = tcoll[i];

                            if (taskItem.Name.Equals(_ScheduleWeeklyTaskName))
                            {
                                DateTime dtWeeklyTask = taskItem.LastRunTime;

                                logger.Info("Found last record schedule run time is " + dtLastRec.ToString("s") + ", last schedule run time is " + dtWeeklyTask.ToString("s"));

                                // Example: recorded 2 AM on one Monday and the task last ran 2 AM
                                // the next Monday. The task ran without this code recording it, so
                                // needrun is true.
                                if(dtWeeklyTask > dtLastRec)
                                {
                                    logger.Info("Last record schedule run time is early than last schedule run time. Possible missing schedule task.");
                                    needrun = true;
                                }

                                break;
                            }
                        }
                    }
                }
            }
            catch
            {

            }
            return needrun;
        }

        /// <summary>
        /// Returns true when the recorded "LastScheduleRunning" time lies between the weekly task's
        /// LastRunTime and now, meaning this code recorded a run after the scheduler's last one.
        /// Any failure yields false.
        /// </summary>
        private bool WeeklyTaskHasRun()
        {
            bool bHasRun = false;
            try
            {
                TaskScheduler.IRegisteredTask weekTask = _ScheduleUpdateAgent.GetWeeklyScheduleTask();                
                if (weekTask != null)
                {
                    string strTime = RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.KeyLMSYSOPTPluginVer, "SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin", "LastScheduleRunning");
                    if (!string.IsNullOrEmpty(strTime))
                    {
                        DateTime dtLastRec = DateTime.Parse(strTime);

                        DateTime dtNow = DateTime.Now;
                        logger.Info("The current time is " + dtNow.ToString("s"));
                        // A recorded time in the future cannot be trusted, so it is logged and the
                        // result stays false.
                        if (dtNow > dtLastRec)
                        {
                            DateTime dtLastRunTime = weekTask.LastRunTime;
                            logger.Info("Last recorded run time of weekly task is " + dtLastRec.ToString("s") + ", last weekly schedule run time is " + dtLastRunTime.ToString("s"));
                            // Example: the task last ran at 10:00 and 10:05 was recorded. The
                            // recorded run is later, so the weekly run counts as handled.
                            if (dtLastRec > dtLastRunTime)
                            {
                                logger.Info("The last recorded run time is later than the last schedule run time");
                                bHasRun = true;
                            }
                        }
                        else
                        {
                            logger.Info("The last recorded run time is invalid because it is later than the current time.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Info("Exception when checking if weekly task has run: " + e.Message);
            }
            return bHasRun;
        }

        /// <summary>
        /// This function is only called when check for updates is running in Addin instance+
        /// </summary>
        private void ReportProgressByStage()
        {
            // Publishes a zero-percent progress message matching the stored stage, so listeners
            // see the state before detection changes it. Other stages send nothing.
            string currentStage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
            logger.Info("ReportProgressByStage get stage is " + currentStage);

            if (UpdateTaskStage.TaskPendingInstall.ToString() == currentStage)
            {
                // A download-progress message is sent only when no status response is already
                // current, so a live report is not overwritten. TotalNumber is the status-item
                // count, for example "3" for three items, or null when there is no list.
                if (GetCurrentStatusResponse() == null)
                {
                    DownloadProgressResponse downloadProgress = new DownloadProgressResponse();
                    UpdateStatusItem[] statusList = UpateTaskListDataBase.Instance.GetUpdateStatusList();
                    downloadProgress.TotalNumber = statusList == null ? null : statusList.Length.ToString();                     
                   
                    SendSystemUpdateStatusResponse(PROGRESS_TYPE.DownloadProgress, "0", null, downloadProgress, null);
                }
            }
            else if (UpdateTaskStage.TaskUpdatePaused.ToString() == currentStage)
            {
                // A paused update is reported as an install progress at "0" with an empty payload.
                InstallProgressResponse installProgress = new InstallProgressResponse();
                SendSystemUpdateStatusResponse(PROGRESS_TYPE.InstallProgress, "0", null, null, installProgress);
            }

        }

        /// <summary>
        /// This is a toplevel function to read plugin database and initiate CheckUpdates. Can be called in a separate thread by caller
        /// </summary>
        /// <returns></returns>
        public async Task CheckUpdateTasklist(Action<Config.SystemUpdateOptions>[] systemUpdateOptions = null)
        {
            // Re-entry guard: a second call while one is running returns immediately. The flag is
            // set only after the version and history steps below.
            if (IsCheckUpdateTaskRunning)
            {
                return;
            }
            try
            {
                //Get UAP name
                bool isLe = false;
                // The version lookup also stores the current app version in EnvironmentManager,
                // which later steps in this class read.
                EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isLe);
                if (!EnvironmentManager.Instance.IsShowRealResultSupported)
                {
                    UpateTaskListDataBase.Instance.WriteHistoryAfterRestart();
                }

                IsCheckUpdateTaskRunning = true;
                // Resets the cached install percent so progress from an earlier run is not
                // reported.
                UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);

                // Progress is reported unless the only statuses left are pending detect-install
                // ones, though the detect-install flag forces reporting anyway.
                bool bDoReport = (!UpateTaskListDataBase.Instance.IsOnlyExistPendingDetectInstallPendingStatus()) || UpateTaskListDataBase.IsDetectInstallFlag;
                if (bDoReport)
                {
                    logger.Info("CheckUpdateTasklist report progress by stage before detect install.");
                    ReportProgressByStage();
                }

                // Detection can move the stage, for example out of pending install once packages
                // are found installed. The stage is therefore read again after it and reported a
                // second time.
                UpateTaskListDataBase.Instance.BeginToDetectInstall(SystemUpdate_DetectInstallCallBack); //DetectInstall
                string updatestage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                logger.Info("CheckUpdateTasklist after detect install get stage is " + updatestage);

                if (bDoReport)
                {
                    logger.Info("CheckUpdateTasklist report progress by stage after detect install.");
                    ReportProgressByStage();
                }

                // Only a pending install or paused stage resumes installation. An empty pending
                // list clears the guard and returns early, because the flag reset at the end is
                // bypassed by this return.
                if (UpdateTaskStage.TaskPendingInstall.ToString() == updatestage || UpdateTaskStage.TaskUpdatePaused.ToString() == updatestage)
                {
                    string[] pendinglist = UpateTaskListDataBase.Instance.GetTaskPendingUpdateList();
                    if (pendinglist == null || pendinglist.Length == 0)
                    {
                        IsCheckUpdateTaskRunning = false;
                        return;
                    }
                    // The stored IDs are refreshed before installing. If nothing remains after the
                    // refresh, no download or install is started.
                    string[] newlist = await GetRefreshedPendingUpdateList(pendinglist);
                    if (newlist != null && newlist.Length > 0)
                    {
                        // The resumed install is tagged with the PendingTask trigger, and the
                        // download-before-confirm policy comes from the AD policy wrapper.
                        await DownloadAndInstallAction(newlist, false, false, systemUpdateOptions, false, TriggerType.PendingTask, false, _ADPolicyAgentWrapper.DownloadBeforeConfirm);
                    }
                }
                
                // These stages are reset to idle. The check uses the stage read after detection,
                // not any stage set by the install above.
                if (UpdateTaskStage.TaskPendingReboot.ToString() == updatestage || UpdateTaskStage.TaskCanceling.ToString() == updatestage || UpdateTaskStage.TaskPostPonePending.ToString() == updatestage)
                {
                    UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
                }
            }
            catch (Exception e)
            {
                logger.Info("Exception: CheckUpdateTasklist " + e.Message);
            }
            // The guard is cleared here after both success and a caught exception.
            IsCheckUpdateTaskRunning = false;
        }

		/// <summary>
        /// Separate the pendinglist by packages requiring forced reboots, reboot_delayed (AKA schedule task)
        /// </summary>
        /// <param name="pendinglist"/>
        /// <param name="normalupdatelist">normalupdatelist - List normal updates that do not require forced reboots</param>
        /// <returns></returns>
        public Dictionary<string, Update> SeparateListByRebootType(string[] pendinglist, ref string[] normalupdatelist, ref bool hasRebootDelayed, ref bool hasForceReboot, ref bool hasRestartUpdate)
        {
            // Sorts the pending IDs by the reboot type of each package in the plugin database. It
            // returns the whole database dictionary, not just the pending entries.
            Dictionary<string, Update> ttDBPlugins = new Dictionary<string, Update>();
            Dictionary<Update, string> deviceList = new Dictionary<Update, string>();
            try
            {
                bool pkgUpForceReboot = false;
                // The device list filled alongside the plugins is not used further in this method.
                PluginDataBase.Instance.GetPluginDataBase(ref ttDBPlugins, ref deviceList);
                ArrayList normalpkglist = new ArrayList();
                ArrayList coreqpkglist = new ArrayList();
                // IDs absent from the database are skipped. Each remaining package lands in at
                // most one category, and those with rebooting co-requisites land in none.
                foreach (string pkgTTId in pendinglist)
                {
                    if (ttDBPlugins.ContainsKey(pkgTTId))
                    {
                        Update pkgUPD = (Update)ttDBPlugins[pkgTTId];
                        if (pkgUPD.Package.Reboot != null && (RebootType.FORCE_REBOOT == pkgUPD.Package.Reboot.Type || RebootType.POWER_OFF == pkgUPD.Package.Reboot.Type))
                        {
                            // The ref flags are only ever set to true, never cleared, so values
                            // the caller passes in as true stay true.
                            hasForceReboot = true;
                            // hasRestartUpdate is set only if the first force-reboot or power-off
                            // package is a force reboot. Example: [POWER_OFF, FORCE_REBOOT] leaves
                            // it unchanged, while [FORCE_REBOOT, POWER_OFF] sets it.
                            if (RebootType.FORCE_REBOOT == pkgUPD.Package.Reboot.Type && !pkgUpForceReboot)
                            {
                                hasRestartUpdate = true;
                            }
                            pkgUpForceReboot = true;
                        
                        }
                        else if (pkgUPD.Package.Reboot != null && RebootType.REBOOT_DELAYED == pkgUPD.Package.Reboot.Type)
                        {
                            hasRebootDelayed = true;
                        }

                        else if (FilterCoreqReboot(pkgUPD) == false)
                        {
                            normalpkglist.Add(pkgTTId);
                        }
                    }
                }
                // Assigned only on success. If an exception is thrown, the caller's array is left
                // as it was.
                normalupdatelist = normalpkglist.ToArray(typeof(string)) as string[];
            }
            catch (Exception e)
            {
                logger.Info("SeparateListByRebootType exception: " + e.Message);
            }
            return ttDBPlugins;
        }

        /// <summary>
        /// Check whether any co-requisite update of the given update requires a reboot
        /// </summary>
        /// <param name="upd"></param>
        /// <returns></returns>
        private bool FilterCoreqReboot(Update upd)
        {
            // Walks co-requisites depth-first and returns true if any co-requisite at any depth
            // has a delayed reboot, forced reboot or power-off. The update itself is not checked.
            bool hasCoreqReboot = false;
            if (upd.Detector == null)
            {
                // Loads the detector lazily so the co-requisite list exists. If it stays null
                // afterwards, the update is treated as having no co-requisites.
                upd.LoadUpdateDetector(false);
            }
            if (upd.Detector != null && upd.Detector.CoreqUpdates != null)
            {
                foreach (Update coreqUPD in upd.Detector.CoreqUpdates)
                {
                    if (coreqUPD.Package.Reboot != null && (coreqUPD.Package.Reboot.Type == RebootType.REBOOT_DELAYED || coreqUPD.Package.Reboot.Type == RebootType.FORCE_REBOOT || coreqUPD.Package.Reboot.Type == RebootType.POWER_OFF))
                    {
                        hasCoreqReboot = true;
                        // A rebooting co-requisite already decides the result, so its own
                        // co-requisites are not visited. The loop still goes on to the next
                        // sibling.
                        continue;
                    }
                    if (FilterCoreqReboot(coreqUPD))
                    {
                        hasCoreqReboot = true;
                    }
                }
            }
            return hasCoreqReboot;
        }

        /// <summary>
        /// Builds a status snapshot: status code, stage, plugin version, one progress block chosen
        /// by progresstype, and, when reporting applies, the item list and check result. Any
        /// exception turns the status code into InternalProblem and returns what was filled so far.
        /// </summary>
        public SystemUpdateStatusResponse ConstructSystemUpdateStatusResponse(PROGRESS_TYPE progresstype, string Percentage, SearchProgressResponse searchprogress, DownloadProgressResponse downloadprogress, InstallProgressResponse installprogress, Action<Config.SystemUpdateOptions>[] systemUpdateOptions = null)
        {
            SystemUpdateStatusResponse statusResponse = new SystemUpdateStatusResponse();
            statusResponse.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.Success).ToString();
            // schedule task cancel check
            if(systemUpdateOptions != null && Config.SystemUpdateOptions.ConfigOptionsOrDefault(systemUpdateOptions).CheckScheduleUpdateStatus)
            {
                if(ScheduleUpdateStatusManager.Instance.Status == ScheduleUpdateStatus.DownloadAndInstallCanceled)
                {
                    statusResponse.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.ScheduleUpdateCanceled).ToString();
                }                
            }

            try
            {
                string currentStage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();

                // An idle stage ends any cancel raised during checking, so the flag is cleared
                // before it is tested below.
                if (UpdateTaskStage.idle.ToString() == currentStage)
                {
                    IsCancelingWhenChecking = false;
                    logger.Info("IsCancelingWhenChecking set false!");
                }

                if (IsCancelingWhenChecking)
                {
                    statusResponse.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.SearchForUpdateCanceled).ToString();
                }

                // Canceling and postpone-pending are internal stages and are reported to callers
                // as pending reboot.
                if (UpdateTaskStage.TaskCanceling.ToString() == currentStage || UpdateTaskStage.TaskPostPonePending.ToString() == currentStage)
                {
                    statusResponse.status = UpdateTaskStage.TaskPendingReboot.ToString();
                }
                else
                {
                    statusResponse.status = currentStage;
                }
                //Get up plugin version
                string dllPathInfo = Path.GetDirectoryName(Assembly.GetAssembly(GetType()).Location) + "\\" + "ZenviDex.dll";
                if (File.Exists(dllPathInfo))
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(dllPathInfo);
                    statusResponse.pluginVersion = fileVersionInfo.ProductMajorPart.ToString() + "." +
                        fileVersionInfo.ProductMinorPart.ToString() + "." +
                        fileVersionInfo.ProductBuildPart.ToString() + "." +
                        fileVersionInfo.ProductPrivatePart.ToString();
                }

                switch (progresstype)
                {
                    case PROGRESS_TYPE.DetectInstallProgress:
                        DetectInstallProgress detectinstallprogress = new DetectInstallProgress();
                        detectinstallprogress.ProgressinPercentage = Percentage;
                        statusResponse.detectInstallProgress = detectinstallprogress;

                        // Detect-install progress also carries the cached install percent, so one
                        // response shows both numbers.
                        int percent = new UpateTaskListDataBase().GetCachedInstallPercent();
                        InstallProgress installprogress1 = new InstallProgress();
                        installprogress1.ProgressinPercentage = percent.ToString();
                        statusResponse.installprogress = installprogress1;

                        break;

                    case PROGRESS_TYPE.SearchProgress:
                        // Each progress block is filled only when its payload object is given. The
                        // percentage is the caller's string, copied as it is.
                        if (searchprogress != null)
                        {
                            SearchProgress search = new SearchProgress();
                            search.CurrentStep = searchprogress.CurrentStep.ToString();
                            search.ProgressinPercentage = Percentage;
                            statusResponse.searchprogress = search;
                        }
                        break;
                    case PROGRESS_TYPE.DownloadProgress:
                        if (downloadprogress != null)
                        {
                            DownloadProgress download = new DownloadProgress();
                            download.DownloadedSize = downloadprogress.DownloadSize;
                            download.TotalSize = downloadprogress.TotalSize;
                            download.ProgressinPercentage = Percentage;
                            download.PendingDownloadPackagesNumber = downloadprogress.TotalNumber;
                            statusResponse.downloadprogress = download;
                        }
                        break;
                    case PROGRESS_TYPE.InstallProgress:
                        if (installprogress != null)
                        {
                            InstallProgress install = new InstallProgress();
                            install.CurrentlyInstallPackageID = installprogress.PackageID;
                            install.InstalledpackagesNumber = installprogress.DownloadNumber;
                            install.PendingInstallPackagesNumber = installprogress.TotalNumber;
                            install.ProgressinPercentage = Percentage;
                            statusResponse.installprogress = install;
                        }
                        break;
                    default:
                        // Progress types with no case here, including None, reset the cached
                        // install percent to 0.
                        UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);
                        break;
                }

                // The item list and check result are attached while progress reporting is on or
                // while an install is pending or paused. Search and detect-install messages leave
                // out the item list.
                if (_IsReportProgress || UpdateTaskStage.TaskUpdatePaused.ToString() == currentStage || UpdateTaskStage.TaskPendingInstall.ToString() == currentStage)
                {
                    if (PROGRESS_TYPE.SearchProgress != progresstype && PROGRESS_TYPE.DetectInstallProgress != progresstype)
                    {
                        PackageItem[] updatelist = GetUpdateTaskList();
                        if (updatelist != null && updatelist.Length > 0)
                        {
                            statusResponse.itemlist = updatelist;
                            // RebootNeeded is set only when the database asks for a reboot, the
                            // system has not restarted since, and no check or install is running.
                            if (UpateTaskListDataBase.Instance.GetRebootNeeded() && !Tvsu.Util.SystemStateManager.IsSystemRestarted() && !IsCheckingOrInstalling)
                            {
                                statusResponse.RebootNeeded = true;
                            }
                        }
                    }
                    statusResponse.checkforupdatesresult = UpateTaskListDataBase.Instance.GetCheckForUpdatesResult();
                }
                else
                {
                    // With no progress type, a paused install with a running instance reports the
                    // cached percent. Any other case resets it to 0.
                    if (PROGRESS_TYPE.None == progresstype && (UpdateTaskStage.TaskUpdatePaused.ToString() == currentStage) && GetInstanceRunningValue())
                    {
                        int percent = UpateTaskListDataBase.Instance.GetCachedInstallPercent();
                        InstallProgress install = new InstallProgress();
                        install.ProgressinPercentage = percent.ToString();
                        statusResponse.installprogress = install;
                    }
                    else if (PROGRESS_TYPE.None == progresstype && (UpdateTaskStage.TaskUpdatePaused.ToString() != currentStage || !GetInstanceRunningValue()))
                    {
                        UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);
                    }
                }
                // The trigger value is attached on every path that reaches this point without an
                // exception.
                statusResponse.trigger = GetTrigger();
            }
            catch (Exception e)
            {
                statusResponse.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.InternalProblem).ToString();
                logger.Info("Exception: ConstructSystemUpdateStatusResponse " + e.Message);
            }
            return statusResponse;
        }
    }
}
