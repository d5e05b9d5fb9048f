using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline;
using Evritra.Vantage.CoreAddin.Entry;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Program.Tests.CoreAddin;
using Program.Tests.Telrevex;
using Xunit;

namespace Program.Tests.CoreOffline
{
    /// <summary>
    /// The offline web apps of two supported clients (the cloud setting SupportedClients), served from 127.0.0.1:
    /// "OfflineTests", an add-in whose offline folder holds home and settings 1.0.0, and "OfflineTestsNoFolder", which
    /// has none. The server offers home 1.1.0 and settings 1.0.0, in a config and manifests a trusted publisher signed.
    /// </summary>
    [Collection("CoreAddin")]
    public sealed class OfflineUpdateTests : IDisposable
    {
        const string Client = "OfflineTests", NoFolderClient = "OfflineTestsNoFolder", Addin = "OfflineTestsAddin";
        const string AddinSettings = @"SOFTWARE\Evritra\VantageService\AddinSettings";
        static readonly string Lenovo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lenovo");
        static readonly string ClientFolder = Path.Combine(UpdateManager.AppsLocation, "offlinetests");

        readonly CoreAddinFixture _core;
        readonly string _root = Path.Combine(ProgramStart.NewFolder(), "Vantage");
        readonly bool _lenovoExisted = Directory.Exists(Lenovo);
        readonly TrustedSigner _signer = new TrustedSigner();
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        readonly LocalHttpServer _server;

        public OfflineUpdateTests(CoreAddinFixture core)
        {
            _core = core;
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", _root);
            _server = new LocalHttpServer(_files);
            string config = "<WebAppConfig><DeployZone name=\"all\"><Apps level=\"0\">" + App("home", "1.1.0") + App("settings", "1.0.0") + "</Apps></DeployZone></WebAppConfig>";
            foreach (string client in new[] { "offlinetests", "offlinetestsnofolder" })
                _files["/enm/vantage30/service/appconfig/" + client + ".xml"] = Encoding.UTF8.GetBytes(_signer.Sign(config));
            string server = _server.Url.TrimEnd('/');
            AddinEnvironment.CloudSettings["SupportedClients"] =
                $"[{{\"Id\":\"{Client}\",\"FetchServer\":\"{server}\",\"AddinName\":\"{Addin}\",\"Filter\":{{\"==\":[1,1]}}}}," +
                $"{{\"Id\":\"{NoFolderClient}\",\"FetchServer\":\"{server}\",\"Filter\":{{\"==\":[1,1]}}}}]";

            string offline = Path.Combine(_root, "Addins", Addin, "1.0.0.0", "web", "offline");
            Directory.CreateDirectory(offline);
            File.WriteAllText(Path.Combine(_root, "Addins", Addin, "AddinManifest.xml"), $"<AddinManifest><Name>{Addin}</Name><Version>1.0.0.0</Version></AddinManifest>");
            File.WriteAllText(Path.Combine(offline, "home.zip"), "home 1.0.0");
            File.WriteAllText(Path.Combine(offline, "ui-Versions.json"), "{\"home\":\"1.0.0\",\"settings\":\"1.0.0\"}");
        }

