namespace Evritra.Vantage.SystemUpdateAddin
{
    /// <summary>
    /// Called when the system is about to suspend (PBT_APMSUSPEND)
    /// </summary>
    public delegate void OnSystemSuspendDelegate();

    /// <summary>
    /// Called when the system resumed from suspend (PBT_APMRESUMESUSPEND)
    /// </summary>
    public delegate void OnSystemResumeDelegate();
}
