// Stand-in for Vanara.PInvoke.CoreAudio and the function-discovery keys of Vanara.PInvoke.FunDisc (packages
// Vanara.PInvoke.CoreAudio / Vanara.PInvoke.FunDisc, not served): the Windows audio endpoint API (MMDevice, device
// topology, jack descriptions). The audio endpoints are a JSON file that the environment variable AUDIO_ENDPOINTS names
// (without it, or without the file, there is none: the enumerator finds no device):
//   [ { "Id": "{0.0.0.00000000}.{...}", "State": 8, "EnumeratorName": "HDAUDIO", "ContainerId": "...",
//       "Jacks": [ { "ConnectionType": 1, "IsConnected": false } ] } ]
// (State: DEVICE_STATE, ConnectionType: EPcxConnectionType). While a notification client is registered the file is
// read a few times a second, and the client is told of each endpoint added, removed or changed in state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using static Vanara.PInvoke.FunDisc;
using static Vanara.PInvoke.Ole32;

namespace Vanara.PInvoke
{
    public static class CoreAudio
    {
        private const int E_NOTFOUND = unchecked((int)0x80070490);

        public enum EDataFlow
        {
            eRender,
            eCapture,
            eAll
        }

        public enum ERole
        {
            eConsole,
            eMultimedia,
            eCommunications
        }

        [Flags]
        public enum DEVICE_STATE : uint
        {
            DEVICE_STATE_ACTIVE = 0x1,
            DEVICE_STATE_DISABLED = 0x2,
            DEVICE_STATE_NOTPRESENT = 0x4,
            DEVICE_STATE_UNPLUGGED = 0x8
        }

        public enum EPcxConnectionType
        {
            eConnTypeUnknown,
            eConnType3Point5mm
        }

        public struct KSJACK_DESCRIPTION
        {
            public EPcxConnectionType ConnectionType;
            public bool IsConnected;
        }

        public interface IMMNotificationClient
        {
            HRESULT OnDeviceStateChanged(string pwstrDeviceId, DEVICE_STATE dwNewState);
            HRESULT OnDeviceAdded(string pwstrDeviceId);
            HRESULT OnDeviceRemoved(string pwstrDeviceId);
            HRESULT OnDefaultDeviceChanged(EDataFlow flow, ERole role, string pwstrDefaultDeviceId);
            HRESULT OnPropertyValueChanged(string pwstrDeviceId, PROPERTYKEY key);
        }

        public interface IMMDevice
        {
            void Activate(Guid iid, CLSCTX dwClsCtx, object pActivationParams, out object ppInterface);
            IPropertyStore OpenPropertyStore(STGM stgmAccess);
        }

        public interface IMMDeviceEnumerator
        {
            IMMDevice GetDevice(string pwstrId);
            void RegisterEndpointNotificationCallback(IMMNotificationClient pClient);
            void UnregisterEndpointNotificationCallback(IMMNotificationClient pClient);
        }

        public interface IConnector
        {
            IConnector GetConnectedTo();
        }

        public interface IPart
        {
            object Activate(CLSCTX dwClsContext, Guid refiid);
        }

        public interface IDeviceTopology
        {
            IConnector GetConnector(uint nIndex);
        }

        public interface IKsJackDescription
        {
            uint GetJackCount();
            KSJACK_DESCRIPTION GetJackDescription(uint nJack);
        }

        /// <summary>The endpoint enumerator: the endpoints of the file.</summary>
        public class MMDeviceEnumerator : IMMDeviceEnumerator
        {
            private readonly List<IMMNotificationClient> _clients = new List<IMMNotificationClient>();

            private static JArray Endpoints()
            {
                string path = Environment.GetEnvironmentVariable("AUDIO_ENDPOINTS");
                try
                {
                    return string.IsNullOrEmpty(path) || !File.Exists(path) ? new JArray() : JArray.Parse(File.ReadAllText(path));
                }
                catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonReaderException)
                {
                    return null; // being written: read again next time
                }
            }

