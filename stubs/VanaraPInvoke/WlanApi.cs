// Stand-in for Vanara.PInvoke.WlanApi (package Vanara.PInvoke.WlanApi, not served): the Native Wifi API of the WLAN
// AutoConfig service. The service's state is a JSON file that the environment variable WLAN_INTERFACES names; without
// it, or without the file, the service does not run: WlanOpenHandle gives ERROR_SERVICE_NOT_ACTIVE, and every call on a
// session that was never opened gives ERROR_INVALID_HANDLE. The file lists the wireless interfaces:
//   [ { "Guid": "...", "Description": "...", "State": 1,
//       "Connection": { "ProfileName": "home", "Ssid": "home", "Bssid": "00:11:22:33:44:55", "SignalQuality": 80,
//                       "SecurityEnabled": true, "AuthAlgorithm": 7, "CipherAlgorithm": 4, "PhyType": 7, "RxRate": 0, "TxRate": 0 },
//       "Networks": [ { "ProfileName": "home", "Ssid": "home", "Connectable": true, "SignalQuality": 80, "SecurityEnabled": true,
//                       "AuthAlgorithm": 7, "CipherAlgorithm": 4, "PhyTypes": [7], "Flags": 3 } ],
//       "Bss": [ { "Ssid": "home", "Bssid": "00:11:22:33:44:55", "PhyType": 7, "Rssi": -45, "LinkQuality": 90,
//                  "BeaconPeriod": 100, "Capability": 1041, "Frequency": 2412000, "Rates": [ 130, 132 ], "Ies": "0004686F6D65" } ] } ]
// (no "Connection": not connected; a BSS with an empty Ssid is a hidden network). The service reads the file when asked;
// it sends no notification. The BSS list and the connection attributes come in memory laid out as the service's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Vanara.InteropServices;

namespace Vanara.PInvoke
{
    public static class WlanApi
    {
        private static int _lastSession;

        public delegate void WLAN_NOTIFICATION_CALLBACK(ref WLAN_NOTIFICATION_DATA data, IntPtr context);

        public enum WLAN_NOTIFICATION_SOURCE : uint
        {
            WLAN_NOTIFICATION_SOURCE_ACM = 0x00000008
        }

        public enum WLAN_INTERFACE_STATE
        {
            wlan_interface_state_not_ready = 0
        }

        public enum DOT11_BSS_TYPE
        {
            dot11_BSS_type_infrastructure = 1,
            dot11_BSS_type_any = 3
        }

        public enum DOT11_PHY_TYPE
        {
            dot11_phy_type_unknown = 0
        }

        public enum DOT11_AUTH_ALGORITHM : uint
        {
            DOT11_AUTH_ALGO_80211_OPEN = 1
        }

        public enum DOT11_CIPHER_ALGORITHM : uint
        {
            DOT11_CIPHER_ALGO_NONE = 0
        }

        public enum WLAN_REASON_CODE : uint
        {
            WLAN_REASON_CODE_SUCCESS = 0
        }

        public enum WLAN_AVAILABLE_NETWORK_FLAGS : uint
        {
            WLAN_AVAILABLE_NETWORK_CONNECTED = 1
        }

        public enum WLAN_INTF_OPCODE
        {
            wlan_intf_opcode_current_connection = 7
        }

        public enum WLAN_OPCODE_VALUE_TYPE
        {
            wlan_opcode_value_type_query_only = 0
        }

        public struct WLAN_NOTIFICATION_DATA
        {
            public WLAN_NOTIFICATION_SOURCE NotificationSource;
            public uint NotificationCode;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DOT11_SSID
        {
            public uint uSSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ucSSID;

            public override string ToString() => ucSSID == null ? string.Empty : System.Text.Encoding.UTF8.GetString(ucSSID, 0, (int)uSSIDLength);
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DOT11_MAC_ADDRESS
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] ucDot11MacAddress;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WLAN_RATE_SET
        {
            public uint uRateSetLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 126)]
            public ushort[] usRateSet;
        }

        public struct WLAN_INTERFACE_INFO
        {
            public Guid InterfaceGuid;
            public string strInterfaceDescription;
            public WLAN_INTERFACE_STATE isState;
        }

