using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evritra.Vantage.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Xunit;

namespace Program.Tests.Host
{
    public class HostTests
    {
        /// <summary>Runs the example host from its Main with the given stdin lines; returns what it printed.</summary>
        static string RunHost(string configRoot, string input, params string[] args)
        {
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            var output = new StringWriter();
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", configRoot);
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                ProgramStart.Run("VantageServiceHost", ProgramStart.NewFolder(), args);
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
                Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", null);
            }
            return output.ToString();
        }

        static object Scalar(string db, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public void InstallMigratesLocalSettingsIntoTablesOfTableInfo()
        {
            string root = Path.Combine(ProgramStart.NewFolder(), "Vantage");
            string source = root + @"\LocalSettings.db";
            Scalar(source, "CREATE TABLE SystemUpdate (Key TEXT, Value TEXT, UserName TEXT);" +
                           "INSERT INTO SystemUpdate VALUES ('AutoUpdate', 'true', 'alice');");

            string output = RunHost(root, "install 3.0.0\n");

            Assert.Contains("Evritra.Vantage.Installer.AddinInstaller", output);
            string migrated = root + @"\Settings\OptimizedLocalSettings.db";
            long id = (long)Scalar(migrated, "SELECT id FROM TableInfo WHERE tableName = 'SystemUpdate';");
            Assert.Equal("true", Scalar(migrated, $"SELECT Value FROM Table_{id} WHERE Key = 'AutoUpdate' AND UserName = 'alice';"));
            Assert.Null(Scalar(migrated, "SELECT name FROM sqlite_master WHERE name = 'SystemUpdate';"));
        }

        [Fact]
        public void ARunningRequestHoldsUpNoLineAndWaitWaitsForIt()
        {
            string output = RunHost(ProgramStart.NewFolder(), "Test.Hold Now\nevent Release\nwait\n", typeof(HoldingAddin).Assembly.Location);

            int answer = output.IndexOf("[Test.Hold Now] {\"ErrorCode\":0,\"ErrorDesc\":\"Released\"");
            Assert.InRange(answer, output.IndexOf("event: Release"), output.IndexOf("done: wait"));
        }

        [Fact]
        public void UninstallRemovesOnlyTheLinkedFoldersOfPreload()
        {
            string preload = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lenovo\Vantage\Preload";
            string folder = Path.Combine(preload, "client");
            string target = ProgramStart.NewFolder();
            string link = Path.Combine(preload, "linked");
            Directory.CreateDirectory(folder);
            Process.Start("ln", $"-s \"{target}\" \"{link}\"").WaitForExit();
            try
            {
                RunHost(ProgramStart.NewFolder(), "uninstall\n");

                Assert.True(Directory.Exists(folder));
                Assert.False(Directory.Exists(link));
                Assert.True(Directory.Exists(target));
            }
            finally
            {
                File.Delete(link);
                Directory.Delete(preload, true);
            }
        }
    }

    /// <summary>An add-in whose request answers (a moment later) once another app has fired the custom event Release.</summary>
    [Export(typeof(IAddin))]
    public class HoldingAddin : IAddin
    {
        static readonly ManualResetEventSlim Released = new ManualResetEventSlim();
        public string Name => "HoldingAddin";
        public Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            bool released = Released.Wait(TimeSpan.FromSeconds(10));
            Thread.Sleep(200);
            return new Response { ErrorDesc = released ? "Released" : "Timed out" };
        }
        public void OnCustomEvents(Event e) => Released.Set();
        public void OnSchedulerEvent(ScheduleEventArgs eventArgs) { }
        public void OnRegistryChange(RegistryChangeEventArgs eventArgs) { }
        public void OnSessionChange(SessionChangeEventArgs eventArgs) { }
        public void OnPowerEvent(PowerEventArgs eventArgs) { }
        public void OnDeviceChange(DeviceChangeEventArgs eventArgs) { }
        public void OnExiting() { }
    }

    /// <summary>The contract HoldingAddin owns, as the host finds an add-in's contracts.</summary>
    public static class RequestDispatcher
    {
        public static readonly Dictionary<string, object> ContractHandlerMap = new Dictionary<string, object> { ["Test.Hold"] = null };
    }
}
