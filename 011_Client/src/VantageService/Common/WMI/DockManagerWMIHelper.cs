using System;
using System.IO;
using System.Xml.Serialization;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.WMI.Dock
{
    /// <summary>
    /// The dock firmware update in progress: its package (session\DockPackageInfo.xml) and its DockManager record in WMI,
    /// which the install result completes.
    /// </summary>
    public class DockManagerWMIHelper
    {
        private const string PACKAGE_INFO_FILE = @"session\DockPackageInfo.xml";

        private static readonly DockManagerWMIHelper instance = new DockManagerWMIHelper();
        private static TvsuLogger _Logger = TvsuLogger.Instance;
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(DockPackgeInfo));
        private DockPackgeInfo dockPackageInfo;

        public static DockManagerWMIHelper Instance
        {
            get { return instance; }
        }

        private string PackageInfoFile
        {
            get { return EnvironmentManager.GetAppDataFolder() + PACKAGE_INFO_FILE; }
        }

        public void InitializeData(DockPackgeInfo packageInfo)
        {
            dockPackageInfo = packageInfo;
            if (string.IsNullOrEmpty(dockPackageInfo.dockManager.InstanceID))
            {
                dockPackageInfo.dockManager.InstanceID = dockPackageInfo.dockManager.DockId;
            }
        }

        /// <summary>
        /// Writes the package and its DockManager record
        /// </summary>
        public void Save()
        {
            if (dockPackageInfo == null)
            {
                return;
            }
            try
            {
                using (FileStream stream = File.Create(PackageInfoFile))
                {
                    serializer.Serialize(stream, dockPackageInfo);
                }
                CrudWMIRepository<DockManager> repository = new CrudWMIRepository<DockManager>();
                repository.CreateClass();
                repository.Save(dockPackageInfo.dockManager);
            }
            catch (Exception ex)
            {
                _Logger.Warning("Save DockManager info exception: " + ex.Message);
            }
        }

        public string GetDockPackageID()
        {
            return Load()?.packageID;
        }

        public string GetDockID()
        {
            return Load()?.dockManager?.DockId;
        }

        public string GetNewVersion()
        {
            return Load()?.dockManager?.NewVersion;
        }

        /// <summary>
        /// Records the result of the dock's firmware installation in its DockManager record
        /// </summary>
        public void Update(string updateStatus, string errorCode, string updateDate)
        {
            DockPackgeInfo info = Load();
            if (info?.dockManager == null)
            {
                return;
            }
            info.dockManager.UpdateStatus = updateStatus;
            info.dockManager.ErrorCode = errorCode;
            info.dockManager.FWUpdateDate = updateDate;
            dockPackageInfo = info;
            Save();
        }

        /// <summary>
        /// Forgets the dock package; the DockManager record in WMI stays as the last result
        /// </summary>
        public void Clear()
        {
            dockPackageInfo = null;
            try
            {
                File.Delete(PackageInfoFile);
            }
            catch (Exception ex)
            {
                _Logger.Warning("Clear DockManager info exception: " + ex.Message);
            }
        }

        private DockPackgeInfo Load()
        {
            if (dockPackageInfo == null && File.Exists(PackageInfoFile))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(PackageInfoFile))
                    {
                        dockPackageInfo = (DockPackgeInfo)serializer.Deserialize(stream);
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Warning("Read DockManager info exception: " + ex.Message);
                }
            }
            return dockPackageInfo;
        }
    }
}
