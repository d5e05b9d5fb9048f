/*
 * Runs a task as an ordered chain of processes that all share one Session. StartExecution calls
 * PreTask, then the private Start loop, then PostTask. Inside the loop, each process's
 * UpdateResponse becomes the next process's UpdateRequest. Request and Deferred must be set before
 * StartExecution, and Response holds the final list afterwards. Progress combines the position in
 * ProcessList with the current process's own event. Cancel and Pause are forwarded to the current
 * process, and after a process finishes, metrics are recorded for XML downloads and for update
 * evaluation.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Tvsu.Engine.Task
{
    public abstract class Task
    {
        private Tvsu.Engine.Process.IProcess currentProcess;
        private System.Collections.IList request;
        private System.Collections.IList response;
        private bool running;
        private System.Collections.IList processList;
        private Session session;
        /// <summary>
        /// One-based position of the process now running. It is reset to 0 at the start of the loop
        /// and used by Progress to count finished processes.
        /// </summary>
        private int processRunning;
        private System.Collections.IList deferred;
        public Telrevex.Helpcenter.LocalRepository.searchingFolderDelegate spDelegate;
        public Tvsu.Sdk.showErrMsgDelegate seDelegate;
        /// <summary>
        /// Set by Cancel and checked only between processes, so a running process is never
        /// interrupted by this flag alone.
        /// </summary>
        private bool cancel = false;
        private Tvsu.Util.Log.TvsuLogger tvsuLogger = Tvsu.Util.Log.TvsuLogger.Instance;

        /// <summary>
        /// A fresh Session is created per task. Request, Deferred and ProcessList stay null until
        /// the caller sets them.
        /// </summary>
        public Task()
        {
            cancel = false;
            this.Session = new Session();
        }

        /// <summary>
        /// Task progress equals the share of finished processes plus the current process's own
        /// progress divided by the process count. Integer division truncates each part. For
        /// example, with 4 processes and the third at 40 on a download event: (3-1)*100/4 = 50,
        /// then 40/4 = 10, giving 60.
        /// </summary>
        public Tvsu.Sdk.Event.TaskEvent Progress
        {
            get
            {
                Tvsu.Sdk.Event.TaskEvent taskEvent = new Tvsu.Sdk.Event.TaskEvent();
                // Before the first process starts, an event with default values is returned.
                if (CurrentProcess == null) return taskEvent;
                if (this.Name == "ApplicableUpdatesTask")
                {
                    // For ApplicableUpdatesTask, finished processes count toward at most 70. With
                    // 4 processes and the third running, this gives (3-1)*70/4 = 35.
                    taskEvent.Progress = (processRunning - 1) * 70 / ProcessList.Count;
                }
                else
                {
                    taskEvent.Progress = (processRunning - 1) * 100 / ProcessList.Count;
                }

                Tvsu.Sdk.Event.IEvent currentProcessEvent = CurrentProcess.progress;
                taskEvent.Event = new Tvsu.Sdk.Event.ProcessEvent();
                // The current event is copied into its matching slot, and the other slots are set
                // to null, so a consumer sees only one kind of event.
                if (currentProcessEvent is Tvsu.Sdk.Event.DownloadProcessEvent)
                {
                    taskEvent.Event.DownloadEvent = (Tvsu.Sdk.Event.DownloadProcessEvent)currentProcessEvent;
                    taskEvent.Event.GroupProcessName = taskEvent.Event.DownloadEvent.GroupProcessName;
                    taskEvent.Event.ProcessName = taskEvent.Event.DownloadEvent.ProcessName;
                    taskEvent.Event.Progress = taskEvent.Event.DownloadEvent.Progress;
                    taskEvent.Progress += taskEvent.Event.DownloadEvent.Progress / ProcessList.Count;
                    taskEvent.Event.CommonEvent = null;
                    taskEvent.Event.InstallEvent = null;
                }
                else if (currentProcessEvent is Tvsu.Sdk.Event.InstallProcessEvent)
                {
                    taskEvent.Event.InstallEvent = (Tvsu.Sdk.Event.InstallProcessEvent)currentProcessEvent;
                    taskEvent.Event.GroupProcessName = taskEvent.Event.InstallEvent.GroupProcessName;
                    taskEvent.Event.ProcessName = taskEvent.Event.InstallEvent.ProcessName;
                    taskEvent.Event.Progress = taskEvent.Event.InstallEvent.Progress;
                    taskEvent.Progress += taskEvent.Event.InstallEvent.Progress / ProcessList.Count;
                    taskEvent.Event.CommonEvent = null;
                    taskEvent.Event.DownloadEvent = null;
                }
                else if (currentProcessEvent is Tvsu.Sdk.Event.CommonProcessEvent)
                {
                    taskEvent.Event.CommonEvent = (Tvsu.Sdk.Event.CommonProcessEvent)currentProcessEvent;
                    taskEvent.Event.GroupProcessName = taskEvent.Event.CommonEvent.GroupProcessName;
                    taskEvent.Event.ProcessName = taskEvent.Event.CommonEvent.ProcessName;
                    taskEvent.Event.Progress = taskEvent.Event.CommonEvent.Progress;
                    taskEvent.Progress += taskEvent.Event.CommonEvent.Progress / ProcessList.Count;

                    // Extra progress added while PackageRecognizerProcess runs. Using the same
                    // numbers with the recognizer third at 50: 50*((3-1)*30)/4/100 = 7, added on
                    // top of 50/4 = 12.
                    if (CurrentProcess is Process.PackageRecognizerProcess)
                    {
                        int progressOrigin = taskEvent.Event.CommonEvent.Progress * ((processRunning - 1) * 30) / ProcessList.Count / 100;
                        taskEvent.Progress += progressOrigin;
                    }

                    taskEvent.Event.DownloadEvent = null;
                    taskEvent.Event.InstallEvent = null;
                }
                else if (currentProcessEvent is Tvsu.Sdk.Event.SearchLocalProcessEvent)
                {
                    // The searching event nulls the common, download and install slots, just as
                    // the other branches null their unused slots.
                    taskEvent.Event.SearchingEvent = currentProcessEvent as Tvsu.Sdk.Event.SearchLocalProcessEvent;
                    taskEvent.Event.GroupProcessName = taskEvent.Event.SearchingEvent.GroupProcessName;
                    taskEvent.Event.ProcessName = taskEvent.Event.SearchingEvent.ProcessName;
                    taskEvent.Event.Progress = taskEvent.Event.SearchingEvent.Progress;
                    taskEvent.Progress += taskEvent.Event.SearchingEvent.Progress / ProcessList.Count;
                    taskEvent.Event.CommonEvent = null;
                    taskEvent.Event.DownloadEvent = null;
                    taskEvent.Event.InstallEvent = null;
                }
                return taskEvent;
            }
        }

        /// <summary>
        /// The name of the current task running.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Current process running.
        /// </summary>
        public Tvsu.Engine.Process.IProcess CurrentProcess
        {
            get
            {
                return currentProcess;
            }
            set
            {
                currentProcess = value;
            }
        }

        public System.Collections.IList Request
        {
            get
            {
                return request;
            }
            set
            {
                request = value;
            }
        }

        public System.Collections.IList Response
        {
            get
            {
                return response;
            }
            set
            {
                response = value;
            }
        }

        public System.Collections.IList ProcessList
        {
            get
            {
                return processList;
            }
            set
            {
                processList = value;
            }
        }

        public bool Running
        {
            get
            {
                return running;
            }
            set
            {
                running = value;
            }
        }

        public Session Session
        {
            get
            {
                return session;
            }
            set
            {
                session = value;
            }
        }

        public System.Collections.IList Deferred
        {
            get
            {
                return deferred;
            }
            set
            {
                deferred = value;
            }
        }

        public bool isCancel
        {
            get
            {
                return cancel;
            }
        }

        /// <summary>
        /// The flag is set before forwarding, so the loop stops before the next process even if the
        /// current process ignores Cancel.
        /// </summary>
        public void Cancel()
        {
            cancel = true;

            if (CurrentProcess != null)
            {
                CurrentProcess.Cancel();
            }
        }

        /// <summary>
        /// Returns false when no process is running. Otherwise it returns whatever the process
        /// returns, and AbstractProcess's default is false.
        /// </summary>
        public bool Pause(bool bPause)
        {
            bool bOpStatus = false;

            if (CurrentProcess != null)
            {
                bOpStatus = CurrentProcess.Pause(bPause);
            }

            return bOpStatus;
        }

        /// <summary>
        /// Pseudo-Template method.
        /// The routine to be executed in sequence of steps:
        /// Pretask + task + posttask
        /// </summary>
        public void StartExecution()
        {
            try
            {
                // Sets the process-wide default cache policy for HttpWebRequest to NoCacheNoStore.
                // Any failure doing so is ignored and execution continues.
                System.Net.HttpWebRequest.DefaultCachePolicy = new System.Net.Cache.RequestCachePolicy(
                        System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            }
            catch (Exception)
            {
            }

            try
            {
                tvsuLogger.Info("PreTask");
                PreTask();
                tvsuLogger.Info("Start");
                Start();
                // Cleared after the process loop finishes and before PostTask. If Start throws,
                // running keeps its last value.
                running = false;
                tvsuLogger.Info("PostTask");
                PostTask();
            }
            catch (Exception ex)
            {
                // Records a failure code by exception family: 3 for catalog errors, 2 for proxy
                // and connection-settings errors, 1 for a disabled service or UNC connection
                // failure. Any other exception records no code.
                if (ex is Telrevex.Helpcenter.Quest.CatalogDescNotFoundException || ex is Telrevex.Helpcenter.Quest.CatalogNotFoundException || ex is Telrevex.Helpcenter.Quest.CatalogErrorException)
                {
                    Tvsu.Util.Tools.UpdateXMLFailure(3);
                }
                else if (ex is Telrevex.ConnectionSettings.ProxyAuthenticationCanceledException ||
                         ex is Telrevex.ConnectionSettings.ProxyAuthenticationException ||
                         ex is Telrevex.ConnectionSettings.ProxyConnectionException ||
                         ex is Telrevex.ConnectionSettings.SocksConnectionException ||
                         ex is Telrevex.ConnectionSettings.AutoScriptEvaluationException)
                {
                    Tvsu.Util.Tools.UpdateXMLFailure(2);
                }
                else if (ex is Process.HelpCenterServiceDisableException || ex is Telrevex.UNC_Authenticator.ConnectionFailureException)
                {
                    Tvsu.Util.Tools.UpdateXMLFailure(1);
                }

                // The log line names the failing process only when one had been assigned.
                if (CurrentProcess == null)
                {
                    tvsuLogger.Logger.Log(Telrevex.Util.Log.Level.ERROR, "An error occurred while the task: " + this.Name + " was executed the message from exception is" + ex.Message, ex);
                }
                else
                {
                    tvsuLogger.Logger.Log(Telrevex.Util.Log.Level.ERROR, "An error occurred while the task: " + this.Name + " executed the process: " + this.CurrentProcess.processName + " the message from exception is " + ex.Message, ex);
                }

                // After the code is recorded and the error logged, the exception is passed on to
                // the caller.
                throw ex;
            }
        }

        public abstract void PreTask();

        public abstract void PostTask();

        /// <summary>
        /// With the default of false, any failing process other than one throwing
        /// HostedRepositoryException ends the task by rethrowing. Subclasses return true to report
        /// the error and go on to the next process.
        /// </summary>
        protected virtual bool IsContinued(Tvsu.Engine.Process.IProcess iprocess)
        {
            return false;
        }

        //To check if the process is to download xml file. If download xml, do the metric collection
        private bool IsDownloadXml(out int downloadFileCount)
        {
            bool bIsDownloadXml = false;
            downloadFileCount = 0;
            // The check uses the process name string before casting. For any other process, the
            // result is false and the count is 0.
            if (CurrentProcess.processName.Equals("HttpsFileDownloaderProcess"))
            {
                Process.HttpsFileDownloaderProcess fpForDownload = (Process.HttpsFileDownloaderProcess)CurrentProcess;
                if (fpForDownload != null)
                {
                    downloadFileCount = fpForDownload.DownloadFileCount;
                    tvsuLogger.Info("****HttpsFileDownloaderProcess, type is: " + fpForDownload.DownloadType.ToString());
                    if (fpForDownload.DownloadType == FactoryFileDownloader.Download_Type.XML)
                    {
                        bIsDownloadXml = true;
                    }
                }
            }
            return bIsDownloadXml;
        }

        //code block logs the time that it requires to download xml file from server.
        private void SendDownloadXmlMetrics(string duration, int taskCount)
        {
            // Fills the metric parameters from the current repository type, login state and
            // version data.
            var eventParams = new Tvsu.Util.MetricEventFactory.CheckForUpdatesEventTaskParams();
            eventParams.RepoType = Tvsu.Util.MetricEventFactory.RepositoryType;
            eventParams.IsLoggedIn = Tvsu.Environment.EnvironmentManager.IsLIDLoggedIn;
            eventParams.VantageVersion = Tvsu.Environment.EnvironmentManager.CurrentUapVersion;

            //Log metric (downloadxml) into local database, auto-reporting later.
            Tvsu.Util.NewMetricCollection.DownloadXml(Tvsu.Util.MetricEventFactory.LaunchMode, taskCount, eventParams, duration, Tvsu.Util.MetricEventFactory.Constants.TaskResult.Success.ToString(), "");
        }

        //This DPW function is to record the duration that it requires to perform evaluate updates.
        //Updates whose evaluation took five seconds or more are listed in the event description.
        private void SendEvaluateUpdatesMetrics(string duration, Tvsu.Beans.Update[] updateList)
        {
            var eventParams = new Tvsu.Util.MetricEventFactory.CheckForUpdatesEventTaskParams();
            eventParams.RepoType = Tvsu.Util.MetricEventFactory.RepositoryType;
            eventParams.IsLoggedIn = Tvsu.Environment.EnvironmentManager.IsLIDLoggedIn;
            eventParams.VantageVersion = Tvsu.Environment.EnvironmentManager.CurrentUapVersion;

            //define evaluate updates event description list, it will be logged if the duration of processing one update is more than five seconds.
            List<Tvsu.Util.MetricEventFactory.EvaluateUpdatesEventDescription> desc_list = new List<Util.MetricEventFactory.EvaluateUpdatesEventDescription>();

            // An empty update list records no evaluation metric at all.
            if (updateList.Length > 0)
            {
                foreach (Tvsu.Beans.Update update in updateList)
                {
                    Tvsu.Util.MetricEventFactory.EvaluateUpdatesEventDescription event_description = new Util.MetricEventFactory.EvaluateUpdatesEventDescription();
                    event_description.UpdateId = update.Id;
                    event_description.Duration = update.CheckDuration;

                    float checkTime = 0;
                    // Only durations that parse as a float and are at least 5 seconds are listed.
                    // For example, "4.9" is left out and "5" is included. float.TryParse uses the
                    // current culture.
                    if (float.TryParse(event_description.Duration, out checkTime) && checkTime >= 5)
                    {
                        desc_list.Add(event_description);
                    }
                }
                //Log metric (evaluateupdates) into the local database, auto-reporting later.
                Tvsu.Util.NewMetricCollection.EvaluateUpdates(Util.MetricEventFactory.LaunchMode, updateList.Length, eventParams, duration, Util.MetricEventFactory.Constants.TaskResult.Success.ToString(), desc_list);
            }
        }

        /// <summary>
        /// Runs the process chain. It leaves the last process's UpdateResponse in Response, unless
        /// a rethrown exception ends the loop.
        /// </summary>
        private void Start()
        {
            tvsuLogger.Info("Starting the task");
            processRunning = 0;
            Session currentSession = this.Session;
            // Seeds the shared session. A null Request is replaced by an empty list, so the first
            // process never sees a null UpdateRequest.
            this.Session.UpdateRequest = this.Request;
            this.Session.DeferredUpdates = this.Deferred;
            if (this.Session.UpdateRequest == null)
            {
                this.Session.UpdateRequest = new System.Collections.ArrayList();
            }
            // A new empty list, so no earlier result is carried into the first process.
            this.Session.UpdateResponse = new System.Collections.ArrayList();

            // iterate over processes.
            foreach (Tvsu.Engine.Process.IProcess process in ProcessList)
            {
                try
                {
                    //before we run the next process, we need to check if this task has been
                    //cancelled by the user.
                    if (cancel == true)
                    {
                        // Leaves the loop, and Response is built from whatever UpdateResponse
                        // holds at that point.
                        break;
                    }
                    CurrentProcess = process;
                    tvsuLogger.Info("The current process is:" + CurrentProcess.processName);
                    processRunning++;
                    // Every process receives the same Session instance, so state written by one
                    // process is visible to all later ones.
                    CurrentProcess.session = currentSession;
                    tvsuLogger.Info("Executing the PreProcess " + CurrentProcess.processName);
                    running = true;

                    //record start time of this process, will compute duration from start to the end of the process.
                    DateTime startTime = DateTime.Now;

                    CurrentProcess.PreProcess();
                    tvsuLogger.Info("Executing the StartProcess " + CurrentProcess.processName);
                    CurrentProcess.Start();
                    tvsuLogger.Info("Executing the PostProcess " + CurrentProcess.processName);
                    CurrentProcess.PostProcess();
                    // Hands off results by copying the response into a new request list, so
                    // clearing UpdateResponse next does not empty it. The response is cleared for
                    // every process except the last, whose output stays for Response. For example,
                    // with 3 processes, only the third's UpdateResponse survives.
                    this.Session.UpdateRequest = new System.Collections.ArrayList(CurrentProcess.session.UpdateResponse);
                    if (processRunning < ProcessList.Count)
                    {
                        tvsuLogger.Info("The size for the UpdateResponse is " + this.Session.UpdateResponse.Count);
                        this.Session.UpdateResponse.Clear();
                    }
                    tvsuLogger.Info("The process " + CurrentProcess.processName + "has been finished.");

                    // sync key log in time (update XML)
                    Tvsu.Util.KeyProcessLogger.Instance.LogPhaseInfo(Logic.ProgressThread.ResultStatus.SUCCESS, null);

                    //To check if the process is to download xml file. If download xml, do the metric collection
                    int downloadFileCount = 0;
                    // XML download metrics are sent only when the process is the HTTPS downloader
                    // in XML mode and fetched at least one file.
                    if (IsDownloadXml(out downloadFileCount) && downloadFileCount > 0)
                    {
                        // The duration covers PreProcess, Start and PostProcess together.
                        TimeSpan taskExecuteDuration = DateTime.Now - startTime;  //will record time duration of DowbloadXml step
                        double durationTime = taskExecuteDuration.TotalSeconds;
                        SendDownloadXmlMetrics(durationTime.ToString("0.000"), downloadFileCount);
                    }

                    //Record evaluate updates metrics once the package recognizer process has finished.
                    if (CurrentProcess.processName.Equals("PackageRecognizerProcess"))
                    {
                        TimeSpan taskExecuteDuration = DateTime.Now - startTime;  //Record the time duration, will compare the different between end time and start time.
                        // Metrics are taken from the updates this process evaluated, and the
                        // elapsed time covers all three process steps.
                        Tvsu.Beans.Update[] processList = ((Process.PackageRecognizerProcess)CurrentProcess).GetEvaluateUpdates();
                        double durationTime = taskExecuteDuration.TotalSeconds; //get task processing duration as seconds.
                        SendEvaluateUpdatesMetrics(durationTime.ToString("0.000"), processList);
                    }

                }
                catch (Exception ex)
                {
                    // handle download disk space exception before rethrow
                    if (ex is Telrevex.FileDownloader.NotEnoughDiskSpace && session.UpdateRequest != null && session.UpdateRequest.Count > 0)
                    {
                        Tvsu.UpdateHistory.UpdateHistoryManager upMngr = new Tvsu.UpdateHistory.UpdateHistoryManager();

                        foreach (Tvsu.Beans.Update up in session.UpdateRequest)
                        {
                            if (up.Status != Tvsu.Beans.UpdateStatus.INSTALL_SUCCESSFUL)
                            {
                                up.InstallDate = DateTime.Now.Ticks;
                                Tvsu.Engine.DataBase.Instance.ChangeInstallDate(up, false);
                                Tvsu.Engine.DataBase.Instance.ChangeStatus(up, Tvsu.Beans.UpdateStatus.INSTALL_FAILED);
                                Tvsu.Engine.UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(up.Id, Tvsu.Engine.UpdateTaskStatus.installfailed, false);
                                upMngr.SaveUpdateHistory(up, Tvsu.Beans.UpdateStatus.INSTALL_FAILED.ToString(), "Insufficient disk space");
                            }
                        }
                    }

                    // For the quest and hello processes, proxy failures are logged, and a missing
                    // catalog is rethrown at once without the IsContinued check.
                    if (CurrentProcess is Process.HelpCenterQuestProcess || CurrentProcess is Process.HelloProcess)
                    {
                        if (ex is Telrevex.ConnectionSettings.ProxyAuthenticationException)
                        {
                            tvsuLogger.Severe("Failed to download update from support center: proxy authentication failed, incorrect username or password!", ex);
                        }
                        if (ex is Telrevex.ConnectionSettings.ProxyAuthenticationCanceledException)
                        {
                            tvsuLogger.Severe("Failed to download update from support center: proxy authentication failed, user cancel authentication process!", ex);
                        }
                        if (ex is Telrevex.ConnectionSettings.ProxyConnectionException)
                        {
                            tvsuLogger.Severe("Failed to download update from support center: failed to connect to proxy!", ex);
                        }
                        if (ex is Telrevex.Helpcenter.Quest.CatalogNotFoundException)
                        {
                            tvsuLogger.Severe("Failed to download update from support center: " + ex.Message, ex);
                            throw ex;
                        }
                    }

                    // A local repository failure is only logged here; whether to go on is decided
                    // below.
                    if (CurrentProcess is Process.HelpCenterIndexRepositoryProcess)
                    {
                        tvsuLogger.Severe("Failed to download update from local repository", ex);
                    }

                    // A HostedRepositoryException never ends the loop and is not reported. Other
                    // exceptions go to seDelegate, when it is set, if IsContinued allows the task
                    // to go on; otherwise they are rethrown to StartExecution. When the loop
                    // continues, the next process gets whatever UpdateRequest the session held
                    // when the failure happened.
                    if (!(ex is HostedRepositoryException) && IsContinued(process))
                    {
                        if (seDelegate != null && !(ex is HostedRepositoryException))
                        {
                            seDelegate(ex);
                        }
                    }
                    else
                    {
                        if (!(ex is HostedRepositoryException))
                        {
                            throw ex;
                        }
                    }
                }
            }

            // Copies the final response, so later changes to the session list do not alter
            // Response.
            Response = new System.Collections.ArrayList(this.Session.UpdateResponse);
        }
    }
}
