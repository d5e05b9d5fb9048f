/*
 * Downloads the installer files for the session's pending updates, one update package at a time,
 * then verifies each package's files before marking it downloaded or failed. PreProcess trims the
 * request list, builds the per-package file beans and sizes the job. Start walks them on a worker
 * thread while Pause and Cancel, called from another thread, steer it through the paused and
 * cancelled flags and the two AutoResetEvents. Byte counts arrive through OnDownload, which feeds
 * the progress property and an optional GUI callback. PostProcess publishes whatever requests
 * remain after failures were dropped.
 */
namespace Tvsu.Engine.Process
{
    using System;
    using System.Collections;
    using Tvsu.Beans;
    using Tvsu.Environment;
    using Tvsu.Util;
    using Tvsu.Util.Log;
    using Telrevex.FileDownloader;
    using Telrevex.UNC_Authenticator;
    using Telrevex.Util;

    public class FileDownloaderProcess : AbstractDownloaderProcess
    {
        /// <summary>
        /// Start blocks on this while paused; Pause(false) and Cancel signal it to let the worker
        /// continue.
        /// </summary>
        private System.Threading.AutoResetEvent waitEvent = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Start signals this at checkpoints around each file, and Pause waits on it so that a
        /// pause or resume request returns only after the worker has reached one.
        /// </summary>
        private System.Threading.AutoResetEvent returnEvent = new System.Threading.AutoResetEvent(false);
        private UpdateToDownloadBean[] lstUpdateToDownloadBean;

        private const string PROCESS_NAME = "FileDownloaderProcess";
        private IGeneralDownloader idownloader;
        //providing more accurate feedback - stores repositories that have disconnected.
        IList repositoryList = new ArrayList();
        // this is the list that stores updates
        IList lstDownloadUpdates;

        /// <summary>
        /// Callback handed to the downloader; it points at OnDownload, which also forwards totals
        /// to downDelegate4GUI when that is set.
        /// </summary>
        downloadingDelegate downDelegate;
        downloadingDelegate downDelegate4GUI;

        long TotalBytes;
        long DownloadedBytes;
        int TotalUpdatesToDownload;
        /// <summary>
        /// Static carry-over that OnDownload adds into the next positive report and subtracts on
        /// the -999 report, then resets to zero.
        /// </summary>
        public static  long LastDownloadedBytes;
        bool cancelled = false;
        bool paused = false;
        bool needCheckCRC = true; //If this value is true, the package CRC will be check after the package is downloaded.
        /// <summary>
        /// True only while Start is inside a package's file loop and not blocked on a pause; Pause
        /// uses it to decide whether a request applies.
        /// </summary>
        bool doingdownload = false;

        public FileDownloaderProcess(bool checkCRC)
        {
            this.needCheckCRC = checkCRC;
        }

        public FileDownloaderProcess(downloadingDelegate downDelegate, bool checkCRC)
        {
            this.downDelegate4GUI = downDelegate;
            this.needCheckCRC = checkCRC;
        }

        /// <summary>
        /// Built fresh on each read from the byte counters, so it always reflects the latest
        /// OnDownload totals.
        /// </summary>
        public override Tvsu.Sdk.Event.IEvent progress
        {
            get
            {
                Tvsu.Sdk.Event.DownloadProcessEvent pe = new Tvsu.Sdk.Event.DownloadProcessEvent();
                pe.BytesDownloaded = DownloadedBytes;
                pe.BytesRemainig = TotalBytes - DownloadedBytes;
                pe.TotalUpdatesToDownload = TotalUpdatesToDownload;
                if (pe.BytesRemainig < 0)
                {
                    pe.BytesRemainig = 0;
                }
                pe.ProcessName = this.processName;
                pe.GroupProcessName = this.GroupProcessName;

                // Percentage is floored at 1 and capped at 100; for example 250 of 1000 bytes
                // gives 25, and 5 of 1000 gives 0, which is raised to 1.
                int progressTmp = (int)(((double)DownloadedBytes / (double)TotalBytes) * 100);
                pe.Progress = progressTmp > 1 ? progressTmp : 1;

                if (pe.Progress > 100)
                {
                    pe.Progress = 100;
                }

                pe.TotalBytesToDownload = TotalBytes;

                return pe;
            }
        }

        public override string processName
        {
            get { return PROCESS_NAME; }
        }

