/*
 * Runs a single file download synchronously. It checks the bean's paths, wraps the bean in a
 * FileDownloadInfo, and picks an HTTP(S) downloader for http or https URLs and a local downloader
 * with the UNC handler for anything else. It then translates failures into the exception types
 * callers handle. The downloader in use is stored under a lock so Stop, called from another
 * thread, can cancel it, and the field is cleared again when Download returns. After a network
 * download the DNS flag and exception message are copied from that downloader. Connection settings
 * come from one static object shared by every instance.
 */
using System;
using System.IO;

using Telrevex.Util;
using Telrevex.UNC_Authenticator;
using Telrevex.ConnectionSettings;
using Telrevex.FileDownloader;
using Tvsu.ConnectionSettings;
using Tvsu.Util.Log;

namespace Tvsu.FileDownloader
{
    public class GeneralDownloader : IGeneralDownloader
    {
        #region IGeneralDownloader Members

        /// <summary>
        /// Set once a network download reports ResponseStatus -1; nothing in this class resets it,
        /// so it stays true for later downloads by the same instance.
        /// </summary>
        public bool DnsResolveErrorFlag
        {
            get { return this.dnsResolveErrorFlag; }
        }

         public IUncAuthenticator UncHandler
         {
             set { this.unc = value; }
             get { return this.unc; }
         }

        public Tvsu.ConnectionSettings.ConnectionSettings ConnectHandler
        {
            get { return consettings; }
        }

        public TvsuLogger Logger
        {
            set {this.logger= value; }
            get { return this.logger; }
        }
        public string ExceptionMessage
        {
            get { return _exceptionMessage; }
        }
        #endregion

        private IUncAuthenticator unc = new Tvsu.UNC_Authenticator.TvsuUNCAuthenticator();

        private bool dnsResolveErrorFlag=false;

        private TvsuLogger logger;
        private string _exceptionMessage = string.Empty;
        /// <summary>
        /// singleton Connection
        /// </summary>
        private static Tvsu.ConnectionSettings.ConnectionSettings consettings = new Tvsu.ConnectionSettings.ConnectionSettings();

        /// <summary>
        /// Creates a new instace of this class.
        /// </summary>
        public GeneralDownloader()
        {
            logger = Tvsu.Util.Log.TvsuLogger.Instance;
        }

        /// <summary>
        /// Always returns true; initialization is done in the constructor.
        /// </summary>
        public bool Initialize(IConnectionSettings isetting, Telrevex.Util.Log.ILogger logger, String[] pkgDomains, String httpsBlockSize, String httpsRetryLimit, String httpsRetryWaitTime, String httpsAgent, String localBlockSize, IUncAuthenticator iunc)
        {
            // Every argument is ignored; settings come from the static connection object and the
            // logger from the constructor.
            return true;
        }

        /// <summary>
        /// cancel the downloader 
        /// </summary>
        public void Stop()
        {
            // Has an effect only while Download is running, because the field is null between
            // calls.
            if (this.curFileDownloader != null)
            {
                curFileDownloader.Cancel();
            }
        }

