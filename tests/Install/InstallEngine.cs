using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Program.Tests.Scan;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Logic;
using Tvsu.Sdk;
using ExecuteType = Telrevex.Util.Enum.ExecuteType;

namespace Program.Tests.Install
{
    /// <summary>
    /// SuSdk's download and install after a scan, and the add-in's PluginController, as the add-in calls them, in the
    /// engine's own application domain; updates go in by their ids and come out as "id STATUS".
    /// </summary>
    public class InstallEngine : ScanEngine
    {
        /// <summary>The download reports its bytes (downloading), then waits till it may go on (going), each time until Finish.</summary>
        readonly AutoResetEvent downloading = new AutoResetEvent(false);
        readonly AutoResetEvent going = new AutoResetEvent(false);
        volatile bool finishing;
        readonly List<string> reports = new List<string>();
        Thread download;
        string[] downloaded;

        static Update[] Updates(UpdateStatus status, string[] ids)
        {
            return SuSdk.Instance.GetUpdatesByStatus(status).Where(u => ids.Contains(u.Id)).ToArray();
        }

        static string[] Statuses(Update[] updates)
        {
            return updates?.Select(u => u.Id + " " + u.Status).OrderBy(s => s).ToArray();
        }

        /// <summary>The pick-list updates (ids), their task list made first as the add-in makes it.</summary>
        static Update[] Listed(string[] ids)
        {
            Update[] updates = Updates(UpdateStatus.PICK_LIST, ids);
            UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(updates, 0);
            return updates;
        }

        public string[] Download(params string[] ids)
        {
            return Statuses(SuSdk.Instance.DownloadUpdates(Listed(ids), null, null));
        }

        /// <summary>Installs the updates (ids) and defers others.</summary>
        public string[] Install(string[] ids, params string[] deferred)
        {
            return Statuses(SuSdk.Instance.InstallUpdates(Listed(ids), Updates(UpdateStatus.PICK_LIST, deferred), null));
        }

        /// <summary>After the restart: the updates left to install after a reboot.</summary>
        public string[] ContinueToInstall()
        {
            return Statuses(SuSdk.Instance.ContinueToInstallUpdates(SuSdk.Instance.GetUpdatesByStatus(UpdateStatus.INSTALL_AFTER_REBOOT)));
        }

        /// <summary>The "ContinueAfterReboot" entry of the programs Windows runs at the next logon.</summary>
        public string ContinueAfterReboot()
        {
            using (RegistryKey run = Registry.LocalMachine.OpenSubKey(InstallMachine.RunKey))
                return (string)run?.GetValue("ContinueAfterReboot");
        }

        public string[] InstallDeferred()
        {
            return Statuses(SuSdk.Instance.InstallDeferredUpdates(SuSdk.Instance.GetUpdatesByStatus(UpdateStatus.DEFERRED)));
        }

        /// <summary>The update's readme and licence as GetReadme and GetLicense give them.</summary>
        public string[] Docs(string id)
        {
            Update update = Updates(UpdateStatus.PICK_LIST, new[] { id })[0];
            return new[] { SuSdk.Instance.GetReadme(update), SuSdk.Instance.GetLicense(update) };
        }

        /// <summary>Starts downloading the updates; the download waits at its first report (after its first block) until Pause, Cancel or Finish.</summary>
        public void StartDownload(params string[] ids)
        {
            Update[] updates = Listed(ids);
            download = new Thread(() => downloaded = Statuses(SuSdk.Instance.DownloadUpdates(updates, null, bytes =>
            {
                if (finishing)
                    return;
                downloading.Set();
                going.WaitOne();
            })));
            download.Start();
            downloading.WaitOne();
        }

        public bool Pause()
        {
            bool paused = SuSdk.Instance.PauseCurrentTask(true);
            going.Set();
            return paused;
        }

        /// <summary>
        /// Resumes the download once it has paused (the engine refuses before); the download waits again at its first
        /// report, of the part it resumes from, until Finish.
        /// </summary>
        public void Resume()
        {
            while (!SuSdk.Instance.PauseCurrentTask(false))
                Thread.Sleep(10);
            downloading.WaitOne();
        }

        public void Cancel()
        {
            SuSdk.Instance.CancelCurrentTask();
            going.Set();
        }

        /// <summary>Lets the download go on and waits for its end: its updates, null when it was cancelled.</summary>
        public string[] Finish()
        {
            finishing = true;
            going.Set();
            download.Join();
            return downloaded;
        }

        void Report(string progress)
        {
            lock (reports)
                reports.Add(progress);
        }

        /// <summary>The progress reports of the add-in's search and download and install, in their order.</summary>
        public string[] Reports()
        {
            lock (reports)
                return reports.ToArray();
        }

        /// <summary>
        /// The add-in's search through PluginController: its result; the updates found are kept as the add-in keeps them
        /// (PluginDataBase, by package id).
        /// </summary>
        public string Search()
        {
            ProgressThread.ResultStatus found = PluginController.Instance.SearchUpdates(p => Report("Search " + p.SearchStatus + " " + p.Percentage),
                ExecuteType.Manual, false).Result;
            Dictionary<string, Update> updates = PluginController.Instance.UpdateDetails().ToDictionary(u => u.Id);
            PluginDataBase.Instance.SavePluginDatabase(updates, updates.ToDictionary(u => u.Value, u => u.Key));
            return found.ToString();
        }

        /// <summary>
        /// The add-in's download and install of package ids, which it looks up in the last search's updates
        /// (PluginDataBase) and runs in a DownloadAndInstallThread, with a confirmation callback that answers confirm
        /// when it is set: the thread's status, whether the install was confirmed, the updates the callback was asked
        /// about and the updates processed.
        /// </summary>
        public string[] DownloadAndInstall(bool? confirm, params string[] ids)
        {
            var available = new Dictionary<string, Update>();
            var packages = new Dictionary<Update, string>();
            PluginDataBase.Instance.GetPluginDataBase(ref available, ref packages);
            Update[] updates = ids.Where(available.ContainsKey).Select(id => available[id]).ToArray();
            UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(updates, 0);
            var thread = new DownloadAndInstallThread(0, new Update[0], new Update[0], updates);
            thread.Ongetresult += p => Report(p.CurrentActionType == CURRENT_ACTION_TYPE.Download
                ? "Download " + p.DownloadProgress.DownloadStatus + " " + p.DownloadProgress.Percentage + " " + p.DownloadProgress.DownloadSize + "/" + p.DownloadProgress.TotalSize
                : "Install " + p.InstallProgress.InstallStatus + " " + p.InstallProgress.Percentage);
            string asked = null;
            if (confirm.HasValue)
                thread.OnGetConfirmRebootCallback += u =>
                {
                    asked = string.Join(",", Statuses(u));
                    return confirm.Value;
                };
            Tuple<Update[], ProgressThread.ThreadStatus, bool> result = thread.DoDownloadAndInstall();
            return new[] { result.Item2.ToString(), result.Item3.ToString(), asked, string.Join(",", Statuses(result.Item1)) };
        }
    }
}
