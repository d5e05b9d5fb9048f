// Stand-in for Microsoft.WindowsAPICodePack.Net: the Windows Network List Manager (COM), which lists the networks
// Windows has identified. No Network List Manager runs here: it knows no network.
using System;
using System.Collections.Generic;

namespace Microsoft.WindowsAPICodePack.Net
{
    [Flags]
    public enum NetworkConnectivityLevels
    {
        Connected = 1,
        Disconnected = 2,
        All = 3
    }

    public enum NetworkCategory
    {
        Public = 0,
        Private = 1,
        Authenticated = 2
    }

    public class NetworkConnection
    {
        public Guid AdapterId { get; }
    }

    public class Network
    {
        public string Name { get; }
        public NetworkCategory Category { get; }
        public IEnumerable<NetworkConnection> Connections { get; } = new NetworkConnection[0];
    }

    public static class NetworkListManager
    {
        public static IEnumerable<Network> GetNetworks(NetworkConnectivityLevels level) => new Network[0];
    }
}
