using System;
using System.IO;
using Telrevex.Util;
using Tvsu.Beans;
using Tvsu.Sdk;
using Xunit;

namespace Program.Tests.Engine
{
    public class SuSdkTests
    {
        static readonly string PropertiesFile = Path.Combine(Utilities.AddinDataFolder, "test.properties");

        /// <summary>The engine in an application domain of its own: SuSdk and its environment are made once per domain.</summary>
        public class Engine : MarshalByRefObject
        {
            public string[] GetSystemProperties()
            {
                SystemProperties properties = SuSdk.Instance.GetSystemProperties();
                return new[] { properties.Mtm, properties.Os, properties.OsLanguage };
            }
        }

        [Fact]
        public void GetSystemPropertiesRunsTheHelloTaskOnTheMachinesTestProperties()
        {
            using (new EngineSettings("<add key=\"SelectionServer\" value=\"https://download.vendor.example/catalog/\"/>"))
            {
                File.WriteAllText(PropertiesFile, "# the machine as the test gives it\nMTM=20XWCTO1WW\nQOS=Windows 10\nQOSLang=EN\n");
                AppDomain domain = AppDomain.CreateDomain("engine", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    string[] properties = ((Engine)domain.CreateInstanceAndUnwrap(typeof(Engine).Assembly.FullName, typeof(Engine).FullName)).GetSystemProperties();

                    Assert.Equal(new[] { "20XWCTO1WW", "Windows 10", "EN" }, properties);
                }
                finally
                {
                    AppDomain.Unload(domain);
                    File.Delete(PropertiesFile);
                }
            }
        }
    }
}