        /// <summary>
        /// validate url
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private bool IsHttpsOrHttpProtocol(string url)
        {
            // Anything Uri cannot parse returns false, as does a parsed path with another scheme,
            // so such sources go to the local downloader.
            try
            {
                Uri myUri = new Uri(url);
                if (StringUtilities.Compare(myUri.Scheme, Uri.UriSchemeHttps, true))
                {
                    //do nothing because the scheme is correct!
                }
                else if (StringUtilities.Compare(myUri.Scheme, Uri.UriSchemeHttp, true))
                {

                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// download file
        /// </summary>
        /// <param name="bean"></param>
        /// <returns></returns>
        public bool Download(FileToDownloadBean bean)
        {
            return Download(bean, null);
        }

        private IFileDownloadBase curFileDownloader = null;
     
        /// <summary>
        /// Download the file described by the bean, reporting progress to the delegate.
        /// </summary>
        /// <param name="bean">file to download</param>
        /// <param name="downDelegate"></param>
        /// <returns></returns>
        public bool Download(FileToDownloadBean bean, downloadingDelegate downDelegate)
        {
            // A null bean, null server path or null local path throws NullReferenceException
            // naming whichever path is known, before any file is touched.
            if (bean == null || bean.ServerPath == null)
            {
                Logger.Info("The FileToDownloadBean instance is null or does not contains a Server Path");
                String id = String.Empty;
                if ((bean != null) && (bean.LocalPath != null))
                {
                    id = bean.LocalPath;
                }
                throw new NullReferenceException("No server path specified for: " + id);
            }

            if (bean.LocalPath == null)
            {
                Logger.Info("No directory set in the target(local) system.");
                String id = String.Empty;
                if (bean.ServerPath != null)
                {
                    id = bean.ServerPath;
                }
                throw new NullReferenceException("No local path specified for: " + id);
            }
            FileDownloadInfo fileDownloadInfo = new FileDownloadInfo(bean);

            try
            {
                // GetDownloader may throw for an unsupported connection type; that is caught
                // below, logged and reported as false.
                IFileDownloadBase fileDownloader = GetDownloader(fileDownloadInfo);

                lock (this)
                {
                    curFileDownloader = fileDownloader;
                }
                curFileDownloader.StartDownload(fileDownloadInfo, downDelegate);

                var networkDownloader = fileDownloader as NetWorkDownloadBase;
                if (networkDownloader != null)
                {
                    if (networkDownloader.ResponseStatus == -1)
                    {
                        //dns检测未通过
                        dnsResolveErrorFlag = true;
                    }
                    _exceptionMessage = networkDownloader.ExceptionMessage;
                }
            }
            catch (Exception e)
            {
                // Connection, script and certificate failures become one ConnectException with a
                // fixed message; proxy failures pass through unchanged. Other errors are logged
                // and give false, except a FileNotFoundException naming SocksSSLConnector.dll,
                // which is rethrown.
                if (e is ConnectException ||
                    e is AutoScriptEvaluationException ||
                    e is ConnectionFailureException ||
                    e is CertificateValidationException)
                {
                    throw new Telrevex.FileDownloader.ConnectException("Failed to connect to SUPPORTCENTER Repository.");
                }
                else if (e is ProxyAuthenticationException || e is ProxyAuthenticationCanceledException || e is SocksConnectionException || e is ProxyConnectionException)
                {
                    throw e;
                }
                else
                {
                    Logger.Info("Some error occurred in download module : ", e);
                    if (e is FileNotFoundException && e.Message != null && e.Message.Contains("SocksSSLConnector.dll"))
                        throw e;
                    return false;
                }
            }
            finally
            {
                lock (this)
                {
                    curFileDownloader = null;
                }
            }
            // True only means no exception escaped; whether the file arrived must be read from
            // bean.Status.
            return true;
        }

        /// <summary>
        /// Only DIRECT and EVRITRA_ID_PROXY connections are served over HTTP(S); any other type,
        /// SOCKS included, throws, and Download turns that into false.
        /// </summary>
        private IFileDownloadBase GetDownloader(FileDownloadInfo info)
        {
            if (IsHttpsOrHttpProtocol(info.Bean.ServerPath))
            {
                ConnectionSettingsBean connectionBean = this.ConnectHandler.GetConnectionForURL(info.Bean.ServerPath);
                CONNECTION_TYPE conType = connectionBean.ConnectionType;
                switch (conType)
                {
                    case Telrevex.ConnectionSettings.CONNECTION_TYPE.DIRECT:
                    case Telrevex.ConnectionSettings.CONNECTION_TYPE.EVRITRA_ID_PROXY:
                        return new HttpsDownload(connectionBean);
                     
                    default:
                        throw new NullReferenceException("Connection type is error!");
                }
            }
            return new LocalDownload(this.UncHandler);
        }

    }
}
