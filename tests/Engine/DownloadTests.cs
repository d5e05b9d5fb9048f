using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Program.Tests.Telrevex;
using Telrevex.FileDownloader;
using Tvsu.Beans;
using Tvsu.FileDownloader;
using Xunit;

namespace Program.Tests.Engine
{
    /// <summary>
    /// GeneralDownloader fetches a package's installer into its folder: FileDownloadInfo.End renames the finished
    /// "setup.exe.$tmp" into place (kernel32's MoveFileEx), and the bean's status is Downloaded.
    /// </summary>
    public class DownloadTests
    {
        static readonly byte[] Installer = Encoding.ASCII.GetBytes("the installer of the package, forty-some bytes long");
        static readonly string Crc = BitConverter.ToString(SHA256.Create().ComputeHash(Installer)).Replace("-", "");

        public class Engine : MarshalByRefObject
        {
            /// <summary>Downloads the package's installer from its server folder or address; answers the sizes the downloader reported.</summary>
            public long[] Download(string serverFolder, string packageFolder, string crc, int size)
            {
                Update update = TestPackage.Load(packageFolder, "tst1down", "Download package", "NONE",
                    "<Files><Installers><File name=\"setup.exe\" crc=\"" + crc + "\" size=\"" + size + "\"/></Installers></Files>");
                update.ServerURL = serverFolder;
                update.LocalPath = packageFolder + Path.DirectorySeparatorChar;
                FileToDownloadBean bean = (FileToDownloadBean)update.GetInstallerFiles()[0];
                var reported = new List<long>();
                bool downloaded = new GeneralDownloader().Download(bean, reported.Add);
                return new long[] { downloaded ? 1 : 0, (long)bean.Status }.Concat(reported).ToArray();
            }
        }

        static long[] Download(string serverFolder, string packageFolder)
        {
            using (var engine = new EngineDomain<Engine>())
            {
                return engine.Engine.Download(serverFolder, packageFolder, Crc, Installer.Length);
            }
        }

        [Fact]
        public void ResumesAnInstallerOverHttpFromThePartAlreadyDownloaded()
        {
            string folder = ProgramStart.NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "setup.exe.$tmp"), Installer.Take(10).ToArray());
            File.WriteAllText(Path.Combine(folder, "setup.exe.$tmp.cfg"), "10;" + Crc);
            using (var server = new LocalHttpServer(new Dictionary<string, byte[]> { { "/pkg/setup.exe", Installer } }))
            {
                long[] result = Download(server.Url + "pkg/", folder);

                Assert.Equal(new long[] { 1, (long)DownloadStatus.Downloaded }, result.Take(2));
                Assert.Equal(Installer.Length - 10, result.Skip(2).Sum());
                Assert.Equal(Installer, File.ReadAllBytes(Path.Combine(folder, "setup.exe")));
                Assert.Empty(Directory.GetFiles(folder, "setup.exe.$tmp*"));
            }
        }

        [Fact]
        public void CopiesAnInstallerFromALocalRepositoryFolder()
        {
            string repository = ProgramStart.NewFolder();
            Directory.CreateDirectory(Path.Combine(repository, "pkg"));
            File.WriteAllBytes(Path.Combine(repository, "pkg", "setup.exe"), Installer);
            string folder = ProgramStart.NewFolder();

            long[] result = Download(Path.Combine(repository, "pkg") + Path.DirectorySeparatorChar, folder);

            Assert.Equal(new long[] { 1, (long)DownloadStatus.Downloaded, Installer.Length }, result);
            Assert.Equal(Installer, File.ReadAllBytes(Path.Combine(folder, "setup.exe")));
            Assert.Empty(Directory.GetFiles(folder, "setup.exe.$tmp*"));
        }
    }
}