        public override void PreProcess()
        {
            KeyProcessLogger.Instance.SetCurrentUpdateSubPhase(UpdateSubPhase.DownloadingInstaller);
            // The list is copied because removing from session.UpdateRequest while enumerating it
            // would break the foreach.
            ArrayList updates = new ArrayList(session.UpdateRequest);
            foreach(Update update in session.UpdateRequest)
            {
                if(update.Status == UpdateStatus.INSTALL_SUCCESSFUL)
                {
                    updates.Remove(update);
                }
            }
            session.UpdateRequest = updates;

            doingdownload = false;

            downDelegate = new downloadingDelegate(OnDownload);
            // GetUpdates also folds in deferred updates, so the count set below includes them.
            lstDownloadUpdates = GetUpdates();

            FileToDownloadBean[] lstFileToDownloadBean = null;
            // Fills lstUpdateToDownloadBean, the per-package file list that Start and
            // CalcTotalSize both walk.
            GetUpdatesList(ref lstFileToDownloadBean, ref this.lstUpdateToDownloadBean);

            // Can throw NotEnoughDiskSpace, which stops the process before any file is fetched.
            CalcTotalSize(this.lstUpdateToDownloadBean);

            TotalUpdatesToDownload = lstDownloadUpdates == null ? 0 : lstDownloadUpdates.Count;
        }

        /// <summary>
        /// Linear search of the current requests; returns the first update whose Id matches, or
        /// null for an empty id or no match.
        /// </summary>
        public Update GetUpdateByPackageId(string packageID)
        {
            if (string.IsNullOrEmpty(packageID))
            {
                return null;
            }

            if (this.session.UpdateRequest != null)
            {
                foreach (Update update in this.session.UpdateRequest)
                {
                    if (update.Id == packageID)
                    {
                        return update;
                    }
                }
            }

            return null;
        }

