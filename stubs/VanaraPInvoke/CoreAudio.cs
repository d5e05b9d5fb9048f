// Stand-in for Vanara.PInvoke.CoreAudio and the function-discovery keys of Vanara.PInvoke.FunDisc (packages
// Vanara.PInvoke.CoreAudio / Vanara.PInvoke.FunDisc, not served): the Windows audio endpoint API (MMDevice, device
// topology, jack descriptions). This machine has no Windows audio endpoints: the enumerator finds no device and a
// registered notification client is never called.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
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

        /// <summary>The endpoint enumerator: no audio endpoint exists here.</summary>
        public class MMDeviceEnumerator : IMMDeviceEnumerator
        {
            private readonly List<IMMNotificationClient> _clients = new List<IMMNotificationClient>();

            public IMMDevice GetDevice(string pwstrId) => throw new COMException("Element not found: " + pwstrId, E_NOTFOUND);

            public void RegisterEndpointNotificationCallback(IMMNotificationClient pClient) => _clients.Add(pClient);

            public void UnregisterEndpointNotificationCallback(IMMNotificationClient pClient) => _clients.Remove(pClient);
        }
    }

    public static class FunDisc
    {
        public static readonly PROPERTYKEY PKEY_Device_EnumeratorName = new PROPERTYKEY(new Guid("a45c254e-df1c-4efd-8020-67d146a850e0"), 24);
        public static readonly PROPERTYKEY PKEY_Device_ContainerId = new PROPERTYKEY(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);
    }
}