        public struct WLAN_INTERFACE_INFO_LIST
        {
            public uint dwNumberOfItems;
            public WLAN_INTERFACE_INFO[] InterfaceInfo;
        }

        public struct WLAN_AVAILABLE_NETWORK
        {
            public string strProfileName;
            public DOT11_SSID dot11Ssid;
            public DOT11_BSS_TYPE dot11BssType;
            public uint uNumberOfBssids;
            public bool bNetworkConnectable;
            public WLAN_REASON_CODE wlanNotConnectableReason;
            public bool bMorePhyTypes;
            public DOT11_PHY_TYPE[] dot11PhyTypes;
            public uint wlanSignalQuality;
            public bool bSecurityEnabled;
            public DOT11_AUTH_ALGORITHM dot11DefaultAuthAlgorithm;
            public DOT11_CIPHER_ALGORITHM dot11DefaultCipherAlgorithm;
            public WLAN_AVAILABLE_NETWORK_FLAGS dwFlags;
        }

        public struct WLAN_AVAILABLE_NETWORK_LIST
        {
            public uint dwNumberOfItems;
            public WLAN_AVAILABLE_NETWORK[] Network;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WLAN_BSS_ENTRY
        {
            public DOT11_SSID dot11Ssid;
            public uint uPhyId;
            public DOT11_MAC_ADDRESS dot11Bssid;
            public DOT11_BSS_TYPE dot11BssType;
            public DOT11_PHY_TYPE dot11BssPhyType;
            public int lRssi;
            public uint uLinkQuality;
            [MarshalAs(UnmanagedType.U1)]
            public bool bInRegDomain;
            public ushort usBeaconPeriod;
            public ulong ullTimestamp;
            public ulong ullHostTimestamp;
            public ushort usCapabilityInformation;
            public uint ulChCenterFrequency;
            public WLAN_RATE_SET wlanRateSet;
            public uint ulIeOffset;
            public uint ulIeSize;
        }

