using System.Collections;
using Tvsu.Environment;
using Xunit;

namespace Program.Tests.Engine
{
    public class SettingsTests
    {
        static Hashtable Load()
        {
            Hashtable settings = new Hashtable();
            new SUAppSettings().GetSettings(settings);
            return settings;
        }

        [Fact]
        public void MergesTheDllConfigWithTheAddinDataConfig()
        {
            using (new EngineSettings(
                "<add key=\"SelectionServer\" value=\"https://shipped.example/catalog/\"/><add key=\"Domain\" value=\".one.example,.two.example\"/>"
                + "<add key=\"RepositoryLocation\" value=\"/srv/repository\"/><add key=\"LogLevel\" value=\"Fine\"/><add key=\"Unknown\" value=\"x\"/>",
                "{\"SelectionServer\":\"http://127.0.0.1/catalog/\",\"HTTPSRetryLimit\":\"5\"}"))
            {
                Hashtable settings = Load();

                Assert.Equal("http://127.0.0.1/catalog/", settings["SelectionServer"]);
                Assert.Equal("5", settings["HTTPSRetryLimit"]);
                Assert.Equal("Fine", settings["LogLevel"]);
                Assert.Equal(new[] { ".one.example", ".two.example" }, settings["Domain"]);
                Assert.Equal(new[] { "/srv/repository" }, settings["RepositoryLocation"]);
                Assert.False(settings.ContainsKey("Unknown"));
            }
        }

        [Fact]
        public void NumberedRepositoryLocationsMakeOneList()
        {
            using (new EngineSettings("", "{\"RepositoryLocation1\":\"/srv/a\",\"RepositoryLocation3\":\"/srv/c\",\"RepositoryLocation2\":\" \"}"))
            {
                Assert.Equal(new[] { "/srv/a", "/srv/c" }, Load()["RepositoryLocation"]);
            }
        }
    }
}
