/*
 * Runs co-requisite processing over the session's requested updates as one step of a process
 * pipeline and stores the chosen updates back on the session. PreProcess copies the session's
 * UpdateRequest, and Start runs CoreqProcessor on a worker thread while the calling thread polls
 * for it to finish. PostProcess then writes the pick list to UpdateResponse and reports metrics
 * wherever the result disagrees with the recorded update history. Cancel sets a flag that is
 * checked between these steps, and the next check turns it into a UserCancelException.
 */
using System;
using System.Collections;
using System.Linq;
using Telrevex.Util.Log;
using Tvsu.Beans;
using Tvsu.Coreq;
using Tvsu.Sdk.Event;
using Tvsu.Util;
using Tvsu.UpdateHistory;

namespace Tvsu.Engine.Process
{
    public class PackageRecognizerProcess : AbstractProcess
    {
   	    /// <summary>
   	    /// Copy of the session's UpdateRequest taken in PreProcess; it stays null when the request
   	    /// is null, which makes Start do nothing.
   	    /// </summary>
   	    private ArrayList candidatesAndDeferred = null;

        /// <summary>
        /// Updates chosen by CoreqProcessor; null until the worker finishes, or for good when there
        /// was nothing to process.
        /// </summary>
        private Update[] pickList;
        private CoreqProcessor coreqs;
        private const string PROCESS_NAME = "PackageRecognizerProcess";
        private const string GROUP_PROCESS_NAME = "RecognizerGroup";

        private bool cancelled;

        private System.Threading.Thread thread;

        private static Tvsu.Util.Log.TvsuLogger logger = Tvsu.Util.Log.TvsuLogger.Instance;

        public PackageRecognizerProcess()
        {
        }

        /// <summary>
        /// Needs PreProcess to have found a non-null UpdateRequest; otherwise candidatesAndDeferred
        /// is null and this throws NullReferenceException.
        /// </summary>
        public Update[] GetEvaluateUpdates()
        {
            return candidatesAndDeferred.ToArray(typeof(Update)) as Update[];
        }

        #region implements of AbstractProcess
        /// <summary>
        /// Reports CoreqProcessor's own progress once the worker has created it, and a fresh zero
        /// event before that. In both cases this step's process and group names are stamped on the
        /// returned event.
        /// </summary>
        public override IEvent progress
        {
            get
            {
                CommonProcessEvent progress = null;
                if (coreqs != null)
                {
                    progress = this.coreqs.Progress;
                }
                else
                {
                    progress = new CommonProcessEvent();
                    progress.Progress = 0;
                }
                progress.ProcessName = this.processName;
                progress.GroupProcessName = this.GroupProcessName;
                return progress;
            }
        }


        public override void PreProcess()
        {
            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.ProcessingPackages);

            // A null request leaves the candidates unset, which Start, PostProcess and the metrics
            // step treat as no work.
            if (this.session.UpdateRequest != null)
            {
                ThrowIfCancelled();
                this.candidatesAndDeferred = new ArrayList(this.session.UpdateRequest);
                ThrowIfCancelled();
            }
        }

        public override void PostProcess()
        {
            ThrowIfCancelled();
            // When coreq processing did not run, UpdateResponse is left as it was rather than
            // cleared.
            if (this.pickList != null)
            {
                this.session.UpdateResponse = new ArrayList(this.pickList);
            }
            SendMetricsIfPackageNotMatchWithHistory(this.pickList, candidatesAndDeferred?.ToArray(typeof(Update)) as Update[]);
            ThrowIfCancelled();

        }

