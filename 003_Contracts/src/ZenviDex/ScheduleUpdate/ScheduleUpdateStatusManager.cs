/*
 * Holds one process-wide status for the scheduled update, created on first access to Instance and
 * starting as Stopped. Start sets Started, and stop returns to Stopped only from Started. A
 * cancelled download and install stays recorded until a manual search clears it.
 */
using Telrevex.Util.Enum;
using Tvsu.Environment;

namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate
{
    public class ScheduleUpdateStatusManager
    {
        private static ScheduleUpdateStatusManager _instance = null;
        private ScheduleUpdateStatus _status;

        private ScheduleUpdateStatusManager()
        {
            _status = ScheduleUpdateStatus.Stopped;
        }

        public static ScheduleUpdateStatusManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ScheduleUpdateStatusManager();
                }
                return _instance;
            }
        }

        public ScheduleUpdateStatus Status
        {
            get
            {
                return _status;
            }
        }

        public void OnScheduleUpdateStart()
        {
            _status = ScheduleUpdateStatus.Started;
        }

        public void OnScheduleUpdateStop()
        {
            // The guard keeps a DownloadAndInstallCanceled status from being overwritten when the
            // scheduled run stops, so the cancel stays visible until OnMannualSearchStarted.
            if (Status == ScheduleUpdateStatus.Started)
            {
                _status = ScheduleUpdateStatus.Stopped;
            }
        }

        public void OnDownloadAndInstallCancelled()
        {
            // Set whatever the current status is, including Stopped.
            _status = ScheduleUpdateStatus.DownloadAndInstallCanceled;
        }

        /// <summary>
        /// Whether a run started outside the app (the schedule, a plugin migration) may cancel the session still
        /// open before it checks: the app in use supports cancelling an automatic update
        /// </summary>
        public static bool IsCancelingPrevSessionSupported()
        {
            return EnvironmentManager.Instance.IsAutoUdpateCancelSupported;
        }

        public void OnMannualSearchStarted()
        {
            // Only the cancelled state is cleared; a manual search leaves Started unchanged.
            if (_status == ScheduleUpdateStatus.DownloadAndInstallCanceled)
            {
                _status = ScheduleUpdateStatus.Stopped;
            }
        }
    }
}
