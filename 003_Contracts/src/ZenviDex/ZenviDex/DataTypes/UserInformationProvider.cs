using System.Security.Principal;
using Telrevex.Util.Impersonate;

namespace Common.telrevex_util
{
    /// <summary>
    /// Facts about the user logged on to the machine
    /// </summary>
    public static class UserInformationProvider
    {
        /// <summary>
        /// The SID of the user logged on (the account of the block impersonating that user)
        /// </summary>
        public static string GetLoggedInUserSID()
        {
            using (new ImpersonateHelper())
            {
                return WindowsIdentity.GetCurrent().User.Value;
            }
        }
    }
}