        public override void Start()
        {
            // Nothing to do when PreProcess produced no package list.
            if (lstUpdateToDownloadBean == null)
                return;

            for (int index_pac = 0; index_pac < lstUpdateToDownloadBean.Length; index_pac++)
            {
                UpdateToDownloadBean lstUpdate = lstUpdateToDownloadBean[index_pac];
                Update installUpdate = GetUpdateByPackageId(lstUpdate.packageid);
                if (installUpdate != null)
                {
                    KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(
                        installUpdate.Id,
                        installUpdate.Source,
                        installUpdate.Package.Reboot.Type,
                        installUpdate.Package.Version,
                        installUpdate.Title);
                }

                IList lstFileToDownloadBean = lstUpdate.lstFileToDownloadBean;

                // Packages with no file beans are skipped without changing their task status.
                if (lstFileToDownloadBean == null || Downloader == null) continue;
                if (lstFileToDownloadBean.Count <= 0) continue;

                // The disconnected-repository list is kept per package, so a repository that
                // failed for one package is retried for the next.
                this.ClearDisconnectedList();
                int index = 0;
                doingdownload = true;
                logger.Info("****The FileDownloaderProcess Start begin-->PackageId: " + lstUpdate.packageid + ", Bean Count: " + lstFileToDownloadBean.Count);
                UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(lstUpdate.packageid, UpdateTaskStatus.downloading, false);

                for (int i = 0; i < lstFileToDownloadBean.Count; i++)
                {
                    UNCAuthenticator.ConnectFromConnector = false;

                    index = i;
                    FileToDownloadBean fileBean = lstFileToDownloadBean[i] as FileToDownloadBean;
                    if (fileBean != null)
                    {
                        logger.Info("FileDownloaderProcess Start download : " + fileBean.LocalPath + " Size:" + fileBean.Size);

                        // With CRC checking off, an empty CRC also makes CacheFile treat any
                        // existing local copy as stale and delete it.
                        if(!this.needCheckCRC)
                            fileBean.CRC = String.Empty;

                        // First pause checkpoint, before the file starts; the worker blocks here
                        // until Pause(false) or Cancel signals waitEvent.
                        if (paused)
                        {
                            logger.Info("****************************** Pause: ");
                            doingdownload = false;
                            waitEvent.WaitOne();
                            doingdownload = true;
                            logger.Info("******************************Continue: ");
                        }

                        if(cancelled)
                            break;

                        try
                        {
                            returnEvent.Set();

                            //if the repository which is downloaded from is already disconnected, skip the download
                            if (this.IsDisconnected(fileBean.RepositoryLocation))
                            {
                                Tvsu.FileDownloader.FileDownloadInfo fileDownloadInfo = new Tvsu.FileDownloader.FileDownloadInfo(fileBean);
                                fileDownloadInfo.DeleteLogAndTempFiles();
                                downDelegate(fileBean.Size);
                            }
                            else if (CacheFile(fileBean))
                            {
                                fileBean.Status = DownloadStatus.DOWNLOAD_COMPLETED;
                                downDelegate(fileBean.Size);
                            }
                            else
                            {
                                // Blocks until the transfer ends, is stopped by Pause or Cancel,
                                // or throws; progress arrives through downDelegate meanwhile.
                                Downloader.Download(fileBean, downDelegate);
                            }
                            returnEvent.Set();
                        }
                        catch (Exception e)
                        {
                            // A failure on one file marks the package failed but the loop goes on
                            // to the next file.
                            UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(lstUpdate.packageid, UpdateTaskStatus.downloadfailed, false);

                            if (e is Telrevex.FileDownloader.ConnectException)
                            {
                                KeyProcessLogger.Instance.LogFailInfo("file download failed due to network issue", null);

                                logger.Info("The Repository can not reach: " + fileBean.RepositoryLocation, e);
                                // Later files of this package from the same repository are then
                                // skipped by the IsDisconnected check above.
                                this.AddDisconnectedInList(fileBean.RepositoryLocation);
                            }
                            else
                            {
                                KeyProcessLogger.Instance.LogFailInfo("file download failed", null);

                                logger.Info("Something unexcepted happen in FileDownloaderProcess::Start()", e);
                            }
                        }

                        // Second pause checkpoint, reached when Pause stopped the downloader
                        // mid-file.
                        if (paused)
                        {
                            logger.Info("***************************** Pause: ");
                            doingdownload = false;
                            waitEvent.WaitOne();
                            doingdownload = true;
                            logger.Info("***************************** Continue: ");
                            //do not forget this statement to download the current file again
                            i = index - 1;
                            returnEvent.Set();
                        }
                    }
                    else
                    {
                        logger.Info("*************************bean is null: " + i);
                    }

                    if (cancelled)
                        break;
                }

                //check whether cancel, if cancelled, then return to Helper
                if (cancelled)
                {
                    // During a system suspend the remaining packages keep their current task
                    // status instead of being marked cancelled.
                    if (EnvironmentManager.Instance.IsSystemSuspend)
                    {
                        logger.Info("The FileDownloaderProcess is stopped because system is supending.");
                        returnEvent.Set();
                        return;
                    }
                    // Marks this package and every later one as manually cancelled, starting from
                    // the current package index.
                    for (int i = index_pac; i < lstUpdateToDownloadBean.Length; i++)
                    {
                        UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(lstUpdateToDownloadBean[i].packageid, UpdateTaskStatus.manuallyCancelled, false);

                        Update manuallyCancelledUpdate = GetUpdateByPackageId(lstUpdateToDownloadBean[i].packageid);
                        if (manuallyCancelledUpdate != null)
                        {
                            KeyProcessLogger.Instance.SetCurrentInstallingPackageInfo(
                                manuallyCancelledUpdate.Id,
                                manuallyCancelledUpdate.Source,
                                manuallyCancelledUpdate.Package.Reboot.Type,
                                manuallyCancelledUpdate.Package.Version,
                                manuallyCancelledUpdate.Title);

                            KeyProcessLogger.Instance.LogFailInfo("update was cancelled by the user", null);
                        }
                    }

                    // inform "cancel" action, let the waiting process
                    returnEvent.Set();

                    return;
                }
                doingdownload = false;
                returnEvent.Set();

                logger.Info("The FileDownloaderProcess Start End:  " + index);

                //The update install status shows installing. 
                //If some files are failed to be downloaded, then the update should not be install,
                //the status should be "failed to download".
                bool bdownloadsuc = true;
                // Verification: each file must exist and pass its CRC; the first failing file
                // decides the package's fate and ends the check.
                foreach (FileToDownloadBean fileBean in lstFileToDownloadBean)
                {
                    if (!System.IO.File.Exists(fileBean.LocalPath))
                    {
                        bdownloadsuc = false;
                        // Drops the update from the session requests so it is not reported as
                        // ready in PostProcess.
                        this.ChangeInstallDateAndUpdateList(lstUpdate);
                        UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(lstUpdate.packageid, UpdateTaskStatus.downloadfailed, false);
                        KeyProcessLogger.Instance.LogFailInfo(string.Format("The update {0} download failed, the file {1} does not exist!", lstUpdate.packageid, fileBean.LocalPath), null);
                        break;
                    }
                    //check the CRC for all files downloaded
                    else if (!StringUtil.CheckFileCRC(fileBean.LocalPath, fileBean.CRC))
                    {
                        bdownloadsuc = false;

                        // Computes the CRC actually found on disk, used only for the log and
                        // metric messages below.
                        string downloadedCRC = EnvironmentUtilities.GetFailedComputedCrc(fileBean.LocalPath);

                        KeyProcessLogger.Instance.LogFailInfo("the package " + lstUpdate.packageid + " file " + fileBean.LocalPath + " CRC is not match", null);

                        string failComparisonMessage = "Compared EXE CRC " + fileBean.CRC + " with " + downloadedCRC + " and they do not match.";
                        string crcComparisonUpdateTitle = string.Empty;

                        foreach (Update update in this.session.UpdateRequest)
                        {
                            if (lstUpdate.packageid == update.Id)
                            {
                                crcComparisonUpdateTitle = update.Title;
                                break;
                            }
                        }

                        MetricCollectionSub.NotValidatedCRC("Success",
                                                            "EXE CRC's do not match",
                                                            fileBean.CRC,
                                                            downloadedCRC,
                                                            crcComparisonUpdateTitle,
                                                            failComparisonMessage,
                                                            Tvsu.Util.MetricEventFactory.Constants.TaskName.InstallUpdate.ToString());


                        this.ChangeInstallDateAndUpdateList(lstUpdate);
                        UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(lstUpdate.packageid, UpdateTaskStatus.installfailed, false);
                       
                        logger.Info(string.Format("The update {0} download failed, the CRC of the file {1} is incorrect!", lstUpdate.packageid, fileBean.LocalPath));

                        // The bad file is removed so the next run downloads it again instead of
                        // reusing it from the cache.
                        System.IO.File.Delete(fileBean.LocalPath);
                        break;
                    }
                }
                if (bdownloadsuc)
                {
                    UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(lstUpdate.packageid, UpdateTaskStatus.downloaded, false);
                }
            }
        }

