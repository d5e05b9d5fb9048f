using System;
using System.IO;
using Telrevex.Util;
using Tvsu.Beans;
using Tvsu.UpdateHistory;
using Xunit;

namespace Program.Tests.Engine
{
    public class UpdateHistoryTests
    {
        // the engine joins the session folder and its files with "\": here one file name each in the add-in data folder
        static readonly string Database = Path.Combine(Utilities.AddinDataFolder, @"session\update_history.db");
        static readonly string Export = Path.Combine(Utilities.AddinDataFolder, @"session\update_history.txt");

        public class Engine : MarshalByRefObject
        {
            /// <summary>Records the update as found, then as installed, and exports the history as it does for WMI.</summary>
            public void SaveAndExport(string folder, long installDate)
            {
                Update update = TestPackage.Load(folder, "tst1hist", "History package", "NONE", "");
                UpdateHistoryManager history = new UpdateHistoryManager();
                history.SaveUpdateHistory(update, "Applicable");
                update.InstallDate = installDate;
                history.SaveUpdateHistory(update, "InstallSuccess", "rc 0");
                history.ExportUpdateHistoryToWmi();
            }
        }

        [Fact]
        public void SavesAnUpdatesHistoryIntoSqliteAndReadsItBack()
        {
            File.Delete(Database); // a history other tests left (the add-in's inserted history items)
            try
            {
                using (var engine = new EngineDomain<Engine>())
                {
                    engine.Engine.SaveAndExport(ProgramStart.NewFolder(), 637000000000000000);
                }

                Assert.Equal(new[] { "tst1hist %-% History package %-% InstallSuccess %-% rc 0 %-% 1.0 %-% CRITICAL %-% 637000000000000000" }, File.ReadAllLines(Export));
            }
            finally
            {
                File.Delete(Database);
                File.Delete(Export);
            }
        }
    }
}
