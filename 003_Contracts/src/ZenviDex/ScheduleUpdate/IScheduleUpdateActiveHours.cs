namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate
{
    public interface IScheduleUpdateActiveHours
    {
        ScheduleUpdateActiveHoursResult GetChangeSchedulerTime();

        GetWindowsActiveHourSettingResult GetActiveHourSetting();
    }
}
