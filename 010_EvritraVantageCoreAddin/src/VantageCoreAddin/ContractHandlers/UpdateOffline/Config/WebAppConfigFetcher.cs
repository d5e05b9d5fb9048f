/*
 * Fetches a client's XML app configuration over HTTP and keeps the last accepted copy, with its
 * ETag, in memory and in a per-client JSON file under the common application data folder. The
 * constructor reloads that file and adopts it only if it passes CvHelper.IsXmlStringTrusted. Each
 * read of LatestSubscription may contact the server. If the last attempt was under a minute ago it
 * returns the cached text; otherwise it requests again with the stored ETag, and a new body
 * replaces and persists the cache. When a request yields nothing, the previous cached text is
 * returned.
 */
using System;
using System.IO;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config
{
    public class WebAppConfigFetcher
    {
        private static readonly string CacheConfigLocation =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Lenovo", "Vantage", "SystemData", "UICacheConfig");

        private static string _configUrl = "https://content.example/enm/vantage30/service/appconfig";

        private readonly string _clientId;

        private WebAppConfigCache _cache;

        private DateTime _lastConfigUpdateTime = DateTime.MinValue;

        public WebAppConfigFetcher(string clientId)
        {
            _clientId = clientId;
            LoadCache();
        }

        public string LatestSubscription => LoadLatestConfig();

        private string LoadLatestConfig()
        {
            try
            {
                // is time too close, less than 1 minutes ?
                if (DateTime.Now < _lastConfigUpdateTime.AddMinutes(1) && _cache != null)
                    return _cache.Cache;

                var lastEtag = _cache?.ETag;

                // A client-specific fetch server, when one is returned, replaces only the host
                // part; the path and the "<clientId>.xml" file name stay the same.
                var fetchServer = AppDownloader.GetFetchServer(_clientId);
                var configUrl = _configUrl;

                if (fetchServer != null)
                {
                    configUrl = fetchServer + "/enm/vantage30/service/appconfig";
                }

                // lastEtag is sent as If-None-Match and is overwritten only when a new body is
                // accepted; a failed or non-success request returns null and leaves it unchanged.
                var result = HttpHelper.GetXmlString(configUrl + "/" + _clientId + ".xml", ref lastEtag);

                if (result != null)
                {
                    _cache = _cache ?? new WebAppConfigCache();
                    _cache.ETag = lastEtag;
                    _cache.Cache = result;
                    PersistCache();
                }
                
                // The time is stamped after failures too, so with a cache present the next minute
                // of calls returns the cache without retrying.
                _lastConfigUpdateTime = DateTime.Now;

                return _cache?.Cache;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("failed to get WebAppConfig: " + e.Message);
            }

            return null;
        }

        private void LoadCache()
        {
            try
            {
                // A missing, unreadable or rejected file is only logged; _cache then stays null
                // and the first fetch goes out without an ETag.
                var temporaryCache = Serialization<WebAppConfigCache>.FromJson(File.ReadAllText(Path.Combine(CacheConfigLocation + "/" + _clientId, "ConfigCache.json")));

                if (!CvHelper.IsXmlStringTrusted(temporaryCache.Cache, out string ValidationErrMsg))
                    throw new Exception(ValidationErrMsg);

                _cache = temporaryCache;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to load Cache: " + e.Message);
            }
        }

        private void PersistCache()
        {
            try
            {
                var cachePath = Path.Combine(CacheConfigLocation + "/" + _clientId, "ConfigCache.json");

                var fileDirectory = new FileInfo(cachePath).Directory;

                // The JSON is written only when SystemSecureFolder.CreateFolder reports success;
                // otherwise the cache lives in memory only.
                if (fileDirectory != null && SystemSecureFolder.CreateFolder(fileDirectory.FullName))
                {
                    File.WriteAllText(cachePath, _cache.ToIntentedJson());
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to persist Cache: " + e.Message);
            }
        }
    }
}
