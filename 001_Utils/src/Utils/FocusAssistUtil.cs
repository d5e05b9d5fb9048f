using System;
using System.Runtime.InteropServices;
using Windows.UI.Notifications;

namespace Utils
{
    /// <summary>
    /// Focus assist (do not disturb) state of the current user.
    /// </summary>
    internal class FocusAssistUtil
    {
        /// <summary>
        /// WNF state name whose data is the active quiet hours (focus assist) profile.
        /// </summary>
        private const ulong WNF_SHEL_QUIETHOURS_ACTIVE_PROFILE_CHANGED = 0x0D83063EA3BF1C75;

        [DllImport("ntdll.dll")]
        private static extern int NtQueryWnfStateData(ref ulong stateName, IntPtr typeId, IntPtr explicitScope,
            out uint changeStamp, out uint buffer, ref uint bufferSize);

        public enum FocusAssistLevel : uint
        {
            NoFocus = 0,
            PriorityOnly = 1,
            AlarmsOnly = 2
        }

        /// <summary>
        /// The formal do not disturb API, for win11 22H2 and later.
        /// </summary>
        public static bool IsInFocusMode()
        {
            return ToastNotificationManager.GetDefault().NotificationMode != ToastNotificationMode.Unrestricted;
        }

        /// <summary>
        /// The focus assist level from the shell's WNF state, NoFocus when it cannot be read.
        /// </summary>
        public static uint GetFocusAssistState()
        {
            ulong stateName = WNF_SHEL_QUIETHOURS_ACTIVE_PROFILE_CHANGED;
            uint bufferSize = sizeof(uint);
            if (NtQueryWnfStateData(ref stateName, IntPtr.Zero, IntPtr.Zero, out uint changeStamp, out uint state, ref bufferSize) != 0)
            {
                return (uint)FocusAssistLevel.NoFocus;
            }
            return state;
        }
    }
}
