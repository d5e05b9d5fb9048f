using System.IO;
using System.Security.Cryptography;
using Telrevex.FileDownloader;
using Telrevex.UNC_Authenticator;
using Telrevex.Util;
using Telrevex.Util.Log;
using Xunit;

namespace Program.Tests.Telrevex
{
    public class IndexRepositoryDownloaderTests
    {
        static FileToDownloadBean Bean(string repository, string local, string name, byte[] content, byte[] crcOf)
        {
            string server = Path.Combine(repository, "pkg", name);
            File.WriteAllBytes(server, content);
            string crc = System.BitConverter.ToString(SHA256.Create().ComputeHash(crcOf)).Replace("-", "");
            return new FileToDownloadBean { ServerPath = server, LocalPath = Path.Combine(local, "pkg", name), CRC = crc, Size = content.Length };
        }

        [Fact]
        public void CopiesTheRepositoryFilesKeepsTheCachedOneAndDropsTheCorruptOne()
        {
            string repository = ProgramStart.NewFolder(), local = ProgramStart.NewFolder();
            Directory.CreateDirectory(Path.Combine(repository, "pkg"));
            FileToDownloadBean copied = Bean(repository, local, "setup.exe", new byte[20000], new byte[20000]);
            FileToDownloadBean cached = Bean(repository, local, "readme.txt", new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 3 });
            FileToDownloadBean corrupt = Bean(repository, local, "driver.inf", new byte[] { 4 }, new byte[] { 5 });
            Directory.CreateDirectory(Path.GetDirectoryName(cached.LocalPath));
            File.WriteAllBytes(cached.LocalPath, new byte[] { 1, 2, 3 });
            var downloader = new IndexRepositoryDownloader(true) { Logger = new NullLogger(), Authenticator = new UNCAuthenticator() };
            downloader.FileToDownloadBeanList = new[] { copied, cached, corrupt };

            downloader.StartDownLoader();

            Assert.Equal(new byte[20000], File.ReadAllBytes(copied.LocalPath));
            Assert.Equal(DownloadStatus.AlreadyDownloaded, cached.Status);
            Assert.False(File.Exists(corrupt.LocalPath));
            Assert.True(EnvironmentUtilities.IsCrcFailedFile(corrupt.LocalPath));
            Assert.Equal(100, downloader.Progress);
        }

        [Fact]
        public void AMissingRepositoryFileFailsThatFileOnly()
        {
            string repository = ProgramStart.NewFolder(), local = ProgramStart.NewFolder();
            Directory.CreateDirectory(Path.Combine(repository, "pkg"));
            FileToDownloadBean present = Bean(repository, local, "a.exe", new byte[] { 1 }, new byte[] { 1 });
            FileToDownloadBean missing = Bean(repository, local, "b.exe", new byte[] { 2 }, new byte[] { 2 });
            File.Delete(missing.ServerPath);
            var downloader = new IndexRepositoryDownloader { Logger = new NullLogger(), Authenticator = new UNCAuthenticator() };

            downloader.GeneralDownload(missing, null);
            downloader.GeneralDownload(present, null);

            Assert.Equal(DownloadStatus.Failed, missing.Status);
            Assert.True(File.Exists(present.LocalPath));
        }
    }
}
