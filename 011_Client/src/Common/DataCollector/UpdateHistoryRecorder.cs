using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Telrevex.Util.Log;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.UpdateHistory
{
    /// <summary>
    /// Keeps the last installation result of each package (session\UpdateHistory.xml in the add-in data folder).
    /// </summary>
    public class UpdateHistoryRecorder
    {
        private const string HISTORY_FILE = @"session\UpdateHistory.xml";

        private static readonly UpdateHistoryRecorder instance = new UpdateHistoryRecorder();
        private readonly object thisLock = new object();
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(List<DetailedUpdateHistory>));

        public static UpdateHistoryRecorder Instance
        {
            get { return instance; }
        }

        private string HistoryFile
        {
            get { return EnvironmentManager.GetAppDataFolder() + HISTORY_FILE; }
        }

        /// <summary>
        /// The status text a history record carries for an update status
        /// </summary>
        public static string ParseStatus(UpdateStatus status)
        {
            switch (status)
            {
                case UpdateStatus.INSTALL_SUCCESSFUL:
                    return "Installed";
                case UpdateStatus.CANCELED:
                    return "Canceled";
                case UpdateStatus.INSTALL_FAILED:
                case UpdateStatus.DOWNLOAD_FAILED:
                    return "Failed";
                default:
                    return "Unknown";
            }
        }

        public void RecordUpdateInstallationResult(Update update, UpdateStatus status)
        {
            DetailedUpdateHistory record = new DetailedUpdateHistory
            {
                Id = update.Id,
                PackageName = update.Title,
                PackageDesc = update.Summary,
                Version = update.Package.Version,
                InstallDate = update.InstallDate != 0 ? update.InstallDate : DateTime.Now.Ticks,
                Status = ParseStatus(status),
                PackageSize = update.DownloadSize.ToString(),
                PackageReleaseDate = update.Package.ReleaseDate == null ? string.Empty : update.Package.ReleaseDate.Date.ToString("yyyy-MM-dd"),
                RebootType = update.Package.Reboot == null ? string.Empty : update.Package.Reboot.Type.ToString(),
                Crc = update.XMLSHA256,
                HardwareId = update.HardwareId
            };
            lock (thisLock)
            {
                List<DetailedUpdateHistory> history = Load();
                history.RemoveAll(h => h.Id == record.Id);
                history.Add(record);
                Save(history);
            }
        }

        public DetailedUpdateHistory[] GetUpdateHistory()
        {
            lock (thisLock)
            {
                return Load().ToArray();
            }
        }

        public Dictionary<string, DetailedUpdateHistory> GetUpdateHistoryMap()
        {
            return GetUpdateHistory().ToDictionary(h => h.Id);
        }

        public DetailedUpdateHistory SelectById(string id)
        {
            return GetUpdateHistory().FirstOrDefault(h => h.Id == id);
        }

        public void Delete(string id)
        {
            lock (thisLock)
            {
                List<DetailedUpdateHistory> history = Load();
                if (history.RemoveAll(h => h.Id == id) > 0)
                {
                    Save(history);
                }
            }
        }

        /// <summary>
        /// The time of the latest successful installation ("s" format), empty when none is recorded
        /// </summary>
        public string GetLastInstalledTime()
        {
            DetailedUpdateHistory[] installed = GetUpdateHistory().Where(h => h.Status == ParseStatus(UpdateStatus.INSTALL_SUCCESSFUL)).ToArray();
            if (installed.Length == 0)
            {
                return string.Empty;
            }
            return new DateTime(installed.Max(h => h.InstallDate)).ToString("s");
        }

        private List<DetailedUpdateHistory> Load()
        {
            try
            {
                if (File.Exists(HistoryFile))
                {
                    using (FileStream stream = File.OpenRead(HistoryFile))
                    {
                        return (List<DetailedUpdateHistory>)serializer.Deserialize(stream);
                    }
                }
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Logger.Log(Level.Warning, "Reading the update history failed: " + e.Message);
            }
            return new List<DetailedUpdateHistory>();
        }

        private void Save(List<DetailedUpdateHistory> history)
        {
            try
            {
                using (FileStream stream = File.Create(HistoryFile))
                {
                    serializer.Serialize(stream, history);
                }
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Logger.Log(Level.Warning, "Writing the update history failed: " + e.Message);
            }
        }
    }
}
