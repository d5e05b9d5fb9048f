/*
 * Downloads a list of files over HTTP or HTTPS into local paths. It skips files already on disk
 * whose CRC matches, and it fetches each distinct CRC only once. StartDownloadProcess drives the
 * run: RearrangeFileList splits the beans into unique and duplicate-CRC groups, and SetTotalBytes
 * fills in missing sizes through HEAD requests in GetFileSize and checks free disk space. Each
 * unique bean is then checked by CacheFile, fetched with retries through an IFileDownloader from
 * the factory and checked again, and finally the duplicates are copied from their first twin. The
 * finished flag is shared by the download thread, Cancel and Progress; it both stops the loop and
 * marks completion.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using Telrevex.ConnectionSettings;
using Telrevex.Util;
using Telrevex.Util.Log;
using Evritra.CertificateValidation;

namespace Telrevex.FileDownloader
{
    /// <summary>
    /// Runs one download session at a time. The logger and the connection settings handler must be
    /// set before a run, because both are used without null checks.
    /// </summary>
    public class HttpsFileDownloader
    {
        /// <summary>
        /// Milliseconds per second; retryWaitTime is in seconds and is multiplied by this before
        /// Thread.Sleep.
        /// </summary>
        private const int SECOND = 1000;
        private const string GET_METHOD = "GET";
        private const string USER_AGENT = "User-Agent";
        private ILogger logger;
        /// <summary>
        /// Beans to process. StartDownloadProcess replaces this with the deduplicated list, so
        /// after a run it no longer holds the beans whose CRC duplicated an earlier one.
        /// </summary>
        private IList fileToDownloadBeanList;
        private IConnectionSettings connectionSettings;
        private string[] certificates;
        /// <summary>
        /// Sum of the sizes of the deduplicated list as computed by SetTotalBytes; duplicates that
        /// are copied locally are not included.
        /// </summary>
        private long totalBytes;
        /// <summary>
        /// Bytes of beans already dealt with. Each bean adds its full Size once, whether it was
        /// skipped, downloaded or failed, so the ratio against totalBytes still advances when files
        /// fail.
        /// </summary>
        private long downloadedBytes;
        private int totalUpdatesToDownload;
        private string userAgent;
        /// <summary>
        /// Incremented once per bean handed to a downloader, not once per retry.
        /// </summary>
        private int downloadFileCount = 0;
        private int blockSize = 4096;
        /// <summary>
        /// Extra attempts allowed after the first for codes not treated as success or permanent
        /// failure; with the default of 2 a file is requested up to three times.
        /// </summary>
        private int retryLimit = 2;
        private int retryWaitTime = 5;
        bool checkAvailableDiskSpace = true;
        /// <summary>
        /// Set by Cancel and at the end of a run. Every step of StartDownloadProcess checks it, and
        /// while it is set a new call returns at once; only Reset, through GeneralDownload, clears
        /// it.
        /// </summary>
        bool finished = false;
        /// <summary>
        /// Downloader of the file in transfer, read from other threads by DownloadedBytes, Progress
        /// and Cancel; it is null between files.
        /// </summary>
        IFileDownloader currentDownloader = null;
        /// <summary>
        /// Progress callback handed to each per-file downloader; only GeneralDownload sets it.
        /// </summary>
        downloadingDelegate downDelegate = null;

        /// <summary>
        /// Stores the list as given; its elements must be FileToDownloadBean, because every pass
        /// casts them.
        /// </summary>
        public HttpsFileDownloader(IList fileBeans)
        {
            fileToDownloadBeanList = fileBeans;
        }
        public HttpsFileDownloader()
        {
        }

        /// <summary>
        /// Checks the CRC passed in the input list for duplicated files.
        /// Only the first file of each group of files with the same CRC is added to the output list,
        /// all duplicated files are stored in another list besides the output list.
        /// </summary>
        /// <param name="fileToDownloadBeanList"></param>
        /// <param name="unique"></param>
        /// <param name="same"></param>
        /// <returns></returns>
        private IList RearrangeFileList(IList fileToDownloadBeanList, Hashtable unique, ArrayList same)
        {
            ArrayList arrList = new ArrayList();
            FileToDownloadBean tempFileBean = null;
            for (int i = 0; i < fileToDownloadBeanList.Count; i++)
            {
                tempFileBean = (FileToDownloadBean)fileToDownloadBeanList[i];
                try
                {
                    if (tempFileBean.CRC != null && tempFileBean.CRC.Length > 0)
                    {
                        // unique maps each first-seen CRC to that bean's LocalPath, which later
                        // serves as the copy source for that CRC's duplicates.
                        if (!unique.ContainsKey(tempFileBean.CRC))
                        {
                            arrList.Add(tempFileBean);
                            unique.Add(tempFileBean.CRC, tempFileBean.LocalPath);
                        }
                        else
                        {
                            same.Add(tempFileBean);
                        }
                    }
                    else
                    {
                        // A bean without a CRC can't be matched to others, so it is always kept
                        // for download.
                        arrList.Add(tempFileBean);
                    }
                }
                catch (Exception e)
                {
                    // An element that throws here is logged and left out of both lists.
                    logger.Log(Level.Info, e.Message);
                }
            }
            return arrList;
        }


        /// <summary>
        /// Downloads a single bean synchronously. It wraps the bean in a one-element array, stores
        /// the callback and clears finished so that an earlier run or cancel does not block this
        /// one. A null bean does nothing.
        /// </summary>
        public void GeneralDownload(FileToDownloadBean bean, downloadingDelegate downDelegate)
        {
            if (bean != null)
            {
                this.FileToDownloadBeanList = new FileToDownloadBean[1] { bean };
                this.downDelegate = downDelegate;
                Reset();
                StartDownloadProcess();
            }
        }

        private void Reset()
        {
            this.finished = false;
        }
        /// <summary>
        /// Calculates the total size of the input file list and downloads every file that is not already
        /// in the local file system with a matching CRC. Files that share a CRC with another file in the list
        /// are copied from the downloaded file instead of being downloaded again.
        /// </summary>
        public void StartDownloadProcess()
        {
            // Local paths already satisfied in this run, either found on disk with a matching CRC
            // or downloaded and verified. A later bean with the same LocalPath is marked
            // AlreadyDownloaded without any check.
            ArrayList filesToDownload = new ArrayList();
            Hashtable unique;
            ArrayList sameFiles;
            if (this.FileToDownloadBeanList == null)
            {
                DownloadException d = new DownloadException("The list of files to download is null");
                Logger.Log(Level.Severe, d.Message, d);
                throw d;
            }
            else if (this.FileToDownloadBeanList.Count == 0)
            {
                // An empty list returns without setting finished, so Progress keeps reporting 0.
                return;
            }
            if (this.finished)
                return;

            unique = new Hashtable();
            sameFiles = new ArrayList();
            // Duplicates go to sameFiles and are neither sized nor downloaded; they are only
            // copied at the end.
            fileToDownloadBeanList = RearrangeFileList(fileToDownloadBeanList, unique, sameFiles);
            // This may throw NotEnoughDiskSpace before any file is fetched. Beans whose size can't
            // be read are marked Failed here, so they are counted but not requested.
            SetTotalBytes(fileToDownloadBeanList);
            this.totalUpdatesToDownload = (this.fileToDownloadBeanList == null) ? 0 : this.fileToDownloadBeanList.Count;
            if (this.finished)
                return;
            for (int i = 0; i < this.fileToDownloadBeanList.Count && !this.finished; i++)
            {
                FileToDownloadBean fileToDownloadBean = (FileToDownloadBean)this.fileToDownloadBeanList[i];
                // Server paths starting with two backslashes are passed over by this loop entirely
                // and add nothing to downloadedBytes.
                if (!fileToDownloadBean.ServerPath.StartsWith("\\\\"))
                {
                    // Download the files
                    if (fileToDownloadBean.Status != DownloadStatus.Failed)
                    {
                        try
                        {
                            if (this.finished)
                                return;
                            // CacheFile has side effects: a local file with a wrong CRC, or any
                            // existing file when the bean has no CRC, is deleted here before the
                            // download.
                            if (filesToDownload.Contains(fileToDownloadBean.LocalPath) || this.CacheFile(fileToDownloadBean))
                            {
                                fileToDownloadBean.Status = DownloadStatus.AlreadyDownloaded;
                                if (!filesToDownload.Contains(fileToDownloadBean.LocalPath))
                                    filesToDownload.Add(fileToDownloadBean.LocalPath);
                            }
                            if (this.finished)
                                return;
                        }
                        catch (Exception e)
                        {
                            Logger.Log(Level.Severe, e.Message, e);
                        }
                    }
                    // Skipped and failed beans count their full size as done.
                    if (fileToDownloadBean.Status == DownloadStatus.AlreadyDownloaded ||
                        fileToDownloadBean.Status == DownloadStatus.Failed)
                    {
                        this.downloadedBytes += fileToDownloadBean.Size;
                        if (this.finished)
                            return;
                    }
                    else
                    {
                        // Download the file
                        try
                        {
                            ConnectionSettingsBean connSettings = connectionSettings.GetConnectionForURL(fileToDownloadBean.ServerPath);
                            IFileDownloader fileDownloader = FactoryFileDownloader.GetInstance(connSettings);

                            if (fileDownloader != null)
                            {
                                fileDownloader.connectionSettingsBean = connSettings;
                                fileDownloader.AllowRedirect = true;
                                fileDownloader.fileToDownloadBean = fileToDownloadBean;
                                fileDownloader.Certificates = this.certificates;
                                fileDownloader.BlockSize = this.blockSize;
                                downloadFileCount += 1;
                                logger.Log(Level.Info, "Https unique identifier: User-Agent," + userAgent);
                                if (userAgent != null)
                                {
                                    fileDownloader.AddHeader(USER_AGENT, userAgent);
                                }
                                fileDownloader.Logger = this.Logger;
                                fileDownloader.WriteResponseErrorStream = false;
                                fileDownloader.Method = GET_METHOD;
                                // retries counts failed attempts and is compared with retryLimit
                                // in the loop condition.
                                int retries = 0;
                                bool downloaded = false;
                                do
                                {
                                    if (this.finished)
                                        return;
                                    this.currentDownloader = fileDownloader;
                                    fileDownloader.SetDownloadDelegate(downDelegate);
                                    fileDownloader.StartDownload();
                                    if (this.finished)
                                        return;
                                    // ResponseStatus holds the HTTP code of the last attempt; only
                                    // the listed 2xx codes count as success.
                                    switch ((HttpStatusCode)fileDownloader.ResponseStatus)
                                    {
                                        case HttpStatusCode.OK:
                                        case HttpStatusCode.Created:
                                        case HttpStatusCode.NoContent:
                                        case HttpStatusCode.ResetContent:
                                        case HttpStatusCode.PartialContent:
                                            this.currentDownloader = null;
                                            downloaded = true;
                                            fileToDownloadBean.Status = DownloadStatus.Downloaded;
                                            if (this.Logger.IsLoggeable(Level.Info))
                                                this.Logger.Log(Level.Info, "Download finished succesfully with code: " + ((HttpStatusCode)fileDownloader.ResponseStatus).ToString());
                                            break;
                                        // These codes are treated as permanent: pushing retries
                                        // past the limit ends the do-while without waiting.
                                        case HttpStatusCode.Forbidden:
                                        case HttpStatusCode.NotFound:
                                        case HttpStatusCode.Gone:
                                            this.currentDownloader = null;
                                            retries = this.retryLimit + 1; // Force the exit of the loop
                                            fileToDownloadBean.Status = DownloadStatus.Failed;
                                            this.Logger.Log(Level.Info, "Download failed because the file " + fileToDownloadBean.ServerPath + " can't be retrieved from the server. Error: " + ((HttpStatusCode)fileDownloader.ResponseStatus).ToString());
                                            break;
                                        // For any other code, e.g. 500 with retryLimit 2 and
                                        // retryWaitTime 5, retries becomes 1 and then 2 with a
                                        // 5000 ms sleep after each. At 3 it exceeds the limit, the
                                        // bean is marked Failed and the loop ends, so three
                                        // requests are made in all.
                                        default:
                                            retries++;
                                            if (retries <= this.retryLimit)
                                            {
                                                // The logged attempt number is retries minus one, so
                                                // the first failure is logged as attempt #0.
                                                this.Logger.Log(Level.Info, "Failed request in attempt #" + (retries - 1).ToString() + ", wait for " + this.retryWaitTime.ToString() + " seconds.");
                                                Thread.Sleep(this.retryWaitTime * SECOND);
                                            }
                                            else
                                            {
                                                fileToDownloadBean.Status = DownloadStatus.Failed;
                                            }
                                            break;
                                    }
                                    if (downloaded)
                                    {
                                        if (this.finished)
                                            return;

                                        // Check the CRC
                                        if (fileToDownloadBean.CRC != null)
                                        {
                                            // Checks the downloaded file. On a mismatch CacheFile
                                            // deletes it and records its hash, and the bean
                                            // becomes Failed unless its LocalPath was already
                                            // satisfied earlier in this run.
                                            if (!this.CacheFile(fileToDownloadBean) && !filesToDownload.Contains(fileToDownloadBean.LocalPath))
                                            {
                                                fileToDownloadBean.Status = DownloadStatus.Failed;
                                                this.Logger.Log(Level.Warning, fileToDownloadBean.LocalPath + " was deleted after being downloaded because didn't matched with the CRC reveived from Quest");
                                            }
                                            else if (!filesToDownload.Contains(fileToDownloadBean.LocalPath))
                                                filesToDownload.Add(fileToDownloadBean.LocalPath);
                                        }
                                        if (this.finished)
                                            return;
                                    }
                                }
                                while (retries <= this.retryLimit && !downloaded && !this.finished);
                                // The size is added once after the loop, whether the bean
                                // succeeded or failed. currentDownloader is cleared at the same
                                // point so DownloadedBytes stops adding that downloader's partial
                                // count.
                                lock (this)
                                {
                                    this.downloadedBytes += fileToDownloadBean.Size;
                                    this.currentDownloader = null;
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Connection, proxy, certificate and download errors are rethrown and
                            // end the whole run, leaving finished false and the duplicate copies
                            // undone. ConnectException is rebuilt with only its message.
                            if (exc is ConnectException)
                            {
                                throw new ConnectException(exc.Message);
                            }
                            if (exc is DownloadException)
                            {
                                throw exc as DownloadException;
                            }
                            if (exc is ProxyAuthenticationException || exc is ProxyAuthenticationCanceledException)
                            {
                                throw exc;
                            }
                            if (exc is SocksConnectionException || exc is ProxyConnectionException || exc is CertificateValidationException)
                            {
                                throw exc;
                            }
                            // Any other error fails just this bean, and the loop goes on to the
                            // next one.
                            this.downloadedBytes += fileToDownloadBean.Size;
                            fileToDownloadBean.Status = DownloadStatus.Failed;
                            this.Logger.Log(Level.Severe, "An exception ocurred while downloading " + fileToDownloadBean.ServerPath + "\n\tStatus set to FAILED", exc);
                        }
                    }
                }
            }
            // Each duplicate is copied from the LocalPath of the first bean with the same CRC, and
            // an existing destination is left as it is. If that source was never downloaded the
            // copy throws, which is logged and skipped.
            for (int k = 0; k < sameFiles.Count; k++)
            {
                FileToDownloadBean bean1 = (FileToDownloadBean)sameFiles[k];
                if (unique.ContainsKey(bean1.CRC))
                {
                    string srcPath = (string)unique[bean1.CRC];
                    string desPath = bean1.LocalPath;
                    if (!File.Exists(desPath))
                    {
                        try
                        {
                            File.Copy(srcPath, desPath, true);
                        }
                        catch (Exception ex)
                        {
                            logger.Log(Level.Warning, ex.Message);
                            continue;
                        }
                        logger.Log(Level.Info, "copy file from: " + srcPath + " To: " + desPath);
                    }
                }
            }
            // Marks completion: Progress then reports 100, and a later call returns immediately.
            this.finished = true;
        }

        /// <summary>
        /// Can be called from another thread. It sets finished, which the loop checks between
        /// steps, and aborts the active transfer; files not yet reached and the duplicate copies
        /// are not processed.
        /// </summary>
        public void Cancel()
        {
            this.finished = true;
            if (this.currentDownloader != null)
                this.currentDownloader.CancelDownload();
        }

        /// <summary>
        /// Also true after a normal finish, because it reads the same flag that completion sets.
        /// </summary>
        public bool IsCancelled
        {
            get
            {
                return this.finished;
            }
        }
        /// <summary>
        /// Gets the content size for every file in the list that has no size yet, using a HEAD request per file.
        /// It will also validate if there's enough space in the disk to store all the files in the list.
        /// </summary>
        /// <param name="beans"></param>
        private void SetTotalBytes(IList beans)
        {
            for (int i = 0; i < beans.Count; i++)
            {
                if (this.finished)
                    break;
                // If the file-size is not already set, then get it from the server.
                if (((FileToDownloadBean)beans[i]).Size == 0)
                {
                    long fileSize = GetFileSize(((FileToDownloadBean)beans[i]).ServerPath);
                    if (fileSize <= 0)
                    {
                        ((FileToDownloadBean)beans[i]).Status = DownloadStatus.Failed;
                    }
                    else
                    {
                        ((FileToDownloadBean)beans[i]).Size = fileSize;
                        totalBytes += fileSize;
                    }
                }
                else
                {
                    totalBytes += ((FileToDownloadBean)beans[i]).Size;
                }
            }
            if (checkAvailableDiskSpace && totalBytes > 0 && beans.Count > 0)
            {
                // Check available space
                string path = ((FileToDownloadBean)beans[0]).LocalPath.Substring(0, ((FileToDownloadBean)beans[0]).LocalPath.IndexOf(Path.VolumeSeparatorChar.ToString()) + 1);
                ulong availableSpace = DiskUtilities.AvailableDiskSpaceByAPI(path);
                // Equal values also throw, so the drive needs strictly more free space than
                // totalBytes.
                if ((ulong)totalBytes >= availableSpace)
                {
                    logger.Log(Level.Info, "Target drive: " + path + " Total amount of bytes to download: " + totalBytes);
                    throw new NotEnoughDiskSpace("Insufficient disk space");
                }
            }
            logger.Log(Level.Info, "Total amount of bytes to download: " + totalBytes);
        }

        /// <summary>
        /// Sends a HEAD request and returns the Content-Length header as a number. It returns -1
        /// when the factory gives no downloader, when the header is absent, or on errors that are
        /// not rethrown.
        /// </summary>
        public long GetFileSize(string url)
        {
            ConnectionSettingsBean connSettings = null;
            try
            {
                FileToDownloadBean fileToDwBean = new FileToDownloadBean();
                fileToDwBean.ServerPath = url;
                connSettings = connectionSettings.GetConnectionForURL(url);
                IFileDownloader fileDownloader = FactoryFileDownloader.GetInstance(connSettings);
                if (fileDownloader == null)
                {
                    return -1;
                }
                // A HEAD request has no body to store, so the bean gets an empty local path.
                fileToDwBean.LocalPath = "";
                fileDownloader.connectionSettingsBean = connSettings;
                fileDownloader.Certificates = Certificates;
                fileDownloader.fileToDownloadBean = fileToDwBean;
                fileDownloader.AllowRedirect = true;
                fileDownloader.Method = "HEAD";
                fileDownloader.WriteResponseErrorStream = false;
                logger.Log(Level.Info, "Https unique identifier: User-Agent," + userAgent);
                if (userAgent != null)
                {
                    fileDownloader.AddHeader(USER_AGENT, userAgent);
                }
                fileDownloader.Logger = this.Logger;
                fileDownloader.StartDownload();
                string contentLength = fileDownloader.GetHeader("Content-Length");
                // A non-numeric header makes long.Parse throw, and the general catch turns that
                // into -1.
                if (contentLength != null)
                    return long.Parse(contentLength);
                else
                    return -1;
            }
            catch (WebException w)
            {
                // The WebException is logged and rethrown; SetTotalBytes does not catch it, so it
                // ends the run.
                logger.Log(Level.Fine, w.Status + ", " + (int)w.Status);
                throw w;
            }
            catch (Exception e)
            {
                // Here ProxyConnectionException is turned into ConnectException, while
                // StartDownloadProcess rethrows it unchanged.
                if (e is ProxyConnectionException)
                {
                    throw new ConnectException(e.Message);
                }
                if (e is ConnectException)
                {
                    throw e as ConnectException;
                }
                if (e is DownloadException)
                {
                    throw e as DownloadException;
                }
                if (e is ProxyAuthenticationException || e is ProxyAuthenticationCanceledException || e is CertificateValidationException)
                {
                    throw e;
                }
                logger.Log(Level.Fine, "An exception ocurred while getting the Content-Length header for " + url, e);
                return -1;
            }
        }

        /// <summary>
        /// Returns true only when the bean has a non-empty CRC, the local file exists and its CRC
        /// validates. On a CRC mismatch the file's SHA-256 hash and package title are recorded and
        /// the file is deleted. A bean without a CRC has any existing file deleted. In both cases
        /// it returns false so the caller downloads the file.
        /// </summary>
        private bool CacheFile(FileToDownloadBean fileBean)
        {
            FileInfo f = new FileInfo(fileBean.LocalPath);
            if (fileBean.CRC != null && fileBean.CRC != "")
            {
                if (f.Exists)
                {
                    this.logger.Log(Level.Fine, fileBean.LocalPath + " is already in the local file system, we will proceed to check the " +
                        "CRC against the current specified CRC for this download-> " + fileBean.CRC);
                    if (CrcGenerator.ValidateCrc(fileBean.LocalPath, fileBean.CRC, true))
                    {
                        if (this.logger.IsLoggeable(Level.Fine))
                            this.logger.Log(Level.Fine, fileBean.LocalPath + " CRC matched with the local file CRC, this file won't be downloaded");
                        return true;
                    }
                    else
                    {
                        this.logger.Log(Level.Warning, fileBean.LocalPath + " CRC " + fileBean.CRC + " didn't matched with the local file CRC, " +
                            "this file will be downloaded and the current file in the client system will be deleted.");
                        // The hash and the title are read before the delete, since both need the
                        // file's content.
                        String _fileSHA256Hash = CrcGenerator.GetSHA256Hash(fileBean.LocalPath);
                        EnvironmentUtilities.RecordCrcFailedFileInCache(fileBean.LocalPath, _fileSHA256Hash, GetPackageTitleName(fileBean.LocalPath));
                        File.Delete(fileBean.LocalPath);
                    }
                }
            }
            else
            {
                if (File.Exists(fileBean.LocalPath))
                {
                    this.logger.Log(Level.Warning, fileBean.LocalPath + " does not have a CRC, since it's not a candidate file to be cached, it will be erased.");
                    File.Delete(fileBean.LocalPath);
                }
            }
            return false;
        }
        /// <summary>
        /// Obtain the Title/Desc from a XML file
        /// </summary>
        /// <param name="fileLocation"></param>
        /// <returns></returns>
        private string GetPackageTitleName(string fileLocation)
        {
            XmlDocument xmlDOc = new XmlDocument();
            xmlDOc.PreserveWhitespace = true;
            try
            {
                xmlDOc.Load(fileLocation);
            }
            catch (XmlException)
            {
                return Path.GetFileName(fileLocation);
            }
            if (!ValidadeXML(xmlDOc))
            {
                this.logger.Log(Level.Info, "Validate Package xml failed");
                return Path.GetFileName(fileLocation);
            }
            return xmlDOc.DocumentElement.SelectSingleNode("//Title/Desc").InnerText;
        }
        /// <summary>
        /// This Method checks the trust status of the XML.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private static bool ValidadeXML(XmlDocument xml)
        {
            // Only TrustStatus.Success counts as valid; every other status makes the caller use
            // the file name.
            XMLFileValidator xfv = new XMLFileValidator();
            return (xfv.GetTrustStatus(xml) == TrustStatus.Success);
        }

        public IList FileToDownloadBeanList
        {
            get { return fileToDownloadBeanList; }
            set { fileToDownloadBeanList = value; }
        }

        public string[] Certificates
        {
            get { return certificates; }
            set { certificates = value; }
        }

        public long TotalBytes
        {
            get { return totalBytes; }
        }

        public int TotalUpdatesToDownload
        {
            get { return totalUpdatesToDownload; }
        }

        public int DownloadFileCount
        {
            get { return downloadFileCount; }
        }

        /// <summary>
        /// Includes the bytes of the file in transfer, e.g. 4096 finished bytes plus 1000 from the
        /// current downloader gives 5096.
        /// </summary>
        public long DownloadedBytes
        {
            get
            {
                if (currentDownloader != null)
                {
                    return currentDownloader.DownloadedBytes + downloadedBytes;
                }
                else
                {
                    return downloadedBytes;
                }
            }
        }

        public long RemainingBytes
        {
            // Uses only finished beans, so it does not shrink while a file is in transfer.
            get { return totalBytes - downloadedBytes; }
        }

        /// <summary>
        /// Percentage truncated toward zero: with 2048 finished bytes, 1024 bytes of the current
        /// file and a totalBytes of 8192 it returns (int)37.5 = 37. It reports 100 whenever
        /// finished is set, including after Cancel, and any exception while reading the values
        /// gives 0.
        /// </summary>
        public int Progress
        {
            get
            {
                try
                {
                    if (this.finished)
                    {
                        return 100;
                    }
                    else
                    {
                        if (currentDownloader == null)
                        {
                            // Avoids dividing by zero before any size is known.
                            if (totalBytes == 0)
                                return 0;
                            return (int)((((double)downloadedBytes) / totalBytes) * 100);
                        }
                        else
                        {
                            if (downloadedBytes == 0 && currentDownloader == null)
                                return 0;
                            return (int)((((double)downloadedBytes + currentDownloader.DownloadedBytes) / totalBytes) * 100);
                        }
                    }
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Passed to each per-file downloader as its BlockSize.
        /// </summary>
        public int BlockSize
        {
            set { blockSize = value; }
        }

        public int RetryLimit
        {
            set { retryLimit = value; }
        }

        /// <summary>
        /// Seconds between attempts; converted to milliseconds with SECOND.
        /// </summary>
        public int RetryWaitTime
        {
            set
            {
                retryWaitTime = value;
            }
        }

        public ILogger Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        public IConnectionSettings ConnectionSettingsHandler
        {
            set { connectionSettings = value; }
        }

        /// <summary>
        /// Setting this to false skips the free-space check in SetTotalBytes.
        /// </summary>
        public bool CheckAvailableDiskSpace
        {
            set { checkAvailableDiskSpace = value; }
        }

        /// <summary>
        /// When it is null no User-Agent header is added to the requests.
        /// </summary>
        public string UserAgent
        {
            set { userAgent = value; }
        }

        /// <summary>
        /// Sample run: two beans with Size 0, so their sizes come from HEAD requests. The download
        /// runs on a worker thread while ProgressClass polls on the calling thread. The certificate
        /// names are handed to each downloader as its Certificates.
        /// </summary>
        public static void Main()
        {
            FileToDownloadBean fileToDownloadBean1 =
                new FileToDownloadBean();
            fileToDownloadBean1.LocalPath =
                @"c:/test/downloads/pack1.exe";
            fileToDownloadBean1.ServerPath = "https://localhost/pack1.exe";
            fileToDownloadBean1.CRC =
                "7256F21C1AFE0FAC766FC124D3D43CEFF986A045";
            fileToDownloadBean1.Size = 0;

            FileToDownloadBean fileToDownloadBean2 =
                new FileToDownloadBean();
            fileToDownloadBean2.LocalPath =
                @"c:/test/downloads/java.zip";
            fileToDownloadBean2.ServerPath =
                "https://localhost/java.zip";
            fileToDownloadBean2.CRC =
                "BD889FC6F07E0D62AC0FF733F688B89B0CF94EEE";
            fileToDownloadBean2.Size = 0;

            ArrayList fileToDownloadBeanList =
                new ArrayList();
            fileToDownloadBeanList.Add(fileToDownloadBean1);
            fileToDownloadBeanList.Add(fileToDownloadBean2);

            string[] certificateNames = new string[3]
            {
                             ".vendor-a.example",
                             "localhost",
                             ".vendor-b.example"
            };

            HttpsFileDownloader httpsFileDownloader =
                new HttpsFileDownloader();
            httpsFileDownloader.fileToDownloadBeanList =
                fileToDownloadBeanList;
            httpsFileDownloader.Certificates = certificateNames;
            httpsFileDownloader.BlockSize = 1024;

            System.Threading.Thread thread =
                new System.Threading.Thread(httpsFileDownloader.StartDownloadProcess);
            thread.Start();

            ProgressClass progressClass =
                new ProgressClass(httpsFileDownloader);
        }
    }

    /// <summary>
    /// The constructor blocks, polling Progress every 500 ms until it reports 100, and then waits
    /// for a line of console input. An exception inside the loop also waits for input before
    /// leaving.
    /// </summary>
    class ProgressClass
    {
        public ProgressClass(HttpsFileDownloader downloader)
        {
            try
            {
                Console.WriteLine("Start: " + downloader.Progress);
                while (downloader.Progress < 100)
                {
                    Console.Write("Progress: " + downloader.Progress + "%. ");
                    if (downloader.TotalBytes != 0)
                    {
                        Console.Write(downloader.DownloadedBytes + " / " + downloader.TotalBytes);
                    }
                    Console.WriteLine();
                    Thread.Sleep(500);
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

    /// <summary>
    /// Orders beans by ServerPath, ignoring case. Objects that are not FileToDownloadBean compare
    /// as a null path, which sorts before any non-null path.
    /// </summary>
    public class myReverserClass : IComparer
    {
        int IComparer.Compare(Object x, Object y)
        {
            FileToDownloadBean fileX = x as FileToDownloadBean;
            FileToDownloadBean fileY = y as FileToDownloadBean;
            return new CaseInsensitiveComparer().Compare(fileX?.ServerPath, fileY?.ServerPath);
        }
    }

}