        static string Hash(byte[] data)
        {
            using (var sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        static byte[] Package(string name, string version) => Encoding.UTF8.GetBytes(name + " " + version);

        string Manifest(string name, string version) =>
            _signer.Sign($"<App name=\"{name}\" version=\"{version}\" hash=\"{Hash(Package(name, version))}\" fileName=\"{name}.zip\" />");

        /// <summary>An app of the config, its package and signed manifest served for both clients.</summary>
        string App(string name, string version)
        {
            byte[] manifest = Encoding.UTF8.GetBytes(Manifest(name, version));
            foreach (string client in new[] { "offlinetests", "offlinetestsnofolder" })
            {
                _files[$"/enm/vantage30/packages/apps/{client}/{name}-app-{version}.zip"] = Package(name, version);
                _files[$"/enm/vantage30/packages/apps/{client}/{name}-app-{version}.xml"] = manifest;
            }
            return $"<App name=\"{name}\" version=\"{version}\" percent=\"100\" hash=\"{Hash(Package(name, version))}\" manifestHash=\"{Hash(manifest)}\" fileName=\"{name}.zip\" />";
        }

        Response Send(string clientId, string command) =>
            _core.Addin.HandleRequest(new Request
            {
                Contract = "Vantage.UpdateUI",
                Command = command,
                CallerPid = (uint)Process.GetCurrentProcess().Id,
                ClientId = clientId
            }, null);

        bool Served(string client, string file) => _server.Requests.ContainsKey($"GET /enm/vantage30/packages/apps/{client}/{file}");

        [DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>The version folder that the client folder's links of an app point at (both its zip and manifest).</summary>
        static string Installed(string clientFolder, string app)
        {
            var targets = new[] { ".zip", ".xml" }.Select(extension =>
            {
                byte[] target = new byte[4096];
                int length = readlink(Path.Combine(clientFolder, app + extension), target, target.Length);
                return length < 0 ? null : Path.GetDirectoryName(Encoding.UTF8.GetString(target, 0, length));
            }).Distinct().ToList();
            return targets.Count == 1 ? targets[0] : string.Join(" | ", targets);
        }

        static string VersionFolder(string clientFolder, string app, string version) => Path.Combine(clientFolder, "Packages", app, version);

        public void Dispose()
        {
            _server.Dispose();
            _signer.Dispose();
            AddinEnvironment.CloudSettings.Remove("SupportedClients");
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", null);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AddinSettings, true))
                foreach (string name in key?.GetValueNames().Where(n => n.StartsWith("offlinetests")) ?? new string[0])
                    key.DeleteValue(name);
            string cache = Path.Combine(Lenovo, "Vantage", "SystemData", "UICacheConfig");
            foreach (string folder in new[] { ClientFolder, Path.Combine(UpdateManager.AppsLocation, "offlinetestsnofolder"),
                                              Path.Combine(cache, "offlinetests"), Path.Combine(cache, "offlinetestsnofolder") })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            if (!_lenovoExisted && Directory.Exists(Lenovo))
                Directory.Delete(Lenovo, true);
        }

        [Fact]
        public void TriggerUpdateDownloadsTheNewerComponentAndTheUiReloadsOnce()
        {
            Response update = Send(Client, "TriggerUpdate");

            Assert.Equal(0, update.ErrorCode);
            Assert.True(Served("offlinetests", "home-app-1.1.0.zip") && Served("offlinetests", "home-app-1.1.0.xml"));
            Assert.False(Served("offlinetests", "settings-app-1.0.0.zip")); // the offline folder has it
            Assert.Equal(VersionFolder(ClientFolder, "home", "1.1.0"), Installed(ClientFolder, "home"));
            Assert.Equal("home 1.1.0", File.ReadAllText(Path.Combine(ClientFolder, "home.zip")));
            Assert.Equal("1.1.0", (string)JObject.Parse(File.ReadAllText(Path.Combine(ClientFolder, "ui-Versions.json")))["home"]);
            Assert.Equal("{\"Result\":true}", Send(Client, "NeedRefresh").Payload);
            Assert.Equal(ClientFolder, Send(Client, "GetLatestFolder").Payload);
            Assert.Equal("{\"Result\":false}", Send(Client, "NeedRefresh").Payload);
        }

        [Fact]
        public void TriggerUpdateForAClientWithoutOfflineFolderTakesEveryComponent()
        {
            Assert.Equal(0, Send(NoFolderClient, "TriggerUpdate").ErrorCode);
            Assert.True(Served("offlinetestsnofolder", "home-app-1.1.0.zip") && Served("offlinetestsnofolder", "settings-app-1.0.0.zip"));
            string folder = Path.Combine(UpdateManager.AppsLocation, "offlinetestsnofolder");
            Assert.Equal(VersionFolder(folder, "home", "1.1.0"), Installed(folder, "home"));
            Assert.Equal(VersionFolder(folder, "settings", "1.0.0"), Installed(folder, "settings"));
        }

        [Fact]
        public void WeeklyScheduleUpdatesTheClientsNotUpdatedForLongOrLaunchedLately()
        {
            // the client without offline folder was updated today and not launched for 10 days: left for later
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AddinSettings))
            {
                key.SetValue("offlinetestsnofolder_LastUpdateTime", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
                key.SetValue("offlinetestsnofolder_LastLaunchTime", DateTime.Now.AddDays(-10).ToString("yyyy-MM-ddTHH:mm:sszzz"));
            }

            _core.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = "VantageCoreAddinWeekScheduleTask" });

            Assert.True(Served("offlinetests", "home-app-1.1.0.zip"));
            Assert.Equal(VersionFolder(ClientFolder, "home", "1.1.0"), Installed(ClientFolder, "home"));
            Assert.DoesNotContain(_server.Requests.Keys, request => request.Contains("offlinetestsnofolder"));
        }

