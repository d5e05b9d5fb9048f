/*
 * Keeps a cached snapshot of every wireless interface, built through the native WLAN API via
 * Vanara, and rebuilds it when selected ACM notifications arrive. Start opens a client session,
 * registers OnNetworkChanged and then fills the cache. GetWlanBssList serves the cache and reopens
 * the session first if interface enumeration fails. Each rebuild runs under a write lock and, per
 * interface, queries the connection, the visible networks (each of which also fetches the BSS
 * entries for its SSID) and the BSS entries without an SSID. Every native call uses the static
 * session handle, so the handle must be open before any rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Evritra.Vantage.CoreAddin.ContractHandlers.WlanInfoContract.Config;
using Evritra.VantageService.Utilities;
using Vanara.Extensions;
using Vanara.PInvoke;
using static Vanara.PInvoke.WlanApi;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.WlanInfoContract
{
    public static class WlanInfoMonitor
    {
        /// <summary>
        /// Guards _wlanList. A rebuild holds the write lock for its whole run, so a reader blocks
        /// until a rebuild in progress finishes.
        /// </summary>
        private static readonly ReaderWriterLockSlim RwLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Cached snapshot that each rebuild replaces as a whole. It is set to null when interface
        /// enumeration fails, so readers can receive null.
        /// </summary>
        private static List<WlanAdapter> _wlanList = new List<WlanAdapter>();

        /// <summary>
        /// Session used by every native call in the class; it is null before Start and after Stop.
        /// </summary>
        private static SafeHWLANSESSION _clientHandle;

        /// <summary>
        /// Keeps the callback delegate referenced so the garbage collector cannot reclaim it while
        /// native code still holds the function pointer.
        /// </summary>
        private static WLAN_NOTIFICATION_CALLBACK _wlanNotificationCallback;

        /// <summary>
        /// The order matters: the session must be open before the first rebuild, because the
        /// rebuild uses it for every query.
        /// </summary>
        public static void Start()
        {
            InitializeWlanMonitor();

            UpdateAvailableNetworkList();
        }

        public static void Stop()
        {
            // The null check makes Stop a no-op when called twice or before Start.
            if (_clientHandle != null)
            {
                _clientHandle.Close();
                // Cleared so that InitializeWlanMonitor does not try to close the handle again.
                _clientHandle = null;
            }
        }

        public static List<WlanAdapter> GetWlanBssList()
        {
            // Call to detect whether there is a handle or not.
            var result = WlanEnumInterfaces(_clientHandle, IntPtr.Zero, out var ppInterface);
            // A failed enumeration is taken to mean the session is lost. The session is reopened
            // and the cache rebuilt before the cache is read.
            if (result.Failed)
            {
                InitializeWlanMonitor();

                UpdateAvailableNetworkList();
            }

            // The read lock covers only the fetch of the reference. Callers receive the cached
            // list instance itself, not a copy.
            RwLock.EnterReadLock();
            using (new DisposeAction(() => RwLock.ExitReadLock()))
            {
                return _wlanList;
            }
        }

        /// <summary>
        /// Called by the WLAN service for ACM notifications. Any of the listed codes triggers a
        /// full rebuild, which waits for the write lock; all other codes are ignored.
        /// </summary>
        private static void OnNetworkChanged(ref WLAN_NOTIFICATION_DATA pNotifyData, IntPtr args)
        {
            switch (pNotifyData.NotificationCode)
            {
                case 10:
                case 13:
                case 14:
                case 21:
                case 26:
                case 27:
                    LogUtil.Logger.Trace("AvailableNetworkList Refreshed!");
                    UpdateAvailableNetworkList();
                    break;
                default:
                    break;
            }
        }

        private static void InitializeWlanMonitor()
        {
            // Any existing session is closed first, so reinitializing does not leave two sessions
            // open.
            if (_clientHandle != null)
            {
                _clientHandle.Close();
                _clientHandle = null;
            }

            // Assigned before registration so that the delegate passed to native code is the one
            // the field keeps alive.
            _wlanNotificationCallback = OnNetworkChanged;
            uint pdwCurVer;
            var result = WlanOpenHandle(2, IntPtr.Zero, out pdwCurVer, out _clientHandle);
            // On failure nothing is logged and no notification is registered, so the cache then
            // refreshes only through later GetWlanBssList calls.
            if (result.Failed)
            {
                return;
            }

            // bIgnoreDuplicate asks the service to suppress repeated identical notifications,
            // which cuts down redundant rebuilds.
            result = WlanRegisterNotification(
                _clientHandle,
                WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_ACM,
                bIgnoreDuplicate: true,
                _wlanNotificationCallback,
                IntPtr.Zero,
                IntPtr.Zero,
                out pdwCurVer);
            // A failed registration is only logged. The session stays open and reads still work,
            // but the cache no longer refreshes on network changes.
            if (result.Failed)
            {
                LogUtil.Logger.Warn($"Failed to register WLAN notification. ErrorCode: {Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// Builds the complete snapshot in a local list and swaps it in at the end, so readers
        /// never see a half-built list. Any exception is logged and swallowed, and the previous
        /// snapshot stays in place.
        /// </summary>
        private static void UpdateAvailableNetworkList()
        {
            try
            {
                RwLock.EnterWriteLock();

                using (new DisposeAction(() => RwLock.ExitWriteLock()))
                {
                    WLAN_INTERFACE_INFO_LIST interfacesList;
                    var result = WlanEnumInterfaces(_clientHandle, IntPtr.Zero, out interfacesList);
                    // A failed enumeration sets the cache to null instead of keeping stale data.
                    if (result.Failed)
                    {
                        _wlanList = null;
                        return;
                    }

                    var wlanList = new List<WlanAdapter>((int)interfacesList.dwNumberOfItems);
                    foreach (var interfaceInfo in interfacesList.InterfaceInfo)
                    {
                        // Each interface costs three native queries, plus one BSS query per
                        // visible network with a non-empty SSID, all made while the write lock is
                        // held.
                        var adapter = new WlanAdapter()
                        {
                            InterfaceState = (uint)interfaceInfo.isState,
                            InterfaceGuid = interfaceInfo.InterfaceGuid,
                            InterfaceDesc = interfaceInfo.strInterfaceDescription,
                            ConnectionInfo = GetCurrentWlanConnectionInfo(interfaceInfo.InterfaceGuid),
                            AvailableNetworks = GetWlanAvailableNetworks(interfaceInfo.InterfaceGuid),
                            HiddenBssEntries = GetHiddenBssEntries(interfaceInfo.InterfaceGuid)
                        };
                        wlanList.Add(adapter);
                    }

                    _wlanList = wlanList;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Lists the BSS entries an interface sees that have no SSID. It requests the BSS list for
        /// every SSID and BSS type, keeps only the entries whose SSID is empty, and sorts them by
        /// RSSI, strongest first. Returns null when the query or the copying fails.
        /// </summary>
        private static List<WlanBssEntry> GetHiddenBssEntries(Guid wlanInterfaceGuid)
        {
            var result = WlanGetNetworkBssList(
                _clientHandle,
                ref wlanInterfaceGuid,
                IntPtr.Zero,
                DOT11_BSS_TYPE.dot11_BSS_type_any,
                bSecurityEnabled: true,
                IntPtr.Zero,
                out var ppBssList);
            if (result.Failed)
            {
                LogUtil.Logger.Warn($"Failed to get whole BSS list for network;");
                return null;
            }

            try
            {
                var list = new List<WlanBssEntry>();

                // Disposing the handle frees the native BSS buffer, so every copy has to finish
                // inside this block.
                using (ppBssList)
                {
                    var bssList = ppBssList.DangerousGetHandle().ToStructure<WLAN_BSS_LIST>();
                    for (var i = 0; i < bssList.dwNumberOfItems; ++i)
                    {
                        var bssEntry = bssList.wlanBssEntries[i];
                        var ie = new byte[bssEntry.ulIeSize];
                        // The native buffer starts with an 8-byte header (total size and item
                        // count), followed by fixed-size entries. Each entry's ulIeOffset counts
                        // from the start of that entry, so entry i's elements begin at 8 + i ×
                        // entry size + ulIeOffset. For example, with an entry size of 360 and
                        // ulIeOffset 360, entry 2 starts at byte 8 + 720 + 360 = 1088.
                        Marshal.Copy(
                            ppBssList.DangerousGetHandle().Offset(
                                (int)bssEntry.ulIeOffset + 8 + Marshal.SizeOf<WLAN_BSS_ENTRY>() * i),
                            ie,
                            0,
                            (int)bssEntry.ulIeSize);
                        // Only entries whose SSID converts to an empty string are kept here;
                        // entries with a named SSID are collected per network by
                        // UpdateWlanBssEntry.
                        if (string.IsNullOrEmpty(bssEntry.dot11Ssid.ToString()))
                        {
                            list.Add(ToWlanBssEntry(bssEntry, ie));
                        }
                    }
                }

                return list.OrderByDescending(it => it.LRssi).ToList();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return null;
        }

        /// <summary>
        /// Fetches an interface's visible-network list and converts each item, which also issues a
        /// BSS query for that item's SSID. Returns null when the native query fails.
        /// </summary>
        private static List<WlanAvailableNetwork> GetWlanAvailableNetworks(Guid wlanInterfaceGuid)
        {
            var result = WlanGetAvailableNetworkList(
                _clientHandle,
                ref wlanInterfaceGuid,
                dwFlags: 2,
                IntPtr.Zero,
                out var ppAvailableNetworkList);
            if (result.Failed)
            {
                LogUtil.Logger.Warn("Failed to get available networks.");
                return null;
            }

            var networks = new List<WlanAvailableNetwork>((int)ppAvailableNetworkList.dwNumberOfItems);
            foreach (var network in ppAvailableNetworkList.Network)
            {
                var ws = ToWlanAvailableNetwork(wlanInterfaceGuid, network);
                networks.Add(ws);
            }

            // Sorted by SSID, then by signal quality descending within the same SSID, with empty
            // SSIDs first. For example, Home 40, Cafe 90, Home 80 becomes Cafe 90, Home 80, Home
            // 40.
            return networks.OrderBy(it => it.Ssid).ThenByDescending(it => it.WlanSignalQuality).ToList();
        }

        /// <summary>
        /// Flattens a native network entry and casts its enums to numbers. Setting BssEntries makes
        /// a native call, so each conversion costs one BSS query.
        /// </summary>
        private static WlanAvailableNetwork ToWlanAvailableNetwork(
            Guid wlanInterfaceGuid,
            WLAN_AVAILABLE_NETWORK network)
        {
            return new WlanAvailableNetwork
            {
                StrProfileName = network.strProfileName,
                Ssid = network.dot11Ssid.ToString(),
                Dot11BssType = (byte)network.dot11BssType,
                BNetworkConnectable = network.bNetworkConnectable,
                WlanNotConnectableReason = (uint)network.wlanNotConnectableReason,
                BMorePhyTypes = network.bMorePhyTypes,
                WlanSignalQuality = network.wlanSignalQuality,
                BSecurityEnabled = network.bSecurityEnabled,
                Dot11DefaultAuthAlgorithm = (uint)network.dot11DefaultAuthAlgorithm,
                DwFlags = (uint)network.dwFlags,
                UNumberOfBssids = network.uNumberOfBssids,
                Dot11DefaultCipherAlgorithm = (uint)network.dot11DefaultCipherAlgorithm,
                BssEntries = UpdateWlanBssEntry(wlanInterfaceGuid, network),
                Dot11PhyTypes = network.dot11PhyTypes.Select(t => (uint)t).ToArray()
            };
        }

        /// <summary>
        /// Fetches the BSS entries for this network's SSID, BSS type and security setting, ordered
        /// by RSSI, strongest first; returns null on failure.
        /// </summary>
        private static List<WlanBssEntry> UpdateWlanBssEntry(Guid wlanInterfaceGuid, WLAN_AVAILABLE_NETWORK network)
        {
            // An empty SSID cannot be queried by name, so such networks get no entries here;
            // GetHiddenBssEntries collects them instead.
            if (string.IsNullOrEmpty(network.dot11Ssid.ToString()))
            {
                return null;
            }

            var result = WlanGetNetworkBssList(
                _clientHandle,
                ref wlanInterfaceGuid,
                ref network.dot11Ssid,
                network.dot11BssType,
                network.bSecurityEnabled,
                IntPtr.Zero,
                out var ppBssList);
            if (result.Failed)
            {
                LogUtil.Logger.Warn($"Failed to get BSS list for network: {network.dot11Ssid.ToString()}");
                return null;
            }

            // The capacity is taken from the network's reported BSSID count, which can differ from
            // the number of items the BSS query returns.
            var wlanBssEntryList = new List<WlanBssEntry>((int)network.uNumberOfBssids);

            using (ppBssList)
            {
                var bssList = ppBssList.DangerousGetHandle().ToStructure<WLAN_BSS_LIST>();
                for (var i = 0; i < bssList.dwNumberOfItems; ++i)
                {
                    var bssEntry = bssList.wlanBssEntries[i];
                    var ie = new byte[bssEntry.ulIeSize];
                    // Uses the same offset arithmetic as GetHiddenBssEntries: header, plus the
                    // preceding entries, plus this entry's ulIeOffset.
                    Marshal.Copy(
                        ppBssList.DangerousGetHandle().Offset(
                            (int)bssEntry.ulIeOffset + 8 + Marshal.SizeOf<WLAN_BSS_ENTRY>() * i),
                        ie,
                        0,
                        (int)bssEntry.ulIeSize);
                    wlanBssEntryList.Add(ToWlanBssEntry(bssEntry, ie));
                }
            }

            return wlanBssEntryList.OrderByDescending(it => it.LRssi).ToList();
        }

        /// <summary>
        /// Copies one native BSS entry. The IE bytes are passed in separately because they sit in
        /// the buffer outside the fixed-size structure.
        /// </summary>
        private static WlanBssEntry ToWlanBssEntry(WLAN_BSS_ENTRY bssEntry, byte[] ie)
        {
            return new WlanBssEntry()
            {
                UPhyId = bssEntry.uPhyId,
                UcDot11MacAddress = BitConverter.ToString(bssEntry.dot11Bssid.ucDot11MacAddress),
                Dot11BssType = (byte)bssEntry.dot11BssType,
                Dot11BssPhyType = (uint)bssEntry.dot11BssPhyType,
                LRssi = bssEntry.lRssi,
                ULinkQuality = bssEntry.uLinkQuality,
                BInRegDomain = bssEntry.bInRegDomain,
                UsBeaconPeriod = bssEntry.usBeaconPeriod,
                UllTimestamp = bssEntry.ullTimestamp,
                UllHostTimestamp = bssEntry.ullHostTimestamp,
                UsCapabilityInformation = bssEntry.usCapabilityInformation,
                UlChCenterFrequency = bssEntry.ulChCenterFrequency,
                WlanRateSet = bssEntry.wlanRateSet.usRateSet.Take((int)bssEntry.wlanRateSet.uRateSetLength).ToArray(),
                InformationElements = ie
            };
        }

        /// <summary>
        /// Returns null when the connection query fails. Returns a WlanConnectionInfo with default
        /// values when the reported value type is not query-only. Otherwise returns the converted
        /// connection attributes.
        /// </summary>
        private static WlanConnectionInfo GetCurrentWlanConnectionInfo(Guid wlanInterfaceGuid)
        {
            var result = WlanQueryInterface(
                _clientHandle,
                ref wlanInterfaceGuid,
                WLAN_INTF_OPCODE.wlan_intf_opcode_current_connection,
                IntPtr.Zero,
                out var _,
                out var ppData,
                out var pWlanOpcodeValueType);
            if (result.Failed)
            {
                return null;
            }

            var connectionInfo = new WlanConnectionInfo();
            // The native buffer is released at the end of this block, after the structure has been
            // copied out.
            using (ppData)
            {
                if (pWlanOpcodeValueType == WLAN_OPCODE_VALUE_TYPE.wlan_opcode_value_type_query_only)
                {
                    connectionInfo = ToWlanConnectionInfo(ppData.DangerousGetHandle().ToStructure<WLAN_CONNECTION_ATTRIBUTES>());
                }
            }

            return connectionInfo;
        }

        /// <summary>
        /// Flattens the association and security attributes into one object; the BSSID is formatted
        /// like the MAC in WlanBssEntry.
        /// </summary>
        private static WlanConnectionInfo ToWlanConnectionInfo(WLAN_CONNECTION_ATTRIBUTES currentConnection)
        {
            return new WlanConnectionInfo()
            {
                StrProfileName = currentConnection.strProfileName,
                Ssid = currentConnection.wlanAssociationAttributes.dot11Ssid.ToString(),
                UcDot11MacAddress = BitConverter.ToString(currentConnection.wlanAssociationAttributes.dot11Bssid.ucDot11MacAddress),
                BSecurityEnabled = currentConnection.wlanSecurityAttributes.bSecurityEnabled,
                BOneXEnabled = currentConnection.wlanSecurityAttributes.bOneXEnabled,
                Dot11AuthAlgorithm = (uint)currentConnection.wlanSecurityAttributes.dot11AuthAlgorithm,
                Dot11CipherAlgorithm = (uint)currentConnection.wlanSecurityAttributes.dot11CipherAlgorithm,
                Dot11BssType = (byte)currentConnection.wlanAssociationAttributes.dot11BssType,
                Dot11BssPhyType = (uint)currentConnection.wlanAssociationAttributes.dot11PhyType,
                UDot11PhyIndex = currentConnection.wlanAssociationAttributes.uDot11PhyIndex,
                WlanSignalQuality = currentConnection.wlanAssociationAttributes.wlanSignalQuality,
                UlRxRate = currentConnection.wlanAssociationAttributes.ulRxRate,
                TxRate = currentConnection.wlanAssociationAttributes.ulTxRate
            };
        }
    }
}
