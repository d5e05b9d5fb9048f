namespace Telrevex.Util.Enum
{
    /// <summary>
    /// State of the scheduled update run.
    /// </summary>
    public enum ScheduleUpdateStatus
    {
        NotStart,
        Started,
        Stopped,
        DownloadAndInstallCanceled
    }
}
