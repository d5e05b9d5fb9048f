using Tvsu.Environment;

namespace Tvsu.Nls
{
    /// <summary>
    /// The language the engine shows its texts and picks the descriptors' localized elements in.
    /// </summary>
    public class NlsResources
    {
        private static readonly NlsResources instance = new NlsResources();
        private string pluginLanguage;

        public static NlsResources Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The engine's active language (EnvironmentManager's setting, EN by default)
        /// </summary>
        public string ActiveLanguage
        {
            get { return EnvironmentManager.Instance.ActiveLanguage; }
        }

        /// <summary>
        /// The language as a descriptor names it (the Id of its Desc and Cmdline elements): the active language, or
        /// the user's that the System Update add-in sets
        /// </summary>
        public string PluginLanguage
        {
            get { return pluginLanguage ?? ActiveLanguage.ToUpperInvariant(); }
            set { pluginLanguage = value; }
        }
    }
}
