/*
 * Downloads a list of file entries from a share or through a UNC connector into their local paths,
 * tracking byte counts and checking CRCs. StartDownLoader drives each run in a fixed order. It
 * sorts the list and sums the sizes with a free-space check. Then, for each entry, CacheFiles
 * keeps or removes any local copy, the file is fetched through the connector or streamed from the
 * server path, and CacheAfterFiles deletes a copy whose CRC does not match. The cancelled flag set
 * by Cancel is polled between these steps and inside the copy loop, so a cancel takes effect at
 * the next check. A failure in one entry marks it Failed and the loop moves on, except a
 * ConnectionFailureException with one specific message, which ends the run; the authenticator is
 * disconnected in a finally block on every exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Telrevex.UNC_Authenticator;
using Telrevex.Util;
using Telrevex.Util.Log;
using Telrevex.UNCObject;
using Telrevex.ConnectionSettings;

namespace Telrevex.FileDownloader
{
    /// <summary>
    /// Byte counters and the cancel flag live on the instance, so one instance runs one download
    /// list at a time.
    /// </summary>
    public class IndexRepositoryDownloader : DownloadReporter
    {
        /// <summary>
        /// Untyped list; entries are read back with an `as` cast, so an element of another type is
        /// seen as null.
        /// </summary>
        IList filetodownloadbeanlist;
        /// <summary>
        /// DownloadedBytes and TotalBytes are only ever added to, and Reset does not clear them, so
        /// they keep growing across repeated runs on one instance.
        /// </summary>
        long downloadedbytes;
        long totalbytes;
        /// <summary>
        /// Set by Cancel and cleared only by Reset, which GeneralDownload calls; StartDownLoader on
        /// its own does not clear it.
        /// </summary>
        bool cancelled = false;
        IUncAuthenticator unc;
        ILogger logger = null;
        /// <summary>
        /// The literal is two backslashes, the prefix of a UNC path.
        /// </summary>
        const string DOUBLE_SLASHES = "\\\\";
        /// <summary>
        /// the number of bytes which the HttpsDownloader uses as block to download a file
        /// </summary>
        private int blockSize = 8192;

        /// <summary>
        /// When false, CRC checks still run for server paths that begin with HTTPS, compared after
        /// trimming and upper-casing.
        /// </summary>
        private bool needCheckCRC = true;

        public ILogger Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        public bool Cancelled
        {
            get { return cancelled; }
        }

        public IList FileToDownloadBeanList
        {
            get { return filetodownloadbeanlist; }
            set { filetodownloadbeanlist = value; }
        }

        /// <summary>
        /// Multiplies before dividing so that integer division keeps whole percents: 250 of 1000
        /// bytes gives 25000 / 1000 = 25. A zero total returns 0 instead of dividing by zero.
        /// </summary>
        public int Progress
        {
            get
            {
                if (totalbytes != 0)
                    return (int)(((DownloadedBytes * 100) / TotalBytes));
                return 0;
            }
        }

        public long TotalBytes
        {
            get { return totalbytes; }
            set { totalbytes = value; }
        }

        public long DownloadedBytes
        {
            get { return downloadedbytes; }
            set { downloadedbytes = value; }
        }

        /// <summary>
        /// Based on the Size values summed by SetTotalSize, not on actual file lengths.
        /// </summary>
        public long RemainingBytes
        {
            get { return TotalBytes - downloadedbytes; }
        }

        public int BlockSize
        {
            get { return blockSize; }
            set { blockSize = value; }
        }

        /// <summary>
        /// Must be set before StartDownLoader, because its finally block and Download's reconnect
        /// step call Disconnect on it.
        /// </summary>
        public IUncAuthenticator Authenticator
        {
            set { unc = value; }
        }

        public IndexRepositoryDownloader()
        {
        }

        /// <summary>
        /// With checking off and a non-HTTPS server path, CacheFiles does not validate an existing
        /// local file, so that file is recorded and deleted and then downloaded again.
        /// </summary>
        public IndexRepositoryDownloader(bool checkCRC)
        {
            needCheckCRC = checkCRC;
        }

        /// <summary>
        /// Adds each entry's Size to TotalBytes; a null entry adds 0. The free-space check uses
        /// only the drive root of the last entry's LocalPath: "C:\x\y" gives "C:\", which is
        /// trimmed to "C:". A total at or above the free space throws NotEnoughDiskSpace. A cancel
        /// returns before the check.
        /// </summary>
        public void SetTotalSize()
        {
            FileToDownloadBean filedescri = null;
            for (int i = 0; i < filetodownloadbeanlist.Count; i++)
            {
                if (Cancelled)
                    return;
                filedescri = (filetodownloadbeanlist[i] as FileToDownloadBean);
                TotalBytes = TotalBytes + (filedescri?.Size ?? 0);
            }
            // there is no abnormal if DiskSpace cannot be calculated (UNC path set when AlwyasDownload==false)
            if (filedescri != null && (UInt64)this.TotalBytes >= (UInt64)DiskUtilities.AvailableDiskSpaceByAPI(Path.GetPathRoot(filedescri.LocalPath).TrimEnd(Path.DirectorySeparatorChar)))
            {
                // Free space cannot be measured for a UNC path, so only an info line is logged and
                // the run goes on.
                if (filedescri.LocalPath.StartsWith(DOUBLE_SLASHES))
                {
                    logger.Log(Level.Info, "The disk space not enough exception was not thrown because the diskspace can not be calculated");
                }
                else
                {
                    logger.Log(Level.Severe, "The disk space is not enough");
                    throw new NotEnoughDiskSpace();
                }
            }
            logger.Log(Level.Info, "TotalBytes was calculated without any problems");
        }

        /// <summary>
        /// Runs before a download to decide whether a local copy can be reused. With no CRC, any
        /// local file is deleted so that a fresh copy is fetched. When the CRC matches, the size
        /// counts as downloaded and the status AlreadyDownloaded makes Download return at once.
        /// </summary>
        public void CacheFiles(FileToDownloadBean bean)
        {
            if (Cancelled)
                return;
            if (bean.CRC == null)
            {
                if (File.Exists(bean.LocalPath))
                {
                    DiskUtilities.DeleteFileLongPath(bean.LocalPath);
                }
                return;
            }
            if (File.Exists(bean.LocalPath))
            {
                //http and https need check CRC
                if (needCheckCRC || bean.ServerPath.Trim().ToUpper().StartsWith("HTTPS"))
                {
                    if (CrcGenerator.ValidateCrc(bean.LocalPath, bean.CRC, true))
                    {
                        logger.Log(Level.Fine, "the File " + bean.LocalPath + " already Exist in the local path");
                        DownloadedBytes = DownloadedBytes + bean.Size;
                        bean.Status = DownloadStatus.AlreadyDownloaded;
                        return;
                    }
                }
               
                // The copy is recorded and removed because Download opens the target with
                // FileMode.CreateNew, which throws if the file is still there.
                EnvironmentUtilities.RecordCrcFailedFileInCache(bean.LocalPath, "", "");
                DiskUtilities.DeleteFileLongPath(bean.LocalPath);
            }
        }

        /// <summary>
        /// Checks the CRC again after the download and deletes a mismatching file. The bean's
        /// status is left as it is. A null CRC or a missing file skips the check.
        /// </summary>
        public void CacheAfterFiles(FileToDownloadBean bean)
        {
            //http and https need check CRC
            if (!needCheckCRC && !bean.ServerPath.Trim().ToUpper().StartsWith("HTTPS"))
                return;

            if (Cancelled)
                return;
            if (bean.CRC != null && File.Exists(bean.LocalPath) && !CrcGenerator.ValidateCrc(bean.LocalPath, bean.CRC, true))
            {
                EnvironmentUtilities.RecordCrcFailedFileInCache(bean.LocalPath, "", "");
                DiskUtilities.DeleteFileLongPath(bean.LocalPath);
                logger.Log(Level.Info, "the File " + bean.LocalPath + " was deleted after being downloaded because didn't matched with the CRC reveived from the local repository");
            }
        }

        /// <summary>
        /// The answer is read from the connector's Current after DoEvent, so the two calls must
        /// stay in this order. It is false when there is no connector or Current is not a
        /// GeneralStatus.
        /// </summary>
        private bool IsFileExist(string filePath)
        {
            bool isExist = false;
            var connector = UNCAuthenticator.UNCConnector;
            if (connector != null)
            {
                connector.DoEvent(Telrevex.UNCObject.UNCAction.IsFileExist, filePath);
                isExist = (connector.Current as GeneralStatus)?.IsSuccess ?? false;
                logger.Log(Level.Info, "check file: " + filePath + "from connector is: " + isExist.ToString());
            }
            return isExist;
        }

        /// <summary>
        /// Same as IsFileExist, but it asks the connector about a folder.
        /// </summary>
        private bool IsFolderExist(string filePath)
        {
            bool isExist = false;
            var connector = UNCAuthenticator.UNCConnector;
            if (connector != null)
            {
                connector.DoEvent(Telrevex.UNCObject.UNCAction.IsFolderExist, filePath);
                isExist = (connector.Current as GeneralStatus)?.IsSuccess ?? false;
                logger.Log(Level.Info, "check folder: " + filePath + "from connector is: " + isExist.ToString());
            }
            return isExist;
        }

        /// <summary>
        /// Checks that the folder exists, then the file, both through the connector; with no
        /// connector both checks are false, so the entry is marked Failed. Every exception is
        /// caught here and marks the bean Failed, so this method never throws to StartDownLoader.
        /// It reports the size through ReturnDownloadedSize but does not add to DownloadedBytes.
        /// </summary>
        public void DownloadViaConnector(FileToDownloadBean bean)
        {
            long _downloadedBytesDuringDownload = 0;
            try
            {
                if (!IsFolderExist(Path.GetDirectoryName(bean.ServerPath)))
                {
                    logger.Log(Level.Info, "Starting to connect to: " + bean.ServerPath);
                    throw new Exception("the folder does not exist int the server path");
                }

                if (!IsFileExist(bean.ServerPath))
                {
                    throw new Exception("the file does not exist int the server path");
                }
                if (!Directory.Exists(Path.GetDirectoryName(bean.LocalPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(bean.LocalPath));
                }
                if (Cancelled)
                    return;

                var connector = UNCAuthenticator.UNCConnector;
                if (connector != null)
                {
                    bool finished = false;
                    if (!connector.DoEventDownloadBean(bean, ref finished, null))
                    {
                        throw new Exception("the file did not download from the unc connector");
                    }
                    // Falls back to 0 when the connector's Current is not a DownloadStatus.
                    _downloadedBytesDuringDownload = (connector.Current as Telrevex.UNCObject.DownloadStatus)?.DownloadSize ?? 0L;
                }
                ReturnDownloadedSize(_downloadedBytesDuringDownload);
                logger.Log(Level.Info, "the File to download is completed: " + bean.ServerPath);
            }
            catch (Exception ex)
            {
                logger.Log(Level.Severe, "the file did not download, some error were found", ex);
                bean.Status = DownloadStatus.Failed;
            }
        }
        
        /// <summary>
        /// Copies the file in BlockSize chunks. After each chunk it adds to DownloadedBytes and
        /// reports the running count for this file. A 20000-byte file with the 8192 default reports
        /// 8192, 16384 and 20000, and then an empty read ends the loop. A cancel in mid-copy
        /// returns with the partial file left on disk; the finally block still closes the streams.
        /// </summary>
        public void Download(FileToDownloadBean bean)
        {
            long _downloadedBytesDuringDownload = 0;
            FileStream filestreamwrited = null;
            FileStream filestreamread = null;
            BinaryWriter brwriter = null;
            BinaryReader brreader = null;
            byte[] buffer;
            if (bean.Status == DownloadStatus.AlreadyDownloaded)
                return;

            try
            {
                // When the server folder cannot be seen, the authenticator is reconnected to that
                // folder before the file check.
                if (!Directory.Exists(Path.GetDirectoryName(bean.ServerPath)))
                {
                    unc.Disconnect();
                    logger.Log(Level.Info, "Starting to connect to: " + bean.ServerPath);
                    unc.Connect(Path.GetDirectoryName(bean.ServerPath));
                }

                if (!File.Exists(bean.ServerPath))
                {
                    throw new Exception("the file does not exist int the server path");
                }

                if (!Directory.Exists(Path.GetDirectoryName(bean.LocalPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(bean.LocalPath));
                }

                // CreateNew throws if the target exists; CacheFiles deletes stale copies
                // beforehand for this reason.
                filestreamwrited = new FileStream(bean.LocalPath, FileMode.CreateNew);
                brwriter = new BinaryWriter(filestreamwrited);
                filestreamread = new FileStream(bean.ServerPath, FileMode.Open, FileAccess.Read);
                brreader = new BinaryReader(filestreamread);
                // The first chunk is read before the loop; ReadBytes returns an empty array at the
                // end of the file, which ends the loop.
                buffer = brreader.ReadBytes(BlockSize);
                if (Cancelled)
                    return;
                while (buffer.Length != 0)
                {
                    brwriter.Write(buffer);
                    DownloadedBytes = DownloadedBytes + buffer.Length;
                    _downloadedBytesDuringDownload = _downloadedBytesDuringDownload + buffer.Length;

                    ReturnDownloadedSize(_downloadedBytesDuringDownload);
                    buffer = brreader.ReadBytes(BlockSize);
                    if (Cancelled)
                        return;
                }
                logger.Log(Level.Info, "the File to download is completed: " + bean.ServerPath);
            }
            catch (Exception ex)
            {
                logger.Log(Level.Severe, "the file did not download, some error were found", ex);
                bean.Status = DownloadStatus.Failed;
                //Added the following lines to deal with log repository not accessible, throw exception and log it.
                if (ex is Telrevex.UNC_Authenticator.ConnectionFailureException && ex.Message == "Unable to access local repository")
                {
                    // Only this connection failure leaves the method; StartDownLoader's per-file
                    // catch throws it again, so the whole run stops. Other errors only mark the
                    // bean Failed.
                    throw ex;
                }                
            }
            finally
            {
                // Closing a wrapper also closes its stream, and a second Close on a FileStream
                // does nothing, so this order is harmless.
                if (brwriter != null)
                    brwriter.Close();
                if (brreader != null)
                    brreader.Close();
                if (filestreamwrited != null)
                    filestreamwrited.Close();
                if (filestreamread != null)
                    filestreamread.Close();
            }
        }

        /// <summary>
        /// Takes effect only where the flag is polled. Logger is checked for null here, unlike in
        /// most other methods.
        /// </summary>
        public void Cancel()
        {
            cancelled = true;
            if (Logger != null)
                Logger.Log(Level.Info, "the downloader process was cancelled for the user");
        }

        /// <summary>
        /// Sorts a copy with myReverserClass and then swaps in the copy as the list. With more than
        /// one entry it logs through Logger, so Logger must be set.
        /// </summary>
        public void SortList()
        {
            if (FileToDownloadBeanList.Count <= 1)
                return;
            ArrayList arreglo = new ArrayList(FileToDownloadBeanList);
            System.Collections.IComparer myReverser = new myReverserClass();
            arreglo.Sort(myReverser);
            FileToDownloadBeanList = arreglo;
            Logger.Log(Level.Info, "the list was satisfactorily ordered");
        }

        /// <summary>
        /// Wraps the single bean in a one-element list, stores the callback in downDelegate, clears
        /// the cancel flag and runs synchronously. A null bean does nothing.
        /// </summary>
        public void GeneralDownload(FileToDownloadBean bean, downloadingDelegate downDelegate)
        {
            if (bean != null)
            {
                FileToDownloadBeanList = new FileToDownloadBean[] { bean };
                this.downDelegate = downDelegate;
                Reset();
                StartDownLoader();
            }
        }

        private void Reset()
        {
            cancelled = false;
        }

        /// <summary>
        /// Sorting and sizing must come before the loop, because the loop walks the sorted list and
        /// Progress needs TotalBytes. A NotEnoughDiskSpace from SetTotalSize reaches the outer
        /// catch, which logs it and throws it again.
        /// </summary>
        public void StartDownLoader()
        {
            FileToDownloadBean beanfile = null;
            try
            {
                SortList();
                SetTotalSize();
                if (Cancelled)
                    return;
                for (int i = 0; i < filetodownloadbeanlist.Count; i++)
                {
                    try
                    {
                        beanfile = (filetodownloadbeanlist[i] as FileToDownloadBean);
                        //                                  this is for CRC
                        CacheFiles(beanfile);
                        if (Cancelled)
                            return;
                        // A static switch on the authenticator picks the transport for every
                        // entry.
                        if (UNCAuthenticator.ConnectFromConnector)
                            DownloadViaConnector(beanfile);
                        else
                            Download(beanfile);
                        logger.Log(Level.Info, "download file from: " + beanfile.ServerPath + "\n\rconnectFromConnector = " + UNCAuthenticator.ConnectFromConnector.ToString());

                        if (Cancelled)
                            return;
                        //                                  this is for CRC
                        CacheAfterFiles(beanfile);
                        if (Cancelled)
                            return;
                    }
                    catch (Exception ex)
                    {
                        // A failure in one entry is logged, marked Failed and skipped so that the
                        // next entries still run.
                        logger.Log(Level.Info, "Some errors were found in this package " + beanfile.ServerPath + " " + ex);
                        beanfile.Status = DownloadStatus.Failed;

                        //Added the following lines to deal with log repository not accessible, throw exception and log it.
                        if (ex is Telrevex.UNC_Authenticator.ConnectionFailureException && ex.Message == "Unable to access local repository")
                        {
                            throw ex;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Log(Level.Info, "Some errors were found during the downloader process and it was cancelled " + e, e);
                throw e;
            }
            finally
            {
                // Runs on every exit, including the early returns after a cancel.
                unc.Disconnect();
            }
            logger.Log(Level.Info, "the Downloader process was finished without problems");
        }

        /// <summary>
        /// Builds ten sample entries that alternate between two share folders. Only entries 0 to 2
        /// get a Size (60, 61 and 62), so SetTotalSize adds 183 plus the sizes the others keep from
        /// construction.
        /// </summary>
        public static void Main(string[] args)
        {
            FileToDownloadBean[] beanfiles = new FileToDownloadBean[10];
            for (int i = 0; i < 10; i++)
            {
                FileToDownloadBean bean = new FileToDownloadBean();
                if ((i % 2) == 0)
                {
                    bean.ServerPath = "\\\\203.0.113.10\\shared\\usera\\doc" + i + ".txt";
                }
                else
                {
                    bean.ServerPath = "\\\\203.0.113.10\\shared\\userb\\doc" + i + ".txt";
                }
                bean.LocalPath = @"C:\Documents and Settings\user\My Documents\localRepository\doc" + i + ".txt";
                if (i < 3)
                    bean.Size = 60 + i;
                bean.CRC = "123456789" + i;
                bean.Status = DownloadStatus.Downloaded;
                beanfiles[i] = bean;
            }
            IndexRepositoryDownloader localdownloader = new IndexRepositoryDownloader(true);
            localdownloader.FileToDownloadBeanList = beanfiles;
            localdownloader.StartDownLoader();
        }
    }
}
