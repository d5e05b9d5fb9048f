// Stand-in for Windows.UI.Notifications (WinRT): the user's notification settings, whose
// NotificationMode is the do-not-disturb state of Windows 11 22H2 and later. No notification service
// runs here to hold such a setting, so notifications are unrestricted.
namespace Windows.UI.Notifications
{
    public enum ToastNotificationMode
    {
        Unrestricted = 0,
        PriorityOnly = 1,
        AlarmsOnly = 2
    }

    public static class ToastNotificationManager
    {
        public static ToastNotificationManagerForUser GetDefault()
        {
            return new ToastNotificationManagerForUser();
        }
    }

    public sealed class ToastNotificationManagerForUser
    {
        public ToastNotificationMode NotificationMode
        {
            get { return ToastNotificationMode.Unrestricted; }
        }
    }
}
