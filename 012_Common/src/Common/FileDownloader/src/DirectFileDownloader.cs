using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Telrevex.ConnectionSettings;
using Telrevex.Util.Log;

namespace Telrevex.FileDownloader
{
    /// <summary>
    /// Downloads a file over HTTP or HTTPS, directly or through an HTTP proxy, writing the body to the
    /// bean's local path and reporting the bytes written. The request is the engine's (HttpsDownload.CreateRequest).
    /// </summary>
    public class DirectFileDownloader : DownloadReporter, IFileDownloader
    {
        private Hashtable requestHeaders = new Hashtable();
        private WebHeaderCollection responseHeaders;
        private HttpWebRequest webRequest;
        private int responseStatus;
        private long downloadedBytes;
        private bool cancel;
        private ILogger logger = new NullLogger();

        public ConnectionSettingsBean connectionSettingsBean { get; set; }

        public FileToDownloadBean fileToDownloadBean { get; set; }

        public bool AllowRedirect { get; set; } = true;

        public string[] Certificates { get; set; }

        public int BlockSize { get; set; } = 4096;

        public string Method { get; set; } = "GET";

        public bool WriteResponseErrorStream { get; set; }

        public ILogger Logger
        {
            get { return logger; }
            set { logger = value ?? new NullLogger(); }
        }

        public int ResponseStatus
        {
            get { return responseStatus; }
        }

        public long DownloadedBytes
        {
            get { return downloadedBytes; }
        }

        public void AddHeader(string name, string value)
        {
            requestHeaders[name] = value;
        }

        public string GetHeader(string name)
        {
            return responseHeaders == null ? null : responseHeaders[name];
        }

        public void CancelDownload()
        {
            cancel = true;
            HttpWebRequest request = webRequest;
            if (request != null)
            {
                request.Abort();
            }
        }

        public void StartDownload()
        {
            cancel = false;
            responseStatus = 0;
            downloadedBytes = 0;
            responseHeaders = null;
            HttpWebResponse response = null;
            try
            {
                // the engine's HttpsDownload makes the request: its proxy of the connection settings and its headers
                Tvsu.FileDownloader.HttpsDownload httpsDownload = new Tvsu.FileDownloader.HttpsDownload(connectionSettingsBean);
                foreach (DictionaryEntry header in requestHeaders)
                {
                    httpsDownload.AddRequestHeader((string)header.Key, (string)header.Value);
                }
                webRequest = httpsDownload.CreateRequest(fileToDownloadBean.ServerPath);
                webRequest.Method = Method;
                webRequest.AllowAutoRedirect = AllowRedirect;
                webRequest.ServerCertificateValidationCallback = ValidateServerCertificate;
                try
                {
                    response = (HttpWebResponse)webRequest.GetResponse();
                }
                catch (WebException e)
                {
                    if (e.Status == WebExceptionStatus.TrustFailure)
                    {
                        throw new CertificateValidationException("Error at DirectFileDownloader when validating certificates, or a secure channel cannot be established.", e);
                    }
                    response = e.Response as HttpWebResponse;
                    if (response == null)
                    {
                        logger.Log(Level.Warning, "No response from " + fileToDownloadBean.ServerPath + ": " + e.Status, e);
                        return;
                    }
                }
                responseStatus = (int)response.StatusCode;
                responseHeaders = response.Headers;
                logger.Log(Level.Info, Method + " " + fileToDownloadBean.ServerPath + " answered " + responseStatus);
                if (Method != "HEAD" && (responseStatus < 400 || WriteResponseErrorStream))
                {
                    WriteToFile(response.GetResponseStream());
                }
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                webRequest = null;
            }
        }

        private void WriteToFile(Stream stream)
        {
            string folder = Path.GetDirectoryName(fileToDownloadBean.LocalPath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            using (FileStream file = new FileStream(fileToDownloadBean.LocalPath, FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = new byte[BlockSize];
                int read;
                while (!cancel && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    file.Write(buffer, 0, read);
                    downloadedBytes += read;
                    ReturnDownloadedSize(downloadedBytes);
                }
            }
        }

        /// <summary>
        /// Accepts a valid server certificate issued to one of the accepted hosts, or to any host when none is set
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors != SslPolicyErrors.None)
            {
                logger.Log(Level.Severe, "Server certificate of " + fileToDownloadBean.ServerPath + " refused: " + errors);
                return false;
            }
            if (Certificates == null || Certificates.Length == 0)
            {
                return true;
            }
            string host = new X509Certificate2(certificate).GetNameInfo(X509NameType.DnsName, false);
            foreach (string accepted in Certificates)
            {
                if (string.Equals(host, accepted, StringComparison.OrdinalIgnoreCase)
                    || (accepted.StartsWith(".") && host.EndsWith(accepted, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            logger.Log(Level.Severe, "Server certificate of " + host + " is not one of the accepted hosts");
            return false;
        }
    }
}
