/*
 * Task that downloads and then installs updates: ProcessList holds the FileDownloaderProcess at
 * index 0 and the PackageInstallerProcess at index 1. Construction sets the session state to
 * INSTALLATION. PreTask records the install phase, clears the CRC failed-file cache, and copies
 * Request and Deferred into the session.
 */
using System.Collections;
using Tvsu.Engine.Process;
using Tvsu.Util;
using Telrevex;
using Telrevex.Util;

namespace Tvsu.Engine.Task
{
    public class InstallUpdatesTask : Task
    {
        public bool InstallDeferred
        {
            get
            {
                return installDeferred;
            }
            set
            {
                this.installDeferred = value;
            }
        }

        private readonly string NAME = "InstallUpdatesTask";
        private bool installDeferred;

        public InstallUpdatesTask(Telrevex.FileDownloader.downloadingDelegate downDelegate, bool checkCRC)
            : base()
        {
            ProcessList = new ArrayList();
            this.Session.SessionState = Tvsu.Engine.Session.State.INSTALLATION;

            FileDownloaderProcess downloader = new FileDownloaderProcess(downDelegate, checkCRC);
            PackageInstallerProcess installer = new PackageInstallerProcess();
            ProcessList.Add(downloader);
            ProcessList.Add(installer);
        }

        public override string Name
        {
            get
            {
                return NAME;
            }
        }

        public override void PreTask()
        {
            KeyProcessLogger.Instance.SetCurrentUpdatePhase(UpdatePhase.InstallUpdates);

            Telrevex.Util.EnvironmentUtilities.ClearCrcFailedFileCache();
            this.Session.UpdateRequest = Request;
            this.Session.DeferredUpdates = Deferred;

            // For deferred installs, the downloader at index 0 is removed so only the installer
            // runs. PreTask should therefore run once per instance, because a second call would
            // remove the installer too.
            if (InstallDeferred)
            {
                ProcessList.RemoveAt(0);
            }
        }

        public override void PostTask()
        {
            Telrevex.Util.EnvironmentUtilities.ClearCrcFailedFileCache();
        }
    }
}
