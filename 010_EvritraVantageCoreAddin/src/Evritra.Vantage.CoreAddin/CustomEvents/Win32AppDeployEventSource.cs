using System;
using System.Collections.Generic;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Vanara.PInvoke;
using static Vanara.PInvoke.AdvApi32;
using EventArgs = Evritra.VantageService.Utilities.EventHub.EventArgs.Event;
using HKEY = Vanara.PInvoke.HKEY;

namespace Evritra.Vantage.CoreAddin.CustomEvents
{
    /// <summary>
    /// Raises System.Win32AppDeploymentEvent when anything under the HKLM or per-user Uninstall
    /// keys changes. Handles are opened once in the constructor, so user hives that appear later
    /// are not watched.
    /// </summary>
    public class Win32AppDeployEventSource : ICustomEventSource
    {

        private static readonly Lazy<Win32AppDeployEventSource> InstanceLazy =
            new Lazy<Win32AppDeployEventSource>(() => new Win32AppDeployEventSource());

        public static Win32AppDeployEventSource Instance => InstanceLazy.Value;

        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly Thread _monitoringThread;
        private readonly List<SafeRegistryHandle> _watchingKeys = new List<SafeRegistryHandle>();
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);

        private Win32AppDeployEventSource()
        {
            try
            {
                //Create the thread that will handle Win32 App Deployment Monitor
                _monitoringThread = new Thread(WatchWin32Deploy)
                {
                    Name = "WatchWin32Deployment",
                    IsBackground = true,
                };

                //Open the x64 HKLM Uninstall key with read access
                var flags = REGSAM.KEY_READ | REGSAM.KEY_WOW64_64KEY | REGSAM.KEY_NOTIFY;
                // Keys that fail to open are skipped without logging. Only handles that opened are
                // watched.
                if (Vanara.PInvoke.AdvApi32.RegOpenKeyEx(HKEY.HKEY_LOCAL_MACHINE, UninstallKeyPath, 0, flags, out var hKey) == 0)
                {
                    _watchingKeys.Add(hKey);
                }

                //Open the x86 HKLM Uninstall key with read access
                flags &= ~REGSAM.KEY_WOW64_64KEY;
                if (Vanara.PInvoke.AdvApi32.RegOpenKeyEx(HKEY.HKEY_LOCAL_MACHINE, UninstallKeyPath, 0, flags, out hKey) == 0)
                {
                    _watchingKeys.Add(hKey);
                }

                //Enumerate through all user hives under HKU
                using (var registryKeyUsers = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
                {
                    //For all accounts under HKU open the uninstall keys
                    foreach (string SubkeyName in registryKeyUsers.GetSubKeyNames())
                    {
                        // Per-user keys reuse the flags without KEY_WOW64_64KEY. Subkeys under HKU
                        // that have no Uninstall key are skipped.
                        if (Vanara.PInvoke.AdvApi32.RegOpenKeyEx(HKEY.HKEY_USERS, $@"{SubkeyName}\{UninstallKeyPath}", 0, flags, out hKey) == 0)
                        {
                            _watchingKeys.Add(hKey);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Keys opened before the exception are still watched. If thread creation itself
                // threw, _monitoringThread stays null and Start does nothing.
                LogUtil.Logger.Error(e.Message);
            }
        }

        public void Start()
        {
            // A Thread runs only once, so calling Start again after the thread has started throws
            // ThreadStateException.
            _monitoringThread?.Start();
        }

        public void Stop()
        {
            // The loop returns from WaitAny and exits at its while check. The registry handles
            // stay open.
            _stopEvent.Set();
        }

        private void WatchWin32Deploy()
        {
            // REG_NOTIFY_CHANGE_LAST_SET is used to track data changes, like installation status changes,
            // REG_NOTIFY_CHANGE_NAME is used to track key creation, deletion, renaming, and relocation. This is what Win32 deployment indicates
            var notifyFilter = RegNotifyChangeFilter.REG_NOTIFY_CHANGE_NAME | RegNotifyChangeFilter.REG_NOTIFY_CHANGE_LAST_SET;

            using (var AutoEvent = new AutoResetEvent(false))
            {

                //Add StopEvent to notification waitable objects
                var waitHandles = new WaitHandle[] { AutoEvent, _stopEvent };

                // WaitOne(0) polls the stop event without blocking.
                while (!_stopEvent.WaitOne(0, true))
                {
                    foreach (var regkey in _watchingKeys)
                    {
                        // RegNotifyChangeKeyValue signals only once per call, so every key is
                        // re-armed on each pass. All keys share AutoEvent, so the fired event does
                        // not say which key changed.
                        Vanara.PInvoke.AdvApi32.RegNotifyChangeKeyValue((HKEY)regkey, true, notifyFilter, (HEVENT)AutoEvent, true);
                    }

                    //Wait for registry notification or stop event 
                    if (0 == WaitHandle.WaitAny(waitHandles))
                    {
                        EventHelper.FireCustomEvent(new EventArgs { Name = "System.Win32AppDeploymentEvent" });
                    }

                }
                //keep the refernce alive until we live.
                GC.KeepAlive(AutoEvent);
            }

        }
    }
}
