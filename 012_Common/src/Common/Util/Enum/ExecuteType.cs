namespace Telrevex.Util.Enum
{
    /// <summary>
    /// What started a search, download or install of updates.
    /// </summary>
    public enum ExecuteType
    {
        Manual,
        Auto,
        AU,
        All,
        Core,
        Dock,
        ClickDockAutoUpdate,
        CMDAutoUpdate,
        RequestAutoClient,
        RUNASIMP,
        Scheduler,
        SchedulerNotify,
        SchedulerAutoDownload,
        ScheduleCritical,
        SearchAndDownload,
        FirmwareOnly,
        FirmwareAndDriver,
        Internet_Executetype,
        TVUpdateRequest,
        UpdateCoreOperator
    }
}