        /// <summary>
        /// Removes the first request whose Id matches the package, stamps its install date with the
        /// current ticks and saves that date; the list is copied before removing so the foreach
        /// stays valid.
        /// </summary>
        private void ChangeInstallDateAndUpdateList(UpdateToDownloadBean updatebean)
        {
            ArrayList updateList = new ArrayList(session.UpdateRequest);
            foreach (Update update in session.UpdateRequest)
            {
                if (updatebean.packageid == update.Id)
                {
                    updateList.Remove(update);
                    update.InstallDate = System.DateTime.Now.Ticks;
                    DataBase.Instance.ChangeInstallDate(update, true);
                    break;
                }
            }

            session.UpdateRequest = updateList;
        }

        public override void PostProcess()
        {
            // Requests dropped by failed downloads are already gone, so the response holds only
            // the remaining updates.
            session.UpdateResponse = session.UpdateRequest;
        }

        /// <summary>
        /// Returns true only when the request applied: pausing needs an active download, resuming
        /// needs the worker to be blocked at a checkpoint.
        /// </summary>
        public override bool Pause(bool bPause)
        {
            bool bFlag = false;
            if (bPause == true)
            {
                if (doingdownload == true)
                {
                    paused = true;
                    // Stopping the downloader makes Download return or throw, so Start reaches its
                    // next checkpoint and signals returnEvent.
                    Downloader.Stop();
                    returnEvent.WaitOne();

                    bFlag = true;
                }
            }
            else
            {
                if (doingdownload == false)
                {
                    paused = false;
                    waitEvent.Set();
                    returnEvent.WaitOne();

                    bFlag = true;
                }
            }

            return bFlag;
        }

