using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.Engine
{
    /// <summary>
    /// The updates the add-in's last check offered (by package id, and each update's id), kept in the session
    /// folder so that the task list can find them again after a restart.
    /// </summary>
    public class PluginDataBase
    {
        private static readonly object instanceLock = new object();
        private static PluginDataBase instance;
        private readonly string dbFile = Path.Combine(EnvironmentManager.GetAppDataFolder() + "session", "PluginDataBase.json");
        private readonly string checkHistoryFile = Path.Combine(EnvironmentManager.GetAppDataFolder() + "session", "CheckUpdateHistory.txt");
        private TvsuLogger tvsuLogger = TvsuLogger.Instance;

        public static PluginDataBase Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new PluginDataBase();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Saves the offered updates.
        /// </summary>
        public void SavePluginDatabase(Dictionary<string, Update> updates, Dictionary<Update, string> updateDescriptor)
        {
            lock (instanceLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dbFile));
                    File.WriteAllText(dbFile, JsonConvert.SerializeObject(updates));
                }
                catch (Exception ex)
                {
                    tvsuLogger.Severe("Error saving the plugin database", ex);
                }
            }
        }

        /// <summary>
        /// Fills the two maps with the saved updates: package id to update, and update to package id.
        /// </summary>
        public void GetPluginDataBase(ref Dictionary<string, Update> updates, ref Dictionary<Update, string> updateDescriptor)
        {
            lock (instanceLock)
            {
                try
                {
                    if (!File.Exists(dbFile))
                    {
                        return;
                    }
                    Dictionary<string, Update> saved = JsonConvert.DeserializeObject<Dictionary<string, Update>>(File.ReadAllText(dbFile));
                    if (saved == null)
                    {
                        return;
                    }
                    foreach (KeyValuePair<string, Update> entry in saved)
                    {
                        updates[entry.Key] = entry.Value;
                        updateDescriptor[entry.Value] = entry.Key;
                    }
                }
                catch (Exception ex)
                {
                    tvsuLogger.Severe("Error loading the plugin database", ex);
                }
            }
        }

        /// <summary>
        /// Records now as the time of the last check for updates.
        /// </summary>
        public void SaveCheckUpdateHistoy()
        {
            lock (instanceLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(checkHistoryFile));
                    File.WriteAllText(checkHistoryFile, DateTime.Now.ToBinary().ToString());
                }
                catch (Exception ex)
                {
                    tvsuLogger.Severe("Error saving the check history", ex);
                }
            }
        }

        /// <summary>
        /// The time of the last check for updates (DateTime.ToBinary), 0 when there was none.
        /// </summary>
        public long GetCheckUpdateHistoys()
        {
            lock (instanceLock)
            {
                long time = 0;
                try
                {
                    if (File.Exists(checkHistoryFile))
                    {
                        long.TryParse(File.ReadAllText(checkHistoryFile), out time);
                    }
                }
                catch (Exception ex)
                {
                    tvsuLogger.Severe("Error loading the check history", ex);
                }
                return time;
            }
        }
    }
}
