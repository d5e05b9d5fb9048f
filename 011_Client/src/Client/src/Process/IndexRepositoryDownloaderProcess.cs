/*
 * Downloads update files from local folders, network shares and web locations through a repository
 * downloader, as one step of the update engine. PreProcess throws HostedRepositoryException when
 * the first requested update's server address starts with "http". Otherwise it loads the file list
 * into the downloader and, in the applicability state, sorts each file into one of three lists by
 * its repository location. Start then either downloads the whole list in one run or, in the
 * applicability state, runs the same downloader once per non-empty list. Between those runs it
 * swaps the downloader's file list and sets the shared UNC connect flag. Cancellation is read back
 * from the downloader itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;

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
using Tvsu.UNC_Authenticator;

namespace Tvsu.Engine.Process
{
    public class IndexRepositoryDownloaderProcess : AbstractDownloaderProcess
    {
        #region Private Attributes

        Telrevex.FileDownloader.IndexRepositoryDownloader downloader;
        const string PROCESS_NAME = "IndexRepositoryDownloaderProcess";

        string strRepLocation;

        /// <summary>
        /// Filled by PreProcess only in the applicability state and never cleared, so a second
        /// PreProcess on the same instance appends to them again.
        /// </summary>
        IList localList = new ArrayList();
        IList helpCenterList = new ArrayList();
        IList shareList = new ArrayList();

        #endregion

        #region Constructors
        public IndexRepositoryDownloaderProcess()
        {
            downloader = new Telrevex.FileDownloader.IndexRepositoryDownloader();
        }
        public IndexRepositoryDownloaderProcess(string strLocation)
        {
            strRepLocation = strLocation;
            downloader = new Telrevex.FileDownloader.IndexRepositoryDownloader();
        }
        #endregion

        #region Getters and Setters
        /// <summary>
        /// Obtiene el total de bytes que se est旋 descargando
        /// </summary>
        public long TotalBytes
        {
            get => downloader.TotalBytes;
        }

        public long DownloadedBytes
        {
            get => downloader.DownloadedBytes;
        }
        public long RemainingBytes
        {
            get => downloader.RemainingBytes;
        }

        /// <summary>
        /// Reports only the downloader's percentage, in a new event object built on each read.
        /// </summary>
        public override IEvent progress
        {
            get
            {

                CommonProcessEvent cpe = new CommonProcessEvent();
                cpe.Progress = downloader.Progress;
                cpe.ProcessName = processName;
                cpe.GroupProcessName = GroupProcessName;
                return cpe;
            }
        }
        #endregion

        #region Core Methods
        private void SetKeyProcessLogger()
        {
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
            SetKeyProcessLogger();

            FileToDownloadBean[] fileToDownloadBeanList;
            UpdateToDownloadBean[] updateToDownloadBeanList;
            
            // Status
            if(session.UpdateRequest != null && session.UpdateRequest.Count > 0)
            {
                // Only the first requested update decides; a null update or ServerURL lets the
                // step continue, and "https" addresses also throw because they start with "HTTP"
                // after ToUpper.
                Update update = new ArrayList(session.UpdateRequest)[0] as Update;
                // Packages hosted on a web server are skipped by throwing an exception.
                if (update != null && update.ServerURL != null && update.ServerURL.ToUpper().StartsWith("HTTP"))
                {
                    throw new HostedRepositoryException("The packages are hosted by Evritra, " +
                               "exit the IndexRepositoryDownloaderProcess.");
                }

            }
            fileToDownloadBeanList = null;
            updateToDownloadBeanList = null;
            GetUpdatesList(ref fileToDownloadBeanList, ref updateToDownloadBeanList);
            downloader.FileToDownloadBeanList = fileToDownloadBeanList;

            if (session.SessionState == Session.State.APPLICABILITY)
            {
                // Each file goes to exactly one list: locations starting with two backslashes are
                // shares, those starting with "http" in any case are web locations, and anything
                // else, such as "c:\repo", is local.
                foreach (FileToDownloadBean fileToDownloadBean in downloader.FileToDownloadBeanList)
                {
                    if(fileToDownloadBean.RepositoryLocation.StartsWith("\\\\"))
                        shareList.Add(fileToDownloadBean);
                    else if(fileToDownloadBean.RepositoryLocation.ToLower().StartsWith("http"))
                    {
                        helpCenterList.Add(fileToDownloadBean);
                    }
                    else
                        localList.Add(fileToDownloadBean);
            }
                

            }

            downloader.Logger = logger.Logger;
            downloader.Authenticator = new TvsuUNCAuthenticator();
            try
            {
                // int.Parse throws on a null or non-numeric setting; the error is logged and the
                // downloader keeps the block size it already had.
                downloader.BlockSize = int.Parse(em.LocalRepositoryBlockSize);
            }
            catch (Exception e) { logger.Logger.Log(Level.SEVERE, "An error ocurred while getting values from the Environment Manager. The default values will be used for the downloads", e); }


        }

        public override void PostProcess()
        {
            session.UpdateResponse = session.UpdateRequest;
            logger.Logger.Log(Level.INFO, "UpdateResponse has the results of UpdateRequest in PostProcess");
        }
        public override void Start()
        {
            if(session.SessionState == Session.State.APPLICABILITY)
            {
                // The lists run in a fixed order, local, then web, then shares, each as a separate
                // StartDownLoader call on the same downloader with its file list replaced just
                // before.
                if(localList != null && localList.Count > 0)
                {
                    UNCAuthenticator.ConnectFromConnector = false;
                    downloader.FileToDownloadBeanList = localList;
                    downloader.StartDownLoader();
                }
                if(helpCenterList != null && helpCenterList.Count > 0)
                {
                    UNCAuthenticator.ConnectFromConnector = false;
                    downloader.FileToDownloadBeanList = helpCenterList;
                    downloader.StartDownLoader();
                }
                if (shareList != null && shareList.Count > 0)
                {
                    // One connect attempt, using only the first share file's location, decides for
                    // the whole share list whether the downloader uses the connector's connection.
                    Connector connector = UNCAuthenticator.UNCConnector;
                    connector.DoEvent(UNCAction.Connect, ((FileToDownloadBean)shareList[0]).RepositoryLocation);
                    if (((GeneralStatus)connector.Current).IsSuccess)
                        UNCAuthenticator.ConnectFromConnector = true;
                    else
                        UNCAuthenticator.ConnectFromConnector = false;

                    downloader.FileToDownloadBeanList = shareList;
                    downloader.StartDownLoader();
                }
                    
            }
            else
                if (downloader.FileToDownloadBeanList != null &&
                    downloader.FileToDownloadBeanList.Count > 0)
                {
                    // Outside the applicability state the full list from PreProcess is downloaded
                    // in one run, and a cancel is raised only after that run returns.
                    logger.Logger.Log(Level.INFO, "Starting Process IndexRepositoryDownloader");
                    downloader.StartDownLoader();
                    ThrowIfCancelled();
                }

        }
        public override void Cancel()
        {
            logger.Logger.Log(Level.INFO, "The Downloading was cancelled ");
            // Only the downloader records the cancel; ThrowIfCancelled reads its Cancelled flag,
            // since this class keeps no flag of its own.
            downloader.Cancel();
        }

        public void ThrowIfCancelled()
        {
            if (downloader.Cancelled)
                throw new UserCancelException();
        }

        #endregion

        #region protected Methods

        public override string processName => PROCESS_NAME;
        #endregion

    }
}
