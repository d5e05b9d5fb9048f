using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Telrevex.Util;
using Tvsu.Util.Log;
using Xunit;

namespace Program.Tests.Engine
{
    public class LoggingTests
    {
        const string LogsKey = @"SOFTWARE\Evritra\SystemUpdateAddin\Logs";
        static readonly string LogsFolder = Path.Combine(Utilities.AddinDataFolder, "logs");

        /// <summary>The engine's logging in an application domain of its own: TvsuLogger is made once per domain.</summary>
        public class Engine : MarshalByRefObject
        {
            public void Log()
            {
                TvsuLogger logger = TvsuLogger.Instance;
                logger.Info("an info line");
                logger.Warning("a warning line");
                logger.Close();
            }
        }

        static string[] RunEngine(string enableLogs)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LogsKey))
            {
                key.SetValue("EnableLogs", enableLogs);
                key.Flush();
            }
            try
            {
                using (var engine = new EngineDomain<Engine>())
                    engine.Engine.Log();
                return Directory.Exists(LogsFolder) ? Directory.GetFiles(LogsFolder, "enginetest_*.log") : new string[0];
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LogsKey, true))
                {
                    key.DeleteValue("EnableLogs", false);
                }
            }
        }

        [Fact]
        public void WritesItsLogAtTheLevelTheConfigNames()
        {
            using (new EngineSettings("<add key=\"LogLevel\" value=\"Warning\"/><add key=\"LogFileName\" value=\"enginetest.log\"/>"))
            {
                string[] logs = RunEngine("True");
                try
                {
                    string log = File.ReadAllText(Assert.Single(logs));
                    Assert.Contains("a warning line", log);
                    Assert.DoesNotContain("an info line", log);
                }
                finally
                {
                    logs.ToList().ForEach(File.Delete);
                }
            }
        }

        [Fact]
        public void LogsNothingWhenLogsAreNotEnabled()
        {
            using (new EngineSettings("<add key=\"LogFileName\" value=\"enginetest.log\"/>"))
            {
                Assert.Empty(RunEngine("False"));
            }
        }
    }
}
