using System;
using System.IO;
using Telrevex.Util;

namespace Program.Tests.Engine
{
    /// <summary>
    /// The engine's setting files as the tests write them: Program.dll.config beside Program.dll (its appSettings, beside
    /// the Mono dllmaps the build ships in it) and config.json in the add-in data folder. Dispose puts them back.
    /// </summary>
    sealed class EngineSettings : IDisposable
    {
        public static readonly string DllConfig = new Uri(typeof(Tvsu.Environment.SUAppSettings).Assembly.CodeBase).LocalPath + ".config";
        static readonly string Shipped = File.ReadAllText(DllConfig);
        public static readonly string ConfigJson = Path.Combine(Utilities.AddinDataFolder, "config.json");

        public EngineSettings(string appSettings, string configJson = null)
        {
            File.WriteAllText(DllConfig, Shipped.Replace("</configuration>", "<appSettings>" + appSettings + "</appSettings></configuration>"));
            if (configJson != null)
            {
                Utilities.CreateSystemAddinDataFolder();
                File.WriteAllText(ConfigJson, configJson);
            }
        }

        public void Dispose()
        {
            File.WriteAllText(DllConfig, Shipped);
            File.Delete(ConfigJson);
        }
    }
}
