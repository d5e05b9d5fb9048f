// Stand-in for the Vantage service SDK's AddinSetting: an add-in's own settings, per user or per machine,
// kept in the registry (Microsoft.Win32; Mono keeps it in files).
using System;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.Addin
{
    public sealed class AddinSetting
    {
        private const string AddinKey = @"SOFTWARE\Evritra\VantageService\AddinSettings";
        private readonly RegistryKey _root;

        private AddinSetting(RegistryKey root) => _root = root;

        public static AddinSetting CurrentUser { get; } = new AddinSetting(Registry.CurrentUser);
        public static AddinSetting LocalMachine { get; } = new AddinSetting(Registry.LocalMachine);

        public string Read(string key)
        {
            using (RegistryKey k = _root.OpenSubKey(AddinKey))
                return k?.GetValue(key) as string;
        }

        public bool Write(string key, string value)
        {
            try
            {
                using (RegistryKey k = _root.CreateSubKey(AddinKey))
                    k.SetValue(key, value ?? string.Empty);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"AddinSetting.Write {key}: {e.Message}");
                return false;
            }
        }
    }
}
