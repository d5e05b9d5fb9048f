using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public interface IConfigScheduleTaskSubscription
    {
        void EnableAutoUpdateTaskSchedule(bool isEnabled = true);

        int CreateAutoUpdateTaskSchedule(ScheduleTrigger scheduleTrigger, bool isEnabled);
    }
}
