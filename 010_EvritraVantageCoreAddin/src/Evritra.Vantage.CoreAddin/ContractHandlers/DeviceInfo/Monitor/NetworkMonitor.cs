/*
 * Lists the connected network adapters and tracks their throughput and connection state.
 * GetConnectedNetworks joins three sources by adapter GUID: the .NET NetworkInterface for byte
 * counters and link speed, the WinRT ConnectionProfile for WLAN, signal and security details, and
 * the Windows API Code Pack network list for category and a fallback name. Each Network keeps its
 * own byte totals and stopwatch, so Update yields rates since its previous call. NetworkMonitor
 * rebuilds the whole list whenever the system reports a network status change. This replaces every
 * Network object and resets their rate baselines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Microsoft.WindowsAPICodePack.Net;
using Windows.Networking.Connectivity;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.Monitor
{
    public class Network
    {
        private readonly Stopwatch _stopWatch;
        private readonly NetworkInterface _nic;
        private readonly ConnectionProfile _profile;
        private readonly Microsoft.WindowsAPICodePack.Net.Network _network;

        private long _previousSentBytes;
        private long _previousReceivedBytes;

        /// <summary>
        /// The constructor is protected, so instances come only from GetConnectedNetworks. If a
        /// profile or network property throws here, that adapter is skipped with a logged warning.
        /// </summary>
        protected Network(string name, NetworkInterface nic, ConnectionProfile profile,
            Microsoft.WindowsAPICodePack.Net.Network network)
        {
            Name = name;
            IsWlan = profile.IsWlanConnectionProfile;
            SignalBars = profile.GetSignalBars();
            AuthenticationType = profile.NetworkSecuritySettings.NetworkAuthenticationType.ToString();
            EncryptionType = profile.NetworkSecuritySettings.NetworkEncryptionType.ToString();
            ConnectivityLevel = profile.GetNetworkConnectivityLevel().ToString();
            Category = network.Category.ToString();
            _nic = nic;
            _profile = profile;
            _network = network;
            // The current byte totals become the baseline for the first Update.
            var statistics = _nic.GetIPStatistics();
            _previousSentBytes = statistics.BytesSent;
            _previousReceivedBytes = statistics.BytesReceived;
            _stopWatch = new Stopwatch();
            _stopWatch.Start();
        }

        public string Name { get; }
        public bool IsWlan { get; }
        public string AuthenticationType { get; }
        public string EncryptionType { get; }
        public string Category { get; set; }
        public long Speed { get; set; }
        public double SendSpeed { get; set; }
        public double ReceiveSpeed { get; set; }
        public string ConnectivityLevel { get; set; }
        public byte? SignalBars { get; set; }

        public static List<Network> GetConnectedNetworks()
        {
            var networkDictionary = GetConnectedNetwork();
            var profileDictionary = GetConnectedProfiles();
            var networks = new List<Network>();

            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // An adapter is kept only if its Id parses as a GUID and that GUID appears in both
                // the network list and the connected profiles.
                if (!Guid.TryParse(adapter.Id, out var key) || !networkDictionary.ContainsKey(key))
                    continue;
                if (!profileDictionary.ContainsKey(key))
                    continue;
                var profile = profileDictionary[key];
                // WLAN connections use the profile name and other connections use the DNS suffix;
                // an empty or blank result falls back to the name from the network list.
                var networkName = profile.IsWlanConnectionProfile
                    ? profile.ProfileName
                    : adapter.GetIPProperties().DnsSuffix;

                if (string.IsNullOrWhiteSpace(networkName))
                    networkName = networkDictionary[key].Name;

                try
                {
                    networks.Add(new Network(networkName, adapter, profile, networkDictionary[key]));
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            }

            return networks;
        }

        public void Update()
        {
            var elapseMilliseconds = _stopWatch.ElapsedMilliseconds / 1000.0;
            // The value is in seconds. Below 0.1 s the method sleeps 100 ms, so the rate is not
            // divided by a near-zero interval.
            if (elapseMilliseconds <= 0.1)
                Thread.Sleep(100);
            var statistics = _nic.GetIPStatistics();
            elapseMilliseconds = _stopWatch.ElapsedMilliseconds / 1000.0;

            _stopWatch.Restart();

            Speed = _nic.Speed;
            // Gives bits per second: for example, 1,250,000 more bytes over 2 s gives
            // 1,250,000*8/2 = 5,000,000. A negative difference, as after a counter reset, is
            // reported as 0.
            var send = (statistics.BytesSent - _previousSentBytes) * 8 / elapseMilliseconds;
            var receive = (statistics.BytesReceived - _previousReceivedBytes) * 8 / elapseMilliseconds;
            SendSpeed = send >= 0 ? Math.Round(send, 2) : 0;
            ReceiveSpeed = receive >= 0 ? Math.Round(receive, 2) : 0;

            _previousSentBytes = statistics.BytesSent;
            _previousReceivedBytes = statistics.BytesReceived;
            // A failure while reading the live state is logged, and any of Category, SignalBars
            // and ConnectivityLevel not yet reassigned keep their earlier values.
            try
            {
                Category = _network.Category.ToString();
                SignalBars = _profile.GetSignalBars();
                ConnectivityLevel = _profile.GetNetworkConnectivityLevel().ToString();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        private static Dictionary<Guid, ConnectionProfile> GetConnectedProfiles()
        {
            var dictionary = new Dictionary<Guid, ConnectionProfile>();
            // The WinRT query runs on a pool thread and is waited on synchronously. Any exception
            // yields null, which leaves the dictionary empty.
            var profiles = Task.Run(async () =>
            {
                try
                {
                    var filter = new ConnectionProfileFilter();
                    filter.IsConnected = true;
                    return await NetworkInformation.FindConnectionProfilesAsync(filter);
                }
                catch (Exception)
                {
                    return null;
                }
            }).Result;
            if (profiles != null)
                foreach (var profile in profiles)
                    try
                    {
                        // A profile whose adapter can't be read is logged and skipped; a later
                        // profile on the same adapter replaces an earlier one.
                        dictionary[profile.NetworkAdapter.NetworkAdapterId] = profile;
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Warn(e.Message);
                    }

            return dictionary;
        }

        private static Dictionary<Guid, Microsoft.WindowsAPICodePack.Net.Network> GetConnectedNetwork()
        {
            var dictionary = new Dictionary<Guid, Microsoft.WindowsAPICodePack.Net.Network>();
            var networks = NetworkListManager.GetNetworks(NetworkConnectivityLevels.Connected);
            foreach (var network in networks)
            foreach (var connection in network.Connections)
                dictionary[connection.AdapterId] = network;
            return dictionary;
        }
    }

    internal class NetworkMonitor : IDisposable
    {
        public NetworkMonitor()
        {
            ConnectedNetworks = Network.GetConnectedNetworks();
            NetworkInformation.NetworkStatusChanged += NetworkChanged;
        }

        public List<Network> ConnectedNetworks { get; private set; }

        public void Dispose()
        {
            // Removing the handler stops the static event from keeping this instance alive and
            // rebuilding its list.
            NetworkInformation.NetworkStatusChanged -= NetworkChanged;
        }

        private void NetworkChanged(object sender)
        {
            ConnectedNetworks = Network.GetConnectedNetworks();
        }
    }
}
