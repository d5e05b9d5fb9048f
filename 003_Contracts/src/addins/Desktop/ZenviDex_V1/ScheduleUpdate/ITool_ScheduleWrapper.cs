namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate
{
    public interface ITool_ScheduleWrapper
    {
        TaskWrapper GetAutoUpdateTask();

        TaskScheduler.IRegisteredTask GetAutoUpdateTaskSchedule();

        bool IsExists(string taskName, string path);
    }
}
