/*
 * Downloads update files from web servers as one step of the update engine, driving a single
 * downloader object through PreProcess, Start and PostProcess. PreProcess throws
 * HostedRepositoryException when the first requested update has a server address that is not
 * web-based. Otherwise it loads the file list and transfer settings into the downloader. Start
 * runs the transfer, and PostProcess passes the session's request on as its response. A cancelled
 * flag, set by Cancel, is checked between steps, so a cancel surfaces as UserCancelException at
 * the next check. The progress property reads the downloader's counters into a new event on each
 * call.
 */
using System;
using System.Collections;

using Tvsu.Environment;
using Tvsu.Sdk;
using Tvsu.Sdk.Event;
using Tvsu.Util;
using Tvsu.Beans;
using Tvsu.Util.Log;
using Telrevex.FileDownloader;
using Telrevex.XmlPackageProcessor;
using Telrevex.UNCObject;
using Telrevex.UNC_Authenticator;
using Level = Telrevex.Util.Log.Level;
using Tvsu.ConnectionSettings;

namespace Tvsu.Engine.Process
{
    public class HttpsFileDownloaderProcess : AbstractDownloaderProcess
    {
        #region Private attributes

        /// <summary>
        /// Created in the constructor and shared by every step and by progress, so the file list
        /// and settings that PreProcess gives it are what Start later downloads.
        /// </summary>
        Telrevex.FileDownloader.HttpsFileDownloader httpsFiledownloader;

        const string PROCESS_NAME = "HttpsFileDownloaderProcess";
        /// <summary>
        /// Set only by Cancel and read by ThrowIfCancelled before and after each step.
        /// </summary>
        bool cancelled = false;
        FactoryFileDownloader.Download_Type downloadType = FactoryFileDownloader.Download_Type.None;


        #endregion

        #region Constructors
        public HttpsFileDownloaderProcess(FactoryFileDownloader.Download_Type type = FactoryFileDownloader.Download_Type.None)
        {
            
            httpsFiledownloader = new Telrevex.FileDownloader.HttpsFileDownloader();
            DownloadType = type;
        }
        #endregion

        #region Getters and Setters
        public FactoryFileDownloader.Download_Type DownloadType
        {
            get => downloadType;
            set => downloadType = value;
        }
        /// <summary>
        /// These wrappers return 0 when there is no downloader, so progress can compute byte counts
        /// without its own null checks.
        /// </summary>
        public int DownloadFileCount
        {
            get => httpsFiledownloader != null ? httpsFiledownloader.DownloadFileCount : 0;
        }
        long TotalBytes
        {
            get => httpsFiledownloader != null ? httpsFiledownloader.TotalBytes : 0;
        }
        int TotalUpdatesToDownload
        {
            get => httpsFiledownloader != null ? httpsFiledownloader.TotalUpdatesToDownload : 0;
        }
        long DownloadedBytes
        {
            get => httpsFiledownloader != null ? httpsFiledownloader.DownloadedBytes : 0;
        }

        public override IEvent progress
        {
            get
            {
                if (httpsFiledownloader == null)
                    return null;
                

                // Built fresh on each read, so it is a snapshot; remaining bytes are total minus
                // downloaded, e.g. 1000 total and 250 downloaded give 750.
                DownloadProcessEvent dpe = new DownloadProcessEvent();
                {
                    dpe.BytesDownloaded = DownloadedBytes;
                    dpe.BytesRemainig = TotalBytes - DownloadedBytes;
                    dpe.TotalUpdatesToDownload = TotalUpdatesToDownload;
                    dpe.ProcessName = processName;
                    dpe.GroupProcessName = GroupProcessName;
                    if(httpsFiledownloader != null)
                        dpe.Progress = httpsFiledownloader.Progress;
                    else
                        dpe.Progress = 0;
                    dpe.TotalBytesToDownload = TotalBytes;
                }

                return dpe;
            }
        }

        #endregion

