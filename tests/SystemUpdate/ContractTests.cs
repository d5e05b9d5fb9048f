using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json.Linq;
using Telrevex.Util;
using Xunit;

namespace Program.Tests.SystemUpdate
{
    /// <summary>
    /// The add-in's commands that answer from its state and settings, and its answers to the harmless mistakes.
    /// </summary>
    [Collection("SystemUpdate")]
    public class ContractTests
    {
        readonly SystemUpdateFixture _su;

        public ContractTests(SystemUpdateFixture su) => _su = su;

        [Fact]
        public void CapabilitiesNameTheCommandsTheAddinServes()
        {
            JObject capabilities = _su.Answer("Get-Capability");

            var keys = capabilities["capabilityList"].ToDictionary(c => (string)c["key"], c => (string)c["keyvalue"]);
            Assert.Equal("true", keys["Get-AvailableUpdates"]);
            Assert.Equal("false", keys["Set-Proxy"]);
            Assert.Equal("true", keys["Do-InsertHistoryItems"]);
        }

        [Fact]
        public void UpdateParametersNeedNoProxyNorCredential()
        {
            JObject parameters = _su.Answer("Get-UpdateParameters");

            Assert.Equal(new[] { "ProxyRequired=false", "UNCCredentialRequired=false" },
                parameters["parameterList"].Select(p => p["name"] + "=" + p["value"]));
        }

        [Fact]
        public void FreeDiskSpaceIsThatOfTheDriveOfTheProgramData()
        {
            ulong free = ulong.Parse((string)_su.Answer("Get-FreeDiskSpace")["avaliableSizeInBytes"]);

            long drive = new DriveInfo("/").AvailableFreeSpace;
            Assert.InRange((long)free, drive - (1L << 30), drive + (1L << 30));
        }

        [Fact]
        public void ProxyAndUncCredentialAreAcknowledged()
        {
            Assert.Equal("Success", (string)_su.Answer("Set-Proxy", "{\"proxyType\":\"HTTP\",\"host\":\"127.0.0.1\",\"hostPort\":\"3128\"}")["status"]);
            Assert.Equal("Success", (string)_su.Answer("Set-UNCCredential", "{\"username\":\"alice\",\"password\":\"secret\"}")["status"]);
        }

        [Fact]
        public void UnloadPluginAsksTheServiceToUnloadTheAddin()
        {
            int asked = 0;
            EventHandler exit = (sender, e) => asked++;
            AddinEnvironment.ExitRequested += exit;
            try
            {
                Response response = _su.Send("Do-UnloadPlugin");

                Assert.Equal("Succeed", response.ErrorDesc);
                Assert.Equal(1, asked);
            }
            finally
            {
                AddinEnvironment.ExitRequested -= exit;
            }
        }

        [Fact]
        public void AnUnknownCommandIsNotSupported()
        {
            Response response = _su.Send("Get-Nothing");

            Assert.Equal(404, response.ErrorCode);
            Assert.Equal(ResponseType.Failure, response.Type);
        }

        [Fact]
        public void AnotherProcessIsForbidden()
        {
            using (Process other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                try
                {
                    Response response = _su.Send("Get-Capability", callerPid: other.Id);

                    Assert.Equal(403, response.ErrorCode);
                    Assert.Null(response.Payload);
                }
                finally
                {
                    other.Kill();
                }
            }
        }

        [Fact]
        public void AProgramOfATrustedNameWhoseSignatureIsNotTrustedIsForbidden()
        {
            using (Process unsigned = SystemUpdateFixture.StartCaller(null))
            {
                try
                {
                    Assert.Equal(403, _su.Send("Get-Capability", callerPid: unsigned.Id).ErrorCode);
                }
                finally
                {
                    unsigned.Kill();
                }
            }
        }

        [Fact]
        public void APayloadThatDoesNotParseIsAnInvalidParameter()
        {
            Response response = _su.Send("Set-IgnoredUpdates", "{\"ignoredUpdates\":[");

            Assert.Equal(1, response.ErrorCode);
            Assert.Equal("Parameter is invalid.", response.ErrorDesc);
        }
    }
}
