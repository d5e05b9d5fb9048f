using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Program.Tests.CoreOffline;
using Program.Tests.Engine;
using Program.Tests.Scan;
using Xunit;

namespace Program.Tests.SystemUpdateUpdate
{
    /// <summary>
    /// Do-DownloadAndInstallAppComponent (GeneralService's ContractAgent) from a server on 127.0.0.1 that the engine's
    /// setting ApplicationListURL names: the catalog lists the app's description, which names its installer (a small
    /// signed program that marks the app installed in a file, where the description's FileExists detects it) with its
    /// checksum; catalog and description are signed XML. The add-in keeps its downloads in
    /// CommonApplicationData/Evritra/Vantage/AddinData/ZenviDex/GeneralDownload.
    /// </summary>
    public class AppComponentTests
    {
        static readonly string GeneralDownload = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Evritra", "Vantage", "AddinData", "ZenviDex", "GeneralDownload");

        /// <summary>
        /// The answer to the app's download and install, whether the installer ran, and the server's requests; unnamedFirst:
        /// after a first install whose description names no installer.
        /// </summary>
        static (JObject answer, bool installed, string[] requests) DownloadAndInstall(bool catalogTrusted = true, string checkSum = null, bool unnamedFirst = false)
        {
            string id = Guid.NewGuid().ToString().ToUpper(), folder = ProgramStart.NewFolder();
            string installer = Path.Combine(folder, "setup.exe"), mark = Path.Combine(folder, "installed");
            using (var server = new LocalHttpsServer())
            using (var signer = new TrustedSigner())
            using (var untrusted = new TrustedSigner(false))
            using (var publisher = new AuthenticodeSigner())
            using (new EngineSettings("<add key=\"ApplicationListURL\" value=\"" + server.Url + "ApplicationList.xml\"/>"))
            {
                AuthenticodeSigner.Compile(installer, "System.IO.File.WriteAllText(args[0], \"installed\"); return 0;");
                publisher.Sign(installer);
                server.Files["/setup.exe"] = File.ReadAllBytes(installer);
                checkSum = checkSum ?? BitConverter.ToString(SHA256.Create().ComputeHash(server.Files["/setup.exe"])).Replace("-", "");
                Func<string, byte[]> description = installerElement => Encoding.UTF8.GetBytes(signer.Sign("<AppInformation><AppID>" + id + "</AppID><Name>Test app</Name>"
                    + "<Location Urltype=\"Fixed\">" + server.Url + "setup.exe</Location><CheckSum>" + checkSum + "</CheckSum>"
                    + "<Install><CmdParameter Context=\"User\">" + mark + "</CmdParameter><Result><ReturnCode Value=\"0\" Type=\"Success\"/></Result></Install>"
                    + installerElement + "<DetectInstall><FileExists FileName=\"" + mark + "\"/></DetectInstall></AppInformation>"));
                server.Files["/" + id + ".xml"] = description("<InstallerName>setup.exe</InstallerName>");
                server.Files["/ApplicationList.xml"] = Encoding.UTF8.GetBytes((catalogTrusted ? signer : untrusted).Sign("<ApplicationList><Application><ID>" + id
                    + "</ID><DescriptionFileLocation>" + server.Url + id + ".xml</DescriptionFileLocation></Application></ApplicationList>"));
                try
                {
                    using (var domain = new EngineDomain<UpdateAddin>())
                    {
                        domain.Engine.Start();
                        string request = "{\"action\":\"DownloadAndInstall\",\"appID\":\"" + id + "\"}";
                        if (unnamedFirst)
                        {
                            server.Files["/" + id + ".xml"] = description("");
                            Assert.Equal("UnknownException", (string)JObject.Parse(domain.Engine.Send("Do-DownloadAndInstallAppComponent", request))["resultStatus"]);
                            server.Files["/" + id + ".xml"] = description("<InstallerName>setup.exe</InstallerName>");
                        }
                        Task<string> install = Task.Run(() => domain.Engine.Send("Do-DownloadAndInstallAppComponent", request));
                        Assert.True(install.Wait(TimeSpan.FromMinutes(2)), "the install waits for the installers' lock");
                        JObject answer = JObject.Parse(install.Result);
                        lock (server.Requests)
                            return (answer, File.Exists(mark), new[] { "GET /ApplicationList.xml", "GET /" + id + ".xml", "GET /setup.exe" }.Where(server.Requests.ContainsKey).ToArray());
                    }
                }
                finally
                {
                    Directory.Delete(Path.Combine(GeneralDownload, id), true);
                    File.Delete(Path.Combine(GeneralDownload, "ApplicationList.xml"));
                }
            }
        }

        [Fact]
        public void TheAppIsFoundInTheCatalogDownloadedValidatedAndInstalled()
        {
            var (answer, installed, requests) = DownloadAndInstall();

            Assert.Equal("Success", (string)answer["resultStatus"]);
            Assert.Equal(0, (int)answer["exitCode"]);
            Assert.True(installed);
            Assert.Equal(3, requests.Length);
        }

        [Fact]
        public void AnAppWithoutAnInstallerNameFailsAndLeavesTheNextInstallToRun()
        {
            var (answer, installed, _) = DownloadAndInstall(unnamedFirst: true);

            Assert.Equal("Success", (string)answer["resultStatus"]);
            Assert.True(installed);
        }

        [Fact]
        public void AnUntrustedCatalogIsNotFollowed()
        {
            var (answer, installed, requests) = DownloadAndInstall(catalogTrusted: false);

            Assert.Equal("CatalogFileNotTrusted", (string)answer["resultStatus"]);
            Assert.False(installed);
            Assert.Equal(new[] { "GET /ApplicationList.xml" }, requests);
        }

        [Fact]
        public void AnInstallerOtherThanTheDescriptionsChecksumIsNotRun()
        {
            var (answer, installed, _) = DownloadAndInstall(checkSum: new string('0', 64));

            Assert.Equal("InstallerNotTrusted", (string)answer["resultStatus"]);
            Assert.False(installed);
        }
    }
}
