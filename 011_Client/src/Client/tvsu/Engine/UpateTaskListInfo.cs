using System;
using System.Xml.Serialization;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;

namespace Tvsu.Engine
{
    /// <summary>
    /// Reports the progress (0-100) of the detect-install run after a restart, and whether it is to be shown.
    /// </summary>
    public delegate void detectInstallProgressDelegate(int progressValue, bool isReportProgress);

    /// <summary>
    /// The stage of the current update task, kept by name in the task list.
    /// </summary>
    public enum UpdateTaskStage
    {
        idle,
        checking,
        manualchecking,
        cmdchecking,
        downloading,
        installing,
        // the stages the add-in (003) keeps: a task the SU helper handed over, work pending an install or a reboot
        Task_Received,
        TaskPendingInstall,
        TaskPendingReboot,
        TaskUpdatePaused,
        TaskCanceling,
        TaskPostPonePending
    }

    /// <summary>
    /// The state of one package of the update task, kept by name in the task list.
    /// </summary>
    public enum UpdateTaskStatus
    {
        pendingdownload,
        downloading,
        downloaded,
        downloadfailed,
        pendinginstall,
        installing,
        pendingdetectinstall,
        installed,
        installfailed,
        canceled,
        manuallyCancelled,
        IgnoredDueToACNotPlugged,
        // the add-in's (003): chosen but left out of the install order; no update to install
        Selected,
        UPDATE_TASK_STATUS_NO_UPDATE
    }

    /// <summary>
    /// One package of the update task: its state and what its install left for the metrics.
    /// </summary>
    public class UpdateStatusItem
    {
        public string PackageID { get; set; }

        public string Status { get; set; }

        public string InstallTime { get; set; }

        public string ReturnCode { get; set; }

        public string InstallerExecuted { get; set; }

        public string InstallResultDescription { get; set; }

        public string MetricsRecorded { get; set; }
    }

    /// <summary>
    /// The update task list (session\UpdateTaskList.xml): the task's stage, how it was started and its packages,
    /// kept across restarts so that a reboot-pending install is finished and reported.
    /// </summary>
    [XmlRoot("UpdateTaskList")]
    public class UpateTaskListInfo
    {
        public UpateTaskListInfo()
        {
            Init();
        }

        public string CreateTime { get; set; }

        public string SessionId { get; set; }

        public string AppName { get; set; }

        public string LaunchMode { get; set; }

        public string Stage { get; set; }

        public string CheckNotifyFlag { get; set; }

        public string IsFirstTimeScheduler { get; set; }

        public bool IsLaunchVantage { get; set; }

        public bool HistoryUpdated { get; set; }

        public int CachedInstallPercent { get; set; }

        public DateTime InstallTime { get; set; }

        [XmlArrayItem("UpdateStatus")]
        public UpdateStatusItem[] UpdateStatusList { get; set; }

        public CheckForUpdatesResult checkForUpdatesResult { get; set; }

        /// <summary>
        /// Empties the list: no task, no packages.
        /// </summary>
        public void Init()
        {
            CreateTime = null;
            SessionId = null;
            AppName = null;
            LaunchMode = null;
            Stage = UpdateTaskStage.idle.ToString();
            CheckNotifyFlag = null;
            IsFirstTimeScheduler = null;
            IsLaunchVantage = true;
            HistoryUpdated = false;
            CachedInstallPercent = 0;
            InstallTime = DateTime.MinValue;
            UpdateStatusList = null;
            checkForUpdatesResult = null;
        }
    }
}
