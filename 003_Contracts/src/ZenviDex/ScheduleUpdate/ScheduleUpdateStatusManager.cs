using Telrevex.Util.Enum;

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
            if (Status == ScheduleUpdateStatus.Started)
            {
                _status = ScheduleUpdateStatus.Stopped;
            }
        }

        public void OnDownloadAndInstallCancelled()
        {
            _status = ScheduleUpdateStatus.DownloadAndInstallCanceled;
        }

        public void OnMannualSearchStarted()
        {
            if (_status == ScheduleUpdateStatus.DownloadAndInstallCanceled)
            {
                _status = ScheduleUpdateStatus.Stopped;
            }
        }
    }
}
