namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// What Do-DownloadAndInstallAppComponent is asked to do with an application component
    /// </summary>
    public enum ActionType
    {
        GetStatus,
        GetLaunchPath,
        DownloadOnly,
        InstallOny,
        DownloadAndInstall
    }

    /// <summary>
    /// Which step of an application component's download and install the caller cancelled (None: not cancelled)
    /// </summary>
    public enum CancelStates
    {
        None,
        DownloadingCancelled,
        InstallingCancelled
    }

    /// <summary>
    /// The outcome of a Do-DownloadAndInstallAppComponent request
    /// </summary>
    public enum DoDownloadAndInstallResultStatus
    {
        NotFinished,
        Success,
        BadRequest,
        Downloading,
        DownloadSuccess,
        CatalogFileNotDownloaded,
        CatalogFileNotTrusted,
        CatalogFileWrongContent,
        RequestedApplicationNotContainedInCatalog,
        DescriptionFileNotDownloaded,
        DescriptionFileNotTrusted,
        DescriptionFileWrongContent,
        HelperDLLNotDownloaded,
        HelperDLLNotTrusted,
        HelperDLLInvokedException,
        InstallerUrlInvalid,
        InstallerNotDownloaded,
        InstallerNotFound,
        InstallerNotTrusted,
        InstallerRunning,
        InstallerExecutedWithError,
        InstalledBefore,
        InstallDone,
        InstallException,
        UnknownException
    }

    /// <summary>
    /// The step an application component's download and install is at (None: no step started)
    /// </summary>
    public enum ProgressStatus
    {
        None,
        DownloadingCatalog,
        CatalogDownloaded,
        DownloadingApplicationDescription,
        ApplicationDescriptionDownloaded,
        DownloadingInstaller,
        InstallerDownloaded,
        RunningInstaller,
        InstallerExited,
        Cancelled
    }

    /// <summary>
    /// The group policy facts Get-GroupPolicyInfo answers
    /// </summary>
    public enum InfoType
    {
        IsAutoUpdateControlByGP
    }
}
