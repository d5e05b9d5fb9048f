using System;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CoreAudio;
using static Vanara.PInvoke.FunDisc;
using static Vanara.PInvoke.Ole32;
using static Vanara.PInvoke.SetupAPI;

namespace Evritra.Vantage.CoreAddin.CustomEvents.AudioMonitorEvent
{
    /// <inheritdoc  cref="IMMNotificationClient"/>
    public class NotificationClient : IMMNotificationClient
    {
        /// <summary>
        /// The mm device enumerator.
        /// </summary>
        private readonly IMMDeviceEnumerator _mmDeviceEnumerator;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationClient"/> class.
        /// </summary>
        /// <param name="mmDeviceEnumerator">The device enumerator.</param>
        public NotificationClient(IMMDeviceEnumerator mmDeviceEnumerator)
        {
            this._mmDeviceEnumerator = mmDeviceEnumerator;
        }

        /// <summary>
        /// Notifies the client that the state of an audio endpoint device has changed.
        /// Called when the state of an audio endpoint device has changed.
        /// </summary>
        /// <param name="pwstrDeviceId">The identifier of the audio endpoint device.</param>
        /// <param name="dwNewState">The new state of the device.</param>
        /// <returns>Returns S_OK if successfully. Otherwise returns an error code.</returns>
        public HRESULT OnDeviceStateChanged(string pwstrDeviceId, DEVICE_STATE dwNewState)
        {
            // Every callback catches its own exceptions and returns E_FAIL, so nothing escapes
            // back to the audio notification caller. The device is classified before the event is
            // built, so the event carries its type.
            try
            {
                // Classification failures are logged inside GetMmDeviceType and give
                // AudioTypeUnknown, so the event still fires.
                var mmDeviceType = GetMmDeviceType(pwstrDeviceId);

                var audioDeviceStateChangedEventArgs = new AudioDeviceStateChangedEventArgs
                {
                    DeviceType = mmDeviceType,
                    DeviceId = pwstrDeviceId,
                    DeviceState = dwNewState
                };

                EventHelper.FireCustomEvent(
                    new Event
                    {
                        Name = "AudioDeviceStateChangedEvent",
                        EventArgs = audioDeviceStateChangedEventArgs.ToJson()
                    });
                return HRESULT.S_OK;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while OnDeviceStateChanged, error message:" + ex.Message);
                return HRESULT.E_FAIL;
            }
        }

        /// <summary>
        /// Notifies the client that the device has been added.
        /// Called when a new audio endpoint device has been added.
        /// </summary>
        /// <param name="pwstrDeviceId">The identifier of the audio endpoint device</param>
        /// <returns>Returns S_OK if successfully. Otherwise returns an error code.</returns>
        public HRESULT OnDeviceAdded(string pwstrDeviceId)
        {
            try
            {
                var mmDeviceType = GetMmDeviceType(pwstrDeviceId);

                var audioDeviceAddedEventArgs = new AudioDeviceAddedEventArgs
                {
                    DeviceId = pwstrDeviceId,
                    DeviceType = mmDeviceType,
                };

                EventHelper.FireCustomEvent(
                    new Event
                    {
                        Name = "AudioDeviceAddedEvent",
                        EventArgs = audioDeviceAddedEventArgs.ToJson(),
                    });
                return HRESULT.S_OK;
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn("Exception while OnDeviceAdded, error message:" + ex.Message);
                return HRESULT.E_FAIL;
            }
        }


        /// <summary>
        /// Notifies the client that the device has been removed. 
        /// Called when an audio endpoint device has been removed.
        /// </summary>
        /// <param name="pwstrDeviceId">The identifier of the audio endpoint device</param>
        /// <returns>Returns S_OK if successfully. Otherwise returns an error code</returns>
        public HRESULT OnDeviceRemoved(string pwstrDeviceId)
        {
            try
            {
                var mmDeviceType = GetMmDeviceType(pwstrDeviceId);

                var audioDeviceRemovedEventArgs = new AudioDeviceRemovedEventArgs
                {
                    DeviceType = mmDeviceType,
                    DeviceId = pwstrDeviceId
                };

                EventHelper.FireCustomEvent(
                    new Event
                    {
                        Name = "AudioDeviceRemovedEvent",
                        EventArgs = audioDeviceRemovedEventArgs.ToJson(),
                    });
                return HRESULT.S_OK;
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn("Exception while OnDeviceRemoved, error message:" + ex.Message);
                return HRESULT.E_FAIL;
            }
        }

