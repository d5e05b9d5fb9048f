// Stand-in for the Vantage service's add-in interfaces (Evritra.Vantage.Addin): what the service composes
// through MEF from an add-in assembly and calls.
using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.Vantage.Addin
{
    public interface IAddin
    {
        string Name { get; }
        Response HandleRequest(Request req, Action<Response> progressCallback);
        void OnSchedulerEvent(ScheduleEventArgs eventArgs);
        void OnRegistryChange(RegistryChangeEventArgs eventArgs);
        void OnSessionChange(SessionChangeEventArgs eventArgs);
        void OnPowerEvent(PowerEventArgs eventArgs);
        void OnDeviceChange(DeviceChangeEventArgs eventArgs);
        void OnCustomEvents(Event e);
        void OnExiting();
    }

    /// <summary>The install hook the service runs when an add-in is installed, updated or removed.</summary>
    public interface IAddinInstallation
    {
        void Install(string previousVersion);
        void Uninstall();
    }
}