        public override void Cancel()
        {
            // When paused, the worker is blocked on waitEvent, so it must be woken after cancelled
            // is set or Start would never exit.
            if (paused)
            {
                //save downloading update to db
                SaveDownloadingStatus();
                cancelled = true;
                paused = false;
                Downloader.Stop();
                // The released worker sees cancelled right after the first checkpoint, or ends the
                // loop after rewinding at the second.
                waitEvent.Set();
            }
            else
            {
                cancelled = true;
                Downloader.Stop();
            }
        }

        /// <summary>
        /// Created on first use and reused afterwards, so Stop in Pause and Cancel reaches the same
        /// instance Start downloads with.
        /// </summary>
        protected IGeneralDownloader Downloader
        {
            get
            {
                if (idownloader == null)
                {
                    idownloader = new Tvsu.FileDownloader.GeneralDownloader();
                }

                return idownloader;
            }
        }

        #region
        /// <summary>
        /// Returns true only when the bean has a CRC, the local file exists and its CRC validates;
        /// any other existing local file is deleted so Start downloads it afresh.
        /// </summary>
        private bool CacheFile(FileToDownloadBean fileBean)
        {
            //The codes below comes from the Superman Downloader class just to be independent from it.
            //This code only takes care in one stage of scenarios:First time the user is logged in and
            //he decides run the downloader.

            System.IO.FileInfo fi = new System.IO.FileInfo(fileBean.LocalPath);

            if(fileBean.CRC != null && fileBean.CRC != "")
            {
                if(fi.Exists)
                {
                    logger.Info(fileBean.LocalPath + " is already in the local file system, we will proceed to check the CRC against the current specified CRC for this download-> " + fileBean.CRC);

                    //check if already exist in cache folder with correct CRC
                    if (CrcGenerator.ValidateCrc(fileBean.LocalPath,fileBean.CRC,true))
                    {
                        logger.Info(fileBean.LocalPath + " CRC matched with the local file CRC, this file won't be downloaded");

                        return true;
                    }
                    else
                    {
                        logger.Info(fileBean.LocalPath +  " CRC " + fileBean.CRC + " didn't matched with the local file CRC, this file will be downloaded and the current file in the client system will be deleted.");
                     
                        // The failed cached file is recorded before deletion.
                        EnvironmentUtilities.RecordCrcFailedFileInCache(fileBean.LocalPath, string.Empty, string.Empty);
                        System.IO.File.Delete(fileBean.LocalPath);
                    }
                }
            }
            else
            {
                if (System.IO.File.Exists(fileBean.LocalPath) == true)
                {
                    logger.Info(fileBean.LocalPath + " does not have a CRC, since it's not a candidate file to be cached, it will be erased.");
                    System.IO.File.Delete(fileBean.LocalPath);
                }
            }
            return false;
        }

