/*
 * Runs an SDK search or download/install call while a background poller reports the SDK task's
 * progress to a plugin callback, then turns the outcome into a ResultStatus. Each phase creates
 * its own CancellationTokenSource and starts a poller on Task.Run, then makes a blocking SDK call
 * on the caller's thread. When that call returns or throws, TerminateCurrentThread cancels the
 * poller and the phase awaits it. The pollers read sdk.getCurrentTaskProgress, map group-name
 * changes to steps, scale the percentage and forward only increases. Stop may arrive from another
 * thread: SetThreadStatus, under a lock, decides whether it cancels at once or lets a critical
 * phase finish, and HandleResultStatus maps exceptions into Result and ExceptionMessage.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Engine.Process;
using Tvsu.Environment;
using Tvsu.Sdk;
using Tvsu.Sdk.Event;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.ConnectionSettings;
using Telrevex.FileDownloader;
using Telrevex.Helpcenter;
using Telrevex.Helpcenter.LocalRepositoryIndexProcessor;
using Telrevex.Helpcenter.Quest;
using Telrevex.UNC_Authenticator;

namespace Tvsu.Logic
{
    /// <summary>
    /// One instance serves one run: the search constructor pairs with StartSearch, and the update
    /// constructor pairs with StartDownloadAndInstall or StartDownloadAndInstallWithConfirmation.
    /// currentstep and the highest reported percentages are never reset, so reusing an instance
    /// carries the old values on.
    /// </summary>
    public class ProgressThread
    {
        #region Variables

        /// <summary>
        /// Outcome of a run. The alias block shares the values of the first block, so Equals treats
        /// an alias and its target as the same value, and ToString on such a value may print either
        /// name.
        /// </summary>
        public enum ResultStatus
        {
            SUCCESS,
            FAILURE,
            UP_TO_DATE,
            EGATER_EXCEPTION,
            GATHERING_USERINFO_EXCEPTION,
            CERTIFICATE_VALIDATION_EXCEPTION,
            DOWNLOAD_EXCEPTION,
            CONNECT_EXCEPTION,
            NOT_ENOUGHDISKSPACE,
            PROXY_AUTHENTICATION_EXCEPTION,
            PROXY_CONNECTION_EXCEPTION,
            AUTOSCRIPT_EVALUATION_EXCEPTION,
            LOCALREPOSITORY_CONNECTION_FAILURE_EXCEPTION,
            LOCALREPOSITORY_DATABASE_EXCEPTION,
            NETWORK_INTERRUPTED_EXCEPTION,
            HELPCENTER_INVALID_SERVER_EXCEPTION,
            CATALOG_NOT_FOUND_EXCEPTION,
            CATALOG_CRC_ERROR_EXCEPTION,
            CATALOG_ERROR_EXCEPTION,
            FILE_NOT_FOUND_EXCEPTION,
            UNKNOWN_EXCEPTION,
            INSTANCE_ISRUNNING,
            CATALOG_DESC_NOT_FOUND_EXCEPTION,
            CATALOG_DESC_EMPTY_EXCEPTION,
            CANCEL,
            CANCELING,
            DEFER,
            NonFatalWhileDownloading,
            UpdatesFailed,
            ScheduleUpdateCanceled,
            SearchForUpdateCanceled,
            KEY_NOT_FOUND,
            // the names the add-in gives the same results
            Success = SUCCESS,
            Succeed = SUCCESS,
            FAILED = FAILURE,
            NoUpdatesNeeded = UP_TO_DATE,
            NoUpdateAvailable = UP_TO_DATE,
            InstanceIsRunning = INSTANCE_ISRUNNING,
            AlreadyRunning = INSTANCE_ISRUNNING,
            USER_CANCELED = CANCEL,
            CancelledByUser = CANCEL,
            InCanceling = CANCELING,
            DEFERRED = DEFER,
            NetworkFailure = NETWORK_INTERRUPTED_EXCEPTION,
            FatalWhileDownloading = DOWNLOAD_EXCEPTION,
            SystemExceptionOccurred = UNKNOWN_EXCEPTION,
            EXCEPTION_IN_APPLICATION = UNKNOWN_EXCEPTION,
            InternalProblem = UNKNOWN_EXCEPTION,
        };


        //Logger
        TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Exit flag of the polling loops. Each poller sets it false when it starts and true once
        /// progress reaches 100, and StartSearch also clears it before the list phase. It is shared
        /// by both phases and read and written without a lock.
        /// </summary>
        bool processfinished = true;

        /// <summary>
        /// Lock object used only by SetThreadStatus, so a Stop from another thread and the worker's
        /// own transitions apply one at a time.
        /// </summary>
        object safeclose = new object();

        /// <summary>
        /// Cancellation state. SafeClose means a Stop can cancel at once, and
        /// CriticalProcessRunning means a Stop must wait, turning into CancelingCriticalProcess.
        /// CancelSuccessful means Stop took effect. Because SafeClose is the first member, it is
        /// also the value of a field never assigned.
        /// </summary>
        public enum ThreadStatus
        {
            SafeClose,
            CriticalProcessRunning,
            CancelingCriticalProcess,
            CancelSuccessful,
            ProcessFinishedAlready,
            Uninitialized,
            Isolated,
            Failure,
            // the names the add-in gives the same states
            SUCCESS = ProcessFinishedAlready,
            CANCELED = CancelSuccessful,
        };


        /// <summary>
        /// Chooses which token sources TerminateCurrentThread cancels. The search constructor sets
        /// SEARCH and the update constructor sets INSTALL.
        /// </summary>
        public enum ProgressType
        {
            SEARCH,
            INSTALL,
            INSTALLDEFERRED
        };

        //Sdk instance
        SuSdk sdk = SuSdk.Instance;
        /// <summary>
        /// One token source per polling task: the hello phase, the list phase and the
        /// download/install phase. Each is created just before its poller starts and is cancelled
        /// through TerminateCurrentThread; the download/install one is replaced when the
        /// confirmation flow starts its second poller.
        /// </summary>
        private CancellationTokenSource _cancelHelloProcess;
        private CancellationTokenSource _cancelListProcess;
        private CancellationTokenSource _cancelDownloadInstallProcess;

        //Result of the Search/Install processes
        ResultStatus result = ResultStatus.FAILURE;
        /// <summary>
        /// Read and written by the worker and by Stop. Most transitions go through SetThreadStatus,
        /// which enforces the cancel rules under the lock; the update methods also assign it
        /// directly to leave CancelingCriticalProcess once their work has completed.
        /// </summary>
        ThreadStatus threadstatus;
        ProgressType progresstype;
        /// <summary>
        /// Text that goes with a failure. HandleResultStatus sets it for some exception kinds and
        /// Stop sets a fixed text; otherwise it keeps its last value.
        /// </summary>
        string _exceptionMessage = string.Empty;

        //Details of the Packages
        Update[] updatedetails = null;

        SystemProperties properties;

        /// <summary>
        /// Set by Pause only after the SDK accepts the request. While true, the pollers keep
        /// polling but send no search or download percentages; install reports do not check it.
        /// </summary>
        bool pausing = false;

        /// <summary>
        /// Share of the search bar given to the hello phase. Hello progress 0..100 is scaled by
        /// 0.15 into roughly 0..15, and the list phase starts at 15 and adds its progress times
        /// 0.85.
        /// </summary>
        const int hellomax = 15;
        /// <summary>
        /// Serves both as the full percentage (100) and, in the wait-for-start loops, as the
        /// polling delay in milliseconds.
        /// </summary>
        const int taskmax = 100;


        /// <summary>
        /// Counts the group changes seen by the pollers. It is shared across phases and never
        /// reset, and the update methods add one before polling, so step numbers carry over from
        /// earlier phases on the same instance.
        /// </summary>
        private int currentstep = 0;


        private pluginsearchprogressDelegate _pluginsearchprogressdelegate;
        /// <summary>
        /// Step sent to the search callback. It starts at PreparePackageInfoDB and is moved forward
        /// by ReportProgress when the task's group name changes.
        /// </summary>
        private CURRENT_STEP_TYPE plugincurrentstep = CURRENT_STEP_TYPE.PreparePackageInfoDB;


        private plugindownloadandinstallprogressDelegate _plugindownloadandinstallprogressDelegate;
        /// <summary>
        /// The updates to download and then install, and the updates only to download, as given to
        /// the update constructor and passed unchanged to the SDK.
        /// </summary>
        private Update[] DownloadAndInstallUpdates;
        private Update[] OnlyDownloadUpdates;
        private Update[] OnlyInstallUpdates;
        /// <summary>
        /// Set to Download or Install when the install poller sees the downloader or installer
        /// group.
        /// </summary>
        private CURRENT_ACTION_TYPE currentactiontype = CURRENT_ACTION_TYPE.Download;
        /// <summary>
        /// Last install counts and description copied from install events, so
        /// SetInstallAndDownloadStepsToDone can send a final 100% report after the poller has
        /// stopped. Both counts start at 0, and 0 equal to 0 counts as all installed.
        /// </summary>
        private int CurrentUpdateInstalledBackUp = 0;
        private int TotalUpdatesToInstallBackUp = 0;

        /// <summary>
        /// Highest percentages sent so far for each kind. A report goes out only when a new value
        /// exceeds the stored one, so a bar never moves back and repeated values are dropped.
        /// </summary>
        private int _currentSearchPercentage = 0;
        private int _currentDownloadPercentage = 0;
        private int _currentInstallPercentage = 0;
        private string LastCurrentDescriptionInstallingBackUp = string.Empty;


        #endregion

        /// <summary>
        /// Search constructor. Starting in CriticalProcessRunning means a Stop before StartSearch
        /// reaches SafeClose becomes CancelingCriticalProcess, which StartSearch then answers with
        /// an early SUCCESS.
        /// </summary>
        public ProgressThread(pluginsearchprogressDelegate pluginsearchprogressDelegate)
        {
            _pluginsearchprogressdelegate = pluginsearchprogressDelegate;
            progresstype = ProgressType.SEARCH;
            threadstatus = ThreadStatus.CriticalProcessRunning;
        }

        /// <summary>
        /// Update constructor. threadstatus keeps its default SafeClose, so a Stop takes effect at
        /// once until the poller sees the installer group and marks the process critical.
        /// </summary>
        public ProgressThread(Update[] DownloadAndInstallUpdates, Update[] OnlyDownloadUpdates, plugindownloadandinstallprogressDelegate plugindownloadandinstallprogressDelegate)
        {
            this.DownloadAndInstallUpdates = DownloadAndInstallUpdates;
            this.OnlyDownloadUpdates = OnlyDownloadUpdates;
            _plugindownloadandinstallprogressDelegate = plugindownloadandinstallprogressDelegate;
            this.progresstype = ProgressType.INSTALL;
        }

        #region Public Methods


        /// <summary>
        /// Runs the search in two polled phases. Phase one fetches system properties while
        /// ReportHelloProgress maps task progress onto about 0..15. Phase two runs
        /// GetApplicableUpdates while ReportSearchProgress maps progress onto 15..98, and
        /// SearchComplete at 100 is sent afterwards. A cancel through Stop is returned as SUCCESS,
        /// and an empty list after dropping hidden packages gives UP_TO_DATE.
        /// </summary>
        public async Task<ResultStatus> StartSearch(Telrevex.Util.Enum.ExecuteType executeType, bool isCmdNeedFilter)
        {
            logger.Info("Reporting progress for the Search");
            bool continuesearch = false;

            // The poller starts before the SDK call, so it is already waiting when the task
            // begins; until sdk.IsTaskRunning is true it only sleeps and checks the token.
            _cancelHelloProcess = new CancellationTokenSource();
            var taskCheckHelloProgress = ReportHelloProgress(_cancelHelloProcess.Token);

            try
            {
                properties = sdk.GetSystemProperties();

                // The poller is cancelled before it is awaited, because a poller still waiting for
                // a task to start would otherwise never end and the await would not return.
                TerminateCurrentThread();

                await taskCheckHelloProgress;

                // The hello phase is done and may now be cancelled at once. If Stop arrived during
                // it, the status is CancelingCriticalProcess, which SetThreadStatus keeps, and the
                // search ends here with SUCCESS without listing updates.
                SetThreadStatus(ThreadStatus.SafeClose);

                if (threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                {
                    result = ResultStatus.SUCCESS;

                    return result;
                }

                continuesearch = true;
            }
            catch (Exception e)
            {
                // On failure the exception is mapped into result. A RestartNeededException does
                // not return here: continuesearch stays false, so the list phase is skipped and
                // the method ends through the shared cancel check below.
                TerminateCurrentThread();
                HandleResultStatus(e);

                if (!(e is RestartNeededException))
                {
                    if (threadstatus.Equals(ThreadStatus.CancelSuccessful))
                    {
                        result = ResultStatus.SUCCESS;
                    }

                    return result;
                }
            }

            if (continuesearch)
            {
                // Cleared here as well as at the start of ReportProgress, so a true value left by
                // the hello poller cannot stop the list loop before it runs.
                processfinished = false;

                if (!threadstatus.Equals(ThreadStatus.CancelSuccessful))
                {
                    _cancelListProcess = new CancellationTokenSource();
                    Task taskCheckSearchProgress = ReportSearchProgress(_cancelListProcess.Token);
                    try
                    {
                        // Blocking call. HandleResultStatus is passed in so the SDK can report
                        // errors through the same mapping. After the call returns, the status
                        // moves to ProcessFinishedAlready unless a cancel is already recorded.
                        updatedetails = sdk.GetApplicableUpdates(null, HandleResultStatus, executeType, isCmdNeedFilter);
                        SetThreadStatus(ThreadStatus.ProcessFinishedAlready);
                        TerminateCurrentThread();
                        await taskCheckSearchProgress;
                        // Sends the final SearchComplete report at 100, which the poller itself
                        // never sends because it caps its own reports at 98.
                        SetStepsToDone();
                    }
                    catch (Exception e)
                    {
                        TerminateCurrentThread();

                        if (!threadstatus.Equals(ThreadStatus.CancelSuccessful))
                        {
                            HandleResultStatus(e);
                            logger.Info(string.Format("Exception while handling StartSearch.exception info:{0}", e.ToString()));
                        }
                        else
                        {
                            result = ResultStatus.SUCCESS;
                        }

                        //It is OK ,if user cancel install.
                        if (e is UserCancelException)
                            result = ResultStatus.SUCCESS;
                        return result;
                    }
                    if (!threadstatus.Equals(ThreadStatus.CancelSuccessful))
                    {
                        // Hidden packages are dropped before counting. Example: three updates with
                        // one hidden leave two and give SUCCESS; if all are hidden, or the list is
                        // null, the result is UP_TO_DATE.
                        this.updatedetails = this.updatedetails?.ToList().FindAll(u => !u.Package.Hide).ToArray();
                        if (this.updatedetails == null || this.updatedetails.Length == 0)
                            result = ResultStatus.UP_TO_DATE;
                        else
                            result = ResultStatus.SUCCESS;
                    }
                }
            }

            // A cancel that took effect overrides any mapped error on this final path, and the
            // task session id in the task list database is set to 0.
            if (threadstatus.Equals(ThreadStatus.CancelSuccessful))
            {
                UpateTaskListDataBase.Instance.SetUpdateTaskSessionId(0);
                result = ResultStatus.SUCCESS;
            }

            return result;
        }



        #endregion

        #region private methods
        private void SetStepsToDone()
        {
            ReportSearchProgress(SEARCH_STATUS_TYPE.SearchComplete, plugincurrentstep, taskmax);
        }

        /// <summary>
        /// Hello poller: starts at 0 and scales task progress by 0.15. Cancellation and any other
        /// exception from the loop are swallowed, so awaiting it never throws.
        /// </summary>
        private async Task ReportHelloProgress(CancellationToken cancellationToken)
        {
            await Task.Run(async () =>
            {
                try
                {
                    await ReportProgress(0, 0.15f, cancellationToken);
                }
                catch
                {
                    //ignore the exception
                }
            });
        }

        /// <summary>
        /// List poller: starts at hellomax (15) and scales progress by 0.85, so the bar continues
        /// where the hello phase stopped. Example: task progress 50 gives 15 + ceiling(42.5) = 58.
        /// </summary>
        private async Task ReportSearchProgress(CancellationToken cancellationToken)
        {
            await Task.Run(async () =>
            {
                try
                {
                    await ReportProgress(hellomax, 0.85f, cancellationToken);
                }
                catch
                {
                    //ignore the exception
                }
            });
        }

        /// <summary>
        /// Polls the SDK task and forwards search percentages until the task reports 100 or stops
        /// running. It first waits, checking the token every 100 ms, for a task to start. Then
        /// every 200 ms it reads the current event, turns group changes into plugincurrentstep and
        /// sends a Searching report when the scaled value rises. Token checks between the steps let
        /// TerminateCurrentThread end it with an OperationCanceledException, which the wrappers
        /// swallow.
        /// </summary>
        private async Task ReportProgress(int initial, float factor, CancellationToken cancellationToken)
        {
            int current = 0;
            int maxprogress = taskmax;
            processfinished = false;
            // Starts as a placeholder, so the first event whose group name differs from it counts
            // as a change and advances currentstep.
            String processname = "x";
            TaskEvent taskevent = null;

            while (!(sdk.IsTaskRunning()))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(taskmax);
            }
            cancellationToken.ThrowIfCancellationRequested();

            //This loop keeps running until the task finishes
            while (!processfinished)
            {
                //Check to exit this process or not
                cancellationToken.ThrowIfCancellationRequested();

                if ((sdk.IsTaskRunning()))
                {

                    taskevent = sdk.getCurrentTaskProgress();

                    if (!processname.Equals(taskevent.Event.GroupProcessName))
                    {
                        processname = taskevent.Event.GroupProcessName;
                        currentstep = currentstep + 1;

                        // If the first group seen is HelloGroup, the counter skips ahead by one
                        // and the step becomes SearchAgentPackage. HelloGroup is then step 2, so
                        // the next group is step 3, which is shown as DownloadPackageInfo.
                        if ((currentstep == 1) && (processname.Equals("HelloGroup")))
                        {
                            //Jump the step by searching agent update step
                            plugincurrentstep = CURRENT_STEP_TYPE.SearchAgentPackage;
                            currentstep = currentstep + 1;
                        }
                        // Step 3 is shown as DownloadPackageInfo whatever its group name;
                        // RecognizerGroup at any other step is shown as ProcessPackageInfo.
                        if (3 == currentstep)
                        {
                            plugincurrentstep = CURRENT_STEP_TYPE.DownloadPackageInfo;
                        }
                        else if (processname.Equals("RecognizerGroup"))
                        {
                            plugincurrentstep = CURRENT_STEP_TYPE.ProcessPackageInfo;
                        }
                    }

                    current = taskevent.Progress;
                }
                else
                {
                    // A task that is no longer running counts as complete, which ends the loop
                    // after this pass.
                    current = maxprogress;
                }

                cancellationToken.ThrowIfCancellationRequested();

                if (current >= maxprogress)
                    processfinished = true;
                else
                    //This will let the loop wait until the task is finished or 200ms to refresh the progress
                    await Task.Delay(200);


                // Values above 100 are held at 99 before the percentage formula is applied.
                if (current > maxprogress)
                    current = maxprogress - 1;

                cancellationToken.ThrowIfCancellationRequested();

                if (!pausing)
                {
                    // Worked value in the list phase: progress 99 gives 15 + ceiling(84.15) = 100,
                    // which the cap below turns into 98. A result under 1 is raised to 1, so the
                    // bar shows movement once the task is running.
                    int per = initial + (int)Math.Ceiling((current * factor));

                    if (per < 1)
                        per = 1;

                    // Anything at 99 or above is shown as 98. Only SetStepsToDone sends 100, so
                    // completion is reported only after the SDK call has returned.
                    int percent = per >= maxprogress - 1 ? maxprogress - 2 : per;

                    // Only increases are reported, so moving from the hello phase to the list
                    // phase, or a group whose progress restarts at 0, never moves the bar back.
                    if (_currentSearchPercentage < percent)
                    {
                        _currentSearchPercentage = percent;
                        ReportSearchProgress(SEARCH_STATUS_TYPE.Searching, plugincurrentstep, _currentSearchPercentage);
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
            }

            cancellationToken.ThrowIfCancellationRequested();

        }

        #endregion

        #region Access Attributess and handle result
        /// <summary>
        /// Update Information obtained by the Hub
        /// </summary>
        public Update[] UpdateDetails
        {
            get
            {
                return updatedetails;
            }
        }

        /// <summary>
        /// Set/Get the status
        /// </summary>
        public ResultStatus Result
        {
            get
            {
                return result;
            }
        }

        public string ExceptionMessage
        {
            get
            {
                return this._exceptionMessage;
            }
        }

        /// <summary>
        /// Return the current thread status
        /// </summary>
        public ThreadStatus ThreadStatusType
        {
            get
            {
                return this.threadstatus;
            }
        }


        /// <summary>
        /// Packs the values into a SEARCH_PROGRESS_INFO and calls the search callback; with no
        /// callback set it does nothing.
        /// </summary>
        private void ReportSearchProgress(SEARCH_STATUS_TYPE SearchStatus, CURRENT_STEP_TYPE CurrentStep, int Percentage)
        {
            SEARCH_PROGRESS_INFO Progressinfo = new SEARCH_PROGRESS_INFO();
            Progressinfo.SearchStatus = SearchStatus;
            Progressinfo.CurrentStep = CurrentStep;
            Progressinfo.Percentage = Percentage;

            if (_pluginsearchprogressdelegate != null)
            {
                _pluginsearchprogressdelegate(Progressinfo);
            }

        }

        /// <summary>
        /// Builds a download-kind report for the update callback. Percentage is the scaled bar
        /// value, and the sizes are byte counts taken from the SDK event.
        /// </summary>
        private void ReportDownloadProgress(DOWNLOAD_STATUS_TYPE DownloadStatus, long DownloadSize, long TotalSize, int Percentage, int TotalNumber)
        {
            DOWNLOAD_AND_INSTALL_PROGRESS_INFO DownAndInstProgress = new DOWNLOAD_AND_INSTALL_PROGRESS_INFO();
            DownAndInstProgress.CurrentActionType = CURRENT_ACTION_TYPE.Download;
            DownAndInstProgress.DownloadProgress.DownloadStatus = DownloadStatus;
            DownAndInstProgress.DownloadProgress.DownloadSize = DownloadSize;
            DownAndInstProgress.DownloadProgress.TotalSize = TotalSize;
            DownAndInstProgress.DownloadProgress.Percentage = Percentage;
            DownAndInstProgress.DownloadProgress.TotalNumber = TotalNumber;
            if (_plugindownloadandinstallprogressDelegate != null)
            {
                _plugindownloadandinstallprogressDelegate(DownAndInstProgress);
            }

        }
        /// <summary>
        /// Builds an install-kind report. The percentage is stored in the task list database as the
        /// cached install percent before the callback runs, and it is stored even when no callback
        /// is set.
        /// </summary>
        private void ReportInstallProgress(INSTALL_STATUS_TYPE InstallStatus, string PackageID, int DownloadNumber, int TotalNumber, int Percentage)
        {
            DOWNLOAD_AND_INSTALL_PROGRESS_INFO DownAndInstProgress = new DOWNLOAD_AND_INSTALL_PROGRESS_INFO();
            DownAndInstProgress.CurrentActionType = CURRENT_ACTION_TYPE.Install;
            DownAndInstProgress.InstallProgress.InstallStatus = InstallStatus;
            DownAndInstProgress.InstallProgress.PackageID = PackageID;
            DownAndInstProgress.InstallProgress.DownloadNumber = DownloadNumber;
            DownAndInstProgress.InstallProgress.TotalNumber = TotalNumber;
            DownAndInstProgress.InstallProgress.Percentage = Percentage;

            UpateTaskListDataBase.Instance.SetCachedInstallPercent(Percentage);
            if (_plugindownloadandinstallprogressDelegate != null)
            {
                _plugindownloadandinstallprogressDelegate(DownAndInstProgress);
            }

        }
        /// <summary>
        /// Terminate the current process based on istype - search/install
        /// </summary>
        private void TerminateCurrentThread()
        {
            // Cancels the token sources of the current kind. Cancelling only signals, and the
            // pollers leave at their next token check, so callers await the poller task
            // afterwards. A null source, meaning that poller was never started, is skipped, and
            // INSTALLDEFERRED cancels nothing.
            switch (progresstype)
            {
                case ProgressType.SEARCH:
                    if (_cancelHelloProcess != null)
                        _cancelHelloProcess.Cancel();
                    if (_cancelListProcess != null)
                        _cancelListProcess.Cancel();
                    break;
                case ProgressType.INSTALL:
                    if (_cancelDownloadInstallProcess != null)
                        _cancelDownloadInstallProcess.Cancel();
                    break;
                case ProgressType.INSTALLDEFERRED:
                    break;
            }
        }

        /// <summary>
        /// Set the thread status based process finished, successful, critical process running
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private ThreadStatus SetThreadStatus(ThreadStatus status)
        {
            // Applies the requested status only where the cancel rules allow it, under the lock,
            // and returns the resulting status. A finished process cannot overwrite a cancel. A
            // cancel request becomes CancelSuccessful from SafeClose, or CancelingCriticalProcess
            // from CriticalProcessRunning. SafeClose cannot clear a pending critical cancel,
            // CriticalProcessRunning cannot undo a completed cancel, and any other requested value
            // changes nothing.
            lock (safeclose)
            {
                if (status.Equals(ThreadStatus.ProcessFinishedAlready))
                {
                    if (!(threadstatus.Equals(ThreadStatus.CancelSuccessful) || threadstatus.Equals(ThreadStatus.CancelingCriticalProcess)))
                    {
                        this.threadstatus = ThreadStatus.ProcessFinishedAlready;
                    }
                    return threadstatus;
                }
                if (status.Equals(ThreadStatus.CancelSuccessful))
                {
                    // From any other state, such as ProcessFinishedAlready, a cancel request
                    // leaves the status as it is.
                    if (threadstatus.Equals(ThreadStatus.SafeClose))
                    {
                        this.threadstatus = ThreadStatus.CancelSuccessful;
                    }
                    else if (threadstatus.Equals(ThreadStatus.CriticalProcessRunning))
                    {
                        this.threadstatus = ThreadStatus.CancelingCriticalProcess;
                    }
                    return threadstatus;
                }
                if (status.Equals(ThreadStatus.SafeClose))
                {
                    if (!threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                    {
                        this.threadstatus = ThreadStatus.SafeClose;
                    }
                    return threadstatus;
                }
                if (status.Equals(ThreadStatus.CriticalProcessRunning))
                {
                    if (!threadstatus.Equals(ThreadStatus.CancelSuccessful))
                    {
                        this.threadstatus = ThreadStatus.CriticalProcessRunning;
                    }
                    return threadstatus;
                }
                return threadstatus;
            }
        }

        /// <summary>
        /// Based on the exceptions handle the resultant status of the support update
        /// </summary>
        /// <param name="e"></param>
        public void HandleResultStatus(Exception e)
        {
            // Maps an exception to result and, for some kinds, to _exceptionMessage, then logs the
            // phase outcome. The checks run top to bottom and the first matching type wins, so
            // where one exception type derives from another the earlier branch decides. Branches
            // without a message assignment leave the previous text. StartSearch also passes this
            // method to the SDK as a callback.
            if (e == null)
                return;

            if (e is EgatherException)
            {
                result = ResultStatus.EGATER_EXCEPTION;
                _exceptionMessage = e.Message;
                logger.Info("Error while executing Egather.", e);
            }
            else if (e is HelloProcessException)
            {
                result = ResultStatus.GATHERING_USERINFO_EXCEPTION;
                _exceptionMessage = e.Message;
                logger.Info("Error while gathering user information.", e);
            }
            else if (e is CertificateValidationException)
            {
                result = ResultStatus.CERTIFICATE_VALIDATION_EXCEPTION;
                logger.Info("Error establishing a trusted connection.", e);
            }
            else if (e is DownloadException)
            {
                // A download failure is reported as a network problem when the network is down at
                // the moment of handling, and as a download error otherwise.
                if (!Tools.IsNetworkAvailable())
                {
                    result = ResultStatus.NETWORK_INTERRUPTED_EXCEPTION;
                    _exceptionMessage = e.Message;
                    logger.Info("Network is interrupted.", e);
                }
                else
                {
                    result = ResultStatus.DOWNLOAD_EXCEPTION;
                    _exceptionMessage = e.Message;
                    logger.Info("Error while downloading packages.", e);
                }
            }
            else if (e is ConnectException)
            {
                result = ResultStatus.CONNECT_EXCEPTION;
                logger.Info("Unable to connect.", e);
            }
            else if (e is NotEnoughDiskSpace)
            {
                result = ResultStatus.NOT_ENOUGHDISKSPACE;
                logger.Info("Not enough disk space.", e);
            }
            else if (e is ProxyAuthenticationException)
            {
                result = ResultStatus.PROXY_AUTHENTICATION_EXCEPTION;
                logger.Info("Incorrect authentication information provided.", e);
            }
            else if (e is ProxyConnectionException)
            {
                result = ResultStatus.PROXY_CONNECTION_EXCEPTION;
                logger.Info("Unable to connect to Proxy server.", e);
            }
            else if (e is SocksConnectionException)
            {
                result = ResultStatus.PROXY_CONNECTION_EXCEPTION;
                logger.Info("Unable to connect to Socks server.", e);
            }
            else if (e is AutoScriptEvaluationException)
            {
                result = ResultStatus.AUTOSCRIPT_EVALUATION_EXCEPTION;
                logger.Info("Error evaluating autoconfiguration script.", e);
            }
            else if (e is ConnectionFailureException)
            {
                result = ResultStatus.LOCALREPOSITORY_CONNECTION_FAILURE_EXCEPTION;
                logger.Info("Unable to connect to the local repository.", e);
            }
            else if (e is LocalRepositoryDatabaseException)
            {
                result = ResultStatus.LOCALREPOSITORY_DATABASE_EXCEPTION;
                logger.Info("The Local Repository database was deleted, or is corrupted.", e);
            }
            else if (e is HelpCenterServiceDisableException)
            {
                result = ResultStatus.NETWORK_INTERRUPTED_EXCEPTION;
                _exceptionMessage = e.Message;
                logger.Info("Network is interrupted.", e);
            }
            else if (e is NoResultsFoundException)
            {
                result = ResultStatus.UP_TO_DATE;
                logger.Info("No results found on Quest for the current system.", e);
            }
            else if (e is HelpCenterInvalidServerException)
            {
                result = ResultStatus.HELPCENTER_INVALID_SERVER_EXCEPTION;
                logger.Info("Error trying to connect to an invalid Server.", e);
            }
            else if (e is CatalogDescNotFoundException)
            {
                result = ResultStatus.CATALOG_DESC_NOT_FOUND_EXCEPTION;

                _exceptionMessage = e.Message;
                logger.Info("Failed to get Catalog descriptor.", e);
            }
            else if (e is CatalogDescEmptyException)
            {
                result = ResultStatus.CATALOG_DESC_EMPTY_EXCEPTION;
                _exceptionMessage = e.Message;
                logger.Info("Failed to get Catalog descriptor.", e);
            }
            else if (e is CatalogNotFoundException)
            {
                result = ResultStatus.CATALOG_NOT_FOUND_EXCEPTION;
                _exceptionMessage = e.Message;
                logger.Info("Failed to get Catalog file.", e);
            }
            else if (e is CatalogErrorException)
            {
                // A CRC failure is told apart only by an exact match of the message text; any
                // other text gives CATALOG_ERROR_EXCEPTION.
                if (e.Message == "CRC Match Failed")
                    result = ResultStatus.CATALOG_CRC_ERROR_EXCEPTION;
                else
                    result = ResultStatus.CATALOG_ERROR_EXCEPTION;
                logger.Info("Error trying to connect to an invalid Server.", e);

            }
            else if (e is PackageContentServerProtocolException)
            {
                result = ResultStatus.HELPCENTER_INVALID_SERVER_EXCEPTION;
                logger.Info("Error contacting the Content Server.", e);
            }
            else if (e is FileNotFoundException && e.Message != null && e.Message.Contains("SocksSSLConnector.dll"))
            {
                // Only a missing file whose message names that library maps here; every other
                // FileNotFoundException falls through to the final UNKNOWN_EXCEPTION branch.
                result = ResultStatus.FILE_NOT_FOUND_EXCEPTION;
                logger.Info("Unknown error was encountered.", e);
            }
            else if (e is WebException)
            {
                // For a WebException while the network is up, HTTP 404 gives
                // FILE_NOT_FOUND_EXCEPTION and other status codes give UNKNOWN_EXCEPTION. With no
                // response object, only the message changes and result keeps its earlier value.
                if (!Tools.IsNetworkAvailable())
                {
                    result = ResultStatus.NETWORK_INTERRUPTED_EXCEPTION;
                    _exceptionMessage = e.Message;
                    logger.Info("Seems it is disconnected from network.", e);
                }
                else
                {
                    HttpWebResponse res = (HttpWebResponse)((WebException)e).Response;
                    _exceptionMessage = e.Message;

                    if (res != null)
                    {
                        if (res.StatusCode == HttpStatusCode.NotFound)
                        {
                            result = ResultStatus.FILE_NOT_FOUND_EXCEPTION;
                        }
                        else
                        {
                            result = ResultStatus.UNKNOWN_EXCEPTION;
                        }
                    }
                }
            }
            else
            {
                // Any type not listed above ends here, including a plain Exception such as the one
                // thrown when the confirm callback is missing.
                result = ResultStatus.UNKNOWN_EXCEPTION;
                _exceptionMessage = e.Message;
                logger.Severe("This exception was NOT expected. This is supposed to never be logged.", e);
            }
            // Every non-null exception, whatever branch it took, is recorded with the resulting
            // status and the current message.
            KeyProcessLogger.Instance.LogPhaseInfo(result, _exceptionMessage);
        }

        #endregion

        /// <summary>
        /// Requests a cancel and returns the status it produced. In CancelSuccessful, the pollers
        /// and the SDK task are cancelled at once. In CancelingCriticalProcess nothing is cancelled
        /// and the running work finishes; only the message is set. Exceptions while stopping are
        /// swallowed, so the caller still gets the status back.
        /// </summary>
        public ThreadStatus Stop()
        {
            try
            {
                logger.Info("Stopping progress...");

                this.SetThreadStatus(ThreadStatus.CancelSuccessful);

                if (this.threadstatus.Equals(ThreadStatus.CancelSuccessful))
                {
                    logger.Info("Progress stopped successfully! Terminating threads and canceling task (SDK)...");
                    _exceptionMessage = "User cancelled";
                    TerminateCurrentThread();
                    sdk.CancelCurrentTask();
                }
                else if (this.threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                {
                    logger.Info("Critical process is running... waiting until this process finishes...");
                    _exceptionMessage = "User cancelled";
                }
            }
            catch (Exception e)
            {
            }
            return threadstatus;

        }


        /// <summary>
        /// Asks the SDK to pause (true) or resume (false). The local pausing flag changes only when
        /// the SDK accepts; on refusal it keeps its previous value and false is returned.
        /// </summary>
        public bool Pause(bool bPause)
        {
            bool pauseresult = false;

            var previousPausing = pausing;
            if (sdk.PauseCurrentTask(bPause))
            {
                lock (this)
                {
                    pausing = bPause;
                    pauseresult = true;
                }
                logger.Info("Progress stopped successfully! Terminating threads and canceling task (SDK)...");
            }
            else
            {
                lock (this)
                {
                    pausing = previousPausing;
                }
            }

            return pauseresult;
        }

        /// <summary>
        /// Downloads and installs in one SDK call while ReportInstallProgress polls on another
        /// thread. After the call returns, the poller is cancelled and awaited, the status becomes
        /// ProcessFinishedAlready, and a final InstallComplete report is sent when the last install
        /// counts match. On an exception the poller is cancelled and, unless Stop already took
        /// effect, the exception is mapped into Result.
        /// </summary>
        public async Task StartDownloadAndInstall()
        {
            logger.Info("Reporting progress for the Install");

            currentstep = currentstep + 1;

            _cancelDownloadInstallProcess = new CancellationTokenSource();
            var taskCheckDownAndInstProgress = ReportInstallProgress(_cancelDownloadInstallProcess.Token);

            try
            {
                updatedetails = sdk.InstallUpdates(DownloadAndInstallUpdates, OnlyDownloadUpdates, OnDownloadDelegate);
                TerminateCurrentThread();
                await taskCheckDownAndInstProgress;
                SetThreadStatus(ThreadStatus.ProcessFinishedAlready);

                // A Stop during the install phase leaves CancelingCriticalProcess, which
                // SetThreadStatus will not replace, so the status is set directly because the work
                // did complete.
                if (threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                {
                    threadstatus = ThreadStatus.ProcessFinishedAlready;
                }

                SetInstallAndDownloadStepsToDone();
            }
            catch (Exception e)
            {
                TerminateCurrentThread();
                if (!threadstatus.Equals(ThreadStatus.CancelSuccessful))
                    HandleResultStatus(e);
            }
        }

        /// <summary>
        /// Splits the run into two SDK calls: download, then ask confirmInstall about the
        /// downloaded updates, then install if it returns true. Each call has its own poller and
        /// token source. The method returns true only when the install was confirmed. An empty
        /// download result, a refusal or an exception before the question gives false; a null
        /// callback throws, and that exception is mapped as UNKNOWN_EXCEPTION.
        /// </summary>
        public async Task<bool> StartDownloadAndInstallWithConfirmation(Func<Update[], bool> confirmInstall)
        {
            currentstep++;

            bool continueToInstall = false;

            try
            {
                logger.Info("Reporting the downloading progress");

                _cancelDownloadInstallProcess = new CancellationTokenSource();
                var taskCheckDownloadInstallProgress = ReportInstallProgress(_cancelDownloadInstallProcess.Token);

                updatedetails = sdk.DownloadUpdates(DownloadAndInstallUpdates, OnlyDownloadUpdates, OnDownloadDelegate);
                TerminateCurrentThread();
                await taskCheckDownloadInstallProgress;

                // Sends one download report at 100 after the poller has stopped, so the bar ends
                // full. OnDownload sends it only if the SDK still has a download event and the run
                // is not paused.
                OnDownload(taskmax);

                if ((updatedetails != null) && (updatedetails.Length > 0))
                {
                    logger.Info("Asking for confirmation to continue to install");

                    if (confirmInstall == null)
                        throw new Exception("No call back to confirm the install");
                    continueToInstall = confirmInstall(updatedetails);

                    if (continueToInstall)
                    {
                        logger.Info("Reporting the installing progress");

                        // A new token source replaces the download one, so TerminateCurrentThread
                        // after the install call cancels this second poller.
                        _cancelDownloadInstallProcess = new CancellationTokenSource();
                        var taskCheckDownloadInstallProgress2 = ReportInstallProgress(_cancelDownloadInstallProcess.Token);

                        updatedetails = sdk.ContinueToInstallUpdates(updatedetails);
                        TerminateCurrentThread();
                        await taskCheckDownloadInstallProgress2;

                        SetThreadStatus(ThreadStatus.ProcessFinishedAlready);

                        if (threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                        {
                            threadstatus = ThreadStatus.ProcessFinishedAlready;
                        }

                        SetInstallAndDownloadStepsToDone();
                    }
                    else
                    {
                        // A declined install still counts as finished, and no InstallComplete
                        // report is sent.
                        SetThreadStatus(ThreadStatus.ProcessFinishedAlready);
                    }
                }
                else
                {
                    SetThreadStatus(ThreadStatus.ProcessFinishedAlready);
                }
            }
            catch (Exception e)
            {
                logger.Severe("Exception: " + e.Message);

                TerminateCurrentThread();
                if (!threadstatus.Equals(ThreadStatus.CancelSuccessful))
                    HandleResultStatus(e);
            }

            return continueToInstall;
        }

        /// <summary>
        /// Sends InstallComplete at 100 only when the run finished and the last install event
        /// reported all updates installed. Example: 3 of 3 sends the report, while 2 of 3 sends
        /// nothing. If no install event was ever seen, both counts are 0, so the report goes out
        /// with an empty description.
        /// </summary>
        private void SetInstallAndDownloadStepsToDone()
        {
            if (threadstatus.Equals(ThreadStatus.ProcessFinishedAlready) && CurrentUpdateInstalledBackUp == TotalUpdatesToInstallBackUp)
            {
                ReportInstallProgress(INSTALL_STATUS_TYPE.InstallComplete, LastCurrentDescriptionInstallingBackUp, CurrentUpdateInstalledBackUp, TotalUpdatesToInstallBackUp, taskmax);
            }
        }

        /// <summary>
        /// Download/install poller with initial 0 and factor 1.0, so the SDK progress is used as it
        /// is. Its exceptions, including cancellation, are swallowed.
        /// </summary>
        private async Task ReportInstallProgress(CancellationToken cancellationToken)
        {
            await Task.Run(async () =>
            {
                try
                {
                    await ReportInstallationProgress(0, 1.0f, cancellationToken);
                }
                catch
                {
                }
            });
        }

        //The general formula for download and install progress:

        //pos = initial + ceiling(current * factor)

        private async Task ReportInstallationProgress(int initial, float factor, CancellationToken cancellationToken)
        {
            int current = 0;
            int maxprogress = taskmax;
            processfinished = false;
            String processname = "x";
            TaskEvent taskevent = null;

            // Polls until the task reports overall progress 100 or stops running. Every 500 ms it
            // reads the current event, switches between download and install on group changes, and
            // forwards rising percentages to OnDownload or ReportInstallProgress.
            while (!(sdk.IsTaskRunning()))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(taskmax);
            }
            cancellationToken.ThrowIfCancellationRequested();

            //This loop keeps running until the task finishes
            while (!processfinished)
            {
                //Check to exit this process or not
                cancellationToken.ThrowIfCancellationRequested();

                if ((sdk.IsTaskRunning()))
                {
                    taskevent = sdk.getCurrentTaskProgress();

                    if (!processname.Equals(taskevent.Event.GroupProcessName))
                    {
                        processname = taskevent.Event.GroupProcessName;
                        currentstep = currentstep + 1;

                        if (processname.Equals("DownloaderGroup"))
                        {
                            currentactiontype = CURRENT_ACTION_TYPE.Download;
                        }
                        else if (processname.Equals("InstallerGroup"))
                        {
                            try
                            {
                                // After a resume from sleep that happened during an install,
                                // installation reporting waits until 120 seconds have passed since
                                // the resume. Example: a resume 45.5 s ago gives (int)74.5 = 74,
                                // so the wait is 74000 ms. Both flags are cleared afterwards, so
                                // the wait happens once.
                                if ((EnvironmentManager.Instance.IsSystemResume) && (EnvironmentManager.Instance.IsSuspendWhenInstall))
                                {
                                    logger.Info("progrssthread: to sleep");

                                    TimeSpan elapsedTimeSpan = DateTime.Now.Subtract(EnvironmentManager.Instance.ResumeDateTime);
                                    logger.Info("progrssthread:elapsedTimeSpan.TotalSeconds:" + elapsedTimeSpan.TotalSeconds.ToString());

                                    if (elapsedTimeSpan.TotalSeconds < 120)
                                    {
                                        await Task.Delay((int)(120 - elapsedTimeSpan.TotalSeconds) * 1000, cancellationToken);
                                    }

                                    logger.Info("progrssthread: end sleep");

                                    EnvironmentManager.Instance.IsSystemResume = false;
                                    EnvironmentManager.Instance.IsSuspendWhenInstall = false;
                                }
                            }
                            catch (Exception exp)
                            {
                                // A cancel during the wait throws here and is only logged, so the
                                // loop goes on to its next token check.
                                logger.Severe("Exception in Checking for resume time delay:" + exp.Message);
                            }

                            // From here on a Stop no longer cancels: it becomes
                            // CancelingCriticalProcess and the installation runs to its end.
                            this.SetThreadStatus(ThreadStatus.CriticalProcessRunning);
                            currentactiontype = CURRENT_ACTION_TYPE.Install;
                        }
                    }

                    // The event's own progress feeds the bar, and negative values are raised to 0.
                    current = taskevent.Event.Progress;
                    if (current < 0)
                        current = 0;
                }
                else
                {
                    current = maxprogress;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // If no event has been read yet, because the task stopped before the first poll,
                // the poller ends without a report.
                if (taskevent == null)
                    return;

                // Completion is judged by the task-level Progress of the latest event, not by the
                // event progress used for the bar. Once the task has stopped, taskevent is the
                // last event that was read.
                if (taskevent.Progress >= maxprogress)
                    processfinished = true;
                else
                    //This will let the loop wait until the task is finished or 500ms to refresh the progress
                    await Task.Delay(500);


                if (current > maxprogress)
                    current = maxprogress - 1;

                cancellationToken.ThrowIfCancellationRequested();

                // With factor 1.0 and initial 0 the bar value equals current; for example,
                // progress 37 gives ceiling(37.0) = 37.
                int currentpercentage = (int)Math.Ceiling(current * factor);

                int progress = initial + currentpercentage;

                // Download events are forwarded only while not paused. Install events are checked
                // only when there is no unpaused download event.
                if (taskevent.Event.DownloadEvent != null && !pausing)
                {
                    if (_currentDownloadPercentage < progress)
                    {
                        _currentDownloadPercentage = progress;
                        OnDownload(_currentDownloadPercentage);
                    }
                }
                else if (taskevent.Event.InstallEvent != null)
                {
                    // The latest install details are kept even when no report is sent, so the
                    // completion check after the poller stops can use them.
                    LastCurrentDescriptionInstallingBackUp = taskevent.Event.InstallEvent.CurrentDescriptionInstalling;
                    CurrentUpdateInstalledBackUp = taskevent.Event.InstallEvent.CurrentUpdateInstalled;
                    TotalUpdatesToInstallBackUp = taskevent.Event.InstallEvent.TotalUpdatesToInstall;
                    if (_currentInstallPercentage < current)
                    {
                        _currentInstallPercentage = current;
                        ReportInstallProgress(INSTALL_STATUS_TYPE.Installing, taskevent.Event.InstallEvent.CurrentDescriptionInstalling, taskevent.Event.InstallEvent.CurrentUpdateInstalled, taskevent.Event.InstallEvent.TotalUpdatesToInstall, _currentInstallPercentage);
                    }
                   

                }

                cancellationToken.ThrowIfCancellationRequested();
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Reads the current SDK event again and sends a download report with the given bar value.
        /// The status is DownloadComplete when the downloaded bytes equal the total, and
        /// Downloading otherwise. Nothing is sent while paused or when there is no download event.
        /// </summary>
        private void OnDownload(int val)
        {
            TaskEvent taskevent = sdk.getCurrentTaskProgress();

            if (taskevent != null && taskevent.Event.DownloadEvent != null && !pausing)
            {
                DOWNLOAD_STATUS_TYPE downloadStatusType = DOWNLOAD_STATUS_TYPE.Downloading;

                if (taskevent.Event.DownloadEvent.BytesDownloaded == taskevent.Event.DownloadEvent.TotalBytesToDownload)
                {
                    downloadStatusType = DOWNLOAD_STATUS_TYPE.DownloadComplete;
                }
                ReportDownloadProgress(downloadStatusType, taskevent.Event.DownloadEvent.BytesDownloaded, taskevent.Event.DownloadEvent.TotalBytesToDownload, val, taskevent.Event.DownloadEvent.TotalUpdatesToDownload);
            }
        }

        /// <summary>
        /// Passed to the SDK as the size callback of the download calls; the progress shown comes
        /// from polling instead.
        /// </summary>
        private void OnDownloadDelegate(long size)
        {
        }
    }
}
