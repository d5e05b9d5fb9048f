// Stand-in for Vanara.PInvoke.AdvApi32 (package Vanara.PInvoke.Security, not served): the registry calls the tree
// makes, done on Microsoft.Win32.Registry (Mono keeps the registry in files). A key handle names a hive, a view and a
// path. Mono's registry has no change notification and no symbolic links: RegNotifyChangeKeyValue compares the key
// with what it held when the watch began, a few times a second, and signals the event once it differs.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Vanara.PInvoke
{
    public static class AdvApi32
    {
        [Flags]
        public enum REGSAM : uint
        {
            KEY_ENUMERATE_SUB_KEYS = 0x0008,
            KEY_NOTIFY = 0x0010,
            KEY_WOW64_64KEY = 0x0100,
            KEY_WOW64_32KEY = 0x0200,
            KEY_READ = 0x20019
        }

        [Flags]
        public enum RegOpenOptions : uint
        {
            REG_OPTION_OPEN_LINK = 0x0008
        }

        [Flags]
        public enum RegNotifyChangeFilter : uint
        {
            REG_NOTIFY_CHANGE_NAME = 0x1,
            REG_NOTIFY_CHANGE_LAST_SET = 0x4
        }

        private const int PollMilliseconds = 250;
        private static readonly ConcurrentDictionary<IntPtr, OpenKey> OpenKeys = new ConcurrentDictionary<IntPtr, OpenKey>();
        private static readonly ConcurrentDictionary<string, object> KeyLocks = new ConcurrentDictionary<string, object>();
        private static int _lastHandle = 0x1000;

        private sealed class OpenKey
        {
            public SafeRegistryHandle Handle;
            public RegistryHive Hive;
            public RegistryView View;
            public string Path;

            public bool Closed => Handle != null && Handle.IsClosed;
        }

        public static Win32Error RegOpenKeyEx(HKEY hKey, string lpSubKey, RegOpenOptions ulOptions, REGSAM samDesired, out SafeRegistryHandle phkResult)
        {
            phkResult = new SafeRegistryHandle(IntPtr.Zero, false);
            if (!Resolve(hKey, out OpenKey parent))
                return Win32Error.ERROR_INVALID_HANDLE;

            var key = new OpenKey
            {
                Hive = parent.Hive,
                View = (samDesired & REGSAM.KEY_WOW64_32KEY) != 0 ? RegistryView.Registry32 : parent.View,
                Path = string.Join("\\", new[] { parent.Path, lpSubKey }.Where(p => !string.IsNullOrEmpty(p))).Trim('\\')
            };
            using (RegistryKey existing = Open(key))
            {
                if (existing == null)
                    return Win32Error.ERROR_FILE_NOT_FOUND;
            }

            key.Handle = phkResult = new SafeRegistryHandle((IntPtr)Interlocked.Increment(ref _lastHandle), false);
            OpenKeys[key.Handle.DangerousGetHandle()] = key;
            return Win32Error.ERROR_SUCCESS;
        }

        public static Win32Error RegQueryValueEx(HKEY hKey, string lpValueName, IntPtr lpReserved, out REG_VALUE_TYPE lpType, IntPtr lpData, ref uint lpcbData)
        {
            lpType = REG_VALUE_TYPE.REG_NONE;
            if (!Resolve(hKey, out OpenKey key))
                return Win32Error.ERROR_INVALID_HANDLE;

            using (RegistryKey k = Open(key))
            {
                if (k == null || !k.GetValueNames().Contains(lpValueName ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                    return Win32Error.ERROR_FILE_NOT_FOUND;

                RegistryValueKind kind = k.GetValueKind(lpValueName);
                object value = k.GetValue(lpValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                byte[] data;
                switch (kind)
                {
                    case RegistryValueKind.DWord: lpType = REG_VALUE_TYPE.REG_DWORD; data = BitConverter.GetBytes(Convert.ToInt32(value)); break;
                    case RegistryValueKind.QWord: lpType = REG_VALUE_TYPE.REG_QWORD; data = BitConverter.GetBytes(Convert.ToInt64(value)); break;
                    case RegistryValueKind.Binary: lpType = REG_VALUE_TYPE.REG_BINARY; data = (byte[])value; break;
                    case RegistryValueKind.MultiString: lpType = REG_VALUE_TYPE.REG_MULTI_SZ; data = Encoding.Unicode.GetBytes(string.Concat(((string[])value).Select(s => s + "\0")) + "\0"); break;
                    case RegistryValueKind.ExpandString: lpType = REG_VALUE_TYPE.REG_EXPAND_SZ; data = Encoding.Unicode.GetBytes(value + "\0"); break;
                    default: lpType = REG_VALUE_TYPE.REG_SZ; data = Encoding.Unicode.GetBytes(value + "\0"); break;
                }

                bool fits = lpcbData >= data.Length;
                lpcbData = (uint)data.Length;
                if (lpData == IntPtr.Zero)
                    return Win32Error.ERROR_SUCCESS;
                if (!fits)
                    return Win32Error.ERROR_MORE_DATA;
                Marshal.Copy(data, 0, lpData, data.Length);
                return Win32Error.ERROR_SUCCESS;
            }
        }

        /// <summary>Signals hEvent once the key (its values for LAST_SET, its subkeys for NAME; with bWatchSubtree the
        /// keys below it too) differs from now, or it is deleted. The watch ends unsignalled when the key handle is closed.</summary>
        public static Win32Error RegNotifyChangeKeyValue(HKEY hKey, bool bWatchSubtree, RegNotifyChangeFilter dwNotifyFilter, HEVENT hEvent, bool fAsynchronous)
        {
            if (!Resolve(hKey, out OpenKey key))
                return Win32Error.ERROR_INVALID_HANDLE;

            string before = Snapshot(key, bWatchSubtree, dwNotifyFilter);
            var watch = new Thread(() =>
            {
                try
                {
                    while (!key.Closed && Snapshot(key, bWatchSubtree, dwNotifyFilter) == before)
                        Thread.Sleep(PollMilliseconds);
                    if (!key.Closed && hEvent != HEVENT.NULL)
                        new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = new SafeWaitHandle((IntPtr)hEvent, false) }.Set();
                }
                catch (Exception)
                {
                    // the event was closed by its owner: nobody waits any more
                }
            }) { Name = "RegNotifyChangeKeyValue", IsBackground = true };
            watch.Start();
            if (!fAsynchronous)
                watch.Join();
            return Win32Error.ERROR_SUCCESS;
        }

        private static bool Resolve(HKEY hKey, out OpenKey key)
        {
            key = null;
            if (hKey == HKEY.HKEY_CLASSES_ROOT) key = new OpenKey { Hive = RegistryHive.ClassesRoot };
            else if (hKey == HKEY.HKEY_CURRENT_USER) key = new OpenKey { Hive = RegistryHive.CurrentUser };
            else if (hKey == HKEY.HKEY_LOCAL_MACHINE) key = new OpenKey { Hive = RegistryHive.LocalMachine };
            else if (hKey == HKEY.HKEY_USERS) key = new OpenKey { Hive = RegistryHive.Users };
            else if (hKey == HKEY.HKEY_CURRENT_CONFIG) key = new OpenKey { Hive = RegistryHive.CurrentConfig };
            else if (OpenKeys.TryGetValue(hKey.DangerousGetHandle(), out key) && key.Closed)
            {
                OpenKeys.TryRemove(hKey.DangerousGetHandle(), out _);
                key = null;
            }

            if (key != null && key.Path == null)
            {
                key.Path = string.Empty;
                key.View = RegistryView.Default;
            }
            return key != null;
        }

        private static RegistryKey Open(OpenKey key)
        {
            RegistryKey root = RegistryKey.OpenBaseKey(key.Hive, key.View);
            return key.Path.Length == 0 ? root : root.OpenSubKey(key.Path);
        }

        private static string Snapshot(OpenKey key, bool subtree, RegNotifyChangeFilter filter)
        {
            // Mono's registry drops a key's shared handler when any handle to that key is closed, so that another
            // handle still reading it fails (IOException "marked for deletion", NullReferenceException): the watches
            // of one key read it one at a time, and a key taken away under a reading watch reads as changed.
            lock (KeyLocks.GetOrAdd(key.Hive + "\\" + key.Path.ToUpperInvariant(), _ => new object()))
            {
                try
                {
                    using (RegistryKey k = Open(key))
                        return k == null ? "<deleted>" : Snapshot(k, subtree, filter);
                }
                catch (Exception e) when (e is System.IO.IOException || e is NullReferenceException)
                {
                    return "<being changed>";
                }
            }
        }

        private static string Snapshot(RegistryKey k, bool subtree, RegNotifyChangeFilter filter)
        {
            var text = new StringBuilder();
            string[] subKeys = k.GetSubKeyNames();
            if ((filter & RegNotifyChangeFilter.REG_NOTIFY_CHANGE_NAME) != 0)
                text.Append('[').Append(string.Join("|", subKeys)).Append(']');
            if ((filter & RegNotifyChangeFilter.REG_NOTIFY_CHANGE_LAST_SET) != 0)
            {
                foreach (string name in k.GetValueNames())
                {
                    object value = k.GetValue(name);
                    text.Append(name).Append('=').Append(value is byte[] bytes ? BitConverter.ToString(bytes)
                        : value is string[] lines ? string.Join("\n", lines) : value).Append(';');
                }
            }
            if (subtree)
            {
                foreach (string name in subKeys)
                {
                    using (RegistryKey sub = k.OpenSubKey(name))
                        text.Append('{').Append(name).Append(':').Append(sub == null ? string.Empty : Snapshot(sub, true, filter)).Append('}');
                }
            }
            return text.ToString();
        }
    }
}
