// Stand-in for the Vantage service SDK's schedule subscription: a named scheduled task of an add-in.
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

namespace Evritra.VantageService.Utilities.EventHub.Subscription
{
    public class ScheduleSubscription
    {
        public string TaskName { get; set; }
        public ScheduleTrigger[] Triggers { get; set; }
    }
}
