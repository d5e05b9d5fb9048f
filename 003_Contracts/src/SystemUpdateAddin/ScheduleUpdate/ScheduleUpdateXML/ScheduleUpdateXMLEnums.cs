namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML
{
    /// <summary>
    /// How often the scheduled update runs (UpdateSchedule.xml "Frequency")
    /// </summary>
    public enum ScheduleFrequency
    {
        Weekly,
        Monthly
    }

    /// <summary>
    /// The severities the scheduled update installs (UpdateSchedule.xml "PackageType")
    /// </summary>
    public enum SchedulePackageType
    {
        Critical,
        CriticalAndRecommended
    }

    /// <summary>
    /// Whether the scheduled update runs (UpdateSchedule.xml "SchedulerAbility")
    /// </summary>
    public enum ScheduleSwitch
    {
        ON,
        OFF
    }

    /// <summary>
    /// Whether the scheduled update also installs recommended applications (UpdateSchedule.xml "RecommendedAutoUpdates")
    /// </summary>
    public enum RecommendedSwitch
    {
        ON,
        OFF
    }

    /// <summary>
    /// What the scheduled update does with what it finds (UpdateSchedule.xml "Notify")
    /// </summary>
    public enum ScheduleAction
    {
        DownloadAndInstallIfNoReboot
    }

    /// <summary>
    /// Which switches a client of the schedule contract shows: the severity ones (Get-UpdateSchedule)
    /// or the package type ones (Get-UpdateScheduleV2)
    /// </summary>
    public enum ScheduleUpdateFilterType
    {
        Severity,
        PackageType
    }

    /// <summary>
    /// The result of UpdateScheduleXMLData.Compare when the schedule itself (its time, days or switch) changed or not
    /// </summary>
    public enum CompareStatus
    {
        UnChanged = 0,
        Changed = 1
    }
}
