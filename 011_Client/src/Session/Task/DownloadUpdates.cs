/*
 * Task that downloads updates with one FileDownloaderProcess, which reports progress through
 * downDelegate. The session state becomes DOWNLOADING as soon as the task is constructed. PreTask
 * copies this task's Request and Deferred into the session before the download, and the CRC
 * failed-file cache is cleared before and after.
 */
using System.Collections;
using Tvsu.Engine.Process;
using Telrevex;

namespace Tvsu.Engine.Task
{
    public class DownloadUpdatesTask : Task
    {
        public override string Name
        {
            get
            {
                return NAME;
            }
        }


        private const string NAME = "DownloadUpdatesTask";

        public DownloadUpdatesTask(Telrevex.FileDownloader.downloadingDelegate downDelegate, bool checkCRC)
            : base()
        {
            this.Session.SessionState = Session.State.DOWNLOADING;
            ProcessList = new ArrayList();

            FileDownloaderProcess downloader = new FileDownloaderProcess(downDelegate, checkCRC);
            ProcessList.Add(downloader);
        }


        public override void PostTask()
        {
            Telrevex.Util.EnvironmentUtilities.ClearCrcFailedFileCache();
        }

        public override void PreTask()
        {
            Telrevex.Util.EnvironmentUtilities.ClearCrcFailedFileCache();
            this.Session.UpdateRequest = this.Request;
            this.Session.DeferredUpdates = Deferred;
        }
    }
}
