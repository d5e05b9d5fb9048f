using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evritra.Vantage.CoreAddin.Entry;
using Evritra.Vantage.Installer;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Xunit;

namespace Program.Tests.CoreAddin
{
    /// <summary>
    /// The Core add-in started once, as the service starts it: 007's install hook first migrates a Vantage 3
    /// LocalSettings.db (its settings store is process-wide). The OOBE count is at its end before the add-in's OOBE
    /// agent loads, so each OOBE counter thread stops after writing its settings; the key goes at the end.
    /// </summary>
    public sealed class CoreAddinFixture : IDisposable
    {
        public const string OobeKey = @"SOFTWARE\WOW6432Node\Evritra\OOBE";

        public CoreAddinFixture()
        {
            Root = Path.Combine(ProgramStart.NewFolder(), "Vantage");
            using (RegistryKey oobe = Registry.LocalMachine.CreateSubKey(OobeKey))
                oobe.SetValue("OobeTimeCount", "60");
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", Root);
            try
            {
                using (var connection = new SQLiteConnection("Data Source=" + Root + @"\LocalSettings.db;Version=3;"))
                using (var command = new SQLiteCommand("CREATE TABLE SystemUpdate (Key TEXT, Value TEXT, UserName TEXT);" +
                                                       "INSERT INTO SystemUpdate VALUES ('AutoUpdate', 'true', 'alice');", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                new AddinInstaller().Install("3.0.0");
                Addin = new AddinEntry();
            }
            finally
            {
                Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", null);
            }
        }

        public string Root { get; }

        public AddinEntry Addin { get; }

        /// <summary>A request as the example host builds it.</summary>
        public Response Send(string contract, string command, string payload = null) =>
            Addin.HandleRequest(new Request
            {
                Contract = contract,
                Command = command,
                Payload = payload,
                CallerPid = (uint)Process.GetCurrentProcess().Id,
                ClientId = "VantageServiceHost"
            }, null);

        /// <summary>
        /// The custom events the add-in fires to its host while the action runs, and after it until one named
        /// awaitedEvent comes (15 s at most).
        /// </summary>
        public static List<Event> EventsFiredBy(Action action, string awaitedEvent = null)
        {
            var events = new List<Event>();
            Action<Event> record = e =>
            {
                lock (events)
                    events.Add(e);
            };
            EventHelper.CustomEventFired += record;
            try
            {
                action();
                for (int waited = 0; awaitedEvent != null && waited < 15000; waited += 100)
                {
                    lock (events)
                    {
                        if (events.Exists(e => e.Name == awaitedEvent))
                            break;
                    }
                    Thread.Sleep(100);
                }
            }
            finally
            {
                EventHelper.CustomEventFired -= record;
            }
            return events;
        }

        public void Dispose() => Registry.LocalMachine.DeleteSubKeyTree(OobeKey, false);
    }

    [CollectionDefinition("CoreAddin")]
    public class CoreAddinCollection : ICollectionFixture<CoreAddinFixture>
    {
    }
}
