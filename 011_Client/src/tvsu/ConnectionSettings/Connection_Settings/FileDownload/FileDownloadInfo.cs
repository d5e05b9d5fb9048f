/*
 * Tracks one file's download on disk so it can be resumed. Data goes to LocalPath plus ".$tmp",
 * and when the bean carries a CRC a side file at LocalPath plus ".$tmp.cfg" holds the text
 * "bytes;crc". Begin must run before any data is written: it decides whether the target is already
 * valid, whether the partial temp file can be resumed, or whether both side files are recreated
 * empty. The downloader then writes to TempFilePath, advances DownloadSize, sets DlStatus and
 * calls End. End renames the temp file over LocalPath, checks the CRC and sets the bean's status,
 * then deletes the side files or saves progress for a later resume.
 */
using System;
using Tvsu.Util.Log;
using Telrevex.ConnectionSettings;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using Telrevex.FileDownloader;
using Telrevex.Util;


namespace Tvsu.FileDownloader
{
    /// <summary>
    /// Information of the file to download.
    /// </summary>
    /// <remarks>
    /// </remarks>
    public class FileDownloadInfo
    {
        /// <summary>
        /// Extension to use when downloaded
        /// </summary>
        private static String DOWNLOADINFO_EXT = ".$tmp.cfg";
        /// <summary>
        /// Suffix of the file that receives downloaded bytes; End moves it onto LocalPath once the
        /// download finishes.
        /// </summary>
        private static String DOWNLOADTEMP_EXT = ".$tmp";

        /// <summary>
        /// Both paths are fixed in the constructor from the bean's LocalPath, e.g. "a.exe" gives
        /// "a.exe.$tmp.cfg" and "a.exe.$tmp".
        /// </summary>
        private string infoFilePath;
        private string tempFilePath;
        /// <summary>
        /// Starts at BeginDownloaded, is changed by Begin and by the downloader through DlStatus,
        /// and is read by End to pick the bean's final status.
        /// </summary>
        private FileDownloadStatus downloadStatus;
        /// <summary>
        /// Holds the bean's CRC, or the value read back from the info file during a resume; it is
        /// the second field written by ToString.
        /// </summary>
        private string crc = string.Empty;
        /// <summary>
        /// Bytes already in the temp file; it doubles as the write offset for a resume and is
        /// persisted only when End saves progress.
        /// </summary>
        private long downloadsize;
        private long totalSize;
        /// <summary>
        /// False when the bean has no CRC; then no info file is written, so a partial download is
        /// never resumed and an existing target file is always replaced.
        /// </summary>
        private bool bCheckCrc = true;
        private FileToDownloadBean bean;

        /// <summary>
        /// The native rename is used because MOVEFILE_REPLACE_EXISTING lets the finished temp file
        /// overwrite an existing target file in one call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "MoveFileEx")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool MoveFileEx(String lpExistingFileName, String lpNewFileName, int dwFlags);
        private const int MOVEFILE_REPLACE_EXISTING = 0x00000001;
        private TvsuLogger logger = TvsuLogger.Instance;

        #region Properties

        /// <summary>
        /// Entity with the file information.
        /// </summary>
        public FileToDownloadBean Bean
        {
            get
            {
                return bean;
            }
        }

        /// <summary>
        /// Status of the file download.
        /// </summary>
        public FileDownloadStatus DlStatus
        {
            set
            {
                downloadStatus = value;
            }
            get
            {
                return downloadStatus;
            }
        }

        /// <summary>
        /// Path to the records file.
        /// </summary>
        public string InfoFilePath
        {
            get
            {
                return infoFilePath;
            }
        }

        /// <summary>
        /// Path to the downloaded file before coping to the expected name.
        /// </summary>
        public string TempFilePath
        {
            get
            {
                return tempFilePath;
            }
        }

        /// <summary>
        /// CRC of the file.
        /// </summary>
        public string CRC
        {
            get
            {
                return crc;
            }
        }

        /// <summary>
        /// Size that has been downloaded.
        /// </summary>
        public long DownloadSize
        {
            set
            {
                downloadsize = value;
            }
            get
            {
                return downloadsize;
            }
        }

        /// <summary>
        /// File 
        /// </summary>
        public long TotalSize
        {
            get
            {
                return totalSize;
            }
        }

        public TvsuLogger Logger
        {
            get
            {
                return logger;
            }
            set
            {
               logger=value;
            }
        }

        public bool BCheckCRC
        {
            get
            {
                return bCheckCrc;
            }
        }

        #endregion

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        /// <param name="aBean">Entity with the file information.</param>
        public FileDownloadInfo(FileToDownloadBean aBean)
        {
            // A null or empty CRC turns off CRC checking and resume support, and crc then stays
            // empty.
            if ((aBean.CRC == null) || aBean.CRC.Equals(String.Empty))
            {
                this.bCheckCrc = false;
            }
            else
            {
                this.crc = aBean.CRC;
            }
            this.bean = aBean;

            this.downloadStatus = FileDownloadStatus.BeginDownloaded;
            this.infoFilePath = this.bean.LocalPath + DOWNLOADINFO_EXT;
            this.tempFilePath = this.bean.LocalPath + DOWNLOADTEMP_EXT;
            this.totalSize = this.bean.Size;
            this.downloadsize = 0;
        }

