using System;
using Common.telrevex_util;

namespace Telrevex.Util.Impersonate
{
    /// <summary>
    /// Runs the code of a using block as the user logged on to the machine, through the native helper;
    /// where the helper is absent the block runs as the current account.
    /// </summary>
    public class ImpersonateHelper : IDisposable
    {
        private bool impersonating;

        public ImpersonateHelper()
        {
            if (DllImportWrapper.StartImpersonateLoggedOnUserFunc != null)
            {
                impersonating = DllImportWrapper.StartImpersonateLoggedOnUserFunc();
            }
        }

        public void Dispose()
        {
            if (impersonating && DllImportWrapper.StopImpersonateLoggedOnUserFunc != null)
            {
                DllImportWrapper.StopImpersonateLoggedOnUserFunc();
            }
            impersonating = false;
        }
    }
}
