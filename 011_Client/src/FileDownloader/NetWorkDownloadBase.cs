/*
 * Abstract base for downloaders that holds shared request settings and gives derived classes three
 * checks they call during a download. The settings cover HTTP method, block size, extra headers,
 * redirects, retries, user agent, certificate domains and connection settings; the user agent and
 * domain list start from the shared EnvironmentManager singleton. IsCancel turns the cancel flag
 * into a Cancel status. IsAlreadyDownload treats a local file with a matching CRC as cached and
 * deletes a mismatching one. checkHttpsStatus maps the responseStatus that a derived class has
 * stored into a FileDownloadStatus.
 */
namespace Tvsu.FileDownloader
{
    using System;
    using System.Collections;
    using System.IO;
    using Tvsu.Environment;
    using Tvsu.Util.Log;
    using Telrevex.ConnectionSettings;
    using Telrevex.FileDownloader;
    using Telrevex.Util;

    public abstract class NetWorkDownloadBase
    {
        public enum DOWNLOADING_STATES { IDLE, DOWNLOADING }

        /// <summary>
        /// Reading em here works because static fields are initialized before any instance field
        /// initializer runs.
        /// </summary>
        protected string userAgent = em.HTTPCustomHeader;
        protected string[] certificates = em.HTTPSPackageDomains;

        protected static EnvironmentManager em = EnvironmentManager.Instance;

        protected TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Read by IsCancel; this class never sets it, so derived classes own setting it.
        /// </summary>
        protected bool cancel;
        /// <summary>
        /// Null until the first AddRequestHeader call creates it.
        /// </summary>
        protected Hashtable requestHeaders;
        protected Hashtable cw;

        protected string method = GET_METHOD;
        protected int blockSize = 4096;
        protected const int SECOND = (1000);
        protected bool allowAutoRedirect = true;
        protected string _exceptionMessage = string.Empty;

        protected const string HEAD_METHOD = "HEAD";
        protected const string GET_METHOD = "GET";
        protected const string POST_METHOD = "POST";

        protected const string ACCEPT = "Accept";
        protected const string CONTENT_TYPE = "Content-Type";
        protected const string CONTENT_LENGTH = "Content-Length";
        protected const string USER_AGENT = "User-Agent";

        protected string requestString;

        protected ConnectionSettingsBean connectionBean;

        protected NetWorkDownloadBase()
        {
        }

        /// <summary>
        /// Write-only; replaces the default taken from em.HTTPCustomHeader.
        /// </summary>
        public string UserAgent
        {
            set { this.userAgent = value; }
        }

        public string Request
        {
            get { return this.requestString; }
        }

        public string[] Certificates
        {
            get { return this.certificates; }
            set { this.certificates = value; }
        }

        public TvsuLogger Logger
        {
            get { return this.logger; }
            set { this.logger = value; }
        }

        public string Method
        {
            get { return this.method; }
            set { this.method = value; }
        }

        public int BlockSize
        {
            get { return this.blockSize; }
            set { this.blockSize = value; }
        }

        public bool AllowRedirect
        {
            get { return this.allowAutoRedirect; }
            set { this.allowAutoRedirect = value; }
        }

        public ConnectionSettingsBean ConnectionBean
        {
            get { return this.connectionBean; }
            set { this.connectionBean = value; }
        }

        protected int retryLimit;
        protected int retryWaitTime;

        public int RetryLimit
        {
            get { return this.retryLimit; }
            set { this.retryLimit = value; }
        }

        public int RetryWaitTime
        {
            get { return this.retryWaitTime; }
            set { this.retryWaitTime = value; }
        }

        /// <summary>
        /// Set by derived classes after a request and read by checkHttpsStatus; it stays 0 until
        /// then.
        /// </summary>
        protected int responseStatus;

        public int ResponseStatus
        {
            get { return this.responseStatus; }
        }

