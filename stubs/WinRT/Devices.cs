// Stand-in for Windows.Devices.Enumeration and Windows.Devices.Bluetooth (.Advertisement, .GenericAttributeProfile)
// (WinRT): device watchers and Bluetooth LE. The Bluetooth radio is a JSON file that the environment variable
// BLUETOOTH_RADIO names (without it, or without the file, there is no radio: a device watcher finds no device, an
// advertisement watcher aborts when started, and no LE device answers):
//   { "Devices": [ { "Id": "Bluetooth#Bluetooth00:1a:7d:da:71:13-aa:bb:cc:dd:ee:ff", "IsConnected": true } ],
//     "LEDevices": [ "AA:BB:CC:DD:EE:FF" ],
//     "Advertisements": [ { "Address": "AA:BB:CC:DD:EE:01", "Sections": [ { "DataType": 255, "Data": "EF17E060" } ] } ] }
// Devices are the paired devices a device watcher reports (added, updated when IsConnected changes, removed), LEDevices
// the addresses at which an LE device answers with its GATT services, Advertisements what a started advertisement watcher
// receives (Data in hex) while they are in the file; the file is read a few times a second.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        Unknown = 0,
        AssociationEndpoint = 5
    }

    public class DeviceInformation
    {
        internal DeviceInformation(string id, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public string Id { get; }
        public string Name { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new DeviceWatcher();

        /// <summary>The devices a selector names: none here.</summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter) =>
            new CompletedOperation<DeviceInformationCollection>(new DeviceInformationCollection());
    }

    public class DeviceInformationCollection : System.Collections.ObjectModel.ReadOnlyCollection<DeviceInformation>
    {
        public DeviceInformationCollection() : base(new List<DeviceInformation>())
        {
        }
    }

    public class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public string Id { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    /// <summary>Watches the radio's paired devices: added, updated (connected or not) and removed while started.</summary>
    public class DeviceWatcher
    {
        private const string IsConnected = "System.Devices.Aep.IsConnected";
        private volatile bool _started;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public void Start()
        {
            _started = true;
            new Thread(Watch) { Name = "DeviceWatcher", IsBackground = true }.Start();
        }

        public void Stop() => _started = false;

        private void Watch()
        {
            var known = new Dictionary<string, bool>();
            for (; _started; Thread.Sleep(BluetoothRadio.PollMilliseconds))
            {
                var devices = new Dictionary<string, bool>();
                foreach (JToken device in BluetoothRadio.Read()?["Devices"] ?? new JArray())
                    devices[(string)device["Id"]] = (bool?)device["IsConnected"] ?? false;
                foreach (var device in devices)
                {
                    var properties = new Dictionary<string, object> { [IsConnected] = device.Value };
                    if (!known.TryGetValue(device.Key, out bool connected))
                        Added?.Invoke(this, new DeviceInformation(device.Key, properties));
                    else if (connected != device.Value)
                        Updated?.Invoke(this, new DeviceInformationUpdate(device.Key, properties));
                }
                foreach (string gone in known.Keys.Where(id => !devices.ContainsKey(id)))
                    Removed?.Invoke(this, new DeviceInformationUpdate(gone, new Dictionary<string, object>()));
                known = devices;
            }
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    /// <summary>The radio: the file BLUETOOTH_RADIO names, or null when there is none.</summary>
    internal static class BluetoothRadio
    {
        public const int PollMilliseconds = 250;
        private static JObject _last;

        public static JObject Read()
        {
            string path = Environment.GetEnvironmentVariable("BLUETOOTH_RADIO");
            try
            {
                return _last = string.IsNullOrEmpty(path) || !File.Exists(path) ? null : JObject.Parse(File.ReadAllText(path));
            }
            catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonReaderException)
            {
                return _last; // being written: as it was
            }
        }

        /// <summary>"AA:BB:CC:DD:EE:FF" (or with '-') as the 48-bit number the API takes.</summary>
        public static ulong Address(string text) => ulong.Parse(text.Replace(":", string.Empty).Replace("-", string.Empty), NumberStyles.HexNumber);
    }

    public static class BluetoothDevice
    {
        public static string GetDeviceSelector() => "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";
    }

    public class BluetoothSignalStrengthFilter
    {
        public TimeSpan? SamplingInterval { get; set; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private ulong _address;

        private BluetoothLEDevice()
        {
        }

        /// <summary>The device at that address, or null when none answers.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            new CompletedOperation<BluetoothLEDevice>(Answers(bluetoothAddress) ? new BluetoothLEDevice { _address = bluetoothAddress } : null);

        private static bool Answers(ulong address) =>
            (BluetoothRadio.Read()?["LEDevices"] ?? new JArray()).Any(a => BluetoothRadio.Address((string)a) == address);

        /// <summary>Its services while it answers; unreachable once it is gone.</summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync() =>
            new CompletedOperation<GattDeviceServicesResult>(new GattDeviceServicesResult(Answers(_address) ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable));

        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1
    }

    public sealed class GattSession : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class GattDeviceService : IDisposable
    {
        public GattSession Session { get; }

        public void Dispose()
        {
        }
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status) => Status = status;

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; } = new GattDeviceService[0];
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive = 0,
        Active = 1
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Aborted = 4
    }

    public sealed class BluetoothLEAdvertisementDataSection
    {
        public byte DataType { get; set; }
        public IBuffer Data { get; set; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();
    }

    public sealed class BluetoothLEAdvertisementFilter
    {
        public BluetoothLEAdvertisement Advertisement { get; set; } = new BluetoothLEAdvertisement();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong address, BluetoothLEAdvertisement advertisement)
        {
            BluetoothAddress = address;
            Advertisement = advertisement;
        }

        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    /// <summary>
    /// Scans for advertisements: a started watcher receives, once per sampling interval, each advertisement of the radio
    /// that holds every data section of the filter (same type, data beginning with the filter's); without a radio it aborts.
    /// </summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; set; } = new BluetoothSignalStrengthFilter();
        public BluetoothLEAdvertisementFilter AdvertisementFilter { get; set; } = new BluetoothLEAdvertisementFilter();
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            if (BluetoothRadio.Read() == null)
            {
                Status = BluetoothLEAdvertisementWatcherStatus.Aborted;
                return;
            }
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            new Thread(Scan) { Name = "BluetoothLEAdvertisementWatcher", IsBackground = true }.Start();
        }

        public void Stop() => Status = BluetoothLEAdvertisementWatcherStatus.Stopped;

        private void Scan()
        {
            var interval = SignalStrengthFilter.SamplingInterval ?? TimeSpan.FromMilliseconds(BluetoothRadio.PollMilliseconds);
            for (; Status == BluetoothLEAdvertisementWatcherStatus.Started; Thread.Sleep(interval))
            {
                foreach (JToken received in BluetoothRadio.Read()?["Advertisements"] ?? new JArray())
                {
                    var advertisement = new BluetoothLEAdvertisement();
                    foreach (JToken section in received["Sections"] ?? new JArray())
                        advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection
                        {
                            DataType = (byte)section["DataType"],
                            Data = new ByteBuffer(Enumerable.Range(0, ((string)section["Data"]).Length / 2)
                                .Select(i => Convert.ToByte(((string)section["Data"]).Substring(2 * i, 2), 16)).ToArray())
                        });
                    if (AdvertisementFilter.Advertisement.DataSections.All(f => advertisement.DataSections.Any(d => Matches(f, d))))
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(BluetoothRadio.Address((string)received["Address"]), advertisement));
                }
            }
        }

        private static bool Matches(BluetoothLEAdvertisementDataSection filter, BluetoothLEAdvertisementDataSection section)
        {
            byte[] pattern = ((ByteBuffer)filter.Data).Bytes, data = ((ByteBuffer)section.Data).Bytes;
            return filter.DataType == section.DataType && data.Length >= pattern.Length && pattern.SequenceEqual(data.Take(pattern.Length));
        }
    }
}
