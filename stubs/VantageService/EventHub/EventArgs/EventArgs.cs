// Stand-in for the Vantage service SDK's event arguments (Evritra.VantageService.Utilities.EventHub.EventArgs):
// what the service hands an add-in with each event.
namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>A custom event: its name and its arguments as JSON.</summary>
    public class Event
    {
        public string Name { get; set; }
        public string EventArgs { get; set; }
    }

    public class ScheduleEventArgs
    {
        public string TaskName { get; set; }
    }

    public class RegistryChangeEventArgs
    {
        public string KeyPath { get; set; }
        public string ValueName { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public bool Is32BitView { get; set; }
    }

    /// <summary>Windows' SessionChangeReason values.</summary>
    public enum SessionChangeTrigger
    {
        SessionLogon = 5,
        SessionUnlock = 8
    }

    public class SessionChangeEventArgs
    {
        public SessionChangeTrigger Trigger { get; set; }
    }

    /// <summary>Windows' PowerBroadcastStatus values, and the low-power status change.</summary>
    public enum PowerTrigger
    {
        ApmSuspend = 4,
        ApmResumeCritical = 6,
        ApmResumeSuspend = 7,
        ApmPowerStatusChange = 10,
        ApmResumeAutomatic = 18,
        ApmPowerStatusChangeLowPower = 0x100
    }

    public class PowerEventArgs
    {
        public PowerTrigger Trigger { get; set; }
    }

    /// <summary>What the service's device notification says of a device: it came or went.</summary>
    public enum DeviceNotificationTrigger
    {
        Arrival,
        Removal
    }

    /// <summary>What starts the add-ins' work on a device change (the dock's automatic update).</summary>
    public enum DeviceChangeTrigger
    {
        AutoUpdateTrigger
    }

    public class DeviceChangeEventArgs
    {
        public string DeviceName { get; set; }
        public DeviceNotificationTrigger Trigger { get; set; }

        public override string ToString() => $"{Trigger} {DeviceName}";
    }
}
