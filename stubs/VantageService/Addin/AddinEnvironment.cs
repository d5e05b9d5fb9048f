// Stand-in for the Vantage service SDK's AddinEnvironment: what an add-in asks of the service hosting it
// (stay loaded, may unload, exit) and the cloud settings the service fetched for it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Evritra.VantageService.Utilities.Addin
{
    public static class AddinEnvironment
    {
        private static int _keepAlive;

        /// <summary>The cloud settings of the add-in; the host fills them.</summary>
        public static Dictionary<string, string> CloudSettings { get; } = new Dictionary<string, string>();

        /// <summary>Raised when an add-in asks the service to end its process.</summary>
        public static event EventHandler ExitRequested;

        public static bool KeepAlive => _keepAlive > 0;

        public static void RequestKeepAlive() => Interlocked.Increment(ref _keepAlive);

        public static void CancelKeepAlive()
        {
            if (Interlocked.Decrement(ref _keepAlive) < 0)
                Interlocked.Exchange(ref _keepAlive, 0);
        }

        public static void Exit() => ExitRequested?.Invoke(null, System.EventArgs.Empty);
    }
}
