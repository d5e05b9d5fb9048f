// Stand-in for the Vantage service SDK's root helpers: the ToJson/ToIntentedJson extensions on any object
// and DisposeAction (runs an action when a using block ends).
using System;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities
{
    public static class JsonExtensions
    {
        public static string ToJson<T>(this T obj) => JsonConvert.SerializeObject(obj);

        public static string ToIntentedJson<T>(this T obj) => JsonConvert.SerializeObject(obj, Formatting.Indented);
    }

    public sealed class DisposeAction : IDisposable
    {
        private Action _action;

        public DisposeAction(Action action) => _action = action;

        public void Dispose()
        {
            _action?.Invoke();
            _action = null;
        }
    }
}