        [Fact]
        public void DailyScheduleReportsTheVersionsOfTheTrustedAppsOfEachClient()
        {
            Directory.CreateDirectory(ClientFolder);
            File.WriteAllText(Path.Combine(ClientFolder, "home.xml"), Manifest("home", "1.1.0"));
            File.WriteAllText(Path.Combine(ClientFolder, "settings.xml"), "<App name=\"settings\" version=\"1.0.0\" />");

            _core.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = "VantageCoreAddinDailyScheduleTask" });

            JObject metrics = JObject.Parse(File.ReadLines(Path.Combine(_root, "Telemetry", "VantageCoreAddin.jsonl")).Last());
            Assert.Equal("GenericAction", (string)metrics["Name"]);
            Assert.Equal(new JObject { ["home"] = "1.1.0" }, metrics["Data"]["WebAppUpdateConfig"]["offlinetests"]);
        }

        [Fact]
        public void AtStartTheInstalledAppsAreLinkedAndTheOneWhosePackageIsNotTheSignedOneRemoved()
        {
            string home = VersionFolder(ClientFolder, "home", "1.1.0"), settings = VersionFolder(ClientFolder, "settings", "1.0.0");
            Directory.CreateDirectory(home);
            Directory.CreateDirectory(settings);
            File.WriteAllBytes(Path.Combine(home, "home.zip"), Package("home", "1.1.0"));
            File.WriteAllText(Path.Combine(home, "home.xml"), Manifest("home", "1.1.0"));
            File.WriteAllText(Path.Combine(settings, "settings.zip"), "altered");
            File.WriteAllText(Path.Combine(settings, "settings.xml"), Manifest("settings", "1.0.0"));

            new AddinEntry();
            for (int i = 0; i < 100 && File.Exists(Path.Combine(ClientFolder, "settings.xml")); i++)
                Thread.Sleep(100);

            Assert.Equal(new[] { "home.xml", "home.zip", "ui-Versions.json" }, Directory.GetFiles(ClientFolder).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(home, Installed(ClientFolder, "home"));
            Assert.False(Directory.Exists(settings));
        }

        [Fact]
        public void AConfigOfAnUntrustedPublisherIsRefused()
        {
            using (var stranger = new TrustedSigner(trusted: false))
                _files["/enm/vantage30/service/appconfig/offlinetests.xml"] =
                    Encoding.UTF8.GetBytes(stranger.Sign("<WebAppConfig><DeployZone name=\"all\"><Apps level=\"0\">" + App("home", "1.2.0") + "</Apps></DeployZone></WebAppConfig>"));

            Response update = Send(Client, "TriggerUpdate");

            Assert.Equal("Can not get the WebApp's latest subscription.", update.ErrorDesc);
            Assert.False(Served("offlinetests", "home-app-1.2.0.zip"));
        }

        [Fact]
        public void APackageThatIsNotTheOneOfTheConfigIsNotTaken()
        {
            _files["/enm/vantage30/packages/apps/offlinetests/home-app-1.1.0.zip"] = Encoding.UTF8.GetBytes("altered");

            Response update = Send(Client, "TriggerUpdate");

            Assert.Equal("WebAppsUpdate: Download apps: home.zip failed.", update.ErrorDesc);
            Assert.False(Directory.Exists(Path.Combine(ClientFolder, "Packages", "home", "1.1.0")));
        }

        [Fact]
        public void AnAppWhoseManifestIsOfAnUntrustedPublisherIsNotTaken()
        {
            using (var stranger = new TrustedSigner(trusted: false))
            {
                byte[] manifest = Encoding.UTF8.GetBytes(stranger.Sign($"<App name=\"home\" version=\"1.1.0\" hash=\"{Hash(Package("home", "1.1.0"))}\" fileName=\"home.zip\" />"));
                _files["/enm/vantage30/packages/apps/offlinetests/home-app-1.1.0.xml"] = manifest;
                _files["/enm/vantage30/service/appconfig/offlinetests.xml"] = Encoding.UTF8.GetBytes(_signer.Sign("<WebAppConfig><DeployZone name=\"all\"><Apps level=\"0\">" +
                    $"<App name=\"home\" version=\"1.1.0\" percent=\"100\" hash=\"{Hash(Package("home", "1.1.0"))}\" manifestHash=\"{Hash(manifest)}\" fileName=\"home.zip\" />" +
                    "</Apps></DeployZone></WebAppConfig>"));
            }

            Response update = Send(Client, "TriggerUpdate");

            Assert.Equal("WebAppsUpdate: Download apps: home.zip failed.", update.ErrorDesc);
            Assert.False(Directory.Exists(Path.Combine(ClientFolder, "Packages", "home", "1.1.0")));
        }
    }
}
