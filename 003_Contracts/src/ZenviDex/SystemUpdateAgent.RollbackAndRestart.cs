/*
 * Rolls back a recorded driver update and decides on reboots after a download-and-install run. A
 * rollback looks up the package's history entry and runs a bundled rollback executable once per
 * hardware ID, but only after its signature checks out as trusted. When every ID rolls back, it
 * clears the IDs from the update database and records the update as installed. After a
 * download-and-install, each result is classified by its package's reboot type to set RebootNeeded
 * and, if needed, start a background five-minute restart countdown. Static flags such as
 * _isDelayedRestartRunning and IsCheckingOrInstalling carry this state between calls.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Timers;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.XPath;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Vantage.SystemUpdateAddin.Config;
using Evritra.Vantage.SystemUpdateAddin.Utilities;
using Evritra.Vantage.SystemUpdateAddin.Utilities.RpcClients;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.ProcessUtil;
using Newtonsoft.Json;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using static Tvsu.Logic.ProgressThread;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.XmlPackageProcessor;
using Update = Tvsu.Beans.Update;
using UpdateStatus = Tvsu.Beans.UpdateStatus;
using ProcessLauncher = Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher;
#endregion

namespace Evritra.Vantage.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        public Modern.Contracts.SystemOptimization.SystemUpdate.RollbackUpdateResponse SystemUpdate_DoRollbackUpdate(Modern.Contracts.SystemOptimization.SystemUpdate.RollbackUpdateRequest request)
        {
            // Status starts as Failure and only the all-IDs-succeeded branch changes it, so every
            // early return below reports Failure with ErrorInfo set.
            var response = new RollbackUpdateResponse() { Status = Result.Failure.ToString() };
            try
            {
                logger.Warning($"SystemUpdate_DoRollbackUpdate start to rollback update: {request?.PackageId}");
                // A null request and an empty PackageId both end here, before any lookup.
                if (string.IsNullOrEmpty(request?.PackageId))
                {
                    response.ErrorInfo = "Cannot rollback update due to null packageId.";
                    logger.Info(response.ErrorInfo);
                    return response;
                }

                // The history entry's HardwareId holds the comma-separated list of hardware IDs
                // that the rollback loop below works through.
                var updateHistory = UpdateHistoryRecorder.Instance.SelectById(request.PackageId);
                if (updateHistory == null)
                {
                    response.ErrorInfo = $"Cannot find the update in history, packageId: {request.PackageId}";
                    logger.Info(response.ErrorInfo);
                    return response;
                }

                if (string.IsNullOrEmpty(updateHistory.HardwareId))
                {
                    response.ErrorInfo = $"Cannot rollback update due to empty HardwareId, packageId: {request.PackageId}";
                    logger.Info(response.ErrorInfo);
                    return response;
                }
                
                // The executable is resolved relative to the folder of the assembly that defines
                // the running type, under resources\DiRollbackDriver64.
                var rollbackProgram = Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(this.GetType())?.Location), "resources", "DiRollbackDriver64", "DiRollbackDriver64.exe");
                if (!File.Exists(rollbackProgram))
                {
                    response.ErrorInfo = $"Cannot find the rollback program - {rollbackProgram}";
                    logger.Info(response.ErrorInfo);
                    return response;
                }

                // Check file certificate
                var certStatus = FileValidator.GetTrustStatus(rollbackProgram);
                // Only TrustStatus.Trusted lets the program run; any other status returns before
                // anything is launched.
                var isCertValid = certStatus == TrustStatus.Trusted;
                logger.Info($"Certificate validation succeeded - {rollbackProgram}");
                if (isCertValid == false)
                {
                    response.ErrorInfo = "Failed to validate the certificate rollback program.";
                    logger.Warning(response.ErrorInfo);
                    return response;
                }

                using (var tool = new ProcessLauncher())
                {
                    // Trailing commas are dropped before splitting: "ID1,ID2," gives two entries,
                    // while "ID1,,ID2" gives three with a blank middle one.
                    var hwidsArray = updateHistory.HardwareId.TrimEnd(',').Split(',');
                    var currentIndex = 0;
                    var successIndex = 0;
                    foreach (var hwid in hwidsArray)
                    {
                        // The counter advances for blank entries too, so the "n / total" in
                        // messages matches each entry's position in the split list.
                        currentIndex++;

                        // Blank entries are skipped without counting as a success, so in the
                        // "ID1,,ID2" case successIndex can reach at most 2 of 3 and Status stays
                        // Failure.
                        if (string.IsNullOrEmpty(hwid.Trim()))
                        {
                            logger.Info($"Cannot rollback update due to empty HardwareId in the list.");
                            continue;
                        }

                        var proc = tool.LaunchUserProcess(rollbackProgram, hwid, null, false, true);
                        var procHandle = proc.Handle;
                        // The call blocks until the rollback process ends, because its ExitCode is
                        // only available after exit; IDs are therefore rolled back one at a time.
                        proc.WaitForExit();

                        var exitCode = proc.ExitCode;
                        // Codes 1 to 3 and unknown codes append a message and move on to the next
                        // ID. Codes 4 and 5 replace ErrorInfo and return at once, skipping any
                        // remaining IDs.
                        switch (exitCode)
                        {
                            case 0:
                                logger.Info($"{currentIndex} / {hwidsArray.Length}) HardwareId - {hwid} - is rolled back successfully.");
                                successIndex++;
                                break;
                            case 1:
                                response.ErrorInfo += $"({currentIndex} / {hwidsArray.Length}) HardwareId - {hwid} - The parameter is incorrect. ";
                                break;
                            case 2:
                                response.ErrorInfo += $"({currentIndex} / {hwidsArray.Length}) HardwareId - {hwid} - The value specified for HardwareId does not match any device on the system. ";
                                break;
                            case 3:
                                response.ErrorInfo += $"({currentIndex} / {hwidsArray.Length}) HardwareId - {hwid} - No backup driver is set for the device. ";
                                break;
                            case 4:
                                response.ErrorInfo = "The caller does not have Administrator privileges. By default, Windows requires that the caller have Administrator privileges to roll back a driver package.";
                                return response;
                            case 5:
                                response.ErrorInfo = "The calling application is a 32-bit application that is attempting to execute in a 64-bit environment, which is not allowed.";
                                return response;
                            default:
                                {
                                    // For exit codes without their own case, the message adds the
                                    // last Win32 error code and its system text next to the raw
                                    // exit code.
                                    var errorMsg = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                                    response.ErrorInfo +=
                                        $"({currentIndex} / {hwidsArray.Length}) HardwareId - {hwid} - Exit code: {exitCode}, error code: {Marshal.GetLastWin32Error()}, error message: {errorMsg}. ";
                                    break;
                                }
                        }
                    } // foreach

                    // Success requires that every entry in the split list exited with 0; for
                    // example, 2 of 2 succeeds, but 2 of 3 does not.
                    if (successIndex == hwidsArray.Length)
                    {
                        response.Status = Result.Success.ToString();

                        // Clear HardwareID(s) from update
                        var forceInstallableUpdateIdToPackageIdDic = new Dictionary<string, Update>();
                        var cachedPackageIdToDetailedStatusDic = new Dictionary<Update, string>();

                        // Both dictionaries are filled through the ref parameters; only the first,
                        // keyed by update ID, is used here.
                        PluginDataBase.Instance.GetPluginDataBase(ref forceInstallableUpdateIdToPackageIdDic, ref cachedPackageIdToDetailedStatusDic);
                        // If the update is not in the plugin data, Status still stays Success and
                        // only a log line notes that nothing was cleared.
                        if (forceInstallableUpdateIdToPackageIdDic.ContainsKey(updateHistory.Id))
                        {
                            var update = DataBase.Instance.GetUpdate(forceInstallableUpdateIdToPackageIdDic[updateHistory.Id]);
                            // The update's HardwareId is blanked and then written back through
                            // ChangeHardwareId, so later reads of the update no longer carry the
                            // rolled-back IDs.
                            update.HardwareId = string.Empty;
                            DataBase.Instance.ChangeHardwareId(update, false);
                            logger.Info($"HardwareId(s) - {updateHistory.HardwareId} - are cleared from DB.");

                            // The rolled-back update is recorded as successfully installed in both
                            // the history recorder and the history manager.
                            UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(update, UpdateStatus.Installationsuccessful);
                            var updateHistoryManager = new UpdateHistoryManager();
                            updateHistoryManager.SaveUpdateHistory(update, "InstallSuccess", "");
                        }
                        else
                        {
                            logger.Info($"Cannot find update {updateHistory.Id} and clear HardwareId(s) {updateHistory.HardwareId}.");
                        }
                    }

                    logger.Info($"Rolled back ({successIndex} / {hwidsArray.Length}) HardwareId(s). Result: {response.Status}");
                }

            }
            catch (Exception ex)
            {
                logger.Warning($"SystemUpdate_DoRollbackUpdate exception: {ex.ToString()}");
                // The exception message replaces any messages collected so far. Status stays
                // Failure unless the exception came after it was set to Success.
                response.ErrorInfo = ex.Message;
            }
            finally
            {
                // The finally block runs on every exit path, including the early returns above, so
                // whatever ErrorInfo holds is logged once more here.
                if (!string.IsNullOrEmpty(response.ErrorInfo))
                {
                    logger.Info(response.ErrorInfo);
                }
            }
            
            return response;
        }

        /// <summary>
        /// The static fields below are shared by every SystemUpdateAgent instance and by the
        /// background tasks and timer callbacks they start.
        /// </summary>
        private static MessagePumpManager messagePumpManager = MessagePumpManager.Instance;

        private static IRpcClient _suRpcClient = new SURpcClient();

        private static systemUpdateStatusDelegate _systemupdatestatusdelegate = null;

        // Log so that we can debug
        private static TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Only this path is built with Path.Combine; the two below append "session\\" to the app
        /// data folder string directly.
        /// </summary>
        public static string _UpdateScheduleXmlPath = Path.Combine(EnvironmentManager.GetAppDataFolder(),
            "session", "UpdateSchedule.xml");

        private static string _IgnoredUpdatesXmlPath = EnvironmentManager.GetAppDataFolder() +
            "session\\" + "IgnoredUpdates.xml";

        private static string _SentMetricOfPackage = EnvironmentManager.GetAppDataFolder() +
            "session\\" + "ProblematicUpdates.xml";

        /// <summary>
        /// Holds the schedule task folder and the names of the tasks within it.
        /// </summary>
        private static string _ScheduleTaskPath = "\\Evritra\\Vantage\\Schedule";
        private static string _ScheduleTaskName = "ZenviDex_TVSUUpdateTask";

        private static string _ScheduleWeeklyTaskName = "ZenviDex_WeeklyTask";

        private static string _FolderOnlyHaveInPreloadOS = @"C:\swwork";

        private static bool _isInstanceRunning = false;

        private static object thisLock = new Object();

        private static bool _IsReportProgress = false;

        /// <summary>
        /// Waits out a five-minute window, then restarts Windows, unless the countdown returns true
        /// first, in which case the restart happens at once. Either way, it clears
        /// _isDelayedRestartRunning before returning.
        /// </summary>
        private void RestartSystemWithDelay()
        {
            // 300000 ms is 5 minutes. Enabling the timer starts it, and attaching the handler
            // afterwards is in time because the first Elapsed comes only after that interval.
            using (var _delayRestartTimer = new System.Timers.Timer(300000)) // 5 mintues delay
            {
                _delayRestartTimer.Enabled = true;
                var _handler = new System.Timers.ElapsedEventHandler((o, e) =>
                 {
                     ExitWindows.RestartSystem();
                     _isDelayedRestartRunning = false;
                 });
                _delayRestartTimer.Elapsed += _handler;
                
                // Countdown
                if (IsContinueToRebootSystem(5, UpateTaskListDataBase.Instance.GetUpdateTaskAppName()))
                {
                    ExitWindows.RestartSystem();
                }
                else
                {
                    // Blocking for the same 300000 ms keeps the using block, and so the timer,
                    // alive for its whole interval; leaving earlier would dispose the timer before
                    // its Elapsed handler could restart the system.
                    Task.Delay(300000).Wait();
                }
                
                _isDelayedRestartRunning = false;
            }
        }

        public class ProblematicPackage
        {
            public string PackageID { get; set; }

            public bool IsMetricSent { get; set; }

            public string Issue { get; set; }

            /// <summary>
            /// The default is the UTC time at construction, formatted with the current culture's
            /// ToString pattern.
            /// </summary>
            public string Date { get; set; } = DateTime.UtcNow.ToString();
        }

        public class ProblematicPackages
        {
            public List<ProblematicPackage> ProblematicPackagesHistory { get; set; } =
                new List<ProblematicPackage>();
        }

        private static int _callGetStatusCount = 0;

        /// <summary>
        /// These flags are volatile so that writes from the countdown task and timer threads are
        /// seen by other threads without locking.
        /// </summary>
        private static volatile bool _isDelayedRestartRunning = false;
        private static volatile bool _isRebootNeeded = false;

        private static object _currentStatusResponseLock = new object();
        private static readonly object _updateScheduleXmlLock = new object();
        private static Response _currentStatusResponse = null;

        #region CheckForUpdate thread body
        private static bool IsCheckUpdateTaskRunning = false;
        private static bool IsCancelingWhenChecking { get; set; } = false;

        // Indicates whether SU is checking or installing
        public static bool IsCheckingOrInstalling = false;

        private static object _runSearchAndInstallLock = new object();

        #endregion

        /// <summary>
        /// Runs the download and install, then rewrites RebootNeeded in the returned response from
        /// the outcome of each update. Exceptions are only logged, so the caller gets whatever
        /// result was obtained, which is null if DownloadAndInstallUpdates itself threw.
        /// </summary>
        internal async Task<Tuple<Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallResponse, ThreadStatus>> DownloadAndInstallUpdatesAndHandleResult(
                   Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallRequest requestXml, uint sessionId, string clientId,
                   Action<Response> intermediateResponseFunction, bool isForContract = false, ConfirmOptions confirmOptions = null)
        {
            Tuple<Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallResponse, ThreadStatus> result = null;
            var startDelayedRestart = false;
            try
            {
                // The flag is set here and never reset in this method.
                IsCheckingOrInstalling = true;
                result = await DownloadAndInstallUpdates(intermediateResponseFunction, requestXml, clientId, sessionId, confirmOptions);

                var response = result.Item1;

                if (response.UpdateResultItem != null && response.UpdateResultItem.Length > 0)
                {
                    var forceInstallableUpdateIdToPackageIdDic = new Dictionary<string, Update>();
                    var cachedPackageIdToDetailedStatusDic = new Dictionary<Update, string>();

                    PluginDataBase.Instance.GetPluginDataBase(ref forceInstallableUpdateIdToPackageIdDic, ref cachedPackageIdToDetailedStatusDic);

                    var isRestartSuccess = false;
                    var isInstallSuccess = false;
                    var isRollbackSuccess = false;
                    // A rollback or forced/required update counts as successful when its
                    // actionResult equals this string. That string is the NO_UPDATE status text
                    // when real results are supported, and the plain Success name otherwise.
                    var actionResult = EnvironmentManager.Instance.IsShowRealResultSupported
                        ? UpateTaskListDataBase.GetStatusStringForResponse(UpdateTaskStatus.UPDATE_TASK_STATUS_NO_UPDATE.ToString())
                        : SystemUpdateAgent.DownloadInstallResult.Success.ToString();
                    foreach (var resultItem in response.UpdateResultItem)
                    {
                        // The indexer throws if a result's PackageID is missing from the plugin
                        // data. The catch below logs the error, and RebootNeeded is then left as
                        // DownloadAndInstallUpdates set it.
                        var update = forceInstallableUpdateIdToPackageIdDic[resultItem.PackageID];
                        if (update.Package.Reboot.Type == RebootType.RollBack && resultItem.actionResult == actionResult)
                        {
                            isRollbackSuccess = true;
                            continue;
                        }

                        if (update.Package.Reboot.Type == RebootType.Forced ||
                            update.Package.Reboot.Type == RebootType.Required)
                        {
                            if (resultItem.actionResult == actionResult)
                            {
                                isRestartSuccess = true;
                                continue;
                            }
                        }

                        // Updates with RebootType.None are always compared against the NO_UPDATE
                        // status text, whatever IsShowRealResultSupported is.
                        if (update.Package.Reboot.Type == RebootType.None)
                        {
                            if (resultItem.actionResult == UpateTaskListDataBase.GetStatusStringForResponse(UpdateTaskStatus.UPDATE_TASK_STATUS_NO_UPDATE.ToString()))
                            {
                                isInstallSuccess = true;
                            }
                        }
                    }

                    // This must read response.RebootNeeded before the next lines overwrite it. For
                    // example, rollback success with no restart success starts the countdown, and
                    // so does rollback success plus restart success when the original RebootNeeded
                    // was true. If that original value was false, no countdown starts.
                    startDelayedRestart = isRollbackSuccess && (!isRestartSuccess || isRestartSuccess && response.RebootNeeded);

                    // Any successful rollback, forced/required or no-reboot update marks the
                    // response as needing a reboot, and SetRebootNeeded records the same value.
                    var rebootNeeded = isRollbackSuccess || isRestartSuccess || isInstallSuccess;
                    result.Item1.RebootNeeded = rebootNeeded;
                    SetRebootNeeded(rebootNeeded);

                    
                    if (startDelayedRestart)
                    {
                        // The flag is raised before the task starts, so it is already true when
                        // this method returns, and the background task clears it.
                        _isDelayedRestartRunning = true;
                        // The task is not awaited, so the method returns while the same
                        // timer-and-countdown sequence as RestartSystemWithDelay runs in the
                        // background.
                        Task.Factory.StartNew(() =>
                        {
                            using (var _delayRestartTimer = new System.Timers.Timer(300000)) // 5 mintues delay
                            {
                                _delayRestartTimer.Enabled = true;
                                var _handler = new System.Timers.ElapsedEventHandler((o, e) =>
                                {
                                    ExitWindows.RestartSystem();
                                    _isDelayedRestartRunning = false;
                                });
                                _delayRestartTimer.Elapsed += _handler;

                                // Countdown
                                if (IsContinueToRebootSystem(5, UpateTaskListDataBase.Instance.GetUpdateTaskAppName()))
                                {
                                    ExitWindows.RestartSystem();
                                }
                                else
                                {
                                    Task.Delay(300000).Wait();
                                }

                                _isDelayedRestartRunning = false;
                            }
                            return;
                        });
                    }
                    


                }
            } catch(Exception ex)
            {
                logger.Info($"DownloadAndInstallUpdatesAndHandleResult exception: {ex.ToString()}");
            } finally
            {
                // For contract calls, the instance-running flag is cleared here only when no
                // delayed restart was started; otherwise it is left as it is.
                if (!startDelayedRestart && isForContract) 
                {
                    Set_IsInstancesRunning(false);
                }
            }
            return result;
        }
    }
}
