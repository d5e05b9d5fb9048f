namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// Wire names for the SystemUpdate contract: one command name per operation and the data type
    /// name its payload is tagged with. Both sides match these as exact strings, so changing a
    /// value breaks any peer still using the old one. Several data type values equal the XmlRoot
    /// element names of classes in this namespace, for example ControlUpdateResponse,
    /// CriticalUpdateNumberResponse, DownloadAndInstallResponse, ExitWindowsResponse, SchedulerInfo
    /// and MostRecentUpdateInfo. Rename such a pair together. Not every command has its own data
    /// type. Get-IgnoredUpdates and Set-IgnoredUpdates share IgnoredUpdateResponse. Both schedule
    /// commands use the shared SchedulerInfo and ScheduleResponse names. Do-UnloadPlugin,
    /// Do-DownloadAndInstallAppComponent, Do-DeleteHistoryItems, Do-InsertHistoryItems,
    /// Do-AutoUpdate and Get-GroupPolicyInfo have no data type entry here. The search, download and
    /// install progress types have no command of their own.
    /// </summary>
    public sealed class ContractConstants
    {
        /// <summary>
        /// Stays null until the first read of Get, then holds the one shared instance.
        /// </summary>
        private static ContractConstants _contractConstants;

        /// <summary>
        /// Builds the instance on first access and returns that same object on every later read.
        /// The object initializer may assign the private setters because it runs inside the class.
        /// Every property is fixed after this except CommandNameGetFreeDiskSpace and
        /// DataTypeGetFreeDiskSpace, whose setters are public. Assigning either one changes the
        /// value for every reader of Get, because all readers share this instance.
        /// </summary>
        public static ContractConstants Get => _contractConstants ?? (_contractConstants = new ContractConstants
        {
            ContractName = "SystemOptimization.SystemUpdate",
            ContractVersion = "1.0.0.0",
            CommandNameGetIgnoredUpdates = "Get-IgnoredUpdates",
            DataTypeGetIgnoredUpdates = "IgnoredUpdateResponse",
            CommandNameSetIgnoredUpdates = "Set-IgnoredUpdates",
            DataTypeSetIgnoredUpdates = "IgnoredUpdateResponse",
            CommandNameGetCapability = "Get-Capability",
            DataTypeGetCapability = "CapabilityResponse",
            CommandNameSetUNCCredential = "Set-UNCCredential",
            DataTypeSetUNCCredential = "SetUNCCredentialResponse",
            CommandNameGetCriticalUpdateNumber = "Get-CriticalUpdateNumber",
            DataTypeGetCriticalUpdateNumber = "CriticalUpdateNumberResponse",
            CommandNameGetUpdateParameters = "Get-UpdateParameters",
            DataTypeGetUpdateParameters = "UpdateParameters",
            CommandNameGetUpdateHistory = "Get-UpdateHistory",
            DataTypeGetUpdateHistory = "UpdateHistory",
            CommandNameGetMostRecentUpdateInfo = "Get-MostRecentUpdateInfo",
            DataTypeGetMostRecentUpdateInfo = "MostRecentUpdateInfo",
            CommandNameDoExitWindows = "Do-ExitWindows",
            DataTypeDoExitWindows = "ExitWindowsResponse",
            CommandNameDoUnloadPlugin = "Do-UnloadPlugin",
            CommandNameDownloadAndInstallUpdates = "Do-DownloadAndInstallUpdates",
            DataTypeDownloadAndInstallUpdates = "DownloadAndInstallResponse",
            CommandNameGetAvailableUpdates = "Get-AvailableUpdates",
            DataTypeGetAvailableUpdates = "UpdateInformationResponse",
            CommandNameSetProxy = "Set-Proxy",
            DataTypeSetProxy = "SetProxyResponse",
            DataTypeSearchProgress = "SearchProgressResponse",
            DataTypeDownloadProgress = "DownloadProgressResponse",
            DataTypeInstallProgress = "InstallProgressResponse",
            CommandControlUpdateProgress = "Do-ControlUpdateProgress",
            DataTypeControlUpdateProgress = "ControlUpdateResponse",
            CommandNameGetUpdateSchedule = "Get-UpdateSchedule",
            CommandNameSetUpdateSchedule = "Set-UpdateSchedule",
            DataTypeSchedulerInfo = "SchedulerInfo",
            DataTypeScheduleResponse = "ScheduleResponse",
            CommandNameGetStatus = "Get-UpdateStatus",
            DataTypeGetStatus = "SystemUpdateStatusResponse",
            CommandNameCommonDownloadAndInstall = "Do-DownloadAndInstallAppComponent",
            CommandNameDeleteHisotryItems = "Do-DeleteHistoryItems",
            CommandNameInsertHistoryItems = "Do-InsertHistoryItems",
            CommandNameGetFreeDiskSpace = "Get-FreeDiskSpace",
            DataTypeGetFreeDiskSpace = "FreeDiskSpaceResponse",
            CommandNameAutoUpdate = "Do-AutoUpdate",
            CommandNameGetGroupPolicyInfo = "Get-GroupPolicyInfo"
        });

        /// <summary>
        /// contract name
        /// </summary>
        public string ContractName { get; private set; }

        /// <summary>
        /// contract version
        /// </summary>
        public string ContractVersion { get; private set; }


        /// <summary>
        /// command name Get-Capability
        /// </summary>
        public string CommandNameGetCapability { get; private set; }

        /// <summary>
        /// data type CapabilityResponse
        /// </summary>
        public string DataTypeGetCapability { get; private set; }

        /// <summary>
        /// command name Get-IgnoredUpdates
        /// </summary>
        public string CommandNameGetIgnoredUpdates { get; private set; }

        /// <summary>
        /// data type IgnoredUpdateResponse
        /// </summary>
        public string DataTypeGetIgnoredUpdates { get; private set; }

        /// <summary>
        /// command name Set-IgnoredUpdates
        /// </summary>
        public string CommandNameSetIgnoredUpdates { get; private set; }

        /// <summary>
        /// data type IgnoredUpdateResponse
        /// </summary>
        public string DataTypeSetIgnoredUpdates { get; private set; }

        /// <summary>
        /// command name Set-UNCCredential
        /// </summary>
        public string CommandNameSetUNCCredential { get; private set; }

        /// <summary>
        /// data type SetUNCCredentialResponse
        /// </summary>
        public string DataTypeSetUNCCredential { get; private set; }

        /// <summary>
        /// command name Get-CriticalUpdateNumber
        /// </summary>
        public string CommandNameGetCriticalUpdateNumber { get; private set; }

        /// <summary>
        /// data type CriticalUpdateNumberResponse
        /// </summary>
        public string DataTypeGetCriticalUpdateNumber { get; private set; }

        /// <summary>
        /// command name Get-UpdateParameters
        /// </summary>
        public string CommandNameGetUpdateParameters { get; private set; }

        /// <summary>
        /// data type UpdateParameters
        /// </summary>
        public string DataTypeGetUpdateParameters { get; private set; }

        /// <summary>
        /// command name Get-UpdateHistory
        /// </summary>
        public string CommandNameGetUpdateHistory { get; private set; }

        /// <summary>
        /// data type UpdateHistory
        /// </summary>
        public string DataTypeGetUpdateHistory { get; private set; }

        /// <summary>
        /// command name Get-MostRecentUpdateInfo
        /// </summary>
        public string CommandNameGetMostRecentUpdateInfo { get; private set; }

        /// <summary>
        /// data type MostRecentUpdateInfo
        /// </summary>
        public string DataTypeGetMostRecentUpdateInfo { get; private set; }

        /// <summary>
        /// command name Do-ExitWindows
        /// </summary>
        public string CommandNameDoExitWindows { get; private set; }

        /// <summary>
        /// data type ExitWindowsResponse
        /// </summary>
        public string DataTypeDoExitWindows { get; private set; }

        /// <summary>
        /// command name Do-UnloadPlugin
        /// </summary>
        public string CommandNameDoUnloadPlugin { get; private set; }

        /// <summary>
        /// command name Get-AvailableUpdates
        /// </summary>
        public string CommandNameGetAvailableUpdates { get; private set; }

        /// <summary>
        /// data type UpdateInformationResponse
        /// </summary>
        public string DataTypeGetAvailableUpdates { get; private set; }

        /// <summary>
        /// command name Do-DownloadAndInstallUpdates
        /// </summary>
        public string CommandNameDownloadAndInstallUpdates { get; private set; }

        /// <summary>
        /// data type DownloadAndInstallResponse
        /// </summary>
        public string DataTypeDownloadAndInstallUpdates { get; private set; }

        /// <summary>
        /// command name Set-Proxy
        /// </summary>
        public string CommandNameSetProxy { get; private set; }

        /// <summary>
        /// data type SetProxyResponse
        /// </summary>
        public string DataTypeSetProxy { get; private set; }

        /// <summary>
        /// data type SearchProgressResponse
        /// </summary>
        public string DataTypeSearchProgress { get; private set; }

        /// <summary>
        /// data type DownloadProgressResponse
        /// </summary>
        public string DataTypeDownloadProgress { get; private set; }

        /// <summary>
        /// data type InstallProgressResponse
        /// </summary>
        public string DataTypeInstallProgress { get; private set; }

        /// <summary>
        /// command name Do-ControlUpdateProgress
        /// </summary>
        public string CommandControlUpdateProgress { get; private set; }

        /// <summary>
        /// data type ControlUpdateResponse
        /// </summary>
        public string DataTypeControlUpdateProgress { get; private set; }

        /// <summary>
        /// command name Get-UpdateSchedule
        /// </summary>
        public string CommandNameGetUpdateSchedule { get; private set; }

        /// <summary>
        /// command name Set-UpdateSchedule
        /// </summary>
        public string CommandNameSetUpdateSchedule { get; private set; }

        /// <summary>
        /// data type SchedulerInfo
        /// </summary>
        public string DataTypeSchedulerInfo { get; private set; }

        /// <summary>
        /// data type ScheduleResponse
        /// </summary>
        public string DataTypeScheduleResponse { get; private set; }

        /// <summary>
        /// command name Get-UpdateStatus
        /// </summary>
        public string CommandNameGetStatus { get; private set; }

        /// <summary>
        /// data type SystemUpdateStatusResponse
        /// </summary>
        public string DataTypeGetStatus { get; private set; }

        /// <summary>
        /// command name Do-DownloadAndInstallAppComponent
        /// </summary>
        public string CommandNameCommonDownloadAndInstall { get; private set; }

        /// <summary>
        /// command name Do-DeleteHistoryItems
        /// </summary>
        public string CommandNameDeleteHisotryItems { get; private set; }

        /// <summary>
        /// command name Do-InsertHistoryItems
        /// </summary>
        public string CommandNameInsertHistoryItems { get; private set; }

        /// <summary>
        /// command name Get-FreeDiskSpace
        /// </summary>
        public string CommandNameGetFreeDiskSpace { get; set; }

        /// <summary>
        /// data type FreeDiskSpaceResponse
        /// </summary>
        public string DataTypeGetFreeDiskSpace { get; set; }

        /// <summary>
        /// command name Do-AutoUpdate
        /// </summary>
        public string CommandNameAutoUpdate { get; private set; }

        /// <summary>
        /// command name Get-GroupPolicyInfo
        /// </summary>
        public string CommandNameGetGroupPolicyInfo { get; private set; }
    }
}