        /// <summary>
        /// Notifies the client that the default audio endpoint device for a particular device role has changed. 
        /// Called when a new device becomes the default for the specified role.
        /// </summary>
        /// <param name="flow">Specifies the data-flow direction for a Capture or a Render endpoint</param>
        /// <param name="role">Specifies the role of the device</param>
        /// <param name="pwstrDefaultDeviceId">The identifier of the audio endpoint device</param>
        /// <returns>Returns S_OK if successfully. Otherwise returns an error code</returns>
        public HRESULT OnDefaultDeviceChanged(EDataFlow flow, ERole role, string pwstrDefaultDeviceId)
        {
            try
            {
                var mmDeviceType = GetMmDeviceType(pwstrDefaultDeviceId);

                var audioDefaultDeviceChangedEventArgs = new AudioDefaultDeviceChangedEventArgs
                {
                    DeviceType = mmDeviceType,
                    DeviceId = pwstrDefaultDeviceId,
                    Flow = flow,
                    Role = role
                };

                EventHelper.FireCustomEvent(
                    new Event
                    {
                        Name = "AudioDefaultDeviceChangedEvent",
                        EventArgs = audioDefaultDeviceChangedEventArgs.ToJson(),
                    });
                return HRESULT.S_OK;
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn("Exception while OnDefaultDeviceChanged, error message:" + ex.Message);
                return HRESULT.E_FAIL;
            }
        }

