// Stand-in for Vanara.PInvoke.WlanApi (package Vanara.PInvoke.WlanApi, not served): the Native Wifi API of the WLAN
// AutoConfig service. That service does not run here: WlanOpenHandle gives ERROR_SERVICE_NOT_ACTIVE, and every call on
// a session that was never opened gives ERROR_INVALID_HANDLE.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class WlanApi
    {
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

        public struct DOT11_SSID
        {
            public uint uSSIDLength;
            public byte[] ucSSID;

            public override string ToString() => ucSSID == null ? string.Empty : System.Text.Encoding.UTF8.GetString(ucSSID, 0, (int)uSSIDLength);
        }

        public struct DOT11_MAC_ADDRESS
        {
            public byte[] ucDot11MacAddress;
        }

        public struct WLAN_RATE_SET
        {
            public uint uRateSetLength;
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

        public struct WLAN_BSS_ENTRY
        {
            public DOT11_SSID dot11Ssid;
            public uint uPhyId;
            public DOT11_MAC_ADDRESS dot11Bssid;
            public DOT11_BSS_TYPE dot11BssType;
            public DOT11_PHY_TYPE dot11BssPhyType;
            public int lRssi;
            public uint uLinkQuality;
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

        public struct WLAN_BSS_LIST
        {
            public uint dwTotalSize;
            public uint dwNumberOfItems;
            public WLAN_BSS_ENTRY[] wlanBssEntries;
        }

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

        public struct WLAN_SECURITY_ATTRIBUTES
        {
            public bool bSecurityEnabled;
            public bool bOneXEnabled;
            public DOT11_AUTH_ALGORITHM dot11AuthAlgorithm;
            public DOT11_CIPHER_ALGORITHM dot11CipherAlgorithm;
        }

        public struct WLAN_CONNECTION_ATTRIBUTES
        {
            public string strProfileName;
            public WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
            public WLAN_SECURITY_ATTRIBUTES wlanSecurityAttributes;
        }

        public class SafeHWLANSESSION : SafeHandle
        {
            public SafeHWLANSESSION() : base(IntPtr.Zero, true)
            {
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle() => true;
        }

        /// <summary>Memory the WLAN service hands out (lists, query results).</summary>
        public class SafeHWLANMEMORY : SafeHandle
        {
            public SafeHWLANMEMORY() : base(IntPtr.Zero, true)
            {
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle() => true;
        }

        public static Win32Error WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out SafeHWLANSESSION phClientHandle)
        {
            pdwNegotiatedVersion = 0;
            phClientHandle = new SafeHWLANSESSION();
            return Win32Error.ERROR_SERVICE_NOT_ACTIVE;
        }

        public static Win32Error WlanRegisterNotification(SafeHWLANSESSION hClientHandle, WLAN_NOTIFICATION_SOURCE dwNotifSource, bool bIgnoreDuplicate,
            WLAN_NOTIFICATION_CALLBACK funcCallback, IntPtr pCallbackContext, IntPtr pReserved, out uint pdwPrevNotifSource)
        {
            pdwPrevNotifSource = 0;
            return Win32Error.ERROR_INVALID_HANDLE;
        }

        public static Win32Error WlanEnumInterfaces(SafeHWLANSESSION hClientHandle, IntPtr pReserved, out WLAN_INTERFACE_INFO_LIST ppInterfaceList)
        {
            ppInterfaceList = new WLAN_INTERFACE_INFO_LIST { InterfaceInfo = new WLAN_INTERFACE_INFO[0] };
            return Win32Error.ERROR_INVALID_HANDLE;
        }

        public static Win32Error WlanGetAvailableNetworkList(SafeHWLANSESSION hClientHandle, ref Guid pInterfaceGuid, uint dwFlags, IntPtr pReserved,
            out WLAN_AVAILABLE_NETWORK_LIST ppAvailableNetworkList)
        {
            ppAvailableNetworkList = new WLAN_AVAILABLE_NETWORK_LIST { Network = new WLAN_AVAILABLE_NETWORK[0] };
            return Win32Error.ERROR_INVALID_HANDLE;
        }

        public static Win32Error WlanGetNetworkBssList(SafeHWLANSESSION hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, DOT11_BSS_TYPE dot11BssType,
            bool bSecurityEnabled, IntPtr pReserved, out SafeHWLANMEMORY ppWlanBssList)
        {
            ppWlanBssList = new SafeHWLANMEMORY();
            return Win32Error.ERROR_INVALID_HANDLE;
        }

        public static Win32Error WlanGetNetworkBssList(SafeHWLANSESSION hClientHandle, ref Guid pInterfaceGuid, ref DOT11_SSID pDot11Ssid, DOT11_BSS_TYPE dot11BssType,
            bool bSecurityEnabled, IntPtr pReserved, out SafeHWLANMEMORY ppWlanBssList) =>
            WlanGetNetworkBssList(hClientHandle, ref pInterfaceGuid, IntPtr.Zero, dot11BssType, bSecurityEnabled, pReserved, out ppWlanBssList);

        public static Win32Error WlanQueryInterface(SafeHWLANSESSION hClientHandle, ref Guid pInterfaceGuid, WLAN_INTF_OPCODE OpCode, IntPtr pReserved,
            out uint pdwDataSize, out SafeHWLANMEMORY ppData, out WLAN_OPCODE_VALUE_TYPE pWlanOpcodeValueType)
        {
            pdwDataSize = 0;
            ppData = new SafeHWLANMEMORY();
            pWlanOpcodeValueType = WLAN_OPCODE_VALUE_TYPE.wlan_opcode_value_type_query_only;
            return Win32Error.ERROR_INVALID_HANDLE;
        }
    }
}
