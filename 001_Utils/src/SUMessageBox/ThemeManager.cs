/*
 * Picks one of four theme resource dictionaries and swaps it into the application's merged
 * resources. Initialize runs once with the dialog title, which selects where an explicit light or
 * dark preference is read from: a packaged app service for two titles, a registry value for a
 * third, and none for the rest. The result goes in the static VantageTheme. ApplyTheme then
 * combines it with the system high-contrast state and the Windows app mode. The singleton's
 * constructor hooks system parameter changes, so switching high contrast later reapplies the theme
 * from the stored preference.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Windows.ApplicationModel.AppService;

namespace SUMessageBox
{
    public class ThemeManager
    {
        public enum Theme
        {
            None,
            Dark,
            Light
        }
        public enum HighContrast
        {
            None,
            White,
            Black,
            Sharp1,
            Sharp2
        }
        private static ThemeManager _instance = new ThemeManager();
        /// <summary>
        /// Shared by all calls. The init helpers write it before ApplyTheme reads it, and later
        /// reapplications reuse whatever value was last stored.
        /// </summary>
        private static Theme VantageTheme = Theme.None;
        public static ThemeManager Instance
        {
            get { return _instance; }
        }
        private ThemeManager()
        {
            // Subscribed once, when the static instance is created, so ApplyTheme reruns whenever
            // the system high-contrast flag changes.
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
        }
        /// <summary>
        /// Await this before showing any UI, so the first dictionary loaded already reflects the
        /// preference. Titles matching no case drop back to None, which means following the Windows
        /// app mode.
        /// </summary>
        public async Task Initialize(string title)
        {
            switch (title)
            {
                case "Evritra Commercial Vantage":
                    await InitVantageTheme("E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8");
                    break;
                case "Evritra Vantage":
                    await InitVantageTheme("E046963F.EvritraCompanion_k1h2ywk1493x8");
                    break;
                case "联想百应":
                    InitBaiyingTheme();
                    break;
                default:
                    VantageTheme = Theme.None;
                    break;
            }
            ApplyTheme();
        }

        private static void InitBaiyingTheme()
        {
            try
            {
                // A missing key leaves VantageTheme untouched. A missing ThemeMode value makes
                // ToString throw, and the catch turns that into None.
                RegistryKey reg = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\Baiying");
                if (reg != null)
                {
                    string value = reg.GetValue("ThemeMode").ToString();
                    switch (value)
                    {
                        case "1":
                            VantageTheme = Theme.Light;
                            break;
                        case "2":
                            VantageTheme = Theme.Dark;
                            break;
                        default:
                            VantageTheme = Theme.None;
                            break;
                    }
                }
            }
            catch
            {
                VantageTheme = Theme.None;
            }
        }
        /// <summary>
        /// Asks the named package's CoreService for its theme setting over an app service
        /// connection. A failed OpenAsync is thrown on purpose, so it lands in the catch with any
        /// other error and sets None.
        /// </summary>
        private static async Task InitVantageTheme(string packageName)
        {
            try
            {
                AppServiceConnection coreServiceConnection = new AppServiceConnection();
                coreServiceConnection.PackageFamilyName = packageName;
                coreServiceConnection.AppServiceName = "CoreService";
                //Connect to the core service
                if (!Equals(AppServiceConnectionStatus.Success, await coreServiceConnection.OpenAsync()))
                    throw new Exception("Failed to connect to CoreService");

                //Call getsetting
                var request = new Windows.Foundation.Collections.ValueSet
                {
                    { "Command", "Get-Settings" },
                    { "Payload", "{\"Container\":\"VantageModeSettings\",\"Key\":\"UpdatedTheme\"}" },
                };

                var response =
                    await coreServiceConnection.SendMessageAsync(request);

                // If the reply, its message or its Result entry is missing, VantageTheme keeps its
                // earlier value rather than being reset.
                if (response != null && response.Message != null && response.Message.TryGetValue("Result", out object result))
                {
                    if (result != null)
                    {
                        VantageCustomizedTheme v = JsonConvert.DeserializeObject<VantageCustomizedTheme>(result.ToString());
                        if (v != null)
                        {
                            // A null mode throws here and ends in None. The comparison ignores
                            // case, so "Dark" and "DARK" both select Theme.Dark.
                            if (v.mode.ToLowerInvariant() == "dark")
                            {
                                VantageTheme = Theme.Dark;
                            }
                            else if (v.mode.ToLowerInvariant() == "light")
                            {
                                VantageTheme = Theme.Light;
                            }
                            else
                            {
                                VantageTheme = Theme.None;
                            }
                        }
                    }
                }
            }
            catch
            {
                VantageTheme = Theme.None;
            }
        }
        /// <summary>
        /// Settles on a single file name. High contrast wins over every other setting; otherwise
        /// the stored preference decides, and None falls back to the Windows app mode. Any failure
        /// in reading or loading is swallowed, and the dictionary that was loaded before stays in
        /// place.
        /// </summary>
        private void ApplyTheme()
        {
            try
            {
                string fileName = "standard";
                HighContrast contrast;
                if (SystemParameters.HighContrast)
                {
                    System.Windows.Media.Brush windowsBackground = SystemColors.WindowBrush;
                    contrast = GetHighContrastTheme();
                    // Only hcwhite gives the white file. Black, Sharp1, Sharp2 and even None while
                    // high contrast is on all use contrast_black.
                    if (HighContrast.White == contrast)
                    {
                        fileName = "contrast_white";
                    }
                    else
                    {
                        fileName = "contrast_black";
                    }
                }
                else
                {
                    switch (VantageTheme)
                    {
                        case Theme.None:
                            if (GetIsDarkTheme())
                            {
                                fileName = "dark";
                            }
                            else
                            {
                                fileName = "standard";
                            }
                            break;
                        case Theme.Dark:
                            fileName = "dark";
                            break;
                        case Theme.Light:
                            fileName = "standard";
                            break;
                        default:
                            break;
                    }
                }
                // Relative pack path, for example "dark" becomes "../resources/Themes/dark.xaml".
                string path = string.Format("../resources/Themes/{0}.xaml", fileName);
                // Slot 0 is treated as the theme slot. It is replaced when present rather than
                // added to, so calling this again swaps the theme instead of stacking
                // dictionaries.
                if (Application.Current.Resources.MergedDictionaries.Count > 0)
                {
                    Application.Current.Resources.MergedDictionaries[0] = Application.LoadComponent(
                    new Uri(path, UriKind.Relative)) as ResourceDictionary;
                }
                else
                {
                    Application.Current.Resources.MergedDictionaries.Insert(0, Application.LoadComponent(
                        new Uri(path, UriKind.Relative)) as ResourceDictionary);
                }
            }
            catch (Exception)
            {
            }
        }
        private void SystemParameters_StaticPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HighContrast")
            {
                ApplyTheme();
            }
        }
        /// <summary>
        /// Maps the file name of the current Windows theme to a contrast variant.
        /// </summary>
        private static HighContrast GetHighContrastTheme()
        {
            try
            {
                string currentTheme = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft" +
                "\\Windows\\CurrentVersion\\Themes", "CurrentTheme", string.Empty);
                // Takes the last path segment and cuts it at the first dot. For example
                // "...\Themes\hcwhite.theme" gives "hcwhite" and so White. An empty value gives ""
                // and so None. A missing key gives null, which throws and also ends in None.
                switch (currentTheme.Split(new char[] { '\\' }).Last().Split(new char[] { '.' }).First().ToString())
                {
                    case "hc1":
                        return HighContrast.Sharp1;
                    case "hc2":
                        return HighContrast.Sharp2;
                    case "hcwhite":
                        return HighContrast.White;
                    case "hcblack":
                        return HighContrast.Black;
                    default:
                        return HighContrast.None;
                }
            }
            catch
            {
            }
            return HighContrast.None;
        }
        private static bool GetIsDarkTheme()
        {
            // Starts at dark, so a missing key, a missing value, or anything other than "1" counts
            // as dark mode.
            bool isDarkTheme = true;
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", false);
            if (key != null)
            {
                Object o = key.GetValue("AppsUseLightTheme");
                if (o != null)
                {
                    if (o.ToString() == "1")
                    {
                        // light theme
                        isDarkTheme = false;
                    }
                    else if (o.ToString() == "0")
                    {
                        // dark theme
                        isDarkTheme = true;
                    }
                }
                key.Close();
            }
            return isDarkTheme;
        }
        /// <summary>
        /// Reapplies from the stored VantageTheme without querying the service or registry again.
        /// </summary>
        public static void UpdateTheme()
        {
            _instance.ApplyTheme();
        }
    }

    /// <summary>
    /// Shape of the JSON carried in the service's Result string. Only mode is read when choosing a
    /// theme.
    /// </summary>
    public sealed class VantageCustomizedTheme
    {
        [JsonProperty("direction")]
        public string direction { get; set; }

        [JsonProperty("mode")]
        public string mode { get; set; }

        [JsonProperty("colorSchemes")]
        public string colorSchemes { get; set; }

        [JsonProperty("shape")]
        public string shape { get; set; }

        [JsonProperty("typography")]
        public string typography { get; set; }
    }
}
