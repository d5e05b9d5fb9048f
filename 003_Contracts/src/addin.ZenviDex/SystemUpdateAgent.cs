/*
 * Connects the update engine to the contract layer. A reboot-confirmation callback turns the
 * user's dialog choice into a reboot, a deferral, a later task or removal of the updates, and
 * download-and-install runs on a background task. Engine progress callbacks become Response
 * payloads: the composite status is cached in _currentStatusResponse under
 * _currentStatusResponseLock and pushed to _systemupdatestatusdelegate, while raw progress goes to
 * the per-operation delegates. GetStatus, auto-update, plugin-migration, hypothesis and
 * group-policy requests are also served here. The background tasks started here end by calling
 * Set_IsInstancesRunning(false) and CancelKeepAlive, and GetStatus does the same after its
 * reporting path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Vantage.SystemUpdateAddin.Config;
using Evritra.Vantage.SystemUpdateAddin.Defer;
using Evritra.Vantage.SystemUpdateAddin.PayloadTypes;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate;
using Evritra.Vantage.SystemUpdateAddin.Utilities.RpcClients;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;
using System.Threading.Tasks;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using static Tvsu.Logic.ProgressThread;
using Tvsu.Nls;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.Util.Enum;
using static Tvsu.Util.MetricEventFactory;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Returns a closure that the download-and-install thread calls with the updates that need
        /// a reboot decision. The closure returns true only when the dialog result is OK_YES. Every
        /// other result may schedule a follow-up task, then runs the optional cancel handler and
        /// removes the same update IDs from the task list.
        /// </summary>
        private Func<Update[], bool> GetConfirmCallback(ConfirmOptions confirmOptions)
        {
            return (updates) =>
            {
                bool result = false;
                // The IDs are taken once so the dialog and the task-list removal in the
                // non-confirm branch both work on exactly the same set.
                string[] ids = updates
                    .Select((item) => item.Id)
                    .ToArray();
                // The call returns a dialog result, which can be a user choice, a timeout outcome
                // or CanceledForDND. Each ConfirmOptions flag is passed straight through, so the
                // options object decides whether Later, defer, do-not-disturb detection and
                // auto-close are offered.
                SUMessageBox.Win32DialogResult dialogResult = IsContinueAfterPopNotifyMessageBox(ids, confirmOptions.AvailableUpdateList, confirmOptions.SupportDefer, confirmOptions.AppName, confirmOptions.DetectDND, confirmOptions.SupportLater, confirmOptions.AutoClose);

                // The metric is sent before any branching, so cancels, timeouts and DND outcomes
                // are reported as well as confirmations.
                SendMetricClickRebootNotification(dialogResult, confirmOptions.SupportLater);
                if (dialogResult == SUMessageBox.Win32DialogResult.OK_YES)
                {
                    // After the user agrees, any pending deferral is dropped, both in the defer
                    // agent and through the DELETEDEFER subscription command. A deferred reminder
                    // therefore does not fire for updates that are already being installed.
                    if (confirmOptions.SupportDefer)
                    {
                        _DeferUpdatesAgent?.Clear();
                        ConfigScheduleTaskSubscription.Execute(new string[] { "DELETEDEFER" });
                    }

                    // The status view is opened only when both ShowRebootDelayed is set and the
                    // task database reports that launching is wanted.
                    if (confirmOptions.ShowRebootDelayed && UpateTaskListDataBase.Instance.GetIsLaunchVantage())
                    {
                        string uri = @"evritra-companion:PARAM?featureId=E40B12CE-C5DD-4571-BBC6-7EA5879A8472&action=showstatus";
                        LaunchVantageWithParameter(uri);
                    }

                    // Only this branch sets result to true, so the engine treats every other
                    // outcome as a refusal to reboot.
                    result = true; //do agree to reboot
                }
                else
                {
                    // An explicit Later becomes a defer task when deferral is supported, and a
                    // plain later task otherwise.
                    if (dialogResult == SUMessageBox.Win32DialogResult.Later)
                    {
                        logger.Info(@"User selected Later");
                        if (confirmOptions.SupportDefer)
                        {
                            CreateDeferTask(true);
                        }
                        else
                        {
                            CreateLaterTask();
                        }
                    }
                    else if (dialogResult == SUMessageBox.Win32DialogResult.Timeout_Later)
                    {
                        // A timeout that settles on Later always creates a plain later task, even
                        // when deferral is supported.
                        logger.Info(@"Dialog auto closed with Later selected");
                        CreateLaterTask();
                    }
                    else if (dialogResult == SUMessageBox.Win32DialogResult.Timeout_Cancel)
                    {
                        // A timeout that settles on Cancel schedules nothing; the updates are
                        // still removed from the task list below.
                        logger.Info(@"Dialog auto closed with Cancel selected");
                    }
                    else
                    {
                        logger.Info(@"User cancelled installation");

                        // A do-not-disturb cancel is counted in metrics. It reschedules only when
                        // this run was itself started by a DeferTask trigger; runs from other
                        // triggers just drop the updates.
                        if (dialogResult == SUMessageBox.Win32DialogResult.CanceledForDND)
                        {
                            logger.Info(@"Update cancelled as notifications are not allowed.");

                            NewMetricCollection.UpdateCanceledInDNDMode();

                            if (_triggerType == SystemUpdateAgent.TriggerType.DeferTask)
                            {
                                CreateLaterTask();
                            }
                        }
                    }

                    // This and the two steps after it run for every non-confirm outcome, including
                    // Later, so the confirmed-but-refused updates leave the task list even when a
                    // follow-up task was created.
                    if (confirmOptions.CancelScheduleUpdateHandler != null)
                    {
                        confirmOptions.CancelScheduleUpdateHandler();
                    }

                    //Update UpdateTaskDB after cancel
                    UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(ids);
                    // CheckAndNotify runs after the removal, so listeners see the reduced list.
                    UpateTaskListDataBase.Instance.CheckAndNotify();
                }

                return result;
            };
        }

        /// <summary>
        /// Builds a DownloadAndInstallThread over the three lists and attaches the progress
        /// callback. The confirmation callback is attached only when confirmOptions is not null.
        /// The blocking DoDownloadAndInstall call then runs on the thread pool, and its result
        /// tuple is awaited and returned unchanged.
        /// </summary>
        private async Task<Tuple<Update[], ThreadStatus, bool>> StartDownLoadAndInstall(Update[] DownloadOnlyList, Update[] InstallOnlyList, Update[] DownloadAndInstallList, ConfirmOptions confirmOptions)
        {
            DownloadAndInstallThread downloadandinstallthread = new DownloadAndInstallThread(0, DownloadOnlyList, InstallOnlyList, DownloadAndInstallList);
            downloadandinstallthread.Ongetresult += new DownloadAndInstallThread.getResultDelegate(this.SystemUpdate_DownloaderAndInstallCallBack);
            if (confirmOptions != null) downloadandinstallthread.OnGetConfirmRebootCallback += GetConfirmCallback(confirmOptions);

            // The lists are logged on the worker thread just before the work starts, so the log
            // entry sits next to the engine's own output.
            Task<Tuple<Update[], ThreadStatus, bool>> result = Task.Run(
                () =>
                {
                    LogDownloadAndInstallUpdatesInfo(DownloadOnlyList, InstallOnlyList, DownloadAndInstallList);
                    return downloadandinstallthread.DoDownloadAndInstall();
                });

            return await result;
        }

        /// <summary>
        /// Search progress handler. It does nothing when no search delegate is registered.
        /// Otherwise it refreshes the cached composite status through
        /// SendSystemUpdateStatusResponse and then sends the search delegate a Response whose
        /// payload is only the SearchProgressResponse JSON. Exceptions are swallowed, so none
        /// propagate back into the search engine.
        /// </summary>
        private void SystemUpdate_GetAvailableUpdateCallBack(SEARCH_PROGRESS_INFO msg_info)
        {
            if (this._getavailableupdatesdelegate == null)
            {
                return;
            }
            try
            {
                SearchProgressResponse searchprogressResponse = new SearchProgressResponse();
                // CurrentStep is sent as its enum name string, not a number.
                searchprogressResponse.CurrentStep = msg_info.CurrentStep.ToString();
                Response response_payload = new Response { ErrorCode = 0, ErrorDesc = "Succeed", Percentage = msg_info.Percentage, Payload = searchprogressResponse.ToJson(), Type = ResponseType.SYSTEMUPDATE };
                this.SendSystemUpdateStatusResponse(SystemUpdateAgent.PROGRESS_TYPE.SearchProgress, msg_info.Percentage.ToString(), searchprogressResponse, null, null);
                this._getavailableupdatesdelegate(response_payload);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Install-detection progress is only forwarded when the engine marks the tick as
        /// reportable; the percentage goes through as a decimal string.
        /// </summary>
        private void SystemUpdate_DetectInstallCallBack(int percentage, bool isReport)
        {
            try
            {
                if (isReport)
                {
                    this.SendSystemUpdateStatusResponse(SystemUpdateAgent.PROGRESS_TYPE.DetectInstallProgress, percentage.ToString(), null, null, null);
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception: SystemUpdate_DetectInstallCallBack " + ex.Message);

            }
        }

        /// <summary>
        /// Builds the composite status for one progress event, stores it as the current status, and
        /// pushes it only when _IsReportProgress is set. Percentage must be an integer string
        /// because of int.Parse: "45" gives Percentage 45, while "" throws. A throw is logged and
        /// leaves the previously cached response in place.
        /// </summary>
        public void SendSystemUpdateStatusResponse(SystemUpdateAgent.PROGRESS_TYPE progresstype, string Percentage, SearchProgressResponse searchprogress, DownloadProgressResponse downloadprogress, InstallProgressResponse installprogress)
        {
            try
            {
                SystemUpdateStatusResponse response_Json = new SystemUpdateStatusResponse();

                response_Json = ConstructSystemUpdateStatusResponse(progresstype, Percentage, searchprogress, downloadprogress, installprogress, null);
                Response response_payload = new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Percentage = int.Parse(Percentage), Payload = response_Json.ToJson(), Type = ResponseType.SYSTEMUPDATE };
                // Caching happens even when progress is not being reported, so a later GetStatus
                // call can send the latest snapshot straight away.
                SetCurrentStatusResponse(response_payload);

                if (_IsReportProgress)
                {
                    SendSystemUpdateStatusResponse();
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception: SendSystemUpdateStatusResponse " + ex.Message);

            }
        }

        /// <summary>
        /// These three accessors share _currentStatusResponseLock with the no-argument
        /// SendSystemUpdateStatusResponse, which holds the same lock while sending. A reset or
        /// replacement therefore cannot interleave with a send in progress.
        /// </summary>
        private void ResetCurrentStatusResponse()
        {
            lock (_currentStatusResponseLock)
            {
                _currentStatusResponse = null;
            }
        }

        private void SetCurrentStatusResponse(Response value)
        {
            lock (_currentStatusResponseLock)
            {
                _currentStatusResponse = value;
            }
        }

        private Response GetCurrentStatusResponse()
        {
            lock (_currentStatusResponseLock)
            {
                return _currentStatusResponse;
            }
        }

        /// <summary>
        /// Pushes the cached status to the status delegate. It is a no-op when no delegate is
        /// registered or nothing has been cached yet.
        /// </summary>
        public void SendSystemUpdateStatusResponse()
        {
            try
            {
                if (_systemupdatestatusdelegate != null)
                {
                    lock (_currentStatusResponseLock)
                    {
                        if (_currentStatusResponse != null)
                        {
                            // Change result to cancelling if in checking state.
                            if (IsCancelingWhenChecking)
                            {
                                SystemUpdateStatusResponse payload;
                                // When a cancel is pending during checking, the cached payload is
                                // deserialized so its status can be inspected. A payload that does
                                // not deserialize is sent unchanged.
                                payload = Serialization<SystemUpdateStatusResponse>.FromJson(_currentStatusResponse.Payload);
                                if (payload != null)
                                {
                                    if (payload.status == UpdateTaskStage.checking.ToString())
                                    {
                                        // The InCanceling enum is sent as its numeric value in
                                        // string form, and the rewritten JSON replaces the cached
                                        // payload. Later sends of the same snapshot therefore also
                                        // show cancelling.
                                        payload.StatusCode = Convert.ToUInt32(ResultStatus.InCanceling).ToString();
                                        _currentStatusResponse.Payload = payload.ToJson();
                                    }
                                }
                            }

                            // The delegate runs inside the lock, so any thread calling the set or
                            // reset accessors waits until it returns.
                            _systemupdatestatusdelegate(_currentStatusResponse);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception: SendSystemUpdateStatusResponse NoArgs" + ex.Message);
            }
        }


        /// <summary>
        /// Tells a caller that an operation of the given kind is already under way. It sends one
        /// 100 percent Response whose Payload is just the data-type constant, not a progress JSON
        /// object. An unrecognised msgtype falls back to the search-progress type and is logged.
        /// </summary>
        public void SendProgressMsgIfInstanceIsRunning(Action<Response> intermediateResponseFunction, SystemUpdateAgent.MSG_TYPE msgtype)
        {
            if (intermediateResponseFunction == null)
            {
                return;
            }

            try
            {
                string payload_type = string.Empty;
                switch (msgtype)
                {
                    case SystemUpdateAgent.MSG_TYPE.GetAvailableUpdate:
                        payload_type = ContractConstants.Get.DataTypeSearchProgress;
                        break;
                    case SystemUpdateAgent.MSG_TYPE.DownloadAndInstall:
                        payload_type = ContractConstants.Get.DataTypeDownloadProgress;
                        break;
                    default:
                        payload_type = ContractConstants.Get.DataTypeSearchProgress;
                        logger.Info("error msgtype " + msgtype.ToString());
                        break;
                }
                Response response_payload = new Response { ErrorCode = 0, ErrorDesc = "Succeed", Percentage = 100, Payload = payload_type, Type = ResponseType.SYSTEMUPDATE };
                intermediateResponseFunction(response_payload);
            }
            catch (Exception ex)
            {
                logger.Info("Exception: SendProgressMsgIfInstanceIsRunning " + ex.Message);

            }
        }

        /// <summary>
        /// Download and install progress handler. It maps the engine's action type to a progress
        /// kind, builds a DTO with its counts as strings and the current task list, refreshes the
        /// cached composite status, and then forwards the DTO JSON to the download-and-install
        /// delegate. Nothing happens when that delegate is null.
        /// </summary>
        private void SystemUpdate_DownloaderAndInstallCallBack(DOWNLOAD_AND_INSTALL_PROGRESS_INFO msg_info)
        {
            if (this._downloadandinstalldelegate == null)
            {
                return;
            }


            int percentage = 0;
            DownloadProgressResponse downloadProgress = null;
            InstallProgressResponse installProgress = null;
            string payload_json = string.Empty;
            PROGRESS_TYPE progresstype = PROGRESS_TYPE.None;
            try
            {
                switch (msg_info.CurrentActionType)
                {
                    case CURRENT_ACTION_TYPE.Download:
                        progresstype = PROGRESS_TYPE.DownloadProgress;
                        downloadProgress = new DownloadProgressResponse();
                        downloadProgress.DownloadSize = msg_info.DownloadProgress.DownloadSize.ToString();
                        downloadProgress.TotalSize = msg_info.DownloadProgress.TotalSize.ToString();
                        downloadProgress.TotalNumber = msg_info.DownloadProgress.TotalNumber.ToString();
                        // Each tick attaches a fresh copy of the task list, so the GUI sees
                        // per-item state alongside the aggregate counts.
                        downloadProgress.UpdateTaskList = GetUpdateTaskList();
                        payload_json = downloadProgress.ToJson();
                        percentage = msg_info.DownloadProgress.Percentage;
                        break;
                    case CURRENT_ACTION_TYPE.Install:
                        progresstype = PROGRESS_TYPE.InstallProgress;
                        installProgress = new InstallProgressResponse();
                        installProgress.PackageID = msg_info.InstallProgress.PackageID;
                        installProgress.DownloadNumber = msg_info.InstallProgress.DownloadNumber.ToString();
                        installProgress.TotalNumber = msg_info.InstallProgress.TotalNumber.ToString();
                        installProgress.UpdateTaskList = GetUpdateTaskList();
                        payload_json = installProgress.ToJson();
                        percentage = msg_info.InstallProgress.Percentage;
                        break;
                    default:
                        // For an unknown action type, progresstype stays None, the payload stays
                        // empty and the percentage stays 0, and both sends below still go out with
                        // those values.
                        logger.Info("Exception: msg_info.CurrentActionType :" + msg_info.CurrentActionType.ToString());
                        break;
                }
                // The raw payload goes to the operation delegate, while
                // SendSystemUpdateStatusResponse builds and caches the composite status from the
                // typed DTO objects instead.
                Response response_payload = new Response { ErrorCode = 0, ErrorDesc = "Succeed", Percentage = percentage, Payload = payload_json, Type = ResponseType.SYSTEMUPDATE };
                SendSystemUpdateStatusResponse(progresstype, percentage.ToString(), null, downloadProgress, installProgress);
                this._downloadandinstalldelegate(response_payload);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Produces one CRLF-terminated line per update in the form Title[reboot type N]. N is the
        /// numeric value of the reboot type enum, or the text null when the package has no reboot
        /// info. For example, a reboot type whose value is 3 gives "Title[reboot type 3]".
        /// </summary>
        private string GetUpdateListAsString(Update[] ups)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Update up in ups)
            {
                string type;
                if (up.Package.Reboot != null)
                {
                    type = ((int)up.Package.Reboot.Type).ToString();
                }
                else
                {
                    type = "null";
                }

                sb.AppendFormat("{0}[reboot type {1}]\r\n", up.Title, type);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each list is logged with its length only when it is not null, so an empty array still
        /// yields a header line with length 0.
        /// </summary>
        private void LogDownloadAndInstallUpdatesInfo(Update[] DownloadOnlyList, Update[] InstallOnlyList, Update[] DownloadAndInstallList)
        {
            if (DownloadOnlyList != null)
            {
                logger.Info(string.Format("DownloadOnly update list:\r\nlength: {0}\r\n{1}", DownloadOnlyList.Length, GetUpdateListAsString(DownloadOnlyList)));
            }

            if (InstallOnlyList != null)
            {
                logger.Info(string.Format("InstallOnly update list:\r\nlength: {0}\r\n{1}", InstallOnlyList.Length, GetUpdateListAsString(InstallOnlyList)));
            }

            if (DownloadAndInstallList != null)
            {
                logger.Info(string.Format("DownloadAndInstall update list:\r\nlength: {0}\r\n{1}", DownloadAndInstallList.Length, GetUpdateListAsString(DownloadAndInstallList)));
            }
        }

        /// <summary>
        /// Decides whether the final status should include the schedule-update check option. The
        /// option is added only when auto-update cancel is supported and either no scheduled update
        /// has started, or progress is being reported after a scheduled download and install was
        /// cancelled. In all other cases it returns null.
        /// </summary>
        private Action<SystemUpdateOptions>[] ConfigGetStatusOptions(bool isReportProgress)
        {
            Action<SystemUpdateOptions>[] result = null;

            if (EnvironmentManager.Instance.IsAutoUdpateCancelSupported)
            {
                if (ScheduleUpdateStatusManager.Instance.Status == ScheduleUpdateStatus.NotStart ||
                    (isReportProgress && ScheduleUpdateStatusManager.Instance.Status == ScheduleUpdateStatus.DownloadAndInstallCanceled))
                {
                    result = new Action<SystemUpdateOptions>[]
                    {
                        SystemUpdateOptions.WithCheckScheduleUpdateStatus(true)
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Serves a GetStatus request. It decides whether this caller gets progress pushes, records
        /// the session, and registers the caller's callback as the push target. When reporting, it
        /// waits for any running instance or runs the task-list check itself, and finally builds
        /// the status response. _callGetStatusCount tracks overlapping calls, so shared push state
        /// is cleared only when the last one leaves.
        /// </summary>
        public async Task<SystemUpdateStatusResponse> SystemUpdate_GetStatus(SystemUpdateStatusRequest requestXml, UInt32 sessionId, Action<Response> intermediateResponseFunction)
        {
            _callGetStatusCount++;
            SystemUpdateStatusResponse statusResponse = new SystemUpdateStatusResponse();
            try
            {
                if (requestXml != null)
                {
                    string currentStage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                    logger.Info("Get stage is:" + currentStage);
                    // reportProgress is compared case-insensitively with TRUE. A null value
                    // throws, which the catch logs, and the default empty response is returned.
                    _IsReportProgress = requestXml.reportProgress.ToUpper() == "TRUE" ? true : false;
                    string currentSessionId = UpateTaskListDataBase.Instance.GetUpdateTaskSessionId();
                    bool isSessionExpired = false;
                    EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isSessionExpired);
                    // A caller that did not ask for progress still gets it in every stage except
                    // Task_Received. For example, in Task_Received with stored session 7, request
                    // session 7 turns reporting on, while request session 8 leaves it off.
                    if (!_IsReportProgress)
                    {
                        if (currentStage == UpdateTaskStage.Task_Received.ToString())
                        {
                            if ((!string.IsNullOrEmpty(currentSessionId)) && currentSessionId == sessionId.ToString())
                            {
                                _IsReportProgress = true;
                            }
                        }
                        else
                        {
                            _IsReportProgress = true;
                        }
                    }

                    // The session ID is stored whenever reporting is on, so the next call from the
                    // same session passes the Task_Received match above.
                    if (_IsReportProgress)
                    {
                        if ((string.IsNullOrEmpty(currentSessionId)) || (currentSessionId != sessionId.ToString()))
                        {
                            UpateTaskListDataBase.Instance.SetUpdateTaskSessionId(sessionId);
                        }
                    }

                    NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                    logger.Info("GetStatus IsReportProgress is " + _IsReportProgress.ToString() + ", AddinLanguage is " + NlsResources.Instance.PluginLanguage);

                    if (intermediateResponseFunction != null)
                    {
                        // Each call replaces the shared delegate, so the most recent GetStatus
                        // caller receives all pushes while overlapping calls are active.
                        _systemupdatestatusdelegate = new systemUpdateStatusDelegate(intermediateResponseFunction);
                    }
                    else
                    {
                        logger.Info("GetStatus intermediateResponseFunction is null!");
                    }

                    Action<SystemUpdateOptions>[] options = ConfigGetStatusOptions(_IsReportProgress);

                    if (_IsReportProgress)
                    {
                        // With a reboot pending and nothing checking or installing, the status is
                        // returned at once without options; the finally block still runs and
                        // decrements the counter.
                        if (_isRebootNeeded && !IsCheckingOrInstalling)
                        {
                            // If a system reboot is needed to proceed with download and instal do not query the status any more.
                            return ConstructSystemUpdateStatusResponse(PROGRESS_TYPE.None, string.Empty, null, null, null);
                        }

                        // When another instance is already running, the cached snapshot is sent
                        // first. The loop then polls every second until that instance finishes,
                        // leaving early if a reboot becomes pending.
                        if (Get_IsInstancesRunning())
                        {
                            // Send current progress response first so that GUI can report progress immediately while SU performing other checking actions
                            SendSystemUpdateStatusResponse();
                            logger.Info("GetStatus instances is running!");
                            while (Get_IsInstancesRunning())
                            {
                                if (_isRebootNeeded && !IsCheckingOrInstalling)
                                {
                                    // If a system reboot is needed to proceed with download and instal do not query the status any more.
                                    return ConstructSystemUpdateStatusResponse(PROGRESS_TYPE.None, string.Empty, null, null, null);
                                }

                                await Task.Delay(1000);
                            }

                            logger.Info("GetStatus get instances!");
                        }
                        else
                        {
                            // request helper keep alive.
                            AddinEnvironment.RequestKeepAlive();
                            // Otherwise the caller drives the task-list check itself, after
                            // keep-alive is requested.
                            await CheckUpdateTaskListStatus();
                        }

                        // This runs after either path, including after waiting on another
                        // instance, so the running flag and keep-alive are cleared once the wait
                        // or the check completes.
                        Set_IsInstancesRunning(false);
                        CancelKeepAlive();
                    }

                    // The final response carries the options chosen earlier from the reporting
                    // flag, which may be null.
                    statusResponse = ConstructSystemUpdateStatusResponse(PROGRESS_TYPE.None, string.Empty, null, null, null, options);
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling GetStatus contract request.\r\n{0}\r\n exception info:{1}", string.Empty, ex.ToString()));
            }
            finally
            {
                // When the last overlapping call finishes, the count is clamped to 0 and the
                // report flag and delegate are cleared. No further pushes happen until the next
                // GetStatus.
                _callGetStatusCount--;
                if (_callGetStatusCount <= 0)
                {
                    _callGetStatusCount = 0;
                    _IsReportProgress = false;
                    _systemupdatestatusdelegate = null;
                }
            }

            return statusResponse;
        }

        /// <summary>
        /// Avoids a second concurrent task-list check. If one is running, it polls each second
        /// until that check finishes and does not run its own. Otherwise it tags the metric launch
        /// mode as GetStatus and runs CheckUpdateTasklist.
        /// </summary>
        private async Task CheckUpdateTaskListStatus()
        {
            if (IsCheckUpdateTaskRunning)
            {
                logger.Info("CheckUpdateTasklist is running!");
                while (IsCheckUpdateTaskRunning)
                {
                    await Task.Delay(1000);
                }

                logger.Info("CheckUpdateTasklist finished!");
            }
            else
            {
                logger.Info("Check UpdateTasklist");
                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.GetStatus.ToString();
                await CheckUpdateTasklist();
            }
        }

        /// <summary>
        /// Returns true at the first adapter that is up, is neither loopback nor tunnel, has no
        /// "virtual" in its name or description (ignoring case), is not the named loopback adapter,
        /// and has IPv4 traffic in either direction. An adapter that is up but has 0 bytes both
        /// ways is skipped. Any exception yields false.
        /// </summary>
        public bool IsNetworkAvailable()
        {
            try
            {
                foreach (var netowrkCard in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if ((netowrkCard.OperationalStatus == OperationalStatus.Up) &&
                        (netowrkCard.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
                        (netowrkCard.NetworkInterfaceType != NetworkInterfaceType.Tunnel) &&
                        (netowrkCard.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0) &&
                        (netowrkCard.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0) &&
                        (!netowrkCard.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase)))
                    {
                        IPv4InterfaceStatistics statistics = netowrkCard.GetIPv4Statistics();
                        if (statistics.BytesReceived > 0 || statistics.BytesSent > 0)
                        {
                            logger.Info("IsNetworkAvailable: " + netowrkCard.Name + "-" + netowrkCard.Description + " is connected");
                            return true;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Info("Exception while IsNetworkAvailable. ErrMsg: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reports a metric exception event of type ScheduledTask with the given reason and an
        /// empty second argument.
        /// </summary>
        public void SendMetricWhenScheduleTaskDidNotRun(string reason)
        {
            NewMetricCollection.Exception(new ExceptionEventTaskParams()
            {
                ExceptionInfo = reason,
                ExceptionType = "ScheduledTask"
            }, "");
        }

        /// <summary>
        /// The static counterpart, tagged ScheduleSubscription, so it can be called without an
        /// agent instance.
        /// </summary>
        public static void SendScheduleSubscriptionMetric(string reason)
        {
            NewMetricCollection.Exception(new ExceptionEventTaskParams()
            {
                ExceptionInfo = reason,
                ExceptionType = "ScheduleSubscription"
            }, "");
        }

        /// <summary>
        /// Looks for a one-time registry request to search and install specific packages. The value
        /// is read as a semicolon-separated list, for example "A;B" gives A and B. It is deleted
        /// before the work starts, and the lock makes the read and the delete one step for
        /// concurrent callers.
        /// </summary>
        private void CheckAndRunSearchAndInstall_FromPluginMigration()
        {
            string keyUrl = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\PluginMigration";
            string name = @"SearchAndInstallOnce";

            lock (_runSearchAndInstallLock) // re-entry protection; check-and-delete should be atomic.
            {
                try
                {
                    RegistryHelper regHelper = new RegistryHelper();

                    string packageIdsStdStringFromRegSZValue = regHelper.QueryValue(keyUrl, name, false);
                    logger.Info("RunSearchAndInstall_FromPluginMigration - value: " + packageIdsStdStringFromRegSZValue);

                    if (!string.IsNullOrWhiteSpace(packageIdsStdStringFromRegSZValue))
                    {
                        // Split keeps the IDs in registry order and does not trim them.
                        IEnumerable<string> packageIds = packageIdsStdStringFromRegSZValue.Split(';');

                        // immediately delete the value for the next time; 
                        // delete should be outside the thread to avoid re-check followin INSTALLING.
                        regHelper.DeleteValue(keyUrl, name, false);
                        RunSearchAndInstall_PluginMigration(packageIds);
                    }
                }
                catch (Exception ex)
                {
                    logger.Info("Error in CheckAndRunSearchAndInstall_FromPluginMigration: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs the migration search and install in the background unless an instance is already
        /// running. Because the caller has already deleted the registry value, an early return here
        /// means that request is not retried.
        /// </summary>
        private void RunSearchAndInstall_PluginMigration(IEnumerable<string> packageIds)
        {
            bool isVantageSUExeAlreadyRunning = Get_IsInstancesRunning();

            logger.Info(string.Format("RunSearchAndInstall_FromPluginMigration: {0}", isVantageSUExeAlreadyRunning));

            if (isVantageSUExeAlreadyRunning)
            {
                return; // serve AU from plugin as usual
            }

            // The task is not awaited, so the caller returns as soon as it has been queued.
            Task.Run(async () => {

                // Vantage version is still not known at this early stage, has to be read from day 1 manifest
                bool isSessionExpired = false;
                EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isSessionExpired);

                bool isCancelingPrevSessionNeeded = ScheduleUpdateStatusManager.IsCancelingPrevSessionSupported();

                try
                {
                    logger.Info("RunSearchAndInstall_FromPluginMigration - background task starting ...");
                    
                    // When previous-session cancelling is supported, the current task status is
                    // reset first and a 500 ms pause follows before the migration search starts.
                    if (isCancelingPrevSessionNeeded)
                    {
                        // To reset current UpdateTaskStatus to idle status and make sure previous session closed completely.
                        CancelCurrentSessionBeforeCheckingForScheduleUpdate();
                        await Task.Delay(500);
                    }

                    await SearchAndDownloadInstallUpdatesFromPluginMigration(packageIds);
                }
                catch (Exception ex)
                {
                    logger.Info("CheckAndRunSearchAndInstall_FromPluginMigration - background task exception : " + ex.Message);
                }

                logger.Info("CheckAndRunSearchAndInstall_FromPluginMigration - background task end!");
                
                // The schedule-update stop notification is sent only on the path that cancelled a
                // previous session; flag and keep-alive cleanup then run on every path.
                if (isCancelingPrevSessionNeeded)
                {
                    ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
                }

                Set_IsInstancesRunning(false);
                CancelKeepAlive();
            });

        }

        /// <summary>
        /// Starts an auto-update run and replies before it finishes. An already running instance
        /// gives AlreadyRunning. Stage Task_Received starts search, download and install with a
        /// Success reply. Any other stage starts a pending task-list check and replies
        /// AlreadyRunning.
        /// </summary>
        public AutoUpdateResponse SystemUpdate_DoAutoUpdate(AutoUpdateRequest request, string clientId)
        {
            AutoUpdateResponse taskResponse = new AutoUpdateResponse();

            try
            {
                if (Get_IsInstancesRunning())
                {
                    logger.Info("SystemUpdate_DoAutoUpdate instances is running!");
                    taskResponse.Status = Convert.ToUInt32(ResultStatus.AlreadyRunning).ToString();
                }
                else
                {

                    if (UpateTaskListDataBase.Instance.GetUpdateTaskStage() == UpdateTaskStage.Task_Received.ToString())
                    {
                        Task.Run(async () => {

                            try
                            {
                                logger.Info("SystemUpdate_DoAutoUpdate auto update start!");

                                // request helper keep alive.
                                AddinEnvironment.RequestKeepAlive();
                                ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStart();

                                bool effectiveSupportDefer = false;
                                // Deferral is used only when the request exists, allows it, and
                                // the defer agent reports DeferUpdateEnabled as true; a null
                                // request means no deferral.
                                if (request?.AllowDefer ?? false)
                                {
                                    effectiveSupportDefer = (_DeferUpdatesAgent.DeferUpdateEnabled == true);
                                }

                                Action<SystemUpdateOptions>[] options = GetScheduleUpdateOptions();
                                // The run is marked as triggered by SUHelper, and the policy agent
                                // decides whether downloads happen before confirmation.
                                await SearchAndDownloadInstallUpdates(ExecuteType.SearchAndDownload, null, effectiveSupportDefer, options, request, clientId, false, TriggerType.SUHelper, false, _ADPolicyAgentWrapper.DownloadBeforeConfirm);
                            }
                            catch (Exception ex)
                            {
                                logger.Info("SystemUpdate_DoAutoUpdate auto update exception : " + ex.ToString());
                            }

                            logger.Info("SystemUpdate_DoAutoUpdate auto update end!");
                            // Schedule-update start and stop bracket only this branch; the
                            // pending-task branch below clears just the running flag and
                            // keep-alive.
                            ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
                            Set_IsInstancesRunning(false);
                            CancelKeepAlive();
                        });
                        taskResponse.Status = Convert.ToUInt32(ResultStatus.Success).ToString();
                    }
                    else
                    {
                        Task.Run(async () => {

                            try
                            {
                                logger.Info("SystemUpdate_DoAutoUpdate pending task start!");

                                // request helper keep alive.
                                AddinEnvironment.RequestKeepAlive();

                                Action<SystemUpdateOptions>[] options = GetScheduleUpdateOptions();
                                await CheckUpdateTasklist(options);
                            }
                            catch (Exception ex)
                            {
                                logger.Info("SystemUpdate_DoAutoUpdate pending task exception : " + ex.ToString());
                            }

                            logger.Info("SystemUpdate_DoAutoUpdate pending task end!");
                            Set_IsInstancesRunning(false);
                            CancelKeepAlive();
                        });
                        taskResponse.Status = Convert.ToUInt32(ResultStatus.AlreadyRunning).ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("SystemUpdate_DoAutoUpdate exception : " + ex.ToString());

            }
            return taskResponse;

        }

        /// <summary>
        /// Sends a device-filter calc request through the RPC client. It returns true only when the
        /// reply succeeded and SupportSystemUpdate equals "false" ignoring case. A missing result
        /// field, any other value, or an exception gives false.
        /// </summary>
        public bool IsUnSupportSystemUpdteByHypothesis()
        {
            bool IsUnSupportSystemUpdte = false;
            try
            {
                string hypo_request = ComposeCalcRequest();
                var response_json = _suRpcClient.MakeRequest(hypo_request);
                Response response_v2 = JsonConvert.DeserializeObject<Response>(response_json);
                if (response_v2.ErrorCode == (int)ADRetCode.Succeed)
                {
                    // The outer Response carries the calc result as a JSON string, so it is
                    // deserialized a second time.
                    CalcResponse calcResp = JsonConvert.DeserializeObject<CalcResponse>(response_v2.Payload);
                    if (calcResp != null && calcResp.Result != null && calcResp.Result.SupportSystemUpdate != null)
                    {
                        IsUnSupportSystemUpdte = calcResp.Result.SupportSystemUpdate.ToLower().Equals("false") ? true : false;
                    }

                }
            }
            catch (Exception ex)
            {
                logger.Info("IsUnSupportSystemUpdteByHypothesis exception : " + ex.ToString());
            }

            return IsUnSupportSystemUpdte;
        }

        /// <summary>
        /// Wraps the serialized CalcOptions as a string Payload inside the outer request JSON, so
        /// the payload is JSON-encoded twice.
        /// </summary>
        public string ComposeCalcRequest()
        {
            CalcOptions calcPayLoad = new CalcOptions("HypothesisGroups");
            string payLoadContent = JsonConvert.SerializeObject(calcPayLoad);
            CalcRequest hypoReq = new CalcRequest() { Contract = "Utilities.DeviceFilter", Command = "calc", Payload = payLoadContent };

            return JsonConvert.SerializeObject(hypoReq);
        }

        /// <summary>
        /// Status starts as Failure and becomes Success only when InfoType matches
        /// IsAutoUpdateControlByGP ignoring case and policy reports control. An unmatched type or
        /// an uncontrolled machine both return Failure, and a null request throws and is logged the
        /// same way.
        /// </summary>
        public GroupPolicyInfoResponse SystemUpdate_GetGroupPolicyInfo(GroupPolicyInfoRequest request)
        {
            GroupPolicyInfoResponse policyInfoResponse = new GroupPolicyInfoResponse();
            policyInfoResponse.Status = Result.Failure.ToString();
            try
            {
                if (request.InfoType.ToLower().Equals(InfoType.IsAutoUpdateControlByGP.ToString().ToLower()))
                {
                    ADPolicyAgentWrapper regHelper = new ADPolicyAgentWrapper(new RegistryHelper());
                    if (regHelper.IsAutoUpdateControlByGP)
                    {
                        policyInfoResponse.IsAutoUpdateControlByGP = "true";
                        policyInfoResponse.Status = Result.Success.ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Info("SystemUpdate_GetGroupPolicyInfo exception : " + ex.ToString());
            }

            return policyInfoResponse;
        }
    }
}
