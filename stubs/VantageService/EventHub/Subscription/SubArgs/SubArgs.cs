// Stand-in for the Vantage service SDK's event subscription arguments: what an add-in subscribes to.
namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public class ScheduleSubArgs
    {
        public ScheduleSubscription[] Schedules { get; set; }
    }

    public enum NetworkChangeTrigger
    {
        Connect,
        Disconnect
    }

    public class NetworkEventSubArgs
    {
        public NetworkChangeTrigger[] Triggers { get; set; }
    }

    public class RegistryChangeSubscription
    {
        public string KeyPath { get; set; }
        public string ValueName { get; set; }
        public bool Is32BitView { get; set; }
    }

    public class RegistryChangeEventSubArgs
    {
        public RegistryChangeSubscription[] Keys { get; set; }
    }
}
