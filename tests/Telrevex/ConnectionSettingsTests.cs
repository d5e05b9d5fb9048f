using System.Collections;
using Telrevex.ConnectionSettings;
using Telrevex.Util.Log;
using Xunit;

namespace Program.Tests.Telrevex
{
    public class ConnectionSettingsTests
    {
        [Fact]
        public void ALocalAddressIsReachedDirectly()
        {
            var settings = new ConnectionSettings { Logger = new NullLogger() };

            ConnectionSettingsBean bean = settings.GetConnectionForURL("http://127.0.0.1:8080/catalog.xml");

            Assert.Equal(CONNECTION_TYPE.DIRECT, bean.ConnectionType);
            Assert.False(bean.NeedsAuthentication);
        }

        [Fact]
        public void TheAutoScriptFallsBackToADirectConnectionWithoutItsHelper()
        {
            AutoScriptEngine.Logger = new NullLogger();

            ArrayList connections = AutoScriptEngine.RunAutoScript("http://127.0.0.1/catalog.xml", "127.0.0.1", "/etc/proxy.pac");

            Assert.Equal(CONNECTION_TYPE.DIRECT, Assert.IsType<Connection>(Assert.Single(connections)).ConnectionType);
        }
    }
}
