using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Program.Tests.Engine;
using Xunit;

namespace Program.Tests.Scan
{
    /// <summary>
    /// SuSdk's scan of the vendor's catalog (RepositoryLocation SUPPORTCENTER, the default) from a server on 127.0.0.1 that
    /// SelectionServer names, on the machine of ScanMachine, whose firmware names the vendor.
    /// </summary>
    public class VendorCatalogTests : IDisposable
    {
        readonly LocalHttpsServer server = new LocalHttpsServer();
        readonly ScanMachine machine;

        public VendorCatalogTests()
        {
            machine = new ScanMachine("<add key=\"SelectionServer\" value=\"" + server.Url + "catalog\"/><add key=\"Domain\" value=\"127.0.0.1\"/>"
                + "<add key=\"HTTPSPackageServerName\" value=\"" + server.Url + "\"/>");
        }

        public void Dispose()
        {
            machine.Dispose();
            server.Dispose();
        }

        /// <summary>
        /// Serves the packages' descriptors (scnaud01's applicable by the PnP id of the machine's audio device, scnbio01's with
        /// a wrong SHA-256 in the catalog), the catalog listing them and the catalog's descriptor for 20XW on Windows 10; gives
        /// the catalog.
        /// </summary>
        byte[] Serve(params string[] ids)
        {
            string packages = "";
            foreach (string id in ids)
            {
                byte[] descriptor = Encoding.UTF8.GetBytes(machine.Repository.Descriptor(Path.Combine(machine.Repository.Folder, id), id,
                    id == "scnaud01" ? ScanMachine.OnAudioDevice : ScanMachine.Applies));
                server.Files["/pccbbs/" + id + "_2_.xml"] = descriptor;
                packages += "<package><location>" + server.Url + "pccbbs/" + id + "_2_.xml</location><category>Audio</category><oslangs><oslang>EN</oslang>"
                    + "</oslangs><checksum>" + (id == "scnbio01" ? new string('0', 64) : Repository.Sha256(descriptor)) + "</checksum></package>";
            }
            byte[] catalog = Encoding.UTF8.GetBytes("<packages count=\"" + ids.Length + "\">" + packages + "</packages>");
            server.Files["/catalog/20XW_Win10.xml"] = catalog;
            server.Files["/catalog/20XW_Win10_DESC.xml"] = Encoding.UTF8.GetBytes("<catalog><location>" + server.Url + "catalog/20XW_Win10.xml</location>"
                + "<checksum>" + Repository.Sha256(catalog) + "</checksum></catalog>");
            return catalog;
        }

        [Fact]
        public void ACatalogOfAnEarlierScanGivesTheApplicableUpdatesFromTheServer()
        {
            File.WriteAllBytes(ScanMachine.Catalog, Serve("scnaud01", "scnvid01", "scnbio01"));

            using (var engine = new EngineDomain<ScanEngine>())
            {
                Assert.Equal(new[] { "scnaud01", "scnvid01" }, engine.Engine.Scan());
            }

            Assert.Equal(1, server.Requests["GET /catalog/20XW_Win10_DESC.xml"]);
            Assert.False(server.Requests.ContainsKey("GET /catalog/20XW_Win10.xml"));
            Assert.Equal(1, server.Requests["GET /pccbbs/scnbio01_2_.xml"]);
        }

        [Fact]
        public void TheCatalogIsDownloadedAgainWhenItsChecksumDiffers()
        {
            File.WriteAllText(ScanMachine.Catalog, "<packages count=\"0\"/>");
            byte[] catalog = Serve("scnaud01");

            using (var engine = new EngineDomain<ScanEngine>())
            {
                Assert.Equal(new[] { "scnaud01" }, engine.Engine.Scan());
            }

            Assert.Equal(catalog, File.ReadAllBytes(ScanMachine.Catalog));
            Assert.False(File.Exists(ScanMachine.Catalog + ".$tmp"));
            Assert.Equal(1, server.Requests["GET /catalog/20XW_Win10.xml"]);
        }
    }
}
