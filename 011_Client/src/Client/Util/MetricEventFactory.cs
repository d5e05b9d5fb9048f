using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;
using Tvsu.Beans;
using Tvsu.Environment;

namespace Tvsu.Util
{
    /// <summary>
    /// The metric events of the update engine: their parameters, the names they are reported with, and the launch
    /// mode and repository type every event of the current run carries. NewMetricCollection reports them.
    /// </summary>
    public class MetricEventFactory
    {
        /// <summary>
        /// How the current run was started (a Constants.Trigger name)
        /// </summary>
        public static string LaunchMode { get; set; } = string.Empty;

        /// <summary>
        /// The kind of repository the engine searches: the support center, or the local repositories the settings name
        /// </summary>
        public static string RepositoryType
        {
            get
            {
                string[] repositories = EnvironmentManager.Instance.AryStrLocalRepositories;
                foreach (string repository in repositories)
                {
                    if (!string.Equals(repository, RepositoryTypes.SUPPORTCENTER.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        return RepositoryTypes.LOCAL.ToString();
                    }
                }
                return RepositoryTypes.SUPPORTCENTER.ToString();
            }
        }

        private static List<string> appMetricsList;
        private static List<string> freAppList;

        /// <summary>
        /// Drops the app lists read so far: the next use reads them again from the cloud settings the service fetched
        /// </summary>
        public static void HandleAppMetricsDynamicList()
        {
            appMetricsList = null;
            freAppList = null;
        }

        /// <summary>
        /// Whether the download and install of an app component is reported: metrics are on and the app is one of the
        /// cloud's list of reported apps (cloud setting AppMetricsList, app ids separated by commas)
        /// </summary>
        public static bool ShouldSendDownloadAndInstallMetrics(string appId)
        {
            if (appMetricsList == null)
            {
                appMetricsList = CloudAppList("AppMetricsList");
            }
            return appId != null && EnvironmentManager.IsMetricsEnabled() && appMetricsList.Contains(appId, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The app components of the first-run experience, whose failed download is tried once more (cloud setting FREAppList)
        /// </summary>
        public static List<string> GetFREAppList()
        {
            if (freAppList == null)
            {
                freAppList = CloudAppList("FREAppList");
            }
            return freAppList;
        }

        private static List<string> CloudAppList(string settingName)
        {
            string value;
            AddinEnvironment.CloudSettings.TryGetValue(settingName, out value);
            return (value ?? string.Empty).Split(',').Select(id => id.Trim()).Where(id => id.Length > 0).ToList();
        }

        public static DownloadAndInstallApplicationParams CreateDownloadAndInstallApplicationParams(string code, string message, string appId, string name, string details)
        {
            return new DownloadAndInstallApplicationParams { Code = code, Message = message, AppId = appId, Name = name, Details = details };
        }

        public class Constants
        {
            public enum Trigger
            {
                Manual,
                ScheduleTrigger,
                LOGON,
                GetStatus,
                DockUpdate,
                FootPrint,
                Event_Type_Normal,
                NONE
            }

            public enum TaskName
            {
                InstallUpdate
            }

            public enum TaskResult
            {
                Success,
                SUCCESS = Success,
                Failure,
                FAILED = Failure,
                Canceled,
                IgnoredDueToACNotPlugged,
                Fail
            }

            public enum PrivLevel
            {
                admin,
                user
            }

            public enum UserActionEventType
            {
                Started,
                Scheduled
            }

            public enum RebootNotificationAction
            {
                Yes,
                Later,
                Cancel,
                Close
            }
        }

        public class CheckForUpdatesEventTaskParams
        {
            public string RepoType { get; set; }
            public string IsLoggedIn { get; set; }
            public string VantageVersion { get; set; }
        }

        public class CheckForUpdatesEventUpdateDescrption
        {
            public string UpdateId { get; set; }
            public string UpdateSeverity { get; set; }
        }

        public class EvaluateUpdatesEventDescription
        {
            public string UpdateId { get; set; }
            public string Duration { get; set; }
        }

        public class InstallUpdateEventTaskParams
        {
            public string RepoType { get; set; }
            public string IsLoggedIn { get; set; }
            public string UpdateId { get; set; }
            public string UpdateName { get; set; }
            public string UpdateSeverity { get; set; }
            public string OldVersion { get; set; }
            public string NewVersion { get; set; }
            public string PrivLevel { get; set; }
            public string InstallerExecuted { get; set; }
            public string VantageVersion { get; set; }
            public string IsPreloadedSystem { get; set; }
            public string InstallDate { get; set; }
        }

        public class ChangeScheduleEventTaskParams
        {
        }

        public class ExceptionEventTaskParams
        {
            public string ExceptionType { get; set; }
            public string ExceptionInfo { get; set; }
        }

        /// <summary>
        /// A package whose state differs from what the last run recorded of it (installed and offered again, failed and gone)
        /// </summary>
        public class NotMatchWithLastTimeExceptionTaskParams : ExceptionEventTaskParams
        {
            public string PackageID { get; set; }
            public string PreviousVersion { get; set; }
        }

        public class ApplicabilityExceptionTaskParams
        {
            public string ElementName { get; set; }
            public string DetectMethod { get; set; }
            public string ExceptionInfo { get; set; }
            public string UpdateId { get; set; }
            public string UpdateName { get; set; }
        }

        public class DownloadAndInstallApplicationParams
        {
            public string Code { get; set; }
            public string Message { get; set; }
            public string AppId { get; set; }
            public string Name { get; set; }
            public string Details { get; set; }
        }
    }
}
