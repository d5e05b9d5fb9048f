// Stand-in for Windows.Devices.Enumeration and Windows.Devices.Bluetooth (.Advertisement, .GenericAttributeProfile)
// (WinRT): device watchers and Bluetooth LE. This machine has no Bluetooth radio: a device watcher finds no device,
// an advertisement watcher aborts when started, and no LE device answers at any address.
using System;
using System.Collections.Generic;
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
        public string Id { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    /// <summary>Watches the devices a selector names; none exists here, so none is ever added, updated or removed.</summary>
    public class DeviceWatcher
    {
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth
{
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
        private BluetoothLEDevice()
        {
        }

        /// <summary>The device at that address, or null when none answers (here: never one).</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) => new CompletedOperation<BluetoothLEDevice>(null);

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync() =>
            new CompletedOperation<GattDeviceServicesResult>(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable));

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
        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    /// <summary>Scans for advertisements: with no radio here a started watcher aborts and receives nothing.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; set; } = new BluetoothSignalStrengthFilter();
        public BluetoothLEAdvertisementFilter AdvertisementFilter { get; set; } = new BluetoothLEAdvertisementFilter();
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start() => Status = BluetoothLEAdvertisementWatcherStatus.Aborted;

        public void Stop() => Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
    }
}