        /// <summary>
        /// Notifies the client that a property value of an audio endpoint device has changed.
        /// Called when a property value of an audio endpoint device has changed.
        /// </summary>
        /// <param name="pwstrDeviceId">The identifier of the audio endpoint device</param>
        /// <param name="key">The property key value</param>
        /// <returns>Returns S_OK if successfully. Otherwise returns an error code</returns>
        public HRESULT OnPropertyValueChanged(string pwstrDeviceId, PROPERTYKEY key)
        {
            // Property changes are acknowledged without raising an event.
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Is device contained
        /// </summary>
        private static bool IsDeviceContained(Guid guid, string containerIdVarName)
        {
            try
            {
                // Only devices currently present in the given setup class are listed.
                var device = SetupDiGetClassDevs(guid, null, HWND.NULL, DIGCF.DIGCF_PRESENT);
                // The list is destroyed on every exit, including the early return from inside the
                // loop.
                using (new DisposeAction(() => SetupDiDestroyDeviceInfoList(device)))
                {
                    var devInfoData = StructHelper.InitWithSize<SP_DEVINFO_DATA>();
                    // Enumeration ends when SetupDiEnumDeviceInfo returns false past the last
                    // index.
                    for (uint i = 0; SetupDiEnumDeviceInfo(device, i, ref devInfoData); i++)
                    {
                        // A new fixed-size buffer is used for each device. When the container id
                        // cannot be read into it, that device is skipped.
                        using var str = new SafeCoTaskMemHandle(78);
                        if (!SetupDiGetDeviceRegistryProperty(device, devInfoData, SPDRP.SPDRP_CONTAINERID, out var pt,
                            str, (uint)str.Size, out var requireSize))
                        {
                            continue;
                        }
                        // Braces are stripped because the caller passes Guid.ToString(), which has
                        // none. The comparison also ignores case.
                        var containerId = Marshal.PtrToStringAuto(str)?.TrimStart('{').TrimEnd('}');
                        if (!string.Equals(containerId, containerIdVarName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        return true;
                    }
                }                
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while check IsDeviceContained, error message:" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Is 3.5mm device
        /// </summary>
        private static bool Is3Point5MmDevice(IMMDevice device)
        {
            try
            {
                // Without a jack description the device is treated as not 3.5 mm.
                var jackInfo = GetJackInfo(device);
                if (jackInfo == null)
                {
                    return false;
                }
                // The jack description returned by GetJackInfo is owned here and released on every
                // exit.
                using (new DisposeAction(() => { Marshal.ReleaseComObject(jackInfo); }))
                {
                    var count = jackInfo.GetJackCount();
                    for (uint i = 0; i < count; i++)
                    {
                        var jackDescription = jackInfo.GetJackDescription(i);
                        // Only a connected 3.5 mm jack counts, and any one such jack is enough.
                        if (jackDescription.IsConnected && jackDescription.ConnectionType == EPcxConnectionType.eConnType3Point5mm)
                        {
                            return true;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while check device type, error message:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Gets the device jack info
        /// </summary>
        /// <param name="device">The device</param>
        private static IKsJackDescription GetJackInfo(IMMDevice device)
        {
            try
            {
                // Only connector 0 of the endpoint topology is followed to reach the jack. The
                // intermediate COM objects are released here, and the returned jack is left for
                // the caller to release.
                device.Activate(typeof(IDeviceTopology).GUID, CLSCTX.CLSCTX_ALL, null, out var ptr);
                var connector = ((IDeviceTopology)ptr).GetConnector(0);
                var pin = (IPart)connector.GetConnectedTo();

                var jack = (IKsJackDescription)pin.Activate(
                    CLSCTX.CLSCTX_INPROC_SERVER, typeof(IKsJackDescription).GUID);
                Marshal.ReleaseComObject(ptr);
                Marshal.ReleaseComObject(connector);
                Marshal.ReleaseComObject(pin);
                return jack;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while get device jack information, error message:" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Gets the device type
        /// </summary>
        /// <param name="device">The device</param>
        private static MmDeviceType GetDeviceType(IMMDevice device)
        {
            var store = device.OpenPropertyStore(STGM.STGM_READ);
            using (new DisposeAction(() => { Marshal.ReleaseComObject(store); }))
            {
                // The enumerator name identifies the bus that exposed the endpoint.
                var enumeratorName = (string)store.GetValue(PKEY_Device_EnumeratorName);
                var containerId = ((Guid)store.GetValue(PKEY_Device_ContainerId)).ToString();
                switch (enumeratorName)
                {
                    case "BTHENUM":
                    case "BTHHFENUM":
                        return MmDeviceType.AudioTypeBlueTooth;
                    case "USB":
                        return MmDeviceType.AudioTypeUsb;
                    // These endpoints are checked against USB and then Bluetooth container
                    // devices. USB is tested first, so a container found in both classes reports
                    // USB. A container found in neither reports internal.
                    case "HDAUDIO":
                    case "INTELAUDIO":
                        {
                            if (IsDeviceContained(GUID_DEVCLASS_USB, containerId))
                            {
                                return MmDeviceType.AudioTypeUsb;
                            }
                            if (IsDeviceContained(GUID_DEVCLASS_BLUETOOTH, containerId))
                            {
                                return MmDeviceType.AudioTypeBlueTooth;
                            }
                            return MmDeviceType.AudioTypeInternal;
                        }
                    default:
                        return MmDeviceType.AudioTypeUnknown;
                }
            }
        }

        /// <summary>
        /// Gets the device type
        /// </summary>
        /// <param name="pwstrDeviceId">The id of the device</param>
        private MmDeviceType GetMmDeviceType(string pwstrDeviceId)
        {
            try
            {
                // The COM device is released on every exit from the using block.
                var device = _mmDeviceEnumerator.GetDevice(pwstrDeviceId);
                using (new DisposeAction(() => { Marshal.ReleaseComObject(device); }))
                {
                    if (device == null)
                    {
                        return MmDeviceType.AudioTypeUnknown;
                    }
                    // The 3.5 mm check runs first, so a connected 3.5 mm jack takes priority over
                    // the enumerator-based type. For example, an HDAUDIO endpoint with a plugged
                    // 3.5 mm jack reports AudioType3Point5Mm.
                    if (Is3Point5MmDevice(device))
                    {
                        return MmDeviceType.AudioType3Point5Mm;
                    }
                    return GetDeviceType(device);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed device lookup, yields AudioTypeUnknown.
                LogUtil.Logger.Warn("Exception while GetMmDeviceType, error message:" + ex.Message);
            }
            return MmDeviceType.AudioTypeUnknown;
        }
    }
}
