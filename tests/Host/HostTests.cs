using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Program.Tests.Host
{
    public class HostTests
    {
        /// <summary>Runs the example host from its Main with the given stdin lines; returns what it printed.</summary>
        static string RunHost(string configRoot, string input)
        {
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            var output = new StringWriter();
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", configRoot);
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                ProgramStart.Run("VantageServiceHost", ProgramStart.NewFolder());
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
}
