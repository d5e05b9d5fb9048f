/*
 * Watches one registry key for changes through an asynchronous RegNotifyChangeKeyValue that
 * signals an AutoResetEvent supplied by the owner. The constructor turns the path into a hive
 * handle and subkey, mapping per-user hives to HKEY_USERS under the current identity's SID.
 * RegisterMonitor opens the key when needed and arms the notification. Each registration signals
 * only once, so the owner must call RegisterMonitor again after every signal, and nothing is armed
 * while MonitorEnabled is false. A session logon or unlock marks the path for recomputation and
 * signals the event so the owner re-registers.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Evritra.Vantage.CoreAddin.Entry;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Vanara.PInvoke;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.RegEventContract.Service
{
    public class AsyncRegistryMonitor : IDisposable
    {
        /// <summary>
        /// The default filter reports subkeys being added or deleted and value changes.
        /// </summary>
        public Vanara.PInvoke.AdvApi32.RegNotifyChangeFilter MonitorFlags { get; set; } = Vanara.PInvoke.AdvApi32.RegNotifyChangeFilter.REG_NOTIFY_CHANGE_NAME | Vanara.PInvoke.AdvApi32.RegNotifyChangeFilter.REG_NOTIFY_CHANGE_LAST_SET;

        private readonly Vanara.PInvoke.AdvApi32.REGSAM _flags;
        private readonly AutoResetEvent _notifyEvent;
        private Win32Error _openKeyResult;
        private Microsoft.Win32.SafeHandles.SafeRegistryHandle _monitorKey;
        private HKEY _registryHive;
        private string _registrySubName;
        private Win32Error _regNotifyChangeResult;

        public AsyncRegistryMonitor(string name, AutoResetEvent notifyEvent, bool is32BitView = true)
        {
            Name = name;
            _monitorKey = null;
            // Both results start as failures so the first RegisterMonitor call opens the key.
            _regNotifyChangeResult = Win32Error.ERROR_INVALID_HANDLE;
            _openKeyResult = Win32Error.ERROR_INVALID_HANDLE;
            _notifyEvent = notifyEvent;

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // Read access without subkey enumeration, plus the notify right that
            // RegNotifyChangeKeyValue needs.
            _flags = (Vanara.PInvoke.AdvApi32.REGSAM.KEY_READ & ~Vanara.PInvoke.AdvApi32.REGSAM.KEY_ENUMERATE_SUB_KEYS) | Vanara.PInvoke.AdvApi32.REGSAM.KEY_NOTIFY;

            // Selects the 32-bit or 64-bit registry view the key is opened in.
            _flags |= is32BitView ? Vanara.PInvoke.AdvApi32.REGSAM.KEY_WOW64_32KEY : Vanara.PInvoke.AdvApi32.REGSAM.KEY_WOW64_64KEY;

            InitRegistryKey(Name);
        }

        public bool MonitorEnabled { get; set; }
        public string Name { get; set; }
        public bool IsMonitoring { get; private set; }
        public bool NeedRefreshRegPath { get; private set; } = false;
        public bool WatchSubTree { get; set; }

        public void RegisterMonitor()
        {
            if (MonitorEnabled)
            {
                IsMonitoring = false;

                // After a user change the path is recomputed and the open result is forced to
                // failure, so the key is reopened under the new path.
                if (NeedRefreshRegPath)
                {
                    NeedRefreshRegPath = false;
                    InitRegistryKey(Name);
                    _openKeyResult = Win32Error.ERROR_INVALID_HANDLE;
                }

                // The key is reopened only when the last open or the last arming failed, and the
                // old handle is released first; otherwise the handle from the previous round is
                // reused.
                if (_openKeyResult.Failed || _regNotifyChangeResult.Failed)
                {
                    if (_monitorKey != null && !_monitorKey.IsClosed && !_monitorKey.IsInvalid)
                    {
                        _monitorKey.Dispose();
                        _monitorKey = null;
                    }

                    _openKeyResult = Vanara.PInvoke.AdvApi32.RegOpenKeyEx(_registryHive, _registrySubName, 0, _flags, out _monitorKey);
                }

                if (_openKeyResult.Succeeded)
                {
                    // The final true makes the call asynchronous. It returns at once, and the
                    // event is signalled on the next matching change, after which this
                    // registration is used up.
                    _regNotifyChangeResult = Vanara.PInvoke.AdvApi32.RegNotifyChangeKeyValue((HKEY)_monitorKey, WatchSubTree, MonitorFlags, (HEVENT)_notifyEvent, true);
                    IsMonitoring = _regNotifyChangeResult.Succeeded;
                }

                // A missing key is expected and not logged; the owner retries while IsMonitoring
                // stays false.
                if (!IsMonitoring && _openKeyResult != Win32Error.ERROR_FILE_NOT_FOUND)
                {
                    Logger.Warn($"Failed to start monitor, reason: RegOpen: {_openKeyResult}, RegNotifyChange: { _regNotifyChangeResult}");
                }
            }
        }

        public void Dispose()
        {
            _notifyEvent?.Dispose();
            _monitorKey?.Dispose();
        }

        private void InitRegistryKey(string name)
        {
            // Example: HKCU\Software\App gives the hive token HKCU and the subName Software\App; a
            // bare hive gives an empty subName.
            var nameTokens = name.Split('\\');
            // Need exclude the first token.
            var subName = string.Join("\\", nameTokens, 1, nameTokens.Length - 1);
            var hive = nameTokens[0];

            switch (hive)
            {
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    // The SID comes from the identity in effect inside the ImpersonateHelper
                    // scope. For example, HKCU\Software\App becomes HKEY_USERS\<SID>\Software\App,
                    // and HKCR paths use <SID>_Classes. With no SID, the hive and subkey keep
                    // their previous values.
                    using (var impersonateHelper = new ImpersonateHelper())
                    {
                        using (var identity = WindowsIdentity.GetCurrent())
                        {
                            // Removing before adding keeps a single handler when the path is
                            // recomputed.
                            AddinEntry.SessionLogonUnlockEvent -= OnRefreshNeeded;
                            AddinEntry.SessionLogonUnlockEvent += OnRefreshNeeded;

                            var owner = identity.User?.Value;
                            if (owner != null)
                            {
                                _registryHive = HKEY.HKEY_USERS;
                                _registrySubName = owner + @"_Classes\" + subName;
                            }
                        }
                    }
                    break;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    using (var impersonateHelper = new ImpersonateHelper())
                    {
                        using (var identity = WindowsIdentity.GetCurrent())
                        {
                            AddinEntry.SessionLogonUnlockEvent -= OnRefreshNeeded;
                            AddinEntry.SessionLogonUnlockEvent += OnRefreshNeeded;

                            var owner = identity.User?.Value;
                            if (owner != null)
                            {
                                _registryHive = HKEY.HKEY_USERS;
                                _registrySubName = owner + @"\" + subName;
                            }
                        }
                    }
                    break;
                case "HKUS":
                case "HKEY_USERS":
                    _registryHive = HKEY.HKEY_USERS;
                    _registrySubName = subName;
                    break;
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    _registryHive = HKEY.HKEY_LOCAL_MACHINE;
                    _registrySubName = subName;
                    break;
                default:
                    // Any other hive token throws, so construction fails for it.
                    throw new ArgumentException("The registry hive '" + nameTokens[0] + "' is not supported", "value");
            }
        }

        /// <summary>
        /// Signalling the event wakes the thread waiting on it, which then calls RegisterMonitor
        /// and picks up the new path.
        /// </summary>
        private void OnRefreshNeeded(object sender, EventArgs e)
        {
            NeedRefreshRegPath = true;
            _notifyEvent.Set();
        }
    }
}
