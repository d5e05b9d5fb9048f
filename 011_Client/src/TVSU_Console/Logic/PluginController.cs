using System;
using System.Threading.Tasks;
using Tvsu.Beans;
using Tvsu.Util.Log;
using Telrevex.Util.Enum;
using ResultStatus = Tvsu.Logic.ProgressThread.ResultStatus;
using ThreadStatus = Tvsu.Logic.ProgressThread.ThreadStatus;

namespace Tvsu.Logic
{
    /// <summary>
    /// What the System Update add-in drives the engine through: a search, or a download and install, each in a
    /// ProgressThread that reports its progress; the one running can be cancelled, and a download paused and resumed.
    /// It keeps the updates and the error message of the last run.
    /// </summary>
    public class PluginController
    {
        private static readonly Lazy<PluginController> instance = new Lazy<PluginController>(() => new PluginController());

        private readonly TvsuLogger logger = TvsuLogger.Instance;
        private readonly object threadLock = new object();
        private ProgressThread searchThread;
        private ProgressThread installThread;
        private Update[] updateDetails;
        private string exceptionMessage = string.Empty;

        public static PluginController Instance
        {
            get { return instance.Value; }
        }

        /// <summary>
        /// Searches the applicable updates; they are UpdateDetails() afterwards.
        /// </summary>
        public async Task<ResultStatus> SearchUpdates(pluginsearchprogressDelegate progress, ExecuteType executeType, bool isCmdNeedFilter)
        {
            ProgressThread thread = new ProgressThread(progress);
            lock (threadLock)
            {
                searchThread = thread;
            }
            try
            {
                ResultStatus result = await thread.StartSearch(executeType, isCmdNeedFilter);
                updateDetails = thread.UpdateDetails;
                exceptionMessage = thread.ExceptionMessage;
                return result;
            }
            finally
            {
                lock (threadLock)
                {
                    searchThread = null;
                }
            }
        }

        /// <summary>
        /// Downloads the updates of both lists and installs the first list's.
        /// </summary>
        public async Task<ThreadStatus> DownLoadAndInstallUpdates(Update[] downloadAndInstallUpdates, Update[] downloadOnlyUpdates, plugindownloadandinstallprogressDelegate progress)
        {
            ProgressThread thread = StartInstallThread(downloadAndInstallUpdates, downloadOnlyUpdates, progress);
            try
            {
                await thread.StartDownloadAndInstall();
                return EndInstallThread(thread);
            }
            finally
            {
                ClearInstallThread();
            }
        }

        /// <summary>
        /// Downloads the updates of both lists, asks confirmInstall about the downloaded ones and installs them when it agrees.
        /// The result: the thread's status and whether the install was confirmed.
        /// </summary>
        public async Task<Tuple<ThreadStatus, bool>> DownloadAndInstallUpdatesWithConfirmation(Update[] downloadAndInstallUpdates, Update[] downloadOnlyUpdates,
            plugindownloadandinstallprogressDelegate progress, Func<Update[], bool> confirmInstall)
        {
            ProgressThread thread = StartInstallThread(downloadAndInstallUpdates, downloadOnlyUpdates, progress);
            try
            {
                bool confirmed = await thread.StartDownloadAndInstallWithConfirmation(confirmInstall);
                return Tuple.Create(EndInstallThread(thread), confirmed);
            }
            finally
            {
                ClearInstallThread();
            }
        }

        /// <summary>
        /// The updates the last search found, or the last download and install processed
        /// </summary>
        public Update[] UpdateDetails()
        {
            return updateDetails;
        }

        /// <summary>
        /// The error of the last run, empty when there was none
        /// </summary>
        public string ExceptionMessage()
        {
            return exceptionMessage;
        }

        /// <summary>
        /// Cancels the running search ("Search", "CloseUI") or download and install ("Download", "Install").
        /// True when it stops, or stops once its critical step (an installer) ends.
        /// </summary>
        public bool Cancel(string type)
        {
            ProgressThread thread;
            lock (threadLock)
            {
                thread = (type == "Search" || type == "CloseUI") ? searchThread : installThread;
            }
            if (thread == null)
            {
                logger.Info("PluginController: nothing to cancel for " + type);
                return false;
            }
            ThreadStatus status = thread.Stop();
            return status == ThreadStatus.CancelSuccessful || status == ThreadStatus.CancelingCriticalProcess;
        }

        public bool PauseDownload()
        {
            ProgressThread thread = installThread;
            return thread != null && thread.Pause(true);
        }

        public bool ResumeDownload()
        {
            ProgressThread thread = installThread;
            return thread != null && thread.Pause(false);
        }

        private ProgressThread StartInstallThread(Update[] downloadAndInstallUpdates, Update[] downloadOnlyUpdates, plugindownloadandinstallprogressDelegate progress)
        {
            ProgressThread thread = new ProgressThread(downloadAndInstallUpdates, downloadOnlyUpdates, progress);
            lock (threadLock)
            {
                installThread = thread;
            }
            return thread;
        }

        private ThreadStatus EndInstallThread(ProgressThread thread)
        {
            updateDetails = thread.UpdateDetails;
            exceptionMessage = thread.ExceptionMessage;
            return thread.ThreadStatusType;
        }

        private void ClearInstallThread()
        {
            lock (threadLock)
            {
                installThread = null;
            }
        }
    }
}
