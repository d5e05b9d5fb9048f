using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Telrevex.FileDownloader;
using Telrevex.Util;
using Telrevex.Util.Log;
using Xunit;
using ConnectionSettings = Telrevex.ConnectionSettings.ConnectionSettings;

namespace Program.Tests.Telrevex
{
    public class HttpsFileDownloaderTests
    {
        static readonly byte[] A = Encoding.UTF8.GetBytes("<Package><Title><Desc>A</Desc></Title></Package>");
        static readonly byte[] B = Encoding.UTF8.GetBytes("<Package><Title><Desc>Bee</Desc></Title></Package>");
        static readonly byte[] C = Encoding.UTF8.GetBytes("<Package><Title><Desc>Sea</Desc></Title></Package>");

        static string Hex(HashAlgorithm hash, byte[] data)
        {
            return System.BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "");
        }

        static FileToDownloadBean Bean(LocalHttpServer server, string name, string folder, string localName, string crc)
        {
            return new FileToDownloadBean { ServerPath = server.Url + name, LocalPath = Path.Combine(folder, localName), CRC = crc };
        }

        static HttpsFileDownloader Downloader(IList beans)
        {
            return new HttpsFileDownloader(beans) { Logger = new NullLogger(), ConnectionSettingsHandler = new ConnectionSettings { Logger = new NullLogger() } };
        }

        [Fact]
        public void DownloadsEachCrcOnceChecksTheCrcsAndFailsTheWrongOne()
        {
            string folder = ProgramStart.NewFolder();
            using (var server = new LocalHttpServer(new Dictionary<string, byte[]> { { "/a.xml", A }, { "/b.xml", B }, { "/c.xml", C } }))
            {
                FileToDownloadBean a = Bean(server, "a.xml", folder, "a.xml", Hex(SHA1.Create(), A));
                FileToDownloadBean b = Bean(server, "b.xml", folder, "b.xml", Hex(SHA256.Create(), B).ToLower());
                FileToDownloadBean copyOfA = Bean(server, "a.xml", folder, "a-copy.xml", a.CRC);
                FileToDownloadBean c = Bean(server, "c.xml", folder, "c.xml", Hex(SHA1.Create(), B));
                HttpsFileDownloader downloader = Downloader(new ArrayList { a, b, copyOfA, c });

                downloader.StartDownloadProcess();

                Assert.Equal(DownloadStatus.Downloaded, a.Status);
                Assert.Equal(DownloadStatus.Downloaded, b.Status);
                Assert.Equal(DownloadStatus.Failed, c.Status);
                Assert.Equal(A, File.ReadAllBytes(a.LocalPath));
                Assert.Equal(B, File.ReadAllBytes(b.LocalPath));
                Assert.Equal(A, File.ReadAllBytes(copyOfA.LocalPath));
                Assert.Equal(1, server.Requests["GET /a.xml"]);
                Assert.False(File.Exists(c.LocalPath));
                Assert.Equal("c.xml", EnvironmentUtilities.GetFailedCrcPackageName(c.LocalPath));
                Assert.Equal(A.Length + B.Length + C.Length, downloader.TotalBytes);
                Assert.Equal(downloader.TotalBytes, downloader.DownloadedBytes);
                Assert.Equal(100, downloader.Progress);
            }
        }

        [Fact]
        public void GeneralDownloadReportsTheBytesWrittenAndSkipsAFileAlreadyThere()
        {
            string folder = ProgramStart.NewFolder();
            using (var server = new LocalHttpServer(new Dictionary<string, byte[]> { { "/a.xml", A } }))
            {
                FileToDownloadBean a = Bean(server, "a.xml", folder, "a.xml", Hex(SHA1.Create(), A));
                var reported = new List<long>();

                Downloader(null).GeneralDownload(a, size => reported.Add(size));
                Downloader(null).GeneralDownload(a, size => reported.Add(-size));

                Assert.Equal(A.Length, reported[reported.Count - 1]);
                Assert.Equal(DownloadStatus.AlreadyDownloaded, a.Status);
                Assert.Equal(1, server.Requests["GET /a.xml"]);
            }
        }
    }
}
