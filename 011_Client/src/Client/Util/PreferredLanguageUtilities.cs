using System.Globalization;
using Microsoft.Win32;

namespace Tvsu.Util
{
    /// <summary>
    /// The display language the logged-on user prefers: the first of the user's language list, else the UI culture.
    /// </summary>
    public class PreferredLanguageUtilities
    {
        private const string USER_PROFILE_KEY = @"Control Panel\International\User Profile";
        private const string LANGUAGES_VALUE = "Languages";

        public static string GetPreferredLanguage()
        {
            using (RegistryKey profile = Registry.CurrentUser.OpenSubKey(USER_PROFILE_KEY))
            {
                string[] languages = profile?.GetValue(LANGUAGES_VALUE) as string[];
                if (languages != null && languages.Length > 0 && !string.IsNullOrEmpty(languages[0]))
                {
                    return languages[0];
                }
            }
            return CultureInfo.CurrentUICulture.Name;
        }
    }
}