        #region Core Methods
        /// <summary>
        /// this methods sets the key process info to  the keyProcessLogger depending of the 
        /// actual session state
        /// </summary>
        private void SetKeyProcessInfo()
        {
            // Session states other than these two leave the logger's current sub-phase unchanged.
            switch (session.SessionState)
            {
                case Session.State.CANDIDATE:
                    KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.DownloadingPackagesDescriptionFiles);
                    break;
                case Session.State.APPLICABILITY:
                    KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.DownloadingPackagesExternalFiles);
                    break;
            }
        }

        public override void PreProcess()
        {
            //Sets the keyProcessLogger key process info
            SetKeyProcessInfo();

            FileToDownloadBean[] fileToDownloadBeanList;
            UpdateToDownloadBean[] updateToDownloadBeanList;
            

            // Status
            if (session.UpdateRequest != null && session.UpdateRequest.Count > 0)
            {
                // Only the first requested update decides where the whole batch is hosted; copying
                // into an ArrayList gives indexed access to it.
                Update update = new ArrayList(session.UpdateRequest)[0] as Update;
                // Packages that are not hosted on a web server are skipped by throwing an exception.
                if (update != null && update.ServerURL != null && !update.ServerURL.ToUpper().StartsWith("HTTP"))
                {
                    // ToUpper makes the test case-insensitive, so "https" addresses also pass; a
                    // null update or null ServerURL does not throw and the step goes ahead.
                    // IndexRepositoryDownloaderProcess throws on the opposite test, so when the
                    // address is set, one of the two steps drops out.
                    throw new HostedRepositoryException("The packages are hosted by Local, " +
                               "exit the HttpsFileDownloaderProcess.");
                }

            }
            fileToDownloadBeanList = null;
            updateToDownloadBeanList = null;
            // GetUpdatesList fills both arrays through ref; only the file list is handed to the
            // downloader.
            GetUpdatesList(ref fileToDownloadBeanList, ref updateToDownloadBeanList);
            httpsFiledownloader.FileToDownloadBeanList = fileToDownloadBeanList;
            ThrowIfCancelled();
            httpsFiledownloader.Logger = logger.Logger;
            httpsFiledownloader.ConnectionSettingsHandler = new Tvsu.ConnectionSettings.ConnectionSettings();
            ThrowIfCancelled();
            try
            {
                // If one Environment Manager read throws, the assignments after it are skipped and
                // the downloader keeps what it already had for those; values set before the
                // failure stay, the error is logged and PreProcess carries on.
                httpsFiledownloader.Certificates = em.HTTPSPackageDomains;
                httpsFiledownloader.BlockSize = em.HTTPSPackageBlockSize;
                // The retry settings are fixed here and are not read from the environment.
                httpsFiledownloader.RetryLimit = 2;
                httpsFiledownloader.RetryWaitTime = 5;
                String customHTTPUserAgent = em.HTTPCustomHeader;
                // A null or empty header leaves the downloader's own user agent in place.
                if(customHTTPUserAgent != null && customHTTPUserAgent != string.Empty)
                    httpsFiledownloader.UserAgent = customHTTPUserAgent;
            }
            catch (Exception e) { logger.Logger.Log(Level.SEVERE, "An error ocurred while getting values from the Environment Manager. The default values will be used for the downloads", e); }

            ThrowIfCancelled();
           
        }

        public override void PostProcess()
        {
            ThrowIfCancelled();
            // Nothing is filtered here: everything that was requested is handed on as the response
            // for the next step.
            session.UpdateResponse = session.UpdateRequest;
            ThrowIfCancelled();
        }
        public override void Start()
        {
            ThrowIfCancelled();
            // With no file list from PreProcess the transfer is skipped, but both cancel checks
            // still run.
            if (httpsFiledownloader.FileToDownloadBeanList != null)
            {
                httpsFiledownloader.StartDownloadProcess();
            }
            // Catches a Cancel that arrived while StartDownloadProcess was running, once that call
            // returns.
            ThrowIfCancelled();
        }

        void ThrowIfCancelled()
        {
            if (cancelled)
            {
                throw new UserCancelException("DownloaderProcess has been cancelled");
            }
        }

        public override void Cancel()
        {
            cancelled = true;
            // The flag is set before the downloader is told, so a step that returns from the
            // downloader after this point sees the cancel at its next check.
            httpsFiledownloader.Cancel();
        }

        #endregion

        
        #region Auxiliary Classes
        class ProgressClass
        {
            /// <summary>
            /// Polls progress every 500 ms and prints the percentage to the console until it
            /// reaches 100, then waits for a console line; an exception while polling also ends in
            /// a console read.
            /// </summary>
            public ProgressClass(HttpsFileDownloaderProcess downloader)
            {
                try
                {
                    int i = 0;
                    if (downloader != null && downloader.progress != null)
                        while ((i = downloader.progress.Progress) < 100)
                        {
                            Console.WriteLine("Progress: " + i);
                            System.Threading.Thread.Sleep(500);
                        }
                   
                }
                catch (Exception)
                {
                    Console.ReadLine();
                }
                Console.WriteLine("Fuera del while");
                Console.ReadLine();

            }

        }
        #region protected Methods

        public override string processName => PROCESS_NAME;
        #endregion

        #endregion
        
    }
}
