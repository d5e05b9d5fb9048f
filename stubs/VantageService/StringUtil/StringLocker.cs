// Stand-in for the Vantage service SDK's StringLocker: one lock object per string key.
using System.Collections.Concurrent;

namespace Evritra.VantageService.Utilities.StringUtil
{
    public static class StringLocker
    {
        private static readonly ConcurrentDictionary<string, object> Locks = new ConcurrentDictionary<string, object>();

        public static object GetLockObject(string key) => Locks.GetOrAdd(key, _ => new object());
    }
}
