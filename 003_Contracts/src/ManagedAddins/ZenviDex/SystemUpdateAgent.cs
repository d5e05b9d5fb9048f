/*
 * Handles one download-and-install request and also declares the callback delegates and the enums
 * that this request path and the response use. DownloadAndInstallUpdates looks up each requested
 * package ID in the plugin database's available updates and sorts the matches into download-only,
 * install-only and download-and-install lists. For the client whose app name matches
 * CURRENT_LDM_APP_NAME, it may show a prompt and then defer or cancel. Otherwise it writes the
 * update task list, awaits StartDownLoadAndInstall, reads the task list back and builds one result
 * item per package, an overall status and a reboot flag. The plugin database, task-list database,
 * deferral agent and stored callback delegate are state held outside the method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Vantage.SystemUpdateAddin.Config;
using Evritra.Vantage.SystemUpdateAddin.Defer;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.Vantage.SystemUpdateAddin;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Engine.Process;
using Tvsu.Environment;
using Tvsu.Logic;
using Telrevex.XmlPackageProcessor;
using Environment = Tvsu.Environment.EnvironmentManager;
using ThreadStatus = Tvsu.Logic.ProgressThread.ThreadStatus;
using ResultStatus = Tvsu.Logic.ProgressThread.ResultStatus;


namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// The UnmanagedFunctionPointer attribute with StdCall lets an instance of this delegate be
        /// marshalled to a native stdcall function pointer. Native code can call such a pointer
        /// only while the managed delegate behind it stays reachable.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void getAvailableUpdatesDelegate(Response response);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void downloadAndinstallDelegate(Response response);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void systemUpdateStatusDelegate(Response response);
        /// <summary>
        /// Success is 0 and Failure is 1, because no explicit values are given and members are
        /// numbered in declaration order.
        /// </summary>
        public enum Result
        {
            Success,
            Failure
        }

        /// <summary>
        /// The values are pinned explicitly, so reordering the members does not change the number
        /// each one represents.
        /// </summary>
        public enum ExitCode
        {
            SUCCESS = 0,
            INVALID_PARAMETER = 1,
            NO_SUCH_DEVINST = 2,
            NO_MORE_ITEMS = 3,
            ACCESS_DENIED = 4,
            IN_WOW64 = 5
        }

        /// <summary>
        /// DownloadAndInstallUpdates copies the member names into each ResultItem.actionResult with
        /// ToString, so renaming a member changes the text clients receive.
        /// </summary>
        public enum DownloadInstallResult
        {
            Success,
            DownloadFailed,
            InstallFailed,
            Queued,
            Canceled
        }

        /// <summary>
        /// Request action strings are matched against these member names with ordinal,
        /// case-sensitive Equals. Canceled has no branch in the sorting loop, so an item with that
        /// action is only logged.
        /// </summary>
        public enum DownloadInstallAciton
        {
            DownloadOnly,
            InstallOnly,
            DownloadAndInstall,
            Canceled
        }

        public enum MSG_TYPE
        {
            GetAvailableUpdate,
            DownloadAndInstall
        }

        public enum PROGRESS_TYPE
        {
            DetectInstallProgress,
            SearchProgress,
            DownloadProgress,
            InstallProgress,
            None
        }

        public enum ScheduleType
        {
            None,
            Weekly,
            Once,
            Defer
        }

        public enum TriggerType
        {
            Unknown,
            AutoUpdate,
            DeferTask,
            DockAttachEvent,
            SUHelper,
            PendingTask,
            RunonceTask
        }

        public enum MetricsSwitch
        {
            YES,
            NO
        }


        /* Left out of the build: addin.ZenviDex/SystemUpdateAgent.cs holds the StartDownLoadAndInstall with four parameters that DownloadAndInstallUpdates calls.
        public async Task<Tuple<Update[], ThreadStatus, bool>> StartDownLoadAndInstall(
            Update[] DownloadAndInstallList,
            Update[] DownloadOnlyList,
            Config.ConfirmOptions confirmOptions
            )
        {
            Update[] updateDetails = null;
            ThreadStatus threadStatus = ThreadStatus.SUCCESS;
            bool isUpdateConfirmed = true;
            try
            {
                if ((DownloadAndInstallList != null && DownloadAndInstallList.Length > 0) || (DownloadOnlyList != null && DownloadOnlyList.Length > 0))
                {
                    string[] downloadAndInstallUpdateIds = DownloadAndInstallList.Select((u) => u.Package.Id).ToArray();

                    string[] normalupdatelist = new string[0];
                    bool isForceUpdate, isForceUpdateOnlyInstaller,isForeCeUpdateWithPopUp;

                    var messagesToFilter = SeparateListByRebootType(downloadAndInstallUpdateIds, out normalupdatelist, out isForceUpdate, out isForceUpdateOnlyInstaller,out isForeCeUpdateWithPopUp);
                    string[] forceUpdateList = downloadAndInstallUpdateIds.Where((string updateId) => { return !normalupdatelist.Contains(updateId) ;}).ToArray();

                    // filter packages that will trigger reboot immediately if there is no ac adapter
                    forceUpdateList = FilterRebootDelayedPackageIfNoACadapter(forceUpdateList,messagesToFilter);

                    DownloadAndInstallList = DownloadAndInstallList.Where(u => forceUpdateList.Contains(u.Package.Id) || normalupdatelist.Contains(u.Package.Id)).ToArray();

                    if (DownloadAndInstallList.Count() > 0)
                    {
                        if (confirmOptions != null) {
                            confirmOptions.AvailableUpdateList = messagesToFilter;

                            Tuple<ThreadStatus, bool> result = await PluginController.Instance.DownloadAndInstallUpdatesWithConfirmation(
                                DownloadAndInstallList, 
                                DownloadOnlyList, 
                                SystemUpdate_DownloaderAndInstallCallBack,
                                this.GetConfirmCallback(confirmOptions) 
                            );

                            threadStatus = result.Item1;
                            isUpdateConfirmed = result.Item2;
                        }
                        else
                        {
                            threadStatus = await PluginController.Instance.DownLoadAndInstallUpdates(DownloadAndInstallList, DownloadOnlyList, SystemUpdate_DownloaderAndInstallCallBack);
                        }

                        updateDetails = PluginController.Instance.UpdateDetails();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception: StartDownLoadAndInstall "+ex.Message);
            }
            return Tuple.Create(updateDetails, threadStatus, isUpdateConfirmed);
        }
        */

        public async Task<Tuple<DownloadAndInstallResponse, ThreadStatus>> DownloadAndInstallUpdates(Action<Response> intermediateResponseFunction, DownloadAndInstallRequest requestXml, string clientId, uint sessionId, ConfirmOptions confirmOptions)
        {
            // The response starts with an unset Status. The catch block at the end returns it as
            // it is, together with the thread status reached so far.
            var response = new DownloadAndInstallResponse();
            var threadStatus = ThreadStatus.SUCCESS;
            // Resets the cached install percentage to 0 before any work starts, so progress reads
            // do not show a figure left from an earlier run.
            UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);
            bool downloadOnly = false;
            // Stores the current version on EnvironmentManager. The downloadOnly flag filled
            // through ref is not read again in this method.
            EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref downloadOnly);
            // Sets the flag to the string "yes" when the log file exists at that fixed path and to
            // "no" otherwise. It is a string, not a bool.
            EnvironmentManager.IsPreloadSystem = File.Exists(@"C:\Windows\modules.log") ? "yes" : "no";
            try
            {
                // set the download and install callback delegate against the intermediate response function if one was passed in by callback client
                DataBase.bClear = false;
                // The delegate field outlives this call. When no intermediate function is passed,
                // the field keeps whatever delegate it held before.
                if (intermediateResponseFunction != null)
                {
                    _downloadandinstalldelegate = new downloadAndinstallDelegate(intermediateResponseFunction);
                }

                // With a null request nothing is sorted, prompted or run, and the caller gets the
                // empty response with ThreadStatus.SUCCESS.
                if (requestXml != null)
                {
                    var downloadOnlyUpdateArray = new ArrayList();
                    var installOnlyUpdateArray = new ArrayList();
                    var downloadAndInstallUpdateArray = new ArrayList();
                    Update[] downloadOnlyUpdateList = null;
                    Update[] installOnlyUpdateList = null;
                    Update[] downloadAndInstallUpdateList = null;
                    // Both dictionaries are filled through ref by the plugin database. Only the
                    // ID-keyed available-update map is used for sorting. An ID missing from it is
                    // logged and dropped instead of failing the request.
                    Dictionary<string, Update> AvailableUpdateList = new Dictionary<string, Update>();
                    Dictionary<Update, string> InstallUpdateList = new Dictionary<Update, string>();
                    Tvsu.Engine.PluginDataBase.Instance.GetPluginDataBase(ref AvailableUpdateList, ref InstallUpdateList);
                    // If UpdateItem is null, reading Length throws. Control then goes to the outer
                    // catch, and the default response is returned.
                    int length = requestXml.UpdateItem.Length;

                    for (int i = 0; i < length; i++)
                    {
                        // Get the packageID
                        string strPackageID = requestXml.UpdateItem[i].PackageID.Trim();

                        // Get the action
                        string strAction = requestXml.UpdateItem[i].action.Trim();

                        // Only do it when packageID && action all available
                        if ((strPackageID != string.Empty) && strAction != string.Empty)
                        {
                            // Each entry joins at most one list, chosen by the exact action text.
                            // For example, an action of "downloadonly" in lower case matches no
                            // branch and reaches the log at the end.
                            if (strAction.Equals(DownloadInstallAciton.DownloadOnly.ToString()))
                            {
                                // The same package ID listed twice with the same action is added
                                // twice, because the lists are ArrayLists with no duplicate check.
                                if (AvailableUpdateList.ContainsKey(strPackageID))
                                {
                                    downloadOnlyUpdateArray.Add(AvailableUpdateList[strPackageID]);
                                }
                                else
                                {
                                    // A package that is not currently available is only logged, so
                                    // the request still proceeds with the remaining items.
                                    logger.Info(string.Format("AvailableupdateList is not containskey DownloadOnlyList PackageID:{0}", strPackageID));
                                }
                            }
                            else if (strAction.Equals(DownloadInstallAciton.InstallOnly.ToString()))
                            {
                                if (AvailableUpdateList.ContainsKey(strPackageID))
                                {
                                    installOnlyUpdateArray.Add(AvailableUpdateList[strPackageID]);
                                }
                                else
                                {
                                    logger.Info(string.Format("AvailableupdateList is not containskey InstallOnlyArray PackageID:{0}", strPackageID));
                                }
                            }
                            else if (strAction.Equals(DownloadInstallAciton.DownloadAndInstall.ToString()))
                            {
                                if (AvailableUpdateList.ContainsKey(strPackageID))
                                {
                                    downloadAndInstallUpdateArray.Add(AvailableUpdateList[strPackageID]);
                                }
                                else
                                {
                                    logger.Info(string.Format("AvailableupdateList is not containskey DownloadAndInstallArray PackageID:{0}", strPackageID));
                                }
                            }
                            else
                            {
                                // Unknown action strings are logged and skipped. Blank IDs or
                                // actions skip all branches silently because of the empty-string
                                // check above.
                                logger.Info(string.Format("have not found action:{0}", strAction));
                            }
                        }
                    }

                    // ToArray(typeof(Update)) creates a typed array, so the as-cast succeeds. An
                    // empty ArrayList yields an empty array, not null.
                    downloadOnlyUpdateList = downloadOnlyUpdateArray.ToArray(typeof(Update)) as Update[];
                    installOnlyUpdateList = installOnlyUpdateArray.ToArray(typeof(Update)) as Update[];
                    downloadAndInstallUpdateList = downloadAndInstallUpdateArray.ToArray(typeof(Update)) as Update[];
                    LogDownloadAndInstallUpdatesInfo(downloadOnlyUpdateList, installOnlyUpdateList, downloadAndInstallUpdateList);
                    //LDM: if UI calls SU client API with clientId(file path) means that UI(LDM) request is checking

                    bool isExecutionPermitted = true;
                    // appName stays null when no clientId is given. The
                    // CURRENT_LDM_APP_NAME.Equals(appName) checks further down then evaluate to
                    // false.
                    string appName = null;
                    // isLDMRecord is false only on the branch for the client whose app name
                    // matches CURRENT_LDM_APP_NAME. Every other caller records the task list with
                    // true.
                    bool isLDMRecord = true;
                    if (!string.IsNullOrEmpty(clientId))
                    {
                        appName = GetAppNameFromClientId(clientId);
                        if (appName.Equals(CURRENT_LDM_APP_NAME))
                        {
                            // defer is false both when no defer agent exists and when the agent
                            // reports that deferral is disabled.
                            bool defer = (this._DeferUpdatesAgent?.DeferUpdateEnabled ?? false);
                            // isIntervalCheckOn is true only when the null-conditional read yields
                            // null, for example when no defer agent is set. It is false whenever
                            // an agent answers, whatever its setting.
                            bool isIntervalCheckOn = (this._DeferUpdatesAgent?.DeferUpdateEnabled == null) ? true : false;

                            isLDMRecord = false;
                            //check updates
                            if (downloadAndInstallUpdateList != null && downloadAndInstallUpdateList.Length > 0)
                            {
                                // The prompt logic below runs only when the download-and-install
                                // list is non-empty. Download-only and install-only items never
                                // trigger a prompt.
                                SystemUpdateAgent.logger.Info("LDM: start to download and install updates!");
                                SUMessageBox.Win32DialogResult continue_update = SUMessageBox.Win32DialogResult.UnExpected;
                                string[] updateLists = downloadAndInstallUpdateList.Select(u => u.Package.Id).ToArray();
                                string[] normalupdatelist = new string[0];
                                bool isForceUpdate = false, isForceUpdateOnlyInstaller = false,isForceUpdateWithPopUp = false;

                                // SeparateListByRebootType fills normalupdatelist and the three
                                // flags through ref. It returns the message data that is passed to
                                // the prompt.
                                var messageToShow = SeparateListByRebootType(updateLists, ref normalupdatelist, ref isForceUpdate, ref isForceUpdateOnlyInstaller,ref isForceUpdateWithPopUp);
                                // forceUpdates holds the requested IDs that are not in the normal
                                // list. For example, with requests {A, B, C} and a normal list {A,
                                // C}, forceUpdates is {B}.
                                string[] forceUpdates = updateLists.Where((string updateId) => { return !normalupdatelist.Contains(updateId); }).ToArray();

                                // The prompt appears when SeparateListByRebootType sets
                                // isForceUpdate, or otherwise when at least one force-listed ID
                                // remains. Both branches make the same call with the same
                                // arguments.
                                if (isForceUpdate)
                                {
                                    continue_update = IsContinueAfterPopNotifyMessageBox(forceUpdates, messageToShow, defer, CURRENT_LDM_APP_NAME, true, false, isIntervalCheckOn, true);
                                    // Any answer other than OK_YES blocks execution, including
                                    // dialog results other than an explicit refusal.
                                    // CanceledForDND only adds a log line.
                                    if (continue_update != SUMessageBox.Win32DialogResult.OK_YES)
                                    {
                                        isExecutionPermitted = false;
                                        if(continue_update == SUMessageBox.Win32DialogResult.CanceledForDND){
                                            logger.Info("LDO Update cancelled as notifications are not allowed.");
                                        }
                                    }
                                }
                                else if (forceUpdates != null && forceUpdates.Length > 0)
                                {
                                    continue_update = IsContinueAfterPopNotifyMessageBox(forceUpdates, messageToShow, defer, CURRENT_LDM_APP_NAME, true, false, isIntervalCheckOn, true);
                                    if (continue_update != SUMessageBox.Win32DialogResult.OK_YES)
                                    {
                                        isExecutionPermitted = false;
                                        if(continue_update == SUMessageBox.Win32DialogResult.CanceledForDND){
                                            logger.Info("LDO Update cancelled as notifications are not allowed.");
                                        }
                                    }
                                }                                
                            }
                        }
                    }

                    // A blocked request does no download or install. It returns CANCELED as the
                    // thread status, with DEFERRED or USER_CANCELED as the response status.
                    if (!isExecutionPermitted)
                    {
                        // Deferral applies only when the app name matches CURRENT_LDM_APP_NAME and
                        // the agent reports deferral as enabled. A null agent or a disabled
                        // setting falls through to plain cancellation.
                        if (CURRENT_LDM_APP_NAME.Equals(appName) && this._DeferUpdatesAgent?.DeferUpdateEnabled == true)
                        {
                            // Creates the defer task and saves the full original request in the
                            // deferral context, so the request is stored as it came in, not only
                            // the filtered lists.
                            CreateDeferTask(true);
                            DeferralContext.DeferralContextData deferralContextData = new DeferralContext.DeferralContextData();
                            deferralContextData.downloadAndInstallRequest = requestXml;
                            DeferralContext.Instance().Save(deferralContextData);
                            threadStatus = ThreadStatus.CANCELED;
                            response.Status = Convert.ToUInt32(ResultStatus.DEFERRED).ToString();
                        }
                        else
                        {
                            logger.Info("LDM: User cancel download and install updates!");
                            threadStatus = ThreadStatus.CANCELED;
                            response.Status = Convert.ToUInt32(ResultStatus.USER_CANCELED).ToString();
                        }
                    }
                    else
                    {
                        // When the client whose app name matches CURRENT_LDM_APP_NAME continues
                        // with deferral enabled, the agent's deferral state is cleared before the
                        // work starts.
                        if (CURRENT_LDM_APP_NAME.Equals(appName) && this._DeferUpdatesAgent?.DeferUpdateEnabled == true)
                        {
                            this._DeferUpdatesAgent?.Clear();
                        }

                        // The task list must be written before StartDownLoadAndInstall runs. The
                        // status list read at the next step comes from this same database, so
                        // skipping this step would leave nothing to report.
                        UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(downloadAndInstallUpdateList, sessionId, appName, isLDMRecord);

                        // StartDownLoadAndInstall returns the processed updates, the final thread
                        // status and whether the user confirmed. confirmOptions is passed through
                        // unchanged.
                        Tuple<Update[], ThreadStatus, bool> downloadResult = await StartDownLoadAndInstall(downloadOnlyUpdateList, installOnlyUpdateList, downloadAndInstallUpdateList, confirmOptions);

                        UpdateStatusItem[] updatestatuslist = UpateTaskListDataBase.Instance.GetUpdateStatusList();

                        Update[] updates = downloadResult.Item1;
                        bool isUpdateConfirmed = downloadResult.Item3;
                        // The thread status is taken from the download result even when
                        // confirmation was refused. In that case it is then overwritten with
                        // CANCELED below.
                        threadStatus = downloadResult.Item2;

                        if (isUpdateConfirmed)
                        {
                            if (updatestatuslist != null)
                            {
                                // The array is sized to the status list. An item skipped by the
                                // continue below leaves its slot unfilled, and because itr does
                                // not advance, the unfilled slots end up at the end of the array
                                // and stay null.
                                ResultItem[] resultitemlist = new ResultItem[updatestatuslist.Length];
                                bool hasUpdateFailed = false;
                                // itr counts only the items that reached the result array, not the
                                // loop position.
                                uint itr = 0;
                                foreach (UpdateStatusItem updt in updatestatuslist)
                                {
                                    ResultItem resItem = new ResultItem();
                                    resItem.PackageID = updt.PackageID;
                                    // Defaults the install date to now. When an updates array
                                    // exists, the line below replaces this value.
                                    resItem.InstallDate = DateTime.Now.ToString("s");
                                    if (updates != null)
                                    {
                                        // This match is made on the update's Id, while the lists
                                        // above were built by Package.Id.
                                        var curUpdate = updates.Where(i => i.Id == updt.PackageID).ToArray();
                                        long installtime = 0;
                                        if(curUpdate.Length > 0){
                                            Dictionary<string, Tvsu.Beans.Update> availableUpdates = new Dictionary<string, Tvsu.Beans.Update>();
                                            Dictionary<Tvsu.Beans.Update, string> installUpdates = new Dictionary<Tvsu.Beans.Update, string>();
                                            // The plugin database is fetched again for each status
                                            // item that has a matching update, so the lookup sees
                                            // the state after installation.
                                            Tvsu.Engine.PluginDataBase.Instance.GetPluginDataBase(ref availableUpdates, ref installUpdates);
                                            Tvsu.Beans.Update curAvailableUpdate = null;
                                            if (availableUpdates.ContainsKey(updt.PackageID))
                                            {
                                                curAvailableUpdate = availableUpdates[updt.PackageID];
                                                if (curAvailableUpdate != null)
                                                {
                                                    var dbInfo = Tvsu.Engine.DataBase.Instance.GetUpdate(curAvailableUpdate);
                                                    // A database install date of 0 passes this check,
                                                    // but the choice below needs a value above 0 to use
                                                    // it.
                                                    if (dbInfo != null && dbInfo.InstallDate >= 0)
                                                    {
                                                        installtime = dbInfo.InstallDate;
                                                    }
                                                }
                                            }
                                        }
                                        // The install date is chosen in order: the update's own
                                        // InstallDate if it is above 0, then the database value if
                                        // it is above 0, otherwise the current time. Each value is
                                        // read as DateTime ticks and written in the sortable "s"
                                        // format. For example, with own date 0 and database date
                                        // 0, the current time is used.
                                        resItem.InstallDate = curUpdate.Length > 0 && curUpdate[0].InstallDate > 0 ? new DateTime(curUpdate[0].InstallDate).ToString("s"):(installtime > 0 ? new DateTime(installtime).ToString("s"): DateTime.Now.ToString("s"));
                                        logger.Info(string.Format("SystemUpdate_DownloadAndInstallUpdates installdate:{0}, installtime: {1}", resItem.InstallDate, installtime));
                                    }
                                    UpdateTaskStatus result;

                                    try
                                    {
                                        // Enum.Parse here is case-sensitive. A status text with no
                                        // matching UpdateTaskStatus member throws, and the item is
                                        // then left out of the results.
                                        result = (UpdateTaskStatus)Enum.Parse(typeof(UpdateTaskStatus), updt.Status);
                                    }
                                    catch
                                    {
                                        logger.Info("haven't found status:" + updt.Status);
                                        continue;
                                    }

                                    switch (result)
                                    {
                                        // Only installed counts as success. downloadfailed,
                                        // installfailed and canceled each set hasUpdateFailed.
                                        case UpdateTaskStatus.installed:
                                            resItem.actionResult = DownloadInstallResult.Success.ToString();
                                            break;

                                        case UpdateTaskStatus.downloadfailed:
                                            resItem.actionResult = DownloadInstallResult.DownloadFailed.ToString();
                                            hasUpdateFailed = true;
                                            break;

                                        case UpdateTaskStatus.installfailed:
                                            resItem.actionResult = DownloadInstallResult.InstallFailed.ToString();
                                            hasUpdateFailed = true;
                                            break;

                                        case UpdateTaskStatus.canceled:
                                            resItem.actionResult = DownloadInstallResult.Canceled.ToString();
                                            hasUpdateFailed = true;
                                            break;

                                        // Installing and downloading are mapped through
                                        // GetStatusStringForResponse and do not set
                                        // hasUpdateFailed, so a request with items still in
                                        // progress reports SUCCESS.
                                        case UpdateTaskStatus.installing:
                                            resItem.actionResult = UpateTaskListDataBase.GetStatusStringForResponse(UpdateTaskStatus.installing.ToString());
                                            break;

                                        case UpdateTaskStatus.downloading:
                                            resItem.actionResult = UpateTaskListDataBase.GetStatusStringForResponse(UpdateTaskStatus.downloading.ToString());
                                            break;

                                        // Any other parsed status is logged, and the item is still
                                        // added with actionResult left unset.
                                        default:
                                            logger.Info("haven't found status:" + updt.Status);
                                            break;
                                    }
                                    // Failed and canceled items are passed to the installer
                                    // process: the matching update, found by Id, is canceled.
                                    // ChangePendingStatus runs even when no matching update is
                                    // found.
                                    if (result == UpdateTaskStatus.downloadfailed || result == UpdateTaskStatus.installfailed || result == UpdateTaskStatus.canceled)
                                    {
                                        PackageInstallerProcess installerProcess = new PackageInstallerProcess();

                                        // updates can be null, and the null-conditional then makes
                                        // updateList null, which the check below skips.
                                        List<Update> updateList = updates?.Where(u => u.Id == updt.PackageID).ToList();
                                        if (updateList != null && updateList.Count > 0)
                                        {
                                            Update curUpdate = updateList[0];
                                            if (curUpdate != null)
                                                installerProcess.CancelUpdate(curUpdate);
                                        }

                                        installerProcess.ChangePendingStatus();
                                    }
                                    resultitemlist[itr] = resItem;
                                    itr++;
                                }
                                // One failed, download-failed or canceled item makes the whole
                                // response FAILED, even if every other item installed.
                                if (hasUpdateFailed)
                                {
                                    response.Status = Convert.ToUInt32(ResultStatus.FAILED).ToString();
                                }
                                else
                                {
                                    response.Status = Convert.ToUInt32(ResultStatus.SUCCESS).ToString();
                                }

                                response.UpdateResultItem = resultitemlist;
                            }
                            else
                            {
                                // A null status list after the run is reported as
                                // EXCEPTION_IN_APPLICATION, and the task stage is reset to idle.
                                response.Status = Convert.ToUInt32(ResultStatus.EXCEPTION_IN_APPLICATION).ToString();
                                logger.Info("Exception StartDownLoadAndInstall");
                                UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
                            }

                            // RebootNeeded is set when at least one installed update has reboot
                            // type REBOOT or REBOOTDELAYED. When updates is null, the count is
                            // null, the comparison is false, and the flag keeps its default.
                            if (updates?.Count(u => (u.Package.Reboot.Type == RebootType.REBOOT || u.Package.Reboot.Type == RebootType.REBOOTDELAYED) && u.Status == UpdateStatus.INSTALLED) > 0)
                            {
                                response.RebootNeeded = true;
                            }
                        }
                        else
                        {
                            // An unconfirmed run reports USER_CANCELED even though
                            // StartDownLoadAndInstall has already returned. No result items are
                            // attached.
                            logger.Info("User cancel install the updates");
                            threadStatus = ThreadStatus.CANCELED;
                            response.Status = Convert.ToUInt32(ResultStatus.USER_CANCELED).ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged together with the request. The response and thread
                // status reached before the failure are still returned, so the thread status can
                // still read SUCCESS.
                logger.Info(string.Format("Exception while handling DownloadAndInstallUpdates contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
            }
            // The caller always receives both values: the response for the client and the thread
            // status for its own handling.
            return Tuple.Create(response, threadStatus);
        }
    }
}
