/*
 * Snapshot of one wireless interface as the WLAN monitor builds it: the interface's native
 * identity and state, its current connection, its visible networks and its BSS entries that have
 * no SSID.
 */
using System;
using System.Collections.Generic;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.WlanInfoContract.Config
{
    public class WlanAdapter
    {
        public string InterfaceDesc { get; set; }

        public Guid InterfaceGuid { get; set; }

        public uint InterfaceState { get; set; }

        public WlanConnectionInfo ConnectionInfo { get; set; }

        public List<WlanAvailableNetwork> AvailableNetworks { get; set; }

        public List<WlanBssEntry> HiddenBssEntries { get; set; }
    }
}
