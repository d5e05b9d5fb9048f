/*
 * Reads an audio-monitor configuration from cloud settings and, when it applies, registers an
 * endpoint-notification callback with the Windows Core Audio device enumerator. Stop unregisters
 * that callback and releases both COM objects. Start and Stop share the static enumerator and
 * client fields, so Stop has an effect only after a Start that got past the config checks. Four
 * serializable argument types carry a device type and id, plus flow and role or device state,
 * under fixed JSON keys.
 */
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;
using static Vanara.PInvoke.CoreAudio;

namespace Evritra.Vantage.CoreAddin.CustomEvents.AudioMonitorEvent
{
    public class AudioMonitorConfig : FilterAble
    {
        /// <summary>
        /// Returns null when the "AudioMonitorConfig" key is absent or when reading or
        /// deserializing throws. The exception is logged as a warning and not rethrown, so callers
        /// see both cases only as null.
        /// </summary>
        public static AudioMonitorConfig GetAudioMonitorConfig()
        {
            try
            {
                if (AddinEnvironment.CloudSettings.TryGetValue("AudioMonitorConfig", out var deviceConfigStr))
                {
                    return JsonConvert.DeserializeObject<AudioMonitorConfig>(deviceConfigStr);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while get Ble Devices settings. Exception: " + e.Message);
            }
            return null;
        }
    }

    /// <summary>
    /// The JsonProperty names fix the serialized keys, so renaming a C# property leaves the JSON
    /// unchanged.
    /// </summary>
    public class AudioDefaultDeviceChangedEventArgs : Serialization<AudioDefaultDeviceChangedEventArgs>
    {
        [JsonProperty("DeviceType")]
        public MmDeviceType DeviceType { get; set; }

        [JsonProperty("Flow")]
        public EDataFlow Flow { get; set; }

        [JsonProperty("Role")]
        public ERole Role { get; set; }

        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }
    }

    public class AudioDeviceAddedEventArgs : Serialization<AudioDeviceAddedEventArgs>
    {
        [JsonProperty("DeviceType")]
        public MmDeviceType DeviceType { get; set; }

        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }
    }

    public class AudioDeviceRemovedEventArgs : Serialization<AudioDeviceRemovedEventArgs>
    {
        [JsonProperty("DeviceType")]
        public MmDeviceType DeviceType { get; set; }

        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }
    }

    public class AudioDeviceStateChangedEventArgs : Serialization<AudioDeviceStateChangedEventArgs>
    {
        [JsonProperty("DeviceType")]
        public MmDeviceType DeviceType { get; set; }

        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("DeviceState")]
        public DEVICE_STATE DeviceState { get; set; }
    }

    public class AudioMonitor : ICustomEventSource
    {
        private static readonly Lazy<AudioMonitor> InstanceLazy =
            new Lazy<AudioMonitor>(() => new AudioMonitor());
        public static AudioMonitor Instance => InstanceLazy.Value;

        /// <summary>
        /// Static, so every instance shares them: Start assigns them and Stop reads them.
        /// </summary>
        private static IMMDeviceEnumerator _mmDeviceEnumerator;
        private static NotificationClient _notificationClient;
        public void Start()
        {
            try
            {
                var config = AudioMonitorConfig.GetAudioMonitorConfig();
                if (config == null)
                {
                    return;
                }

                // Applicable comes from FilterAble; monitoring begins only when it returns true.
                if (config?.Applicable() != true)
                {
                    return;
                }

                // The client is built around the enumerator and only then registered, so the
                // enumerator must exist first.
                _mmDeviceEnumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
                _notificationClient = new NotificationClient(_mmDeviceEnumerator);
                _mmDeviceEnumerator.RegisterEndpointNotificationCallback(_notificationClient);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while monitor Audio device, error message: " + e.Message);
            }
        }

        public void Stop()
        {
            try
            {
                // A Stop with no successful Start finds the enumerator null and returns without
                // any COM calls.
                if (null == _mmDeviceEnumerator)
                    return;
                // Unregistering comes before the releases because the call needs the enumerator
                // still alive.
                _mmDeviceEnumerator.UnregisterEndpointNotificationCallback(_notificationClient);
                _ = Marshal.ReleaseComObject(_mmDeviceEnumerator);
                _ = Marshal.ReleaseComObject(_notificationClient);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while stop monitor Audio device, error message: " + e.Message);
            }
        }
    }
}
