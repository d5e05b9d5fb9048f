using System;

namespace Evritra.Vantage.SystemUpdateAddin.Config
{
    /// <summary>
    /// Options of a scheduled or automatic update run, set by the configurators a caller passes
    /// </summary>
    public class SystemUpdateOptions
    {
        /// <summary>Called when the user cancels the run's download and install</summary>
        public Action CancelScheduledDownloadAndInstallHandler { get; private set; }

        /// <summary>The status answers report a cancelled scheduled update</summary>
        public bool CheckScheduleUpdateStatus { get; private set; }

        public static Action<SystemUpdateOptions> WithCancelScheduledDownloadAndInstallHandler(Action handler)
        {
            return options => options.CancelScheduledDownloadAndInstallHandler = handler;
        }

        public static Action<SystemUpdateOptions> WithCheckScheduleUpdateStatus(bool checkScheduleUpdateStatus)
        {
            return options => options.CheckScheduleUpdateStatus = checkScheduleUpdateStatus;
        }

        /// <summary>
        /// The options the configurators set, the defaults when there are none
        /// </summary>
        public static SystemUpdateOptions ConfigOptionsOrDefault(Action<SystemUpdateOptions>[] configurators)
        {
            var options = new SystemUpdateOptions();
            if (configurators != null)
            {
                foreach (Action<SystemUpdateOptions> configure in configurators)
                {
                    configure?.Invoke(options);
                }
            }
            return options;
        }
    }
}
