using System;
using System.IO;
using Microsoft.Win32;
using Program.Tests.Engine;
using Telrevex.Util;

namespace Program.Tests.Scan
{
    /// <summary>
    /// The machine a scan runs on: test.properties in the add-in data folder (MTM 20XWCTO1WW, Windows 10, English), the
    /// registry key the descriptors' rules look at, the engine's settings and a repository. Dispose removes them and what
    /// the scans left in the engine's session (its database, history, update cache and package folders).
    /// </summary>
    sealed class ScanMachine : IDisposable
    {
        public const string Key = @"SOFTWARE\ProgramTests\Scan";
        public const string HklmKey = @"HKLM\" + Key;
        /// <summary>Descriptor rules that hold on the machine, and rules that fail.</summary>
        public const string Applies = "<Dependencies><_RegistryKey>" + HklmKey + "</_RegistryKey></Dependencies>";
        public const string DoesNotApply = "<Dependencies><_RegistryKey>" + HklmKey + @"\Missing</_RegistryKey></Dependencies>";
        static readonly string PropertiesFile = Path.Combine(Utilities.AddinDataFolder, "test.properties");
        // the engine names its database and history files in the session folder with "\": one file name each here
        public static readonly string UpdatesJson = Path.Combine(Utilities.AddinDataFolder, @"session\updates.json");
        public static readonly string HistoryDb = Path.Combine(Utilities.AddinDataFolder, @"session\update_history.db");
        /// <summary>The vendor's catalog for 20XW on Windows 10 where a scan keeps it.</summary>
        public static readonly string Catalog = Path.Combine(Utilities.AddinDataFolder, @"session\20XW_Win10.xml");
        static readonly string Session = Path.Combine(Utilities.AddinDataFolder, "session");

        public readonly Repository Repository = new Repository();
        readonly EngineSettings settings;

        /// <summary>The machine with the engine's appSettings (the repository's folder is {0}).</summary>
        public ScanMachine(string appSettings = "<add key=\"RepositoryLocation\" value=\"{0}\"/>")
        {
            CleanSession();
            Utilities.CreateSystemAddinDataFolder();
            File.WriteAllText(PropertiesFile, "MTM=20XWCTO1WW\nQOS=Windows 10\nQOSLang=EN\n");
            Registry.LocalMachine.CreateSubKey(Key).Dispose();
            settings = new EngineSettings(string.Format(appSettings, Repository.Folder));
        }

        static void CleanSession()
        {
            foreach (string file in new[] { UpdatesJson, HistoryDb, Path.Combine(Session, "DeviceUpdateCache.json") })
                File.Delete(file);
            foreach (string folder in new[] { Utilities.AddinDataFolder, Session })
                foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*20XW_Win10*") : new string[0])
                    File.Delete(file);
            if (Directory.Exists(Path.Combine(Session, "Repository")))
                Directory.Delete(Path.Combine(Session, "Repository"), true);
        }

        public void Dispose()
        {
            settings.Dispose();
            Repository.Dispose();
            File.Delete(PropertiesFile);
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            CleanSession();
        }
    }
}
