namespace Tvsu.Beans
{
    /// <summary>
    /// The state of an update in the engine's database, from its detection to its installation.
    /// The names the SDK's callers give the same states share their values. An update read from a descriptor (CANDIDATE)
    /// is added to the database as NEW and stays NOT_DETERMINED until its rules put it on the pick list.
    /// </summary>
    public enum UpdateStatus
    {
        CANDIDATE,
        NOT_DETERMINED = CANDIDATE,
        NEW = CANDIDATE,
        Available = NEW,
        NotInstalled = NEW,
        PICK_LIST,
        Repaired = PICK_LIST,
        TO_INSTALL,
        INSTALLING,
        INSTALL_PENDING,
        INSTALL_AFTER_REBOOT,
        INSTALL_SUCCESSFUL,
        INSTALLED = INSTALL_SUCCESSFUL,
        Installed = INSTALL_SUCCESSFUL,
        Success = INSTALL_SUCCESSFUL,
        SuccessRebootRequired = INSTALL_SUCCESSFUL,
        InstalledSuccessfully = INSTALL_SUCCESSFUL,
        Installationsuccessful = INSTALL_SUCCESSFUL,
        INSTALL_FAILED,
        InstallFailed = INSTALL_FAILED,
        InstallationFailed = INSTALL_FAILED,
        INSTALL_CANCELING,
        INSTALL_PAUSING,
        INSTALL_PAUSE_CANCEL,
        INSTALL_PAUSE_CANCEL_DEFERRED,
        DOWNLOAD_PAUSING,
        DOWNLOAD_FAILED,
        DownloadFailed = DOWNLOAD_FAILED,
        CANCELED,
        Canceled = CANCELED,
        InstallationCanceled = CANCELED,
        CancelAvailable = CANCELED,
        DEFERRED,
        DECLINED,
        EXPIRED,
        NOT_SUPPORTED
    }
}
