/*
 * Contract for a custom event source that exposes only a start call and a stop call.
 */
namespace Evritra.Vantage.CoreAddin.CustomEvents
{
    public interface ICustomEventSource
    {
        void Start(); 

        void Stop();
    }
}
