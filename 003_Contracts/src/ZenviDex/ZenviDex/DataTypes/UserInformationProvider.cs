using System;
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
        /// The SID of the user logged on (the account of the block impersonating that user); null on a platform whose
        /// accounts have no SID (Mono elsewhere than on Windows)
        /// </summary>
        public static string GetLoggedInUserSID()
        {
            using (new ImpersonateHelper())
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowsIdentity.GetCurrent().User.Value : null;
            }
        }
    }
}
