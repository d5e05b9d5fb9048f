/*
 * Reports usage metrics without blocking the caller. Each public method checks
 * EnvironmentManager.IsMetricsEnabled() and, only when it returns true, starts a new thread that
 * passes its arguments unchanged to the same-named method on MetricCollectionSub. No method waits
 * for that thread or returns a result, so the caller carries on while the event is sent. Because
 * every call gets its own thread, two events raised back to back may reach MetricCollectionSub in
 * either order. Each try block wraps only the enabled check, thread creation and Start; any
 * exception there is dropped and nothing reaches the caller.
 */
using System;
using Tvsu.Environment;
using System.Threading;
using System.Collections.Generic;
using static Tvsu.Util.MetricEventFactory;

namespace Tvsu.Util
{
    public class NewMetricCollection
    {
        /// <summary>
        /// resultDescList is optional here, so callers with no per-update detail pass null, and the
        /// worker receives that null unchanged.
        /// </summary>
        public static void CheckForUpdates(string launchMode, int updateCount, MetricEventFactory.CheckForUpdatesEventTaskParams taskParams, string taskDuration, string checkResult, List<CheckForUpdatesEventUpdateDescrption> resultDescList = null)
        {
            // Exceptions thrown by the worker fall outside this try, because they happen on the
            // new thread after Start has returned.
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    // The lambda captures the parameters, so the worker gets the same list
                    // reference the caller passed rather than a copy.
                    var t = new Thread(() =>
                    {
                        MetricCollectionSub.CheckForUpdates(launchMode, updateCount, taskParams, taskDuration, checkResult, resultDescList);
                    });
                    // IsBackground is never set, so this is a foreground thread, and a metric
                    // still being sent can keep the process alive until it finishes.
                    t.Start();
                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// Unlike CheckForUpdates, resultDescList has no default here, but a null list is still
        /// forwarded as given.
        /// </summary>
        public static void EvaluateUpdates(string launchMode, int evaluateCount, MetricEventFactory.CheckForUpdatesEventTaskParams taskParams, string totalDuration, string evaluateResult, List<EvaluateUpdatesEventDescription> resultDescList)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    var t = new Thread(() =>
                    {
                        MetricCollectionSub.EvaluateUpdates(launchMode, evaluateCount, taskParams, totalDuration, evaluateResult, resultDescList);
                    });
                    t.Start();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Follows the same pattern, with the result detail passed as a single string instead of a
        /// list.
        /// </summary>
        public static void DownloadXml(string launchMode, int taskCount, MetricEventFactory.CheckForUpdatesEventTaskParams taskParams, string duration, string downloadResult, string resultDesc)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    var t = new Thread(() =>
                    {
                        MetricCollectionSub.DownloadXml(launchMode, taskCount, taskParams, duration, downloadResult, resultDesc);
                    });
                    t.Start();
                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// Install events use their own parameter type and take no count argument.
        /// </summary>
        public static void InstallUpdate(string launchMode, MetricEventFactory.InstallUpdateEventTaskParams taskParams, string taskDuration, string installResult, string resultDesc)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    var t = new Thread(() =>
                    {
                        MetricCollectionSub.InstallUpdate(launchMode, taskParams, taskDuration, installResult, resultDesc);
                    });
                    t.Start();
                }
            }
            catch
            {

            }

        }

        public static void ChangeSchedule(ChangeScheduleEventTaskParams taskParams)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    var t = new Thread(() =>
                    {
                        MetricCollectionSub.ChangeSchedule(taskParams);
                    });
                    t.Start();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// When a caller omits launchMode, the empty-string default is forwarded unchanged.
        /// </summary>
        public static void Exception(ExceptionEventTaskParams taskParams, string launchMode = "")
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    var t = new Thread(() =>
                    {
                        MetricCollectionSub.Exception(taskParams, launchMode);
                    });
                    t.Start();
                }
            }
            catch
            {

            }
        }

        public static void ApplicabilityException(ApplicabilityExceptionTaskParams taskParams)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    var t = new Thread(() =>
                    {
                        MetricCollectionSub.ApplicabilityException(taskParams);
                    });
                    t.Start();
                }
            }
            catch
            {

            }
        }

        public static void DownloadAndInstallApplication(DownloadAndInstallApplicationParams taskParams)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    var t = new Thread(() =>
                    {
                        MetricCollectionSub.DownloadAndInstallApplication(taskParams);
                    });
                    t.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes no arguments, so the enabled check is the only thing deciding whether the event is
        /// sent.
        /// </summary>
        public static void UpdateCanceledInDNDMode()
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    var t = new Thread(() =>
                    {
                        MetricCollectionSub.UpdateCanceledInDNDMode();
                    });
                    t.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The action and clickedLaterTimes are forwarded as given, and no range check is made
        /// here.
        /// </summary>
        public static void ClickRebootNotification(MetricEventFactory.Constants.RebootNotificationAction action, int clickedLaterTimes)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    var t = new Thread(() =>
                    {
                        MetricCollectionSub.ClickRebootNotification(action, clickedLaterTimes);
                    });
                    t.Start();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
