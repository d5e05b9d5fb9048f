/*
 * Task that runs one FileDownloaderProcess with CRC checking as requested. Its Readme property
 * switches the session between viewing the readme and viewing the license.
 */
using System.Collections;
using Tvsu.Engine.Process;

namespace Tvsu.Engine.Task
{
    public class DocsDownloadTask : Task
    {
        private const string NAME = "DocsDownloadTask";

        public DocsDownloadTask(bool checkCRC)
            : base()
        {
            ProcessList = new ArrayList();

            FileDownloaderProcess downloader = new FileDownloaderProcess(checkCRC);
            ProcessList.Add(downloader);
        }


        /// <summary>
        /// Write-only: true sets the session state to VIEW_README, and false sets it to
        /// VIEW_LICENSE.
        /// </summary>
        public bool Readme
        {
            set
            {
                if (true == value)
                {
                    this.Session.SessionState = Session.State.VIEW_README;
                }
                else
                {
                    this.Session.SessionState = Session.State.VIEW_LICENSE;
                }
            }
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
        }
        public override void PostTask()
        {
        }
    }
}
