/*
 * Declares the progress messages and callbacks for a plugin's package search and for its
 * download-and-install work. Each delegate takes one progress struct, passed by value.
 * DOWNLOAD_AND_INSTALL_PROGRESS_INFO carries a download part and an install part side by side,
 * together with a CurrentActionType of Download or Install.
 */
using System;

namespace Tvsu.Logic
{
    public delegate void plugindownloadandinstallprogressDelegate(DOWNLOAD_AND_INSTALL_PROGRESS_INFO msg_info);
    public delegate void pluginsearchprogressDelegate(SEARCH_PROGRESS_INFO msg_info);
    public enum SEARCH_STATUS_TYPE
    {
        Searching = 0,
        SearchComplete = 1,
    }
    public enum DOWNLOAD_STATUS_TYPE
    {
        Downloading = 0,
        DownloadComplete = 1,
    }
    public enum INSTALL_STATUS_TYPE
    {
        Installing = 0,
        InstallComplete = 1,
    }

    public enum CURRENT_STEP_TYPE
    {
        SearchAgentPackage = 0,
        DownloadPackageInfo = 1,
        ProcessPackageInfo = 2,
        PreparePackageInfoDB = 3,
    }

    public enum CURRENT_ACTION_TYPE
    {
        Download = 0,
        Install = 1,
    }
    /// <summary>
    /// Percentage is noted as 0-100, but an Int32 does not enforce that range. A default instance
    /// reads Searching and SearchAgentPackage, because both enums give those members the value 0.
    /// </summary>
    public struct SEARCH_PROGRESS_INFO
    {
        public SEARCH_STATUS_TYPE SearchStatus;
        public CURRENT_STEP_TYPE CurrentStep;/// <summary>
        /// 0-100
        /// </summary>
        public Int32 Percentage;
    }

    public struct DOWNLOAD_PROGRESS_INFO
    {
        public DOWNLOAD_STATUS_TYPE DownloadStatus;
        public Int64 DownloadSize;
        public Int64 TotalSize;/// <summary>
                               /// 0-100
                               /// </summary>
        public Int32 Percentage;
        public Int32 TotalNumber;
    }

    public struct INSTALL_PROGRESS_INFO
    {
        public INSTALL_STATUS_TYPE InstallStatus;
        public string PackageID;
        public Int32 DownloadNumber;

        public Int32 TotalNumber;
        public Int32 Percentage;
    }

    public struct DOWNLOAD_AND_INSTALL_PROGRESS_INFO
    {
        public CURRENT_ACTION_TYPE CurrentActionType;
        public DOWNLOAD_PROGRESS_INFO DownloadProgress;
        public INSTALL_PROGRESS_INFO InstallProgress;
    }
}