        public string ExceptionMessage
        {
            get { return this._exceptionMessage; }
        }

        /// <summary>
        /// Hashtable.Add throws if the same header name is added twice, so each name can be added
        /// only once per instance.
        /// </summary>
        public void AddRequestHeader(string header, string val)
        {
            if (this.requestHeaders == null)
            {
                this.requestHeaders = new Hashtable();
            }

            this.requestHeaders.Add(header, val);
        }

        /// <summary>
        /// Check if isCancel true
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        protected bool IsCancel(FileDownloadInfo fileInfo)
        {
            // Also writes Cancel into the status as a side effect, so callers can stop without
            // setting it themselves.
            if (this.cancel)
            {
                fileInfo.DlStatus = FileDownloadStatus.Cancel;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check if file is already cached
        /// </summary>
        /// <param name="info"></param>
        private void CacheFiles(FileDownloadInfo info)
        {
            // Without a CRC there is nothing to check against, so an existing local file is
            // neither trusted nor deleted and the status stays as it was.
            if ((info.Bean.CRC == null) || (info.Bean.CRC == ""))
            {
                return;
            }

            if (File.Exists(info.Bean.LocalPath))
            {
                // Check if file is corrupted
                if (CrcGenerator.ValidateCrc(info.Bean.LocalPath, info.Bean.CRC, true))
                {
                    info.Bean.Status = DownloadStatus.Cached;
                    info.DlStatus = FileDownloadStatus.AlreadyDownloaded;
                }
                else
                {
                    // remove corrupted file
                    EnvironmentUtilities.RecordCrcFailedFileInCache(info.Bean.LocalPath);
                    File.Delete(info.Bean.LocalPath);
                }
            }
        }

        /// <summary>
        /// Check if file is already downloaded
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        protected bool IsAlreadyDownload(FileDownloadInfo fileInfo)
        {
            // The result comes from the status CacheFiles leaves behind, so it is also true when
            // the status was already AlreadyDownloaded before the call and the CRC is empty.
            this.CacheFiles(fileInfo);
            if (fileInfo.DlStatus == FileDownloadStatus.AlreadyDownloaded)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the listed 2xx codes count as finished; 404 and 410 become NotFoundAlready and 403
        /// becomes Failed. Every other value falls to NeedRetryAgain, including redirects, 5xx
        /// codes and 0 when no response was stored, so 503 gives NeedRetryAgain.
        /// </summary>
        protected void checkHttpsStatus(FileDownloadInfo fileInfo)
        {
            switch ((System.Net.HttpStatusCode)this.responseStatus)
            {
                case System.Net.HttpStatusCode.OK:
                case System.Net.HttpStatusCode.Created:
                case System.Net.HttpStatusCode.NoContent:
                case System.Net.HttpStatusCode.ResetContent:
                case System.Net.HttpStatusCode.PartialContent:
                    fileInfo.DlStatus = FileDownloadStatus.DownLoadFinished;
                    break;
                case System.Net.HttpStatusCode.NotFound:
                case System.Net.HttpStatusCode.Gone:
                    // the package file doesn't exit on the server side, so mark the file as already download.
                    fileInfo.DlStatus = FileDownloadStatus.NotFoundAlready;
                    Logger.Info("Download failed because the file " + fileInfo.Bean.ServerPath + " can't be found on the server. Error: " + ((System.Net.HttpStatusCode)this.responseStatus).ToString());
                    break;
                case System.Net.HttpStatusCode.Forbidden:
                    fileInfo.DlStatus = FileDownloadStatus.Failed;
                    Logger.Info("Download failed because the file " + fileInfo.Bean.ServerPath + " can't be retrieved from the server. Error: " + ((System.Net.HttpStatusCode)this.responseStatus).ToString());
                    break;
                default:
                    fileInfo.DlStatus = FileDownloadStatus.NeedRetryAgain;
                    break;
            }
        }
    }
}
