// Stand-in for Windows.Networking.Connectivity, Windows.Management.Deployment, Windows.ApplicationModel and
// Windows.Storage (WinRT): connection profiles and app packages. Nothing here is a Windows connection profile or an
// installed app package: the lists are empty and no network status change is raised.
using System;
using System.Collections.Generic;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Networking.Connectivity
{
    public delegate void NetworkStatusChangedEventHandler(object sender);

    public enum NetworkAuthenticationType
    {
        None = 0
    }

    public enum NetworkEncryptionType
    {
        None = 0
    }

    public enum NetworkConnectivityLevel
    {
        None = 0
    }

    public sealed class NetworkSecuritySettings
    {
        public NetworkAuthenticationType NetworkAuthenticationType { get; }
        public NetworkEncryptionType NetworkEncryptionType { get; }
    }

    public sealed class NetworkAdapter
    {
        public Guid NetworkAdapterId { get; }
    }

    public sealed class ConnectionProfile
    {
        public string ProfileName { get; }
        public bool IsWlanConnectionProfile { get; }
        public NetworkAdapter NetworkAdapter { get; }
        public NetworkSecuritySettings NetworkSecuritySettings { get; }

        public byte? GetSignalBars() => null;

        public NetworkConnectivityLevel GetNetworkConnectivityLevel() => NetworkConnectivityLevel.None;
    }

    public sealed class ConnectionProfileFilter
    {
        public bool IsConnected { get; set; }
    }

    public static class NetworkInformation
    {
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;

        public static IAsyncOperation<IReadOnlyList<ConnectionProfile>> FindConnectionProfilesAsync(ConnectionProfileFilter pProfileFilter) =>
            new CompletedOperation<IReadOnlyList<ConnectionProfile>>(new ConnectionProfile[0]);
    }
}

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        public string Path { get; }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public Windows.Storage.StorageFolder InstalledLocation { get; }
    }
}

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        public IEnumerable<Package> FindPackages(string packageFamilyName) => new Package[0];
    }
}