        /// <summary>A header followed by dwNumberOfItems entries, read through Vanara's any-size marshaler.</summary>
        [StructLayout(LayoutKind.Sequential)]
        [VanaraMarshaler(typeof(SafeAnysizeStructMarshaler<WLAN_BSS_LIST>), nameof(dwNumberOfItems))]
        public struct WLAN_BSS_LIST
        {
            public uint dwTotalSize;
            public uint dwNumberOfItems;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public WLAN_BSS_ENTRY[] wlanBssEntries;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WLAN_ASSOCIATION_ATTRIBUTES
        {
            public DOT11_SSID dot11Ssid;
            public DOT11_BSS_TYPE dot11BssType;
            public DOT11_MAC_ADDRESS dot11Bssid;
            public DOT11_PHY_TYPE dot11PhyType;
            public uint uDot11PhyIndex;
            public uint wlanSignalQuality;
            public uint ulRxRate;
            public uint ulTxRate;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WLAN_SECURITY_ATTRIBUTES
        {
            public bool bSecurityEnabled;
            public bool bOneXEnabled;
            public DOT11_AUTH_ALGORITHM dot11AuthAlgorithm;
            public DOT11_CIPHER_ALGORITHM dot11CipherAlgorithm;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_CONNECTION_ATTRIBUTES
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;
            public WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
            public WLAN_SECURITY_ATTRIBUTES wlanSecurityAttributes;
        }

        public class SafeHWLANSESSION : SafeHandle
        {
            public SafeHWLANSESSION() : base(IntPtr.Zero, true)
            {
            }

            internal SafeHWLANSESSION(int session) : this() => SetHandle((IntPtr)session);

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle() => true;
        }

        /// <summary>Memory the WLAN service hands out (lists, query results).</summary>
        public class SafeHWLANMEMORY : SafeHandle
        {
            public SafeHWLANMEMORY() : base(IntPtr.Zero, true)
            {
            }

            internal SafeHWLANMEMORY(IntPtr memory) : this() => SetHandle(memory);

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle()
            {
                Marshal.FreeHGlobal(handle);
                return true;
            }
        }

        /// <summary>The interfaces of the service's file, or null when the service does not run.</summary>
        private static JArray Interfaces()
        {
            string path = Environment.GetEnvironmentVariable("WLAN_INTERFACES");
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : JArray.Parse(File.ReadAllText(path));
        }

        private static Win32Error Session(SafeHWLANSESSION hClientHandle, out JArray interfaces)
        {
            interfaces = null;
            if (hClientHandle == null || hClientHandle.IsInvalid || hClientHandle.IsClosed)
                return Win32Error.ERROR_INVALID_HANDLE;
            interfaces = Interfaces();
            return interfaces == null ? Win32Error.ERROR_SERVICE_NOT_ACTIVE : Win32Error.ERROR_SUCCESS;
        }

        private static Win32Error Interface(SafeHWLANSESSION hClientHandle, Guid interfaceGuid, out JToken wlan)
        {
            wlan = null;
            Win32Error result = Session(hClientHandle, out JArray interfaces);
            if (result.Failed)
                return result;
            wlan = interfaces.FirstOrDefault(i => Guid.Parse((string)i["Guid"]) == interfaceGuid);
            return wlan == null ? Win32Error.ERROR_NOT_FOUND : Win32Error.ERROR_SUCCESS;
        }

        private static DOT11_SSID Ssid(JToken text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes((string)text ?? string.Empty);
            var ssid = new DOT11_SSID { uSSIDLength = (uint)bytes.Length, ucSSID = new byte[32] };
            Array.Copy(bytes, ssid.ucSSID, bytes.Length);
            return ssid;
        }

        private static DOT11_MAC_ADDRESS Mac(JToken text) => new DOT11_MAC_ADDRESS
        {
            ucDot11MacAddress = ((string)text ?? "00:00:00:00:00:00").Split(':', '-').Select(b => Convert.ToByte(b, 16)).ToArray()
        };

        private static byte[] Hex(JToken text) =>
            Enumerable.Range(0, ((string)text ?? string.Empty).Length / 2).Select(i => Convert.ToByte(((string)text).Substring(2 * i, 2), 16)).ToArray();

        public static Win32Error WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out SafeHWLANSESSION phClientHandle)
        {
            pdwNegotiatedVersion = 0;
            phClientHandle = new SafeHWLANSESSION();
            if (Interfaces() == null)
                return Win32Error.ERROR_SERVICE_NOT_ACTIVE;
            pdwNegotiatedVersion = dwClientVersion;
            phClientHandle = new SafeHWLANSESSION(Interlocked.Increment(ref _lastSession));
            return Win32Error.ERROR_SUCCESS;
        }

        /// <summary>Accepted; this service sends no notification.</summary>
        public static Win32Error WlanRegisterNotification(SafeHWLANSESSION hClientHandle, WLAN_NOTIFICATION_SOURCE dwNotifSource, bool bIgnoreDuplicate,
            WLAN_NOTIFICATION_CALLBACK funcCallback, IntPtr pCallbackContext, IntPtr pReserved, out uint pdwPrevNotifSource)
        {
            pdwPrevNotifSource = 0;
            return Session(hClientHandle, out _);
        }

        public static Win32Error WlanEnumInterfaces(SafeHWLANSESSION hClientHandle, IntPtr pReserved, out WLAN_INTERFACE_INFO_LIST ppInterfaceList)
        {
            ppInterfaceList = new WLAN_INTERFACE_INFO_LIST { InterfaceInfo = new WLAN_INTERFACE_INFO[0] };
            Win32Error result = Session(hClientHandle, out JArray interfaces);
            if (result.Failed)
                return result;
            ppInterfaceList.InterfaceInfo = interfaces.Select(i => new WLAN_INTERFACE_INFO
            {
                InterfaceGuid = Guid.Parse((string)i["Guid"]),
                strInterfaceDescription = (string)i["Description"],
                isState = (WLAN_INTERFACE_STATE)((int?)i["State"] ?? 0)
            }).ToArray();
            ppInterfaceList.dwNumberOfItems = (uint)ppInterfaceList.InterfaceInfo.Length;
            return result;
        }

