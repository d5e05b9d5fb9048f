// Stand-in for the Vantage service SDK's ImpersonateHelper: the service (SYSTEM) acts as the logged-on user
// inside a using block. The example host already runs as the user, so there is no one else to become.
using System;

namespace Evritra.VantageService.Utilities.Impersonate
{
    public sealed class ImpersonateHelper : IDisposable
    {
        public ImpersonateHelper() : this(true)
        {
        }

        public ImpersonateHelper(bool throwOnFailure)
        {
            LogUtil.Logger.Trace("Impersonate: acting as " + Environment.UserName);
        }

        public void Dispose()
        {
        }
    }
}
