/*
 * Downloads one file over HTTP or HTTPS into the temp file kept by FileDownloadInfo, resuming from
 * the recorded size with a Range header. StartDownload loops over doDownloadByHttps, which calls
 * Init to run FileDownloadInfo.Begin and build a fresh request with proxy and headers, then sends
 * it and streams the body through writeToFile. An attempt is repeated while DlStatus is left at
 * NeedRetryAgain, and End runs when the loop exits. Cancel only sets the cancel flag; the work
 * returns at IsCancel checks placed between steps and between blocks, leaving DownloadSize at the
 * bytes written.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security.Cryptography;

using Telrevex.Util;
using Telrevex.ConnectionSettings;
using Telrevex.FileDownloader;


namespace Tvsu.FileDownloader
{
    public class HttpsDownload : NetWorkDownloadBase, IFileDownloadBase
    {
        /// <summary>
        /// Both are replaced on every attempt, and the response is closed in the finally block of
        /// doDownloadByHttps.
        /// </summary>
        private HttpWebRequest webRequest;
        private HttpWebResponse webResponse;
        /// <summary>
        /// DOWNLOADING only while StartDownload runs; Cancel ignores calls in any other state.
        /// </summary>
        NetWorkDownloadBase.DOWNLOADING_STATES downloadingstates;

        /// <summary>
        /// Initialize a new instance of <code> HttpsDownload</code>
        /// </summary>
        public HttpsDownload(Telrevex.ConnectionSettings.ConnectionSettingsBean hConectBean)
        {
            downloadingstates = DOWNLOADING_STATES.IDLE;

            connectionBean = hConectBean;
        }

        /// <summary>
        /// Set the headers for the request.
        /// </summary>
        private void setRequestHeaders()
        {
            // Accept, Content-Type, Content-Length and User-Agent are restricted headers that
            // HttpWebRequest rejects in Headers.Add, so they go to their typed properties;
            // everything else is added by name. A header that fails, such as a non-numeric
            // Content-Length, is logged and skipped.
            if (this.requestHeaders != null)
            {
                IDictionaryEnumerator hEnum = this.requestHeaders.GetEnumerator();

                while (hEnum.MoveNext())
                {
                    String headerName = (String)hEnum.Entry.Key;
                    String headerValue = (String)hEnum.Entry.Value;

                    try
                    {
                        switch (headerName)
                        {
                            case ACCEPT:
                                this.webRequest.Accept = headerValue;
                                break;
                            case CONTENT_TYPE:
                                this.webRequest.ContentType = headerValue;
                                break;
                            case CONTENT_LENGTH:
                                this.webRequest.ContentLength = int.Parse(headerValue);
                                break;
                            case USER_AGENT:
                                this.webRequest.UserAgent = headerValue;
                                break;
                            default:
                                this.webRequest.Headers.Add((String)hEnum.Entry.Key, (String)hEnum.Entry.Value);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        this.logger.Info("An error ocurred while setting the header: " + headerName, e);
                    }
                }
            }
        }

        /// <summary>
        /// Get the connection proxy
        /// </summary>
        /// <returns>
        /// <code> null </code> if <code>connBean</code> has a Direct connection value. 
        /// </returns>
        private WebProxy GetProxy(Telrevex.ConnectionSettings.ConnectionSettingsBean connBean)
        {
            // DIRECT gives null and SOCKS throws; any other type needs HostAddress. A HostPort of
            // 0 builds the proxy from the address alone, and authentication without a User throws
            // ConnectException, which GeneralDownloader reports as a connection failure.
            WebProxy myProxy = null;
            NetworkCredential myCredentials = null;

            if (connBean.ConnectionType == CONNECTION_TYPE.DIRECT)
            {
                this.logger.Info("Connection type set to DIRECT in ConnectionSettingsBean");
                return null;
            }

            if (connBean.ConnectionType == CONNECTION_TYPE.SOCKS)
            {
                Logger.Info("Unexpected error, you shouldn't have a Socks proxy configuration when using a DirectFileDownloader instance.");
                throw new Telrevex.FileDownloader.ConnectException("Can't use this implementation to connect with a Socks proxy");
            }

            if (connBean.HostAddress != null)
            {
                this.logger.Info("The proxy server is-> " + connBean.HostAddress);

                if (connBean.HostPort != 0)
                {
                    this.logger.Info("The host port is-> " + connBean.HostPort);
                    myProxy = new WebProxy(connBean.HostAddress, connBean.HostPort);
                }
                else
                {
                    myProxy = new WebProxy(connBean.HostAddress);
                }


                if (connBean.NeedsAuthentication)
                {
                    this.logger.Info("The proxy server requires authentication");

                    if (connBean.User != null)
                    {
                        if (connBean.Password != null)
                        {
                            this.logger.Info("Password set to connect to the proxy server");
                            myCredentials = connBean.NetworkCredential(connBean.User, connBean.Password);
                        }
                        else
                        {
                            this.logger.Info("No password set to connect to the proxy server");
                            // A user without a password still gets credentials, with a null
                            // SecureString as the password.
                            myCredentials = connBean.NetworkCredential(connBean.User, (System.Security.SecureString)null);
                        }

                        myProxy.Credentials = myCredentials;
                    }
                    else
                    {
                        this.logger.Info("Authentication required but not User was provided");
                        throw new Telrevex.FileDownloader.ConnectException("Authentication required but not User was provided");
                    }
                }
            }
            else
            {
                this.logger.Info("The connection type was to a proxy server but not HostAddress was provided");
                throw new Telrevex.FileDownloader.ConnectException("The connection type was to a proxy server but not HostAddress was provided");
            }

            return myProxy;
        }

        

        /// <summary>
        /// A request to the url through this connection's proxy, with the headers added so far (DirectFileDownloader's requests)
        /// </summary>
        internal HttpWebRequest CreateRequest(string url)
        {
            // A null proxy becomes the empty proxy, so a DIRECT connection bypasses any system
            // default proxy.
            webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Proxy = GetProxy(connectionBean) ?? GlobalProxySelection.GetEmptyWebProxy();
            setRequestHeaders();
            return webRequest;
        }

        #region IFileDownloadBase Member

        public void Cancel()
        {
            // Calls outside a running download have no effect, and StartDownload clears the flag
            // when it starts.
            if (this.downloadingstates == NetWorkDownloadBase.DOWNLOADING_STATES.DOWNLOADING)
            {
                cancel = true;
                                
            }
            
        }

        public void Init(FileDownloadInfo fileInfo)
        {
            try
            {
                // A file already marked complete skips Begin and request setup.
                if (IsAlreadyDownload(fileInfo))
                {
                    return;
                }
                // Begin also sets the resume point in DownloadSize, which doDownloadByHttps later
                // passes to AddRange.
                fileInfo.Begin();   // get retDownloadedSize from file

                if (IsCancel(fileInfo))
                {
                    return;
                }

                if (IsCancel(fileInfo))
                {
                    return;
                }
                              
                // Init runs on every retry, so each attempt gets its own request and re-runs
                // Begin, which resumes only while the temp file length still equals the size in
                // the info file.
                webRequest = (HttpWebRequest)WebRequest.Create(fileInfo.Bean.ServerPath);

                WebProxy wp = GetProxy(connectionBean);
                if (wp != null)
                {
                    this.webRequest.Proxy = wp;
                }
                else
                {
                    this.webRequest.Proxy = GlobalProxySelection.GetEmptyWebProxy();
                }
                
                // User-Agent goes into requestHeaders first so setRequestHeaders applies it with
                // the others.
                if (this.userAgent != null && userAgent != String.Empty)
                {
                    AddRequestHeader(USER_AGENT, userAgent);
                }
                setRequestHeaders();

                if (IsCancel(fileInfo))
                {
                    return;
                }

                webRequest.AllowAutoRedirect = AllowRedirect;
                webRequest.Method = Method;

                Logger.Severe("Init method:" + method);

                // HEAD requests close the connection afterwards instead of keeping it for reuse.
                if (Method.ToUpper() == HEAD_METHOD)
                {
                    webRequest.KeepAlive=false;
                    Logger.Severe("Init method here i set keepalive to false:"+fileInfo.Bean.ServerPath);
                }

                // Reduce the connection attempts.
                retryLimit = 2;
                // With these values StartDownload makes at most three attempts. retryCount goes to
                // 1 and 2, with a wait of retryWaitTime * SECOND after each; a third
                // NeedRetryAgain makes it 3, above the limit, so the status becomes Failed.
                retryWaitTime = 5;


                int suggestedBlockSize = NetWorkDownloadBase.em.HTTPSPackageBlockSize;
                // Only a positive HTTPSPackageBlockSize replaces the current BlockSize; zero or
                // less keeps it.
                if (suggestedBlockSize > 0)
                {
                    BlockSize = suggestedBlockSize;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public  void StartDownload(FileDownloadInfo fileInfo, downloadingDelegate downDelegate)
        {
            // If Request is already set, the call returns without downloading and without calling
            // End.
            if (this.Request!=null)
            {
                return;
            }

            // The flag is cleared and the state set before the loop, so Cancel takes effect from
            // here until the finally block.
            cancel = false;
            this.downloadingstates = DOWNLOADING_STATES.DOWNLOADING;

            try
            {
                int retryCount = 0;
                do
                {

                    if (IsCancel(fileInfo))
                    {
                        return;
                    }
                    doDownloadByHttps(fileInfo, downDelegate);
                    if (IsCancel(fileInfo))
                    {
                        return;
                    }

                    // Check if it needs to try again
                    if (fileInfo.DlStatus == FileDownloadStatus.NeedRetryAgain)
                    {
                        // Only NeedRetryAgain repeats the attempt; any other status leaves the
                        // loop at once.
                        retryCount++;
                        if (retryCount > retryLimit)
                        {
                            fileInfo.DlStatus = FileDownloadStatus.Failed;
                            break;
                        }

                        Logger.Info("Failed request in attempt #" + (retryCount-1) + ", wait for " + retryWaitTime + " seconds.");
                        System.Threading.Thread.Sleep(retryWaitTime * SECOND);
                    }
                    else break;

                    if (IsCancel(fileInfo))
                    {
                        return;
                    }
                } while (retryCount <= retryLimit);
            }
            catch (Exception e)
            {
                // Exceptions mark the file Failed, so the End call in finally sets the bean to
                // Error before the exception reaches GeneralDownloader.
                fileInfo.DlStatus = FileDownloadStatus.Failed;
                Logger.Info("An exception ocurred while downloading " + fileInfo.Bean.ServerPath + "\n\tStatus set to FAILED", e);
                throw e;
            }
            finally
            {
                if (fileInfo != null)
                {
                    // End runs on every exit once the loop has started, including cancel returns,
                    // so the rename, status and saved progress follow the last attempt.
                    fileInfo.End();
                }
                // Back to IDLE so a later Cancel does nothing.
                downloadingstates = NetWorkDownloadBase.DOWNLOADING_STATES.IDLE;
            }
        }

        #endregion

        /// <summary>
        /// Download the file using the Https protocol.
        /// </summary>
        /// <param name="fileInfo">
        /// File to be downloaded.
        /// </param>
        private void doDownloadByHttps(FileDownloadInfo fileInfo, downloadingDelegate downDelegate)
        {
            Stream stream = null;
            bool Clear = false;

            try
            {
                // Init runs Begin and builds the request for this attempt.
                this.Init(fileInfo);

                //Check whether the file has been completely downloaded
                if (IsAlreadyDownload(fileInfo))
                {
                    if (downDelegate != null)
                    {
                        downDelegate(fileInfo.DownloadSize);
                    }
                    return;
                }

                if (IsCancel(fileInfo))
                {
                    return;
                }

                // Asks for the bytes from the resume offset to the end, e.g. DownloadSize 4096
                // sends "bytes=4096-"; with 0 the whole file is requested.
                webRequest.AddRange(fileInfo.DownloadSize);

                
                webResponse = (HttpWebResponse)webRequest.GetResponse();

                // A 200 OK to a non-zero range means the server sent the whole file, so the offset
                // drops to 0, the delegate is told to start over, and writeToFile truncates the
                // temp file.
                if (fileInfo.DownloadSize != 0)
                {
                    // The previous offset is stored before any reset.
                    Tvsu.Engine.Process.FileDownloaderProcess.LastDownloadedBytes = fileInfo.DownloadSize;
                    // Download the file from the beginning
                    if (webResponse.StatusCode == HttpStatusCode.OK)
                    {
                        fileInfo.DownloadSize = 0;
                        if (downDelegate != null)
                        {
                            downDelegate(-999);//Down-> reDownload
                        }
                        Clear = true;
                    }
                }

                if (IsCancel(fileInfo))
                {
                    return;
                }
                
                stream = webResponse.GetResponseStream();

                if (IsCancel(fileInfo))
                {
                    return;
                }

                if (IsCancel(fileInfo))
                {
                    return;
                }

                writeToFile(fileInfo, stream, downDelegate, Clear);

                if (IsCancel(fileInfo))
                {
                    return;
                }
            }
            catch (WebException webException)
            {
                // Logs the details and converts only a few cases; other web errors are not
                // rethrown, and the outcome is left to DlStatus as checkHttpsStatus or earlier
                // steps set it.
                _exceptionMessage = webException.Message;
                if (webException.InnerException != null)
                {
                    Logger.Severe("doDownloadByHttps InterExcpetion content string:"
                        + webException.InnerException.ToString() + " uri:"
                        + fileInfo.Bean.ServerPath);
                    if (webException.InnerException is WebException)
                    {
                        WebException webException2 = webException.InnerException as WebException;
                        if (webException2.Response != null)
                        {
                            int _responseStatus = (int)((HttpWebResponse)webException2.Response).StatusCode;
                            Logger.Severe("doDownloadByHttps InterExcpetion is WebExcpetion, StatusCode is:"
                                    + _responseStatus);
                        }
                        else
                        {
                            Logger.Severe("doDownloadByHttps InterExcpetion is WebExcpetion, response is null");
                        }
                    }
                    else
                    {
                        
                        if (webException.InnerException.StackTrace != null)
                        {
                            Logger.Severe("doDownloadByHttps InterExcpetion is not WebExcpetion StackTrace: "
                            + webException.InnerException.StackTrace);
                        }
                        else
                        {
                            Logger.Severe("doDownloadByHttps InterExcpetion is not WebExcpetion, stack trace is null");
                        }

                        if (webException.InnerException.Message != null)
                        {
                            Logger.Severe("doDownloadByHttps InterExcpetion is not WebExcpetion message: "
                            + webException.InnerException.Message);
                        }
                        else
                        {
                            Logger.Severe("doDownloadByHttps InterExcpetion is not WebExcpetion, Message is null");
                        }

                        if (webException.InnerException.Source != null)
                        {
                            Logger.Severe("doDownloadByHttps InterExcpetion is not WebExcpetion Source: "
                            + webException.InnerException.Source);
                        }
                        else
                        {
                            Logger.Severe("InterExcpetion is not WebExcpetion, source is null");
                        }
                    }
                }
                else
                {
                    Logger.Severe("doDownloadByHttps InterException is null, uri:"
                        + fileInfo.Bean.ServerPath);
                }
                Logger.Severe("Debug Log doDownloadByHttps webException message:"
                        + webException.Message);


                // TrustFailure becomes CertificateValidationException, which GeneralDownloader
                // reports as a failed connection.
                if (webException.Status == WebExceptionStatus.TrustFailure)
                {
                    throw new Telrevex.FileDownloader.CertificateValidationException("Error at DirectFileDownloader when validating certificates, or a secure channel cannot be established.");
                }
                //dnsTest exception
                if (webException.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    // -1 is the value GeneralDownloader reads as a DNS failure.
                    responseStatus = -1;
                }

                

                if (webException.Response != null)
                {
                    // An HTTP error status is stored in responseStatus and passed to
                    // checkHttpsStatus together with fileInfo.
                    responseStatus = (int)((HttpWebResponse)webException.Response).StatusCode;
                    Logger.Severe("Debug Log server path: "+fileInfo.Bean.ServerPath+
                        " responseStatus:"+responseStatus);
                    checkHttpsStatus(fileInfo);
                    webException.Response.Close();
                }
                
                if(webException.StackTrace!=null)
                {
                    Logger.Severe("Debug Log server path: " + fileInfo.Bean.ServerPath+
                        " webException.StackTrace:"+webException.StackTrace);
                }
               
            }
            catch (ProtocolViolationException protocolException)
            {
                Logger.Info("Protocol Error: " + protocolException.Message, protocolException);
                throw protocolException;
            }
            catch (UriFormatException uriFormatException)
            {
                Logger.Info("URI Format Error: " + uriFormatException.Message, uriFormatException);
                throw uriFormatException;
            }
            catch (NotSupportedException notSupportedException)
            {
                Logger.Info("NotSupported Error: " + notSupportedException.Message, notSupportedException);
                throw notSupportedException;
            }
            catch (IOException ioe)
            {
                Logger.Info("I/O Error: " + ioe.Message, ioe);
                throw ioe;
            }
            catch (Exception e)
            {
                Logger.Info("Unexpected Error: " + e.Message, e);
                throw e;
            }
            finally
            {
                // Clean up the streams

                if (webResponse != null)
                {
                    // Both are closed on every path, including the early returns for cancel or an
                    // already complete file.
                    webResponse.Close();
                }
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Write the content of the response stream to the temporary file.
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <param name="stream"></param>
        /// <param name="downDelegate"></param>
        /// <param name="Clear"></param>
        private void writeToFile(FileDownloadInfo fileInfo, Stream stream, downloadingDelegate downDelegate, bool Clear)
        {
            // Appends the response body to the temp file, starting at DownloadSize and advancing
            // DownloadSize block by block.
            FileStream fileStream = null;

            string sharpFilePath = fileInfo.TempFilePath;
            string path = sharpFilePath;
            try
            {
                //req clear temp file
                if (Clear)
                {
                    try
                    {
                        // The info file path is derived from the temp path, e.g. "a.exe.$tmp"
                        // gives "a.exe.$tmp.cfg". Removing it and truncating the temp file
                        // discards the stale partial data before the full body arrives, and errors
                        // here are ignored.
                        File.Delete(path.Replace(".$tmp", ".$tmp.cfg"));
                        new System.IO.StreamWriter(path, false).Close();
                        
                    }
                    catch (System.Exception ee)
                    {
                    }
                }

                // OpenOrCreate keeps existing bytes, and the seek puts new data right after the
                // resumed part.
                fileStream = new FileStream(path, FileMode.OpenOrCreate);
                fileStream.Seek(fileInfo.DownloadSize, SeekOrigin.Begin);
                
                if (IsCancel(fileInfo))
                {
                    return;
                }
                // Read from resoonse and write to file
                byte[] downBuffer = new byte[BlockSize];
                // Each read returns up to BlockSize bytes; a read of 0 marks the end of the body.
                int read = stream.Read(downBuffer, 0, BlockSize);

                if (IsCancel(fileInfo))
                {
                    return;
                }
                while (read > 0)
                {
                    if (IsCancel(fileInfo))
                    {
                        return;
                    }

                    fileStream.Write(downBuffer, 0, read);

                    // Example: resuming at 4096, a 1000-byte read is written at bytes 4096 to 5095
                    // and DownloadSize becomes 5096; the delegate gets 1000, the chunk size, not
                    // the total.
                    fileInfo.DownloadSize += read;
                    if (downDelegate != null)
                    {
                        downDelegate(read);
                    }

                    if (IsCancel(fileInfo))
                    {
                        return;
                    }

                    read = stream.Read(downBuffer, 0, BlockSize);

                    if (IsCancel(fileInfo))
                    {
                        return;
                    }
                }
                // After the full body, the final response status is passed to checkHttpsStatus for
                // this attempt.
                responseStatus = (int)webResponse.StatusCode;
                checkHttpsStatus(fileInfo);
                               
            }
            catch (Exception e)
            {
                Logger.Info("Exception while reading from the response stream", e);
                throw e;
            }
            finally
            {

                if (fileStream != null)
                {
                    // Closing here flushes the written bytes even when a cancel or an exception
                    // ends the loop early.
                    fileStream.Close();
                }
            }
        }

    }

     
}