        public static Win32Error WlanGetAvailableNetworkList(SafeHWLANSESSION hClientHandle, ref Guid pInterfaceGuid, uint dwFlags, IntPtr pReserved,
            out WLAN_AVAILABLE_NETWORK_LIST ppAvailableNetworkList)
        {
            ppAvailableNetworkList = new WLAN_AVAILABLE_NETWORK_LIST { Network = new WLAN_AVAILABLE_NETWORK[0] };
            Win32Error result = Interface(hClientHandle, pInterfaceGuid, out JToken wlan);
            if (result.Failed)
                return result;
            ppAvailableNetworkList.Network = (wlan["Networks"] ?? new JArray()).Select(n => new WLAN_AVAILABLE_NETWORK
            {
                strProfileName = (string)n["ProfileName"] ?? string.Empty,
                dot11Ssid = Ssid(n["Ssid"]),
                dot11BssType = DOT11_BSS_TYPE.dot11_BSS_type_infrastructure,
                uNumberOfBssids = (uint)(wlan["Bss"] ?? new JArray()).Count(b => (string)b["Ssid"] == (string)n["Ssid"]),
                bNetworkConnectable = (bool?)n["Connectable"] ?? true,
                dot11PhyTypes = (n["PhyTypes"] ?? new JArray()).Select(t => (DOT11_PHY_TYPE)(int)t).ToArray(),
                wlanSignalQuality = (uint?)n["SignalQuality"] ?? 0,
                bSecurityEnabled = (bool?)n["SecurityEnabled"] ?? false,
                dot11DefaultAuthAlgorithm = (DOT11_AUTH_ALGORITHM)((uint?)n["AuthAlgorithm"] ?? 1),
                dot11DefaultCipherAlgorithm = (DOT11_CIPHER_ALGORITHM)((uint?)n["CipherAlgorithm"] ?? 0),
                dwFlags = (WLAN_AVAILABLE_NETWORK_FLAGS)((uint?)n["Flags"] ?? 0)
            }).ToArray();
            ppAvailableNetworkList.dwNumberOfItems = (uint)ppAvailableNetworkList.Network.Length;
            return result;
        }

        /// <summary>The BSS entries of every network (pDot11Ssid zero), each with its information elements after the list.</summary>
        public static Win32Error WlanGetNetworkBssList(SafeHWLANSESSION hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, DOT11_BSS_TYPE dot11BssType,
            bool bSecurityEnabled, IntPtr pReserved, out SafeHWLANMEMORY ppWlanBssList) =>
            BssList(hClientHandle, pInterfaceGuid, null, out ppWlanBssList);

        public static Win32Error WlanGetNetworkBssList(SafeHWLANSESSION hClientHandle, ref Guid pInterfaceGuid, ref DOT11_SSID pDot11Ssid, DOT11_BSS_TYPE dot11BssType,
            bool bSecurityEnabled, IntPtr pReserved, out SafeHWLANMEMORY ppWlanBssList) =>
            BssList(hClientHandle, pInterfaceGuid, pDot11Ssid.ToString(), out ppWlanBssList);

