/*
 * Persists problematic packages to XML and guards a single running update instance with a flag
 * shared under a lock. It reads, merges and writes the schedule XML, and recreates the scheduled
 * task when the merged settings change. It filters available update packages by execution type and
 * schedule switches, then either hands them to DownloadAndInstallAction or records the check
 * result and goes idle. A caller claims the instance with Get_IsInstancesRunning and releases it
 * with Set_IsInstancesRunning(false), which OnScheduleEventFinished does before tearing down. Dock
 * firmware results are pushed into the dock WMI data.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Vantage.RpcClient;
using Evritra.Vantage.SystemUpdateAddin.Config;
using Evritra.Vantage.SystemUpdateAddin.Defer;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.RegistryUtil;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvsu.Util.Log;
using static Tvsu.Util.MetricEventFactory;
using Tvsu.WMI.Dock;
using Telrevex.Util.Enum;
using Telrevex.Util.Log;
using Telrevex.XmlPackageProcessor;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using static Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.ScheduleTriggerExtension;

namespace Evritra.Vantage.SystemUpdateAddin
{
    /// <summary>
    /// This class is for update task, 
    /// 1 wrap the system update function
    /// 2 contains the host's interface
    /// </summary>
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// This function save the problematicPackages into an xml file
        /// </summary>
        /// <param name="problematicPackages"></param>
        /// <returns></returns>
        internal bool SetProblematicPackages(ProblematicPackages problematicPackages)
        {
            // saved starts true and becomes false only when serializing or writing throws; callers
            // get a plain bool, and the error itself is only logged.
            bool saved = true;
            try
            {
                // The object is serialized to XML text and parsed back; a null serializer result
                // becomes an empty string, which XDocument.Parse rejects, so that case also lands
                // in the catch and returns false.
                XDocument XMLDocument = XDocument.Parse(Telrevex.Util.Serializer.Serialize(problematicPackages) ?? string.Empty);
                // Save replaces any existing file at _SentMetricOfPackage with the new content.
                XMLDocument.Save(_SentMetricOfPackage);
            }
            catch (Exception)
            {
                logger.Logger.Log(Level.Error, "Error saving the file ProblematicUpdates.xml.");
                saved = false;
            }
            return saved;
        }

        #region Instances status

        /// <summary>
        /// Get if one instance is running, 
        /// </summary>
        /// <returns></returns>
        public bool Get_IsInstancesRunning()
        {
            // Acts as test-and-claim: the old value is returned and the flag is set in the same
            // step.
            bool retProperty;

            // Reading and setting under one lock means two concurrent callers cannot both see
            // false; the first gets false and sets the flag, and the second gets true.
            lock (thisLock)
            {
                retProperty = _isInstanceRunning;

                if (_isInstanceRunning == false)
                {
                    _isInstanceRunning = true;
                }
            }
            // A false return means this caller now owns the running instance and must release it
            // later with Set_IsInstancesRunning(false).
            return retProperty;
        }

        /// <summary>
        /// Set value to _isInstanceRunning
        /// </summary>
        public void Set_IsInstancesRunning(bool val)
        {
            // The status response is reset before the lock and even when the flag is left
            // unchanged below.
            ResetCurrentStatusResponse();
            lock (thisLock)
            {
                // While a delayed restart is running the flag is frozen, so
                // Set_IsInstancesRunning(false) does not release the instance during that time.
                if (!_isDelayedRestartRunning)
                {
                    _isInstanceRunning = val;
                }
            }
        }

        /// <summary>
        /// Reads the flag under the same lock without claiming it, unlike Get_IsInstancesRunning.
        /// </summary>
        public bool GetInstanceRunningValue()
        {
            lock (thisLock)
            {
                return _isInstanceRunning;
            }
        }

        #endregion
        #region Updateschedule
        /// <summary>
        /// Set update schedule
        /// </summary>
        /// <param name="requestXml"></param>

        public Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse SystemUpdate_SetUpdateSchedule(Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest requestXml)
        {
            // The request is converted first; it is only written back after being replaced by the
            // merged data below.
            UpdateScheduleXMLData newXmlData = requestXml.ToUpdateScheduleXMLData();

            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse result = new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse();
            var isScheduleEventChanged = false;
            try
            {
                // Work proceeds if either the main schedule file or the plugin file exists; if
                // neither does, the status is Failure and nothing is written.
                if (File.Exists(_UpdateScheduleXmlPath) || File.Exists(_ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath()))
                {
                    // A null reader or a null read result leads to the exception below, which is
                    // caught and logged, so the status never becomes Success and nothing is saved.
                    var savedXMLData = _ScheduleUpdateXMLReader?.ReadXMLOrDefault(_UpdateScheduleXmlPath);
                    if (savedXMLData == null)
                    {
                        throw new Exception("savedXMLData is null");
                    }
                    // Merging into a clone keeps savedXMLData unchanged, so Compare can measure
                    // the merged result against what was on disk.
                    UpdateScheduleXMLData mergeXMLData = savedXMLData.Clone();
                    mergeXMLData.Merge(newXmlData);
                    var isScheduleChanged = mergeXMLData.Compare(savedXMLData);
                    // Only the Changed result recreates the scheduled task, using a trigger built
                    // from the merged data and enabling it only when the schedule switch is ON.
                    if (isScheduleChanged == (int)CompareStatus.Changed)
                    {
                        var scheduleSubscription = new ConfigScheduleTaskSubscription();
                        scheduleSubscription.CreateAutoUpdateTaskSchedule(mergeXMLData.ToScheduleTrigger(), mergeXMLData.ScheduleSwitchState == ScheduleSwitch.ON);
                    }
                    result.Status = SystemUpdateAgent.Result.Success.ToString();
                    // Any result other than UnChanged counts, so the XML is written for every kind
                    // of change, not just the one that recreated the task; GetHashCode on an
                    // int-based enum returns its numeric value.
                    isScheduleEventChanged = isScheduleChanged != CompareStatus.UnChanged.GetHashCode();
                    newXmlData = mergeXMLData;
                }
                else
                {
                    result.Status = SystemUpdateAgent.Result.Failure.ToString();
                }
            }
            catch (Exception e)
            {
                logger.Warning("SystemUpdate_SetUpdateSchedule - Error: " + e.Message);
            }
            logger.Info("SystemUpdate_SetUpdateSchedule - status result: " + result.Status);
            // The write happens after the try block, only when the status is Success and something
            // changed.
            if (SystemUpdateAgent.Result.Success.ToString() == result.Status && isScheduleEventChanged)
            {
                _ScheduleUpdateXMLReader.UpdateXml(newXmlData);
            }
            // The response echoes the caller's schedule items, not the merged ones.
            result.ScheduleleItem = requestXml.ScheduleleItem;
            return result;
        }
        
        /// <summary>
        /// Get update schedule
        /// </summary>
        /// <returns>ScheduleResponse</returns>
        public Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse SystemUpdate_GetUpdateSchedule(ScheduleUpdateFilterType filterType)
        {
            logger.Info("Get update schedule with filter type: " + filterType.ToString());
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse result = new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleResponse();
            // The status starts as Failure and becomes Success only after a schedule file has been
            // deserialized.
            result.Status = SystemUpdateAgent.Result.Failure.ToString();
            try
            {
                // The schedule subscription is created on every call, before either file is
                // checked.
                CreateScheduleSubscription();

                var pluginXMLPath = _ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();

                // The main schedule file takes priority; the plugin file is read only when the
                // main file is missing.
                if (File.Exists(_UpdateScheduleXmlPath))
                {
                    using (FileStream fileStream = File.Open(_UpdateScheduleXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The reader ignores DTDs, has no external resolver, skips character
                        // checks and drops whitespace before the content is deserialized.
                        XmlReaderSettings settings = new XmlReaderSettings()
                        {
                            DtdProcessing = DtdProcessing.Ignore,
                            XmlResolver = null,
                            CheckCharacters = false,
                            IgnoreWhitespace = true
                        };
                        using (XmlReader reader = XmlReader.Create(fileStream, settings))
                        {
                            // The file is loaded into an XDocument, turned back into a string and
                            // deserialized into a SetScheduleRequest.
                            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest scheduleRequest = Telrevex.Util.Serializer.Deserialize<Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest>(XDocument.Load(reader).ToString());
                            result.Status = SystemUpdateAgent.Result.Success.ToString();
                            result.ScheduleleItem = scheduleRequest.ScheduleleItem;
                        }
                    }
                    // The filter is applied after the file stream is closed, with the path of the
                    // file that was read.
                    SetScheduleRequestExtension.ConfigScheduleUpdateFilter(result.ScheduleleItem, filterType, _UpdateScheduleXmlPath);
                }
                else if (File.Exists(pluginXMLPath))
                {
                    using (FileStream fileStream = File.Open(pluginXMLPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        XmlReaderSettings settings = new XmlReaderSettings()
                        {
                            DtdProcessing = DtdProcessing.Ignore,
                            XmlResolver = null,
                            CheckCharacters = false,
                            IgnoreWhitespace = true
                        };
                        using (XmlReader reader = XmlReader.Create(fileStream, settings))
                        {
                            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest scheduleRequest = Telrevex.Util.Serializer.Deserialize<Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest>(XDocument.Load(reader).ToString());
                            result.Status = SystemUpdateAgent.Result.Success.ToString();
                            result.ScheduleleItem = scheduleRequest.ScheduleleItem;
                        }
                    }
                    // Same as the main-file branch, but the plugin path is passed so the filter
                    // works against that file.
                    SetScheduleRequestExtension.ConfigScheduleUpdateFilter(result.ScheduleleItem, filterType, pluginXMLPath);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged at Info and the result is still returned; if
                // deserialization succeeded and the filter threw, the status stays Success.
                logger.Info(string.Format("Exception while handling GetUpdateSchedule contract request.\r\n{0}\r\n exception info:{1}", string.Empty, e.ToString()));
            }
            return result;
        }

        private void mydelegate(Response response) { }

        public static bool IsRunOnceTaskDisabled()
        {
            // Starts as false and becomes true when any one of the policy conditions below holds.
            bool runOnceTaskDisabled = false;
            ADPolicyAgentWrapper adpa = new ADPolicyAgentWrapper(new RegistryHelper());
            // Any of these disables the run-once task: the RunOnceDisabled policy, monthly update
            // enabled, or an auto-update trigger time set to anything other than
            // DateTime.MinValue.
            if (ADPolicyAgent.RunOnceDisabled == true || adpa.MonthlyUpdateEnabled || adpa.AutoUpdateTriggerTime != DateTime.MinValue)
            {
                runOnceTaskDisabled = true;
            }
            return runOnceTaskDisabled;
        }

        /* Left out of the build: ZenviDex/RebootAgent.cs holds the full OnScheduleEvent(string).
        /// <summary>
        /// this method is called when the process startup is finished
        /// </summary>
        public async Task OnScheduleEvent(string scheduleEventName)
        {
            AddInHostAdapter.Instance.RunTaskOnce(async (token) => await SearchAndDownloadInstallUpdates(ExecuteType.TVUpdateRequest, DockId: DockManager.TargetHardDisk.DockId, supportDefer: IsDeferSupported(scheduleEventName), systemUpdateOptions: GetScheduleUpdateOptions(), triggerType: TriggerType.ConfigSchedule), OnScheduleEventFinished);
        }
        */
        private void OnScheduleEventFinished()
        {
            // Teardown order: release the instance flag, stop the keep-alive, report the schedule
            // stop to the status manager, then unload the add-in.
            Set_IsInstancesRunning(false);
            CancelKeepAlive();
            ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
            UnloadAddin(false);
        }

        public bool IsDeferTaskCreatedByLDM()
        {
            // A defer task counts as created by LDM whenever the deferral context singleton holds
            // any data.
            return DeferralContext.Instance().Data != null;
        }

        public bool IsDeferTaskExist()
        {
            return _ScheduleUpdateAgent.IsDeferTaskExist();
        }

        private bool IsDeferSupported(string scheduleEventName)
        {
            // Only the weekly and defer schedule task names can support deferral.
            List<string> scheduleEventList = new List<string>() { ConfigScheduleTaskSubscription.WeeklyTaskName, ConfigScheduleTaskSubscription.DeferTaskName };
            DeferUpdatesAgent deferAgent = _DeferUpdatesAgent;
            // A null defer agent is treated the same as deferral being disabled.
            var deferIsEnable = deferAgent?.DeferUpdateEnabled == true;
            return deferIsEnable && scheduleEventList.ContainsInvariant(scheduleEventName);
        }

        public Action<SystemUpdateOptions>[] GetScheduleUpdateOptions()
        {
            // When cancel is not supported, callers get null rather than an empty array.
            Action<SystemUpdateOptions>[] systemUpdateOptions = null;
            bool incompatibleVantageEolMode = false;
            // Each call also refreshes the static CurrentUapVersion as a side effect.
            EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref incompatibleVantageEolMode);
            if (EnvironmentManager.Instance.IsAutoUdpateCancelSupported)
            {
                // The single option registers a cancel handler that forwards scheduled
                // download-and-install cancellation to the status manager.
                systemUpdateOptions = new Action<SystemUpdateOptions>[] { SystemUpdateOptions.WithCancelScheduledDownloadAndInstallHandler(() => { ScheduleUpdateStatusManager.Instance.OnDownloadAndInstallCancelled(); }) };
            }
            return systemUpdateOptions;
        }

        /* Left out of the build: ZenviDex/RebootAgent.cs holds the SearchAndDownloadInstallUpdates the add-in uses.
        public async Task SearchAndDownloadInstallUpdates(
            ExecuteType executeType,
            string DockId = null,
            bool supportDefer = false,
            Action<SystemUpdateOptions>[] systemUpdateOptions = null,
            AutoUpdateRequest autoUpdateRequest = null,
            string clientId = null,
            bool supportLater = false,
            TriggerType triggerType = TriggerType.Unknown,
            bool autoClose = true,
            bool downloadBeforeConfirm = false)
        {
            UpdateInformationResponse result = await CheckForUpdates(executeType, DockId, supportDefer, systemUpdateOptions, autoUpdateRequest,
                 clientId, supportLater, triggerType, autoClose, downloadBeforeConfirm);

            await DownloadAndInstallByParam(executeType, supportDefer, result, systemUpdateOptions, autoUpdateRequest, supportLater, autoClose, downloadBeforeConfirm);
        }
        */
        public async Task DownloadAndInstallByParam(
            ExecuteType executeType,
            bool supportDefer,
            UpdateInformationResponse result,
            Action<SystemUpdateOptions>[] systemUpdateOptions = null,
            AutoUpdateRequest autoUpdateRequest = null,
            bool supportLater = false,
            bool autoClose = true,
            bool downloadBeforeConfirm = false)
        {
            // hasupdate becomes true only when a non-empty ordered list is handed to the install
            // step.
            bool hasupdate = false;
            // Null or empty UpdateInfo skips selection entirely; the result is then stored as-is
            // in the idle handling below.
            if (result.UpdateInfo != null && result.UpdateInfo.Length > 0)
            {
                ArrayList packageIds = new ArrayList();
                foreach (UpdateInformation item in result.UpdateInfo)
                {
                    // User-requested and dock-triggered runs take every available package without
                    // filtering.
                    if (executeType == ExecuteType.TVUpdateRequest || executeType == ExecuteType.ClickDockAutoUpdate)
                    {
                        packageIds.Add(item.PackageID);
                    }
                    else if (executeType == ExecuteType.ScheduleCritical || executeType == ExecuteType.Scheduler)
                    {
                        // The defaults are Critical and recommended ON; the schedule file
                        // overwrites them when it exists and has those items.
                        var packageType = SchedulePackageType.Critical.ToString();
                        var RecommendedAutoUpdates = RecommendedSwitch.ON.ToString();
                        // A fresh dictionary per item keeps the Add calls in
                        // IsNeedSchedulerAndGetSchedulerInfo from hitting duplicate keys across
                        // items; the schedule file is re-read for each item.
                        var packageTypeFilters = new Dictionary<string, PackageTypeSwitch>();
                        if (IsNeedSchedulerAndGetSchedulerInfo(ref packageType, ref RecommendedAutoUpdates, packageTypeFilters, Tvsu.Engine.UpateTaskListDataBase.Instance.IsFirstTimeScheduler()))
                        {
                            CheckPackageTypeListForAutoUpdate(packageType, RecommendedAutoUpdates, packageTypeFilters, packageIds, item);
                        }

                    }
                    else if (executeType == ExecuteType.RequestAutoClient || executeType == ExecuteType.CMDAutoUpdate || executeType == ExecuteType.SearchAndDownload)
                    {
                        // Client and command-line runs keep only the packages named in
                        // autoUpdateRequest.
                        if (item.IsRequestedPackage(autoUpdateRequest))
                        {
                            packageIds.Add(item.PackageID);
                        }
                    }
                }
                // If no package was selected, the status becomes the numeric KEY_NOT_FOUND code
                // and UpdateInfo is cleared, so the stored check result lists nothing.
                if (packageIds.Count > 0)
                {
                    // If ordering yields null or nothing, hasupdate stays false and the result
                    // goes to idle handling without the KEY_NOT_FOUND rewrite.
                    var orderedUpdateIDs = this.OrderBeforeSchedulerDownloadAndInstall(packageIds, executeType);
                    if (orderedUpdateIDs != null && orderedUpdateIDs.Length != 0)
                    {
                        hasupdate = true;
                        logger.Info("start to download and install updates");
                        // The user-request flag is true only for TVUpdateRequest, and the trigger
                        // type is always passed as Unknown here.
                        await DownloadAndInstallAction(orderedUpdateIDs, supportDefer, executeType == ExecuteType.TVUpdateRequest, systemUpdateOptions, supportLater, TriggerType.Unknown, autoClose, downloadBeforeConfirm);
                    }
                }
                else
                {
                    result.Status = Convert.ToUInt32(Tvsu.Logic.ProgressThread.ResultStatus.KEY_NOT_FOUND).ToString();
                    result.UpdateInfo = null;
                }
            }
            // When nothing was installed, the check result is stored and the task stage is set to
            // idle, unless the system is suspending.
            if (!hasupdate)
            {
                if (!EnvironmentManager.Instance.IsSystemSuspend)
                {
                    var checkResult = new CheckForUpdatesResult()
                    {
                        Status = result.Status,
                        UpdateInfo = result.UpdateInfo
                    };
                    UpateTaskListDataBase.Instance.SetCheckForUpdatesResult(checkResult);
                    UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
                }
                else
                {
                    logger.Info("no need to change the status to idle because system is suspending");
                }
            }
            logger.Info("end to download and install updates");
        }

        public void HandleDockWMI(UpdateInformationResponse availableUpdates, string DockId)
        {
            try
            {
                // Both helpers return the first Firmware package's values, or empty strings when
                // there is none.
                string dockpackageid = GetDockFirmwarePackageID(availableUpdates);
                string newVersion = GetDockFirmwarePackageVersion(availableUpdates);

                // Availability is judged only by the first item having a package ID and severity,
                // whether or not it is firmware.
                if (IsUpdateAvailable(availableUpdates)) // Update available
                {
                    logger.Info("dockpackageid=" + dockpackageid);
                    if (!string.IsNullOrEmpty(dockpackageid)) // For Dock firmware package
                    {
                        DockManager dockManager = new DockManager();
                        // The dock ID prefers the USB serial number and falls back to the MAC
                        // address when the serial is empty.
                        dockManager.DockId = !string.IsNullOrEmpty(USBDevInfo.Instance.SerialNumber) ? USBDevInfo.Instance.SerialNumber : USBDevInfo.Instance.MACAddress;
                        dockManager.MachineType = USBDevInfo.Instance.MachineType;
                        dockManager.MACAddress = USBDevInfo.Instance.MACAddress;
                        dockManager.SerialNumber = USBDevInfo.Instance.SerialNumber;
                        dockManager.OldVersion = USBDevInfo.Instance.FWVersion;
                        dockManager.NewVersion = newVersion;
                        // Error code, update date and status start empty for the newly recorded
                        // firmware package.
                        dockManager.ErrorCode = string.Empty;
                        dockManager.FWUpdateDate = string.Empty;
                        dockManager.UpdateStatus = string.Empty;

                        DockPackgeInfo dockPackageInfo = new DockPackgeInfo();
                        dockPackageInfo.dockManager = dockManager;
                        dockPackageInfo.packageID = dockpackageid;
                        // The dock package info is loaded into the WMI helper and then saved.
                        DockManagerWMIHelper.Instance.InitializeData(dockPackageInfo);
                        DockManagerWMIHelper.Instance.Save();
                    }
                }
                else // No updates available
                {
                    logger.Info("No updates available for Dock.");
                }

                // Sync FW version inside dockdevice
                DockDevice dockInfo = DockDevice.GetInstance();
                // GetInstance can return null, and then the in-memory version sync is skipped.
                if (dockInfo != null)
                {
                    dockInfo.AvailableFWVersion = newVersion;
                }

                // The WMI updates run whether or not an update was found; newVersion is empty when
                // there is no firmware package.
                DockWMIManager.Instance.UpdateDockDeviceWMIInfoByDockId(DockId, newVersion);
                // The third argument is true exactly when no new firmware version was found.
                DockWMIManager.Instance.UpdateDockInfoWMIInfoByDockId(DockId, null, string.IsNullOrEmpty(newVersion) ? true : false, newVersion);
            }
            catch (Exception ex)
            {
                // Any failure in the dock handling is logged at Info and not rethrown.
                logger.Info("HandleDockWMI exception: " + ex.ToString());
            }
        }

        private static bool IsUpdateAvailable(UpdateInformationResponse availableUpdates)
        {
            // With a null UpdateInfo, Count() yields null, the > 0 test is false and the method
            // returns false.
            if (availableUpdates != null && availableUpdates.UpdateInfo?.Count() > 0 && !string.IsNullOrEmpty(availableUpdates?.UpdateInfo?[0]?.PackageID) && !string.IsNullOrEmpty(availableUpdates?.UpdateInfo?[0]?.PackageSeverity))
            {
                return true;
            }
            return false;
        }

        private static string GetDockFirmwarePackageID(UpdateInformationResponse availableUpdates)
        {
            var deviceUpdate = string.Empty;
            if (availableUpdates != null && availableUpdates.UpdateInfo != null)
            {
                foreach (UpdateInformation item in availableUpdates.UpdateInfo)
                {
                    // PackageType is compared to the enum name as a string, and the loop stops at
                    // the first match.
                    if (item.PackageType == PackageType.Firmware.ToString())
                    {
                        deviceUpdate = item.PackageID;
                        break;
                    }
                }
            }
            return deviceUpdate;
        }

        private static string GetDockFirmwarePackageVersion(UpdateInformationResponse availableUpdates)
        {
            var deviceUpdate = string.Empty;
            if (availableUpdates != null && availableUpdates.UpdateInfo != null)
            {
                foreach (UpdateInformation item in availableUpdates.UpdateInfo)
                {
                    if (item.PackageType == PackageType.Firmware.ToString())
                    {
                        // Uses the same first-match rule as GetDockFirmwarePackageID, so the ID
                        // and version come from the same package.
                        deviceUpdate = item.PackageVersion;
                        break;
                    }
                }
            }
            return deviceUpdate;
        }

        /// <summary>
        /// read package's update schedules include three part of package types: series solution is select or not  and series driver is selet or not
        /// </summary>
        /// <returns></returns>
        public bool IsNeedSchedulerAndGetSchedulerInfo(ref string packagetype, ref string RecommendedAutoUpdates, Dictionary<string, PackageTypeSwitch> packageTypeFilters, bool isFirstTimeScheduler)
        {
            // The result stays false when the file is missing or reading fails, and the ref
            // parameters then keep the caller's defaults.
            bool result = false;
            try
            {
                if (System.IO.File.Exists(_UpdateScheduleXmlPath))
                {
                    // SchedulerAbility defaults to ON, so a file without that item counts as
                    // switched on.
                    var AppsAndGamesAutoUpdates = ScheduleSwitch.ON.ToString();
                    SetScheduleRequest scheduleRequest = Telrevex.Util.Serializer.Deserialize<SetScheduleRequest>(XElement.Load(_UpdateScheduleXmlPath).ToString());
                    foreach (var item in scheduleRequest.ScheduleleItem)
                    {
                        // Unknown item names are ignored; a repeated scalar item overwrites the
                        // earlier value, but a repeated filter item makes Add throw, so the method
                        // returns false with the ref values already set.
                        switch (item.name)
                        {
                            case "PackageType":
                                packagetype = item.value;
                                break;
                            case "SchedulerAbility":
                                AppsAndGamesAutoUpdates = item.value;
                                break;

                            case "RecommendedAutoUpdates":
                                RecommendedAutoUpdates = item.value;
                                break;
                            case "DriversAndOtherAutoUpdates":
                                // Mapping: "ON" gives active and on, "OnAndInactive" gives
                                // inactive and on, and any other value containing "Inactive" gives
                                // inactive and off; the Contains check is case-sensitive.
                                packageTypeFilters.Add("DriversAndOther", new PackageTypeSwitch()
                                {
                                    IsSwitchActive = !item.value.Contains("Inactive"),
                                    IsSwitchOn = item.value == "ON" || item.value == "OnAndInactive"
                                });
                                break;
                            case "BIOSAndFirmwareAutoUpdates":
                                packageTypeFilters.Add("BIOSAndFirmware", new PackageTypeSwitch()
                                {
                                    IsSwitchActive = !item.value.Contains("Inactive"),
                                    IsSwitchOn = item.value == "ON" || item.value == "OnAndInactive"
                                });
                                break;
                        }
                    }
                    // SchedulerAbility is compared after upper-casing, so "on" matches ON; a
                    // first-time scheduler run returns true even when the switch is off.
                    result = AppsAndGamesAutoUpdates.ToString().ToUpper() == ScheduleSwitch.ON.ToString() || isFirstTimeScheduler;
                }
            }
            catch (Exception e)
            {
                logger.Info("IsNeedSchedulerAndGetSchedulerInfo exception: " + e.ToString());
            }
            return result;
        }

        /// <summary>
        /// remove avaiable packages which were installed last time within the last 30 days
        /// </summary>
        public void RemoveInstalledLastTimePackage(UpdateInformationResponse result, Dictionary<string, DetailedUpdateHistory> history)
        {
            // A null result or UpdateInfo leaves everything untouched.
            if (result != null && result.UpdateInfo != null)
            {
                // Items are removed from a copy, so the array being enumerated is not modified
                // during the loop.
                List<UpdateInformation> updateInfo = result.UpdateInfo.ToList();
                foreach (var item in result.UpdateInfo)
                {
                    // Only packages whose reboot type forces or prompts a reboot are candidates
                    // for removal.
                    if (item.PackageRebootType.Equals(RebootType.AutoReboot.ToString()) || item.PackageRebootType.Equals(RebootType.ShowRebootDlgAndAutoReboot.ToString()) || item.PackageRebootType.Equals(RebootType.ShowRebootDlgForceReboot.ToString()))
                    {
                        if (history.ContainsKey(item.PackageID))
                        {
                            DetailedUpdateHistory his = history[item.PackageID];
                            // History status is compared as parsed strings against both success
                            // forms.
                            if (his.Status.Equals(UpdateHistoryRecorder.ParseStatus(UpdateStatus.Success)) || his.Status.Equals(UpdateHistoryRecorder.ParseStatus(UpdateStatus.SuccessRebootRequired)))
                            {
                                if (string.IsNullOrEmpty(item.Crc))
                                {
                                    // A missing Crc is filled with the SHA-256 of the package
                                    // descriptor, and it is kept on the item for later use.
                                    item.Crc = Telrevex.Util.CrcGenerator.GetSHA256Hash(item.PackageDescPath);
                                }
                                if (his.Crc.Equals(item.Crc))
                                {
                                    // InstallDate is treated as ticks.
                                    DateTime date = new DateTime(his.InstallDate);
                                    // TimeSpan.Days truncates, so 30 days and 23 hours counts as
                                    // 30 and is removed while 31 days is kept; a future install
                                    // date gives a negative value and is removed.
                                    if ((DateTime.Now - date).Days <= 30)
                                    {
                                        NewMetricCollection.Exception(new NotMatchWithLastTimeExceptionTaskParams()
                                        {
                                            ExceptionType = "ScheduledIgnore",
                                            PackageID = his.Id,
                                            PreviousVersion = his.Version
                                        }, MetricEventFactory.LaunchMode);
                                        logger.Logger.Log(Level.Info, item.PackageID + " is removed from avaiable update list because it's installed last time.");
                                        updateInfo.Remove(item);
                                    }
                                }
                            }
                        }
                    }
                }
                // The array is always replaced with a new one, even when nothing was removed.
                result.UpdateInfo = updateInfo.ToArray();
            }
        }

        private static void CheckPackageTypeListForAutoUpdate(string packagetype, string RecommendedAutoUpdates, Dictionary<string, PackageTypeSwitch> packageTypeFilters, ArrayList list, UpdateInformation item)
        {
            //This is to compatible to scenario when Reco Switch is off but there is no package type list or all PackageTypeSwitch is false.
            //And this reco switch will only take effect when user disable automatic updates on UI behavior and auto package type filter enabled from CLI just like BAU before.
            bool enableAutoFilterByDefault = false;
            // Default filtering applies when neither the auto filter value nor the filter-enabled
            // flag is set, or when the auto filter value is explicitly false; otherwise the last
            // branch adds every item unfiltered.
            if (!(EnvironmentManager.Instance.AutoPackageTypeFilterValue.HasValue || EnvironmentManager.Instance.PackageTypeFilterEnabled) || EnvironmentManager.Instance.AutoPackageTypeFilterValue == false)
                enableAutoFilterByDefault = true;
            if (enableAutoFilterByDefault)
            {
                string driverAndOther = "DriversAndOther";
                string bIOSAndFirmware = "BIOSAndFirmware";
                // Switch-based selection is used only when both filter switches exist and both are
                // active.
                if (packageTypeFilters.ContainsKey(driverAndOther) && packageTypeFilters[driverAndOther].IsSwitchActive && packageTypeFilters.ContainsKey(bIOSAndFirmware) && packageTypeFilters[bIOSAndFirmware].IsSwitchActive)
                {
                    if (item.PackageSeverity == SeverityType.Critical.ToString() || item.PackageSeverity == SeverityType.Recommended.ToString())
                    {
                        // On the first scheduler run only Critical packages are taken, whatever
                        // the switches say.
                        if (Tvsu.Engine.UpateTaskListDataBase.Instance.IsFirstTimeScheduler())
                        {
                            if (item.PackageSeverity == SeverityType.Critical.ToString())
                            {
                                list.Add(item.PackageID);
                            }
                        }
                        else
                        {
                            // The driver switch admits packages that are neither BIOS nor
                            // Firmware, and the BIOS switch admits exactly those two types, so an
                            // item is added at most once.
                            if (packageTypeFilters[driverAndOther].IsSwitchOn)
                            {
                                if ((item.PackageType != PackageType.BIOS.ToString()) && (item.PackageType != PackageType.Firmware.ToString()))
                                {
                                    list.Add(item.PackageID);
                                }
                            }
                            if (packageTypeFilters[bIOSAndFirmware].IsSwitchOn)
                            {
                                if (item.PackageType == PackageType.Firmware.ToString() || item.PackageType == PackageType.BIOS.ToString())
                                {
                                    list.Add(item.PackageID);
                                }
                            }
                        }
                    }
                }
                else if (item.PackageSeverity == SeverityType.Critical.ToString() || (item.PackageSeverity == SeverityType.Recommended.ToString() && packagetype == SchedulePackageType.CriticalAndRecommended.ToString()))
                {
                    list.Add(item.PackageID);
                }
                else if (!Tvsu.Engine.UpateTaskListDataBase.Instance.IsFirstTimeScheduler())
                {
                    // After the first run, with the recommended switch ON, Recommended packages of
                    // type Application are also taken.
                    if (RecommendedAutoUpdates.ToString().ToUpper() == RecommendedSwitch.ON.ToString())//enable reco auto
                    {
                        if (item.PackageType != null && item.PackageType == PackageType.Application.ToString() && item.PackageSeverity == SeverityType.Recommended.ToString())
                        {
                            list.Add(item.PackageID);
                        }
                    }
                }
            }
            else
            {
                // With default filtering off, every item is added regardless of severity or type.
                list.Add(item.PackageID);
            }
        }

        #endregion
    }
}