        /// <summary>
        /// Send metrics if package recognized version not match with version in history
        /// </summary>
        /// <param name="pickList">update from coreq, could be null</param>
        private void SendMetricsIfPackageNotMatchWithHistory(Update[] pickList, Update[] candidatesAndDeferred)
        {
            // Compares each candidate with its history entry by Id. A picked update whose history
            // says it installed successfully is reported as SuccessShow, and an unpicked one whose
            // history says the install failed is reported as FailNotShow. Example: candidate A,
            // picked, with successful history gives SuccessShow; candidate B, not picked, with
            // failed history gives FailNotShow; every other combination sends nothing.
            DetailedUpdateHistory[] history = null;
            try
            {
                history = UpdateHistoryRecorder.Instance.GetUpdateHistory();
            }
            catch
            {
                // A history failure is logged and treated as no history, so no metrics are sent
                // and the process carries on.
                logger.Logger.Log(Level.DEBUG, "Fail to get update history.");
            }

            if (candidatesAndDeferred != null
                && candidatesAndDeferred.Length != 0
                && history != null
                && history.Length != 0)
            {
                // ToDictionary throws on a repeated Id, so entries in the history and in the pick
                // list must each have distinct Ids.
                var historyDictionary = history.ToDictionary(u => u.Id);
                // A null pick list sends every candidate down the not-picked branch.
                var pickListDictionary = pickList != null ? pickList.ToDictionary(u => u.Id) : null;
                foreach (Update recognizeUpdate in candidatesAndDeferred)
                {
                    DetailedUpdateHistory historyOfCurrentPackage = null;
                    if (pickListDictionary != null && pickListDictionary.ContainsKey(recognizeUpdate.Id))
                    {
                        if (historyDictionary.TryGetValue(recognizeUpdate.Id, out historyOfCurrentPackage)
                            && historyOfCurrentPackage.Status.Equals(
                                UpdateHistoryRecorder.ParseStatus(UpdateStatus.INSTALL_SUCCESSFUL)))
                        {
                            NewMetricCollection.Exception(
                            new MetricEventFactory.NotMatchWithLastTimeExceptionTaskParams()
                            {
                                ExceptionType = "SuccessShow",
                                PackageID = historyOfCurrentPackage.Id,
                                PreviousVersion = recognizeUpdate.GetDetectVersion()
                            },
                            MetricEventFactory.LaunchMode);
                        }

                    }
                    else if (historyDictionary.TryGetValue(recognizeUpdate.Id, out historyOfCurrentPackage)
                && historyOfCurrentPackage.Status.Equals(
                    UpdateHistoryRecorder.ParseStatus(UpdateStatus.INSTALL_FAILED)))
                    {
                        NewMetricCollection.Exception(
                            new MetricEventFactory.NotMatchWithLastTimeExceptionTaskParams()
                            {

                                ExceptionType = "FailNotShow",
                                PackageID = historyOfCurrentPackage.Id,
                                PreviousVersion = recognizeUpdate.GetDetectVersion()
                            },
                            MetricEventFactory.LaunchMode);
                    }
                }
            }


        }

        #region implements of Process
        /// <summary>
        /// Runs the work on a separate thread and polls every 300 ms until it ends, so this call
        /// still blocks. The checks before and after each stage let a cancel stop the step at that
        /// point.
        /// </summary>
        public override void Start()
        {
            ThrowIfCancelled();
            this.thread = new System.Threading.Thread(_Start);
            ThrowIfCancelled();
            this.thread.Start();
            ThrowIfCancelled();
            while (this.thread.IsAlive) System.Threading.Thread.Sleep(300);
            ThrowIfCancelled();
        }

        /// <summary>
        /// Public because it is the thread's entry point. It creates coreqs before processing,
        /// which is what lets Cancel treat the step as running.
        /// </summary>
        public void _Start()
        {
            if (this.candidatesAndDeferred != null)
            {
                this.coreqs = new CoreqProcessor();
                this.pickList = this.coreqs.ProcessUpdates(this.candidatesAndDeferred?.ToArray(typeof(Update)) as Update[]);
            }
        }
        /// <summary>
        /// Sets the flag first, so later checks throw even when no thread is aborted. The abort is
        /// attempted only once coreqs exists, that is after the worker has begun processing; before
        /// that, only the flag takes effect.
        /// </summary>
        public override void Cancel()
        {
            this.cancelled = true;
            if (coreqs != null && this.thread != null)
            {
                this.thread.Abort();
            }
            else
            {
                logger.Logger.Log(Level.DEBUG, "The process cannot be cancelled since it is not running");
            }

        }
        /// <summary>
        /// Called between steps; once Cancel has run, every later call throws.
        /// </summary>
        private void ThrowIfCancelled()
        {
            if (this.cancelled)
            {
                logger.Logger.Log(Level.DEBUG, "The PackageRecognizer Process has been cancelled");
                throw new UserCancelException("User cancelled");
            }
        }
        #endregion

        #endregion
        #region properties
        public override string processName { get { return PROCESS_NAME; } }
        public override string GroupProcessName { get { return GROUP_PROCESS_NAME; } }
        #endregion
    }
}