            public IMMDevice GetDevice(string pwstrId)
            {
                JToken endpoint = Endpoints()?.FirstOrDefault(e => (string)e["Id"] == pwstrId);
                if (endpoint == null)
                    throw new COMException("Element not found: " + pwstrId, E_NOTFOUND);
                return new Endpoint(endpoint);
            }

            public void RegisterEndpointNotificationCallback(IMMNotificationClient pClient)
            {
                lock (_clients)
                {
                    _clients.Add(pClient);
                    if (_clients.Count == 1)
                        new Thread(Watch) { Name = "MMDeviceEnumerator", IsBackground = true }.Start();
                }
            }

            public void UnregisterEndpointNotificationCallback(IMMNotificationClient pClient)
            {
                lock (_clients)
                    _clients.Remove(pClient);
            }

            private static Dictionary<string, DEVICE_STATE> States(JArray endpoints) =>
                endpoints?.ToDictionary(e => (string)e["Id"], e => (DEVICE_STATE)(uint)e["State"]);

            private void Watch()
            {
                Dictionary<string, DEVICE_STATE> known = States(Endpoints()) ?? new Dictionary<string, DEVICE_STATE>();
                for (;;)
                {
                    Thread.Sleep(250);
                    Dictionary<string, DEVICE_STATE> now = States(Endpoints()) ?? known;
                    IMMNotificationClient[] clients;
                    lock (_clients)
                    {
                        if (_clients.Count == 0)
                            return;
                        clients = _clients.ToArray();
                    }
                    foreach (IMMNotificationClient client in clients)
                    {
                        foreach (var endpoint in now)
                        {
                            if (!known.TryGetValue(endpoint.Key, out DEVICE_STATE state))
                                client.OnDeviceAdded(endpoint.Key);
                            else if (state != endpoint.Value)
                                client.OnDeviceStateChanged(endpoint.Key, endpoint.Value);
                        }
                        foreach (string gone in known.Keys.Where(id => !now.ContainsKey(id)))
                            client.OnDeviceRemoved(gone);
                    }
                    known = now;
                }
            }
        }

        /// <summary>An endpoint with its property store and its topology: one connector, one jack part.</summary>
        private sealed class Endpoint : IMMDevice, IPropertyStore, IDeviceTopology, IConnector, IPart, IKsJackDescription
        {
            private readonly JToken _endpoint;

            public Endpoint(JToken endpoint) => _endpoint = endpoint;

            public void Activate(Guid iid, CLSCTX dwClsCtx, object pActivationParams, out object ppInterface) => ppInterface = this;

            public IPropertyStore OpenPropertyStore(STGM stgmAccess) => this;

            public object GetValue(PROPERTYKEY key)
            {
                if (key.Equals(PKEY_Device_EnumeratorName))
                    return (string)_endpoint["EnumeratorName"];
                if (key.Equals(PKEY_Device_ContainerId))
                    return Guid.Parse((string)_endpoint["ContainerId"] ?? Guid.Empty.ToString());
                return null;
            }

            public IConnector GetConnector(uint nIndex) => this;

            public IConnector GetConnectedTo() => this;

            public object Activate(CLSCTX dwClsContext, Guid refiid) => this;

            public uint GetJackCount() => (uint)(_endpoint["Jacks"]?.Count() ?? 0);

            public KSJACK_DESCRIPTION GetJackDescription(uint nJack) => new KSJACK_DESCRIPTION
            {
                ConnectionType = (EPcxConnectionType)(int)_endpoint["Jacks"][(int)nJack]["ConnectionType"],
                IsConnected = (bool)_endpoint["Jacks"][(int)nJack]["IsConnected"]
            };
        }
    }

    public static class FunDisc
    {
        public static readonly PROPERTYKEY PKEY_Device_EnumeratorName = new PROPERTYKEY(new Guid("a45c254e-df1c-4efd-8020-67d146a850e0"), 24);
        public static readonly PROPERTYKEY PKEY_Device_ContainerId = new PROPERTYKEY(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);
    }
}
