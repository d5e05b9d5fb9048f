/*
 * HTTP downloads for the update code, each sent with a user agent carrying the assembly version
 * and routed through the system proxy. Download saves a file to a partial path named after its
 * hash and resumes from that partial's length through WebClientEx's Range header. It moves the
 * file into place only once its SHA-256 matches. GetXmlString fetches XML with a conditional ETag
 * request and returns the body only if CvHelper.IsXmlStringTrusted accepts it.
 */
using System;
using System.IO;
using System.Net;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.Impersonate;
using static System.Net.HttpRequestHeader;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public static class HttpHelper
    {
        private static readonly string UserAgent =
            string.Concat("VantageCoreAddin/", typeof(HttpHelper).Assembly?.GetName()?.Version?.ToString() ?? "unknown");

        public static bool Download(string serverUrl, string savePath, string hash)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrWhiteSpace(savePath) ||
                string.IsNullOrWhiteSpace(hash))
            {
                LogUtil.Logger.Error("Failed to download app,string is empty!");
                return false;
            }

            try
            {
                var fi = new FileInfo(savePath);
                // The second test only runs when DirectoryName is non-null; if the folder cannot
                // be created, the method stops before any network work.
                if (fi.DirectoryName == null ||
                    fi.DirectoryName != null && !SystemSecureFolder.CreateFolder(fi.DirectoryName))
                {
                    LogUtil.Logger.Error("Fail to create secured path:" + fi.DirectoryName);
                    return false;
                }

                // An existing target whose hash matches counts as already downloaded; one that
                // does not match is deleted so the final move can use its name.
                if (fi.Exists)
                {
                    if (CvHelper.CheckFileHash(fi.FullName, hash))
                    {
                        LogUtil.Logger.Trace("File already downloaded:" + fi.Name);
                        return true;
                    }

                    File.Delete(fi.FullName);
                }

                // Naming the partial file after the expected hash means bytes from a different
                // file version are never resumed into it.
                var downloadingPath = savePath + "." + hash;

                long offset = 0;
                // For example, a 1,000-byte partial sets the offset to 1000, so the request
                // carries "Range: bytes=1000-" and the rest is appended.
                if (File.Exists(downloadingPath))
                {
                    var tmpInfo = new FileInfo(downloadingPath);
                    offset = tmpInfo.Length;
                }

                using (var wc = new WebClientEx(offset))
                {
                    wc.Headers.Add("User-Agent", UserAgent);
                    wc.Proxy = GetSystemWebProxy();

                    if (File.Exists(downloadingPath))
                    {
                        using (var st = wc.OpenRead(serverUrl))
                        using (var fs = new FileStream(downloadingPath, FileMode.Append, FileAccess.Write))
                        {
                            st.CopyTo(fs);
                        }
                    }
                    else
                    {
                        // With no partial file the offset is 0, and the whole body is saved as the
                        // partial file.
                        wc.DownloadFile(serverUrl, downloadingPath);
                    }
                }

                if (CvHelper.CheckFileHash(downloadingPath, hash))
                {
                    File.Move(downloadingPath, fi.FullName);
                    LogUtil.Logger.Trace("File downloaded:" + fi.Name);
                    return true;
                }

                // A hash mismatch discards the partial file, so the next attempt starts from byte
                // zero.
                File.Delete(downloadingPath);
                LogUtil.Logger.Warn("Download failed, hash is not correct:" + fi.Name);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Download " + serverUrl + " error:" + e.Message);
            }

            return false;
        }

        public static string GetXmlString(string url, ref string lastEtag)
        {
            string result = null;
            try
            {
                using (var wc = new WebClientEx(0))
                {
                    wc.Headers.Add(HttpRequestHeader.UserAgent, UserAgent);
                    wc.Proxy = GetSystemWebProxy();
                    // WebClient raises an exception for a 304 or any other non-success reply,
                    // which ends in the catch with a null result.
                    wc.Headers.Add(IfNoneMatch, lastEtag);
                    var content = wc.DownloadString(url);

                    if (!CvHelper.IsXmlStringTrusted(content, out string debugInfo))
                    {
                        LogUtil.Logger.Debug(debugInfo);
                        throw new Exception("The document is not trusted");
                    }

                    result = content;
                    // The ETag is updated only for an accepted body, so a rejected or failed
                    // response keeps the old one.
                    lastEtag = wc.ResponseHeaders?.Get("ETag");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while download " + url + ", " + e.Message);
            }

            return result;
        }

        private static IWebProxy GetSystemWebProxy()
        {
            // The proxy is looked up while the ImpersonateHelper instance is alive; that instance
            // is disposed as soon as the proxy is returned.
            using (new ImpersonateHelper())
            {
                return WebRequest.GetSystemWebProxy();
            }
        }
    }


    /// <summary>
    /// A WebClient whose every request carries a "bytes=&lt;offset&gt;-" Range header. The address
    /// must be HTTP or HTTPS, because the request is cast to HttpWebRequest.
    /// </summary>
    public class WebClientEx : WebClient
    {
        private readonly long _offset;

        public WebClientEx(long offset = 0)
        {
            _offset = offset;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var webRequest = (HttpWebRequest) base.GetWebRequest(address);
            // With an offset of 0, this asks for the whole resource.
            webRequest.AddRange("bytes", _offset);
            return webRequest;
        }
    }
}
