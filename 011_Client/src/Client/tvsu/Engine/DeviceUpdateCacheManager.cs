using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.Engine
{
    /// <summary>
    /// The packages each catalog (update source) offered at its last scan, kept in the session folder, so that the
    /// clean-up knows which cached package folders and installers still belong to a catalog.
    /// </summary>
    public class DeviceUpdateCacheManager
    {
        private static readonly object instanceLock = new object();
        private static DeviceUpdateCacheManager instance;
        private readonly string cacheFile = Path.Combine(EnvironmentManager.GetAppDataFolder() + "session", "DeviceUpdateCache.json");
        private Dictionary<string, List<Update>> catalogs;

        private DeviceUpdateCacheManager()
        {
            try
            {
                if (File.Exists(cacheFile))
                {
                    catalogs = JsonConvert.DeserializeObject<Dictionary<string, List<Update>>>(File.ReadAllText(cacheFile));
                }
            }
            catch (Exception ex)
            {
                TvsuLogger.Instance.Warning("The update cache could not be read: " + cacheFile, ex);
            }
            if (catalogs == null)
            {
                catalogs = new Dictionary<string, List<Update>>();
            }
        }

        public static DeviceUpdateCacheManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new DeviceUpdateCacheManager();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Records the packages the catalog offers now in place of those it offered before.
        /// </summary>
        public void UpdatebyCatalog(string source, List<Update> updates)
        {
            lock (instanceLock)
            {
                catalogs[source ?? string.Empty] = new List<Update>(updates);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                    File.WriteAllText(cacheFile, JsonConvert.SerializeObject(catalogs));
                }
                catch (Exception ex)
                {
                    TvsuLogger.Instance.Warning("The update cache could not be saved: " + cacheFile, ex);
                }
            }
        }

        /// <summary>
        /// The packages the catalog offered at its last scan.
        /// </summary>
        public List<Update> GetUpdatesByCatalog(string source)
        {
            lock (instanceLock)
            {
                List<Update> updates;
                return catalogs.TryGetValue(source ?? string.Empty, out updates) ? new List<Update>(updates) : new List<Update>();
            }
        }

        /// <summary>
        /// The local folders of every package of every catalog, without a trailing separator.
        /// </summary>
        public List<string> GetAllUpdateLocalPaths()
        {
            lock (instanceLock)
            {
                return catalogs.Values.SelectMany(updates => updates)
                    .Where(update => !string.IsNullOrEmpty(update.LocalPath))
                    .Select(update => update.LocalPath.TrimEnd('\\', '/'))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
    }
}