        /// <summary>
        /// Delete log files if they exist.
        /// </summary>
        public void DeleteLogAndTempFiles()
        {

            // Each file is removed only if present, so the call does nothing for a file that is
            // missing.
            if (System.IO.File.Exists(this.TempFilePath))
            {
                System.IO.File.Delete(this.TempFilePath);
            }
            if (System.IO.File.Exists(this.InfoFilePath))
            {
                System.IO.File.Delete(this.InfoFilePath);
            }
        }

        /// <summary>
        /// Create log file to track the downloading
        /// </summary>
        private void createLogAndTempFiles()
        {
            // Starts over: old data and record are removed and the counters reset, so the download
            // restarts from byte 0.
            DeleteLogAndTempFiles();
            this.downloadsize = 0;
            this.downloadStatus = FileDownloadStatus.BeginDownloaded;

            // Leaves an empty temp file, so a later resume check sees length 0.
            using (FileStream fs = File.Create(TempFilePath))
            {
                fs.Close();
            }

            // The info file is written only with CRC checking on; its first content is "0;" plus
            // the CRC, matching the zero size just set.
            if (bCheckCrc)
            {
                using (FileStream fs = File.Create(InfoFilePath))
                {
                    byte[] info = new System.Text.ASCIIEncoding().GetBytes(this.ToString());
                    // Add some information to the file.
                    fs.Write(info, 0, info.Length);
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Verify that a validated resource is already downloaded by comparing CRCs.
        /// </summary>
        private void verifyDownloadedFile()
        {
            // Called when LocalPath already exists: a file whose CRC matches is kept and marked
            // complete at full size; otherwise it is recorded as failed, deleted, and the download
            // restarts.
            if (bCheckCrc)
            {
                if (CrcGenerator.ValidateCrc(bean.LocalPath, bean.CRC, true))
                {
                    this.downloadsize = bean.Size;
                    this.downloadStatus = FileDownloadStatus.AlreadyDownloaded;
                    DeleteLogAndTempFiles();
                }
                else
                {
                    EnvironmentUtilities.RecordCrcFailedFileInCache(bean.LocalPath, String.Empty, String.Empty);
                    File.Delete(bean.LocalPath);
                    createLogAndTempFiles();
                }
            }
            else
            {
                // Without a CRC an existing file cannot be verified, so it is deleted and
                // downloaded again.
                File.Delete(bean.LocalPath);
                createLogAndTempFiles();
            }
        }

        /// <summary>
        /// Parses the "size;crc" text written by ToString, e.g. "4096;ABCD" gives size 4096 and CRC
        /// ABCD. It accepts the text only if StringUtilities.Compare matches that CRC with the
        /// bean's and the temp file is exactly 4096 bytes long. Text with no ';', a bad number or
        /// CRC checking off returns false.
        /// </summary>
        private bool varifyInfo(string str)
        {
            string[] nCrcNum = str.Split(';');
            bool bRet = false;
            if (!bCheckCrc)
            {
                return bRet;
            }

            try
            {
                if (nCrcNum.Length >= 2)
                {
                    // On success DownloadSize becomes the resume offset; on a mismatch it is reset
                    // to 0 and the caller recreates the files.
                    this.downloadsize = long.Parse(nCrcNum[0]);
                    this.crc = nCrcNum[1];

                    FileInfo tempFile = new System.IO.FileInfo(TempFilePath);

                    if ((StringUtilities.Compare(bean.CRC, this.crc, true)) && (tempFile.Length == this.downloadsize))
                    {
                        bRet = true;
                    }
                    else
                    {
                        this.downloadsize = 0;
                        this.crc = bean.CRC;
                    }
                }
            }
            catch (Exception e)
            {
                
            }
            return bRet;
        }

        /// <summary>
        /// Reads the whole info file in 1024-byte chunks as ASCII; a read failure returns whatever
        /// text was gathered, empty if the file could not be opened, which varifyInfo then rejects.
        /// </summary>
        private string readLogFile()
        {
            FileStream fs = null;
            BinaryReader br = null;
            string strTemp = string.Empty;
            try
            {
                fs = new FileStream(InfoFilePath, FileMode.Open, FileAccess.Read);
                br = new BinaryReader(fs);
                byte[] inf = br.ReadBytes(1024);
                while (inf.Length != 0)
                {
                    strTemp += System.Text.Encoding.ASCII.GetString(inf);
                    inf = br.ReadBytes(1024);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (br != null)
                {
                    br.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                }
            }
            return strTemp;
        }

        /// <summary>
        /// Start the downloading process. Open or create the log file and verify if the output file already exists.
        /// </summary>
        public void Begin()
        {
            // Cases are tried in order. A bean already marked Success needs nothing. A missing
            // folder is created and a fresh start made. An existing target is verified. A temp and
            // info pair is resumed if its record checks out. Anything else starts fresh.
            try
            {
                if (bean.Status == DownloadStatus.Success)
                {
                    downloadStatus = FileDownloadStatus.AlreadyDownloaded;
                    return;
                }
                if (!Directory.Exists(Path.GetDirectoryName(TempFilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(TempFilePath));
                    createLogAndTempFiles();
                }
                else if (File.Exists(bean.LocalPath))
                {
                    verifyDownloadedFile();
                }

                else if (bCheckCrc && File.Exists(TempFilePath) && File.Exists(InfoFilePath))
                {
                    string str = readLogFile();

                    if (varifyInfo(str) == false)
                    {
                        createLogAndTempFiles();
                    }
                }
                else
                {
                    createLogAndTempFiles();
                }

            }
            catch (Exception)
            {
                // Any failure, including from file creation or deletion, surfaces as a plain
                // Exception with this fixed message, and the original is not attached.
                throw new Exception("Some error happen in FileDownloadInfo::Begin function");
            }
        }

        /// <summary>
        /// Returns false when the temp file is missing, otherwise the result of MoveFileEx, which
        /// replaces LocalPath if it exists.
        /// </summary>
        private bool changeFileName(String source, String target)
        {
            if (File.Exists(source))
            {
                return MoveFileEx(source, target, MOVEFILE_REPLACE_EXISTING);
            }
            return false;
        }

        /// <summary>
        /// End the downloading process updating FileBean status and refreshing log file.
        /// </summary>
        public void End()
        {
            // Maps DlStatus to the bean's status. AlreadyDownloaded gives Success; Cancel, Failed
            // and NotFoundAlready give Error; DownLoadFinished gives Downloaded after the rename
            // and CRC check; any other state gives Error.
            try
            {
                if (downloadStatus == FileDownloadStatus.AlreadyDownloaded)
                {
                    bean.Status = DownloadStatus.Success;

                }
                else if ((downloadStatus == FileDownloadStatus.Cancel) || (downloadStatus == FileDownloadStatus.Failed) || (downloadStatus == FileDownloadStatus.NotFoundAlready))
                {
                    bean.Status = DownloadStatus.Error;
                }
                else if (downloadStatus == FileDownloadStatus.DownLoadFinished)
                {
                    // The temp file must be renamed before the CRC check, since the check reads
                    // LocalPath.
                    if (!(changeFileName(TempFilePath, bean.LocalPath)))
                    {
                        bean.Status = DownloadStatus.Error;
                    }
                    else
                    {
                        if (bCheckCrc)
                        {
                            if (!(Telrevex.Util.StringUtil.CheckFileCRC(bean.LocalPath, bean.CRC)))
                            {
                                string sha = CrcGenerator.GetSHA256Hash(bean.LocalPath);

                                EnvironmentUtilities.RecordCrcFailedFileInCache(bean.LocalPath, sha, String.Empty);

                                // Set status to Error even though we download complete + finish
                                // Don't set downloadStatus = Cancel
                                // this would cause another thread to resume the download if download thread paused only!
                                bean.Status = DownloadStatus.Error;
                                logger.Info("the File " + bean.LocalPath + " was deleted after being downloaded because didn't matched with the CRC reveived from the repository");

                            }

                            else
                            {
                                bean.Status = DownloadStatus.Downloaded;
                            }
                        }
                        else
                        {
                            bean.Status = DownloadStatus.Downloaded;
                        }

                    }
                }
                else
                {
                    bean.Status = DownloadStatus.Error;
                }
            }
            catch (Exception)
            {
                // An exception here still leaves a definite final status on the bean for the
                // caller.
                bean.Status = DownloadStatus.Error;
            }
            finally
            {
                // Delete temporary files if status is Success or Downloaded
                if ((bean.Status == DownloadStatus.Success) || (bean.Status == DownloadStatus.Downloaded))
                {
                    DeleteLogAndTempFiles();
                }
                else if (downloadStatus == FileDownloadStatus.NotFoundAlready)
                {
                    DeleteLogAndTempFiles();
                }
                    // Do not write log file for:
                    // a) Files without CRC
                    // b) When downloadSize == 0 (no data has been downloaded/ save KBs)
                else if (bCheckCrc && (downloadsize > 0))
                {
                    // Saving "size;crc" lets a later Begin resume from this offset, provided the
                    // temp file length still matches it.
                    writeStatusLog();
                }
            }
        }

        /// <summary>
        /// Overwrites the info file with ToString; it is skipped when CRC checking is off, matching
        /// createLogAndTempFiles.
        /// </summary>
        private void writeStatusLog()
        {
            if (bCheckCrc)
            {
                using (FileStream fs = File.Create(InfoFilePath))
                {
                    byte[] file = System.Text.Encoding.ASCII.GetBytes(this.ToString());

                    // Add some information to the file.
                    fs.Write(file, 0, file.Length);
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// String of the status of download for this resource,
        /// </summary>
        /// <returns>
        /// a <code>String</code>, downloaded size and crc.
        /// <![CDATA[
        ///     getDownloadsize + ";" + getCRC ()
        /// ]]>
        /// </returns>
        public override String ToString()
        {
            // The format must stay "size;crc" because varifyInfo splits on ';' and reads the parts
            // in this order.
            return downloadsize + ";" + crc;
        }
    }

}
