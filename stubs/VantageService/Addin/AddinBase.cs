// Stand-in for the Vantage service SDK's add-in base class (Evritra.VantageService.Utilities.Addin.AddinBase).
using System;
using Evritra.Vantage.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.Utilities.Addin
{
    public abstract class AddinBase : IAddin
    {
        public abstract string Name { get; }
        public abstract Response HandleRequest(Request req, Action<Response> progressCallback);
        public virtual void OnSchedulerEvent(ScheduleEventArgs eventArgs) { }
        public virtual void OnRegistryChange(RegistryChangeEventArgs eventArgs) { }
        public virtual void OnSessionChange(SessionChangeEventArgs eventArgs) { }
        public virtual void OnPowerEvent(PowerEventArgs eventArgs) { }
        public virtual void OnDeviceChange(DeviceChangeEventArgs eventArgs) { }
        public virtual void OnCustomEvents(Event e) { }
        public virtual void OnExiting() { }
    }
}
