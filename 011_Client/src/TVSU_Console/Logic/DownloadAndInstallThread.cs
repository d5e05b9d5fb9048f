using System;
using System.Linq;
using Tvsu.Beans;
using ThreadStatus = Tvsu.Logic.ProgressThread.ThreadStatus;

namespace Tvsu.Logic
{
    /// <summary>
    /// One download and install of the add-in, run on the caller's thread through PluginController: the updates to
    /// download only, to install only (already downloaded) and to download and install. When a confirmation callback is
    /// set, the downloaded updates are installed only once it agrees.
    /// </summary>
    public class DownloadAndInstallThread
    {
        public delegate void getResultDelegate(DOWNLOAD_AND_INSTALL_PROGRESS_INFO msg_info);

        /// <summary>The progress of the download and of the install</summary>
        public event getResultDelegate Ongetresult;

        /// <summary>Asked, with the downloaded updates, whether to install them (and restart)</summary>
        public event Func<Update[], bool> OnGetConfirmRebootCallback;

        private readonly Update[] downloadOnlyList;
        private readonly Update[] installOnlyList;
        private readonly Update[] downloadAndInstallList;

        /// <param name="sessionId">the caller's session; the update task list keeps it</param>
        public DownloadAndInstallThread(uint sessionId, Update[] downloadOnlyList, Update[] installOnlyList, Update[] downloadAndInstallList)
        {
            this.downloadOnlyList = downloadOnlyList ?? new Update[0];
            this.installOnlyList = installOnlyList ?? new Update[0];
            this.downloadAndInstallList = downloadAndInstallList ?? new Update[0];
        }

        /// <summary>
        /// Runs the download and install; the result: the updates processed, the thread's status and whether the install was confirmed.
        /// </summary>
        public Tuple<Update[], ThreadStatus, bool> DoDownloadAndInstall()
        {
            Update[] installList = downloadAndInstallList.Concat(installOnlyList).ToArray();
            plugindownloadandinstallprogressDelegate progress = msg => Ongetresult?.Invoke(msg);
            Func<Update[], bool> confirm = OnGetConfirmRebootCallback;

            ThreadStatus status;
            bool confirmed = true;
            if (confirm != null)
            {
                Tuple<ThreadStatus, bool> result = PluginController.Instance.DownloadAndInstallUpdatesWithConfirmation(installList, downloadOnlyList, progress, confirm).Result;
                status = result.Item1;
                confirmed = result.Item2;
            }
            else
            {
                status = PluginController.Instance.DownLoadAndInstallUpdates(installList, downloadOnlyList, progress).Result;
            }
            return Tuple.Create(PluginController.Instance.UpdateDetails(), status, confirmed);
        }
    }
}
