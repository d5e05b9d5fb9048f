using System.Collections.Generic;
using Evritra.VantageService.Utilities.TelemetryClient;
using Tvsu.Environment;
using static Tvsu.Util.MetricEventFactory;

namespace Tvsu.Util
{
    /// <summary>
    /// Records the engine's metric events in the service's telemetry store, from which they are reported later.
    /// NewMetricCollection calls it on a thread of its own when metrics are enabled.
    /// </summary>
    public class MetricCollectionSub
    {
        private const string COMPONENT = "SystemUpdate";
        private const string APP_ID = "EvritraSystemUpdateAddin";

        private static void Record(string name, object data)
        {
            new TelemetryLogger(COMPONENT, EnvironmentManager.Instance.Version, APP_ID).LogEvent(name, data);
        }

        public static void CheckForUpdates(string launchMode, int updateCount, CheckForUpdatesEventTaskParams taskParams, string taskDuration, string checkResult, List<CheckForUpdatesEventUpdateDescrption> resultDescList)
        {
            Record("CheckForUpdates", new { LaunchMode = launchMode, TaskCount = updateCount, TaskParams = taskParams, TaskDuration = taskDuration, TaskResult = checkResult, ResultDescription = resultDescList });
        }

        public static void EvaluateUpdates(string launchMode, int evaluateCount, CheckForUpdatesEventTaskParams taskParams, string totalDuration, string evaluateResult, List<EvaluateUpdatesEventDescription> resultDescList)
        {
            Record("EvaluateUpdates", new { LaunchMode = launchMode, TaskCount = evaluateCount, TaskParams = taskParams, TaskDuration = totalDuration, TaskResult = evaluateResult, ResultDescription = resultDescList });
        }

        public static void DownloadXml(string launchMode, int taskCount, CheckForUpdatesEventTaskParams taskParams, string duration, string downloadResult, string resultDesc)
        {
            Record("DownloadXml", new { LaunchMode = launchMode, TaskCount = taskCount, TaskParams = taskParams, TaskDuration = duration, TaskResult = downloadResult, ResultDescription = resultDesc });
        }

        public static void InstallUpdate(string launchMode, InstallUpdateEventTaskParams taskParams, string taskDuration, string installResult, string resultDesc)
        {
            Record(Constants.TaskName.InstallUpdate.ToString(), new { LaunchMode = launchMode, TaskParams = taskParams, TaskDuration = taskDuration, TaskResult = installResult, ResultDescription = resultDesc });
        }

        public static void ChangeSchedule(ChangeScheduleEventTaskParams taskParams)
        {
            Record("ChangeSchedule", new { TaskParams = taskParams });
        }

        public static void Exception(ExceptionEventTaskParams taskParams, string launchMode)
        {
            Record("Exception", new { LaunchMode = launchMode, TaskParams = taskParams });
        }

        public static void ApplicabilityException(ApplicabilityExceptionTaskParams taskParams)
        {
            Record("ApplicabilityException", new { LaunchMode = LaunchMode, TaskParams = taskParams });
        }

        public static void DownloadAndInstallApplication(DownloadAndInstallApplicationParams taskParams)
        {
            Record("DownloadAndInstallApplication", new { TaskParams = taskParams });
        }

        public static void UpdateCanceledInDNDMode()
        {
            Record("UpdateCanceledInDNDMode", new { LaunchMode = LaunchMode });
        }

        /// <summary>
        /// A downloaded file whose CRC is not the one its descriptor or catalog gives
        /// </summary>
        public static void NotValidatedCRC(string taskResult, string reason, string expectedCrc, string actualCrc, string packageName, string detail, string taskName)
        {
            Record("NotValidatedCRC", new { TaskName = taskName, TaskResult = taskResult, Reason = reason, ExpectedCrc = expectedCrc, ActualCrc = actualCrc, PackageName = packageName, Detail = detail });
        }

        /// <summary>
        /// The user's answer to the restart dialog: restart now or not
        /// </summary>
        public static void ClickRebootDialog(bool rebootNow)
        {
            Record("ClickRebootDialog", new { RebootNow = rebootNow });
        }

        public static void ClickRebootNotification(Constants.RebootNotificationAction action, int clickedLaterTimes)
        {
            Record("ClickRebootNotification", new { Action = action.ToString(), ClickedLaterTimes = clickedLaterTimes });
        }
    }
}