        private static Win32Error BssList(SafeHWLANSESSION hClientHandle, Guid interfaceGuid, string ssid, out SafeHWLANMEMORY ppWlanBssList)
        {
            ppWlanBssList = new SafeHWLANMEMORY();
            Win32Error result = Interface(hClientHandle, interfaceGuid, out JToken wlan);
            if (result.Failed)
                return result;
            List<JToken> bssList = (wlan["Bss"] ?? new JArray()).Where(b => ssid == null || (string)b["Ssid"] == ssid).ToList();
            int entrySize = Marshal.SizeOf<WLAN_BSS_ENTRY>(), entries = 8 + entrySize * bssList.Count;
            List<byte[]> ies = bssList.Select(b => Hex(b["Ies"])).ToList();
            IntPtr memory = Marshal.AllocHGlobal(entries + ies.Sum(ie => ie.Length));
            Marshal.WriteInt32(memory, 0, entries + ies.Sum(ie => ie.Length));
            Marshal.WriteInt32(memory, 4, bssList.Count);
            for (int i = 0, ieAt = entries; i < bssList.Count; ieAt += ies[i].Length, i++)
            {
                JToken bss = bssList[i];
                ushort[] rates = (bss["Rates"] ?? new JArray()).Select(r => (ushort)r).ToArray();
                var entry = new WLAN_BSS_ENTRY
                {
                    dot11Ssid = Ssid(bss["Ssid"]),
                    dot11Bssid = Mac(bss["Bssid"]),
                    dot11BssType = DOT11_BSS_TYPE.dot11_BSS_type_infrastructure,
                    dot11BssPhyType = (DOT11_PHY_TYPE)((int?)bss["PhyType"] ?? 0),
                    lRssi = (int?)bss["Rssi"] ?? 0,
                    uLinkQuality = (uint?)bss["LinkQuality"] ?? 0,
                    bInRegDomain = true,
                    usBeaconPeriod = (ushort?)bss["BeaconPeriod"] ?? 100,
                    usCapabilityInformation = (ushort?)bss["Capability"] ?? 0,
                    ulChCenterFrequency = (uint?)bss["Frequency"] ?? 0,
                    wlanRateSet = new WLAN_RATE_SET { uRateSetLength = (uint)rates.Length, usRateSet = rates.Concat(new ushort[126 - rates.Length]).ToArray() },
                    ulIeOffset = (uint)(ieAt - 8 - entrySize * i),
                    ulIeSize = (uint)ies[i].Length
                };
                Marshal.StructureToPtr(entry, memory + 8 + entrySize * i, false);
                Marshal.Copy(ies[i], 0, memory + ieAt, ies[i].Length);
            }
            ppWlanBssList = new SafeHWLANMEMORY(memory);
            return result;
        }

        /// <summary>The current connection (WLAN_CONNECTION_ATTRIBUTES); ERROR_INVALID_STATE when the interface is not connected.</summary>
        public static Win32Error WlanQueryInterface(SafeHWLANSESSION hClientHandle, ref Guid pInterfaceGuid, WLAN_INTF_OPCODE OpCode, IntPtr pReserved,
            out uint pdwDataSize, out SafeHWLANMEMORY ppData, out WLAN_OPCODE_VALUE_TYPE pWlanOpcodeValueType)
        {
            pdwDataSize = 0;
            ppData = new SafeHWLANMEMORY();
            pWlanOpcodeValueType = WLAN_OPCODE_VALUE_TYPE.wlan_opcode_value_type_query_only;
            Win32Error result = Interface(hClientHandle, pInterfaceGuid, out JToken wlan);
            if (result.Failed)
                return result;
            JToken connection = wlan["Connection"];
            if (connection == null || connection.Type == JTokenType.Null)
                return Win32Error.ERROR_INVALID_STATE;
            var attributes = new WLAN_CONNECTION_ATTRIBUTES
            {
                strProfileName = (string)connection["ProfileName"] ?? string.Empty,
                wlanAssociationAttributes = new WLAN_ASSOCIATION_ATTRIBUTES
                {
                    dot11Ssid = Ssid(connection["Ssid"]),
                    dot11BssType = DOT11_BSS_TYPE.dot11_BSS_type_infrastructure,
                    dot11Bssid = Mac(connection["Bssid"]),
                    dot11PhyType = (DOT11_PHY_TYPE)((int?)connection["PhyType"] ?? 0),
                    wlanSignalQuality = (uint?)connection["SignalQuality"] ?? 0,
                    ulRxRate = (uint?)connection["RxRate"] ?? 0,
                    ulTxRate = (uint?)connection["TxRate"] ?? 0
                },
                wlanSecurityAttributes = new WLAN_SECURITY_ATTRIBUTES
                {
                    bSecurityEnabled = (bool?)connection["SecurityEnabled"] ?? false,
                    dot11AuthAlgorithm = (DOT11_AUTH_ALGORITHM)((uint?)connection["AuthAlgorithm"] ?? 1),
                    dot11CipherAlgorithm = (DOT11_CIPHER_ALGORITHM)((uint?)connection["CipherAlgorithm"] ?? 0)
                }
            };
            pdwDataSize = (uint)Marshal.SizeOf<WLAN_CONNECTION_ATTRIBUTES>();
            IntPtr memory = Marshal.AllocHGlobal((int)pdwDataSize);
            Marshal.StructureToPtr(attributes, memory, false);
            ppData = new SafeHWLANMEMORY(memory);
            return result;
        }
    }
}