        /// <summary>
        /// Adds every positive file size into TotalBytes, then checks free space on the drive of
        /// the first sized file only.
        /// </summary>
        private void CalcTotalSize(UpdateToDownloadBean[] lstUpdateToDownloadBean)
        {
            FileToDownloadBean firstFileToDownload = null;

            if (lstUpdateToDownloadBean != null)
            {
                for (int i = 0; i < lstUpdateToDownloadBean.Length; i++)
                {
                    if(lstUpdateToDownloadBean[i].lstFileToDownloadBean != null)
                    {
                        for (int j = 0; j < lstUpdateToDownloadBean[i].lstFileToDownloadBean.Length; j++)
                        {
                            FileToDownloadBean fileBean = lstUpdateToDownloadBean[i].lstFileToDownloadBean[j];
                            if(fileBean.Size > 0)
                            {
                                TotalBytes += fileBean.Size;
                                if(firstFileToDownload == null)
                                {
                                    firstFileToDownload = fileBean;
                                }
                            }
                        }
                    }
                }

                if((TotalBytes > 0) && (firstFileToDownload != null))
                {
                    //to avoid that the amount of bytes to download is bigger than the amount of available HD space
                    string destinationLetter = firstFileToDownload.LocalPath;
                    // Keeps the path up to and including the volume separator; "C:\cache\a.exe"
                    // yields "C:".
                    string destinationDrive = destinationLetter.Substring(0, destinationLetter.IndexOf(System.IO.Path.VolumeSeparatorChar.ToString()) + 1);

                    // Throws when the job would fill the drive exactly or exceed it; 5 GB to fetch
                    // with 5 GB free still fails.
                    if((ulong)TotalBytes >= Telrevex.Util.DiskUtilities.AvailableDiskSpaceByAPI(destinationDrive))
                    {
                        throw new NotEnoughDiskSpace("Insufficient disk space");
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Combines requests and deferred updates into one list, only when requests exist, and
        /// turns pause-cancel statuses saved by SaveDownloadingStatus back into PICK_LIST so they
        /// are offered again.
        /// </summary>
        public IList GetUpdates()
        {
            ArrayList downloadList = new ArrayList(20);

            if(session.UpdateRequest != null)
            {
                downloadList.AddRange(session.UpdateRequest);
                if(session.DeferredUpdates != null)
                {
                    downloadList.AddRange(session.DeferredUpdates);
                }
            }

            downloadList.TrimToSize();

            foreach (Update pkg in downloadList)
            {
                if (pkg.Status == UpdateStatus.INSTALL_PAUSE_CANCEL || pkg.Status == UpdateStatus.INSTALL_PAUSE_CANCEL_DEFERRED)
                {
                    pkg.Status = UpdateStatus.PICK_LIST;
                }
            }

            return downloadList;
        }

        /// <summary>
        /// Clear the list that holds disconnected updates
        /// </summary>
        void ClearDisconnectedList()
        {
            repositoryList.Clear();
        }

        /// <summary>
        /// Adds the repository to the list of disconnected repositories
        /// </summary>
        /// <param name="repository"></param>
        void AddDisconnectedInList(string repository)
        {
            // Keeps the list free of duplicates.
            if (!IsDisconnected(repository))
            {
                repositoryList.Add(repository);
            }
        }

        /// <summary>
        /// Checks whether the repository is in the list of disconnected repositories
        /// </summary>
        /// <param name="repository"></param>
        /// <returns></returns>
        private bool IsDisconnected(string repository)
        {
            bool returnValue = false;

            // The comparison ignores letter case, so two spellings of the same share path in
            // different case count as one repository.
            string localCopyRepositoryLocation = repository.ToLower();
            foreach (string disconnectedRepository in repositoryList)
            {
                if (localCopyRepositoryLocation.Equals(disconnectedRepository.ToLower()))
                {
                    returnValue = true;
                    break;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Progress callback from the downloader: adds reported chunks to DownloadedBytes and
        /// forwards the new total to the GUI callback if there is one.
        /// </summary>
        void OnDownload(long DownloadedSize)
        {
            // The -999 report removes the carried-over bytes again instead of adding anything.
            if (DownloadedSize == -999)
            {
                //the bytes loaded data should not include the bytes loaded twice if in last loading time do not complete the downloading of the update.
                DownloadedBytes -= LastDownloadedBytes;

                if (downDelegate4GUI != null)
                {
                    downDelegate4GUI(DownloadedBytes);
                }
                return;
            }

            if (DownloadedSize < 0 || cancelled) // negative numbers are meant to kick out the download
                return;

            // With LastDownloadedBytes at 400 and a report of 100, DownloadedBytes grows by 500
            // and the carry-over drops to 0.
            DownloadedBytes += DownloadedSize + LastDownloadedBytes;

            //We need to clear it as this method can be called for others packages
            //different of the first one in the downloading process.
            LastDownloadedBytes = 0;

            if (downDelegate4GUI != null)
            {
                downDelegate4GUI(DownloadedBytes);
            }
        }
        /// <summary>
        /// Runs only when a GUI callback was supplied; requests that are neither declined nor
        /// deferred get the pause-cancel status, and deferred updates get the deferred variant,
        /// which GetUpdates later resets.
        /// </summary>
        public void SaveDownloadingStatus()
        {
            if (downDelegate4GUI != null)
            {
                DataBase db = DataBase.Instance;
                if (session.UpdateRequest != null)
                {
                    foreach (Update update in session.UpdateRequest)
                    {
                        if (update.Status != UpdateStatus.DECLINED
                        && update.Status != UpdateStatus.DEFERRED)
                        {
                            db.ChangeStatus(update, UpdateStatus.INSTALL_PAUSE_CANCEL);
                        }
                    }
                }

                if (session.DeferredUpdates != null)
                {
                    foreach (Update update in session.DeferredUpdates)
                    {
                        db.ChangeStatus(update, UpdateStatus.INSTALL_PAUSE_CANCEL_DEFERRED);
                    }
                }
            }
        }
    }
}
