using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Telrevex.FileDownloader;
using Telrevex.Util;
using Tvsu.FileDownloader;
using Xunit;

namespace Program.Tests.Engine
{
    public class FileDownloadInfoTests
    {
        static readonly byte[] Content = Encoding.ASCII.GetBytes("the installer of the package, twenty-five+ bytes");
        static readonly string Crc = BitConverter.ToString(SHA256.Create().ComputeHash(Content)).Replace("-", "");

        static FileToDownloadBean Bean(string folder)
        {
            return new FileToDownloadBean { ServerPath = "http://127.0.0.1/setup.exe", LocalPath = Path.Combine(folder, "setup.exe"), CRC = Crc, Size = Content.Length };
        }

        [Fact]
        public void StartsAgainWhenThePartWasOfAnotherFile()
        {
            FileToDownloadBean bean = Bean(ProgramStart.NewFolder());
            File.WriteAllBytes(bean.LocalPath + ".$tmp", new byte[10]);
            File.WriteAllText(bean.LocalPath + ".$tmp.cfg", "10;0123456789abcdef0123456789abcdef01234567");
            FileDownloadInfo info = new FileDownloadInfo(bean);

            info.Begin();

            Assert.Equal(0, info.DownloadSize);
            Assert.Equal(0, new FileInfo(bean.LocalPath + ".$tmp").Length);
            Assert.Equal("0;" + Crc, File.ReadAllText(bean.LocalPath + ".$tmp.cfg"));
        }

        [Fact]
        public void KeepsAFileWhoseCrcMatchesAndDropsOneWhoseCrcDoesNot()
        {
            FileToDownloadBean good = Bean(ProgramStart.NewFolder());
            File.WriteAllBytes(good.LocalPath, Content);
            FileToDownloadBean bad = Bean(ProgramStart.NewFolder());
            File.WriteAllBytes(bad.LocalPath, Encoding.ASCII.GetBytes("a broken copy"));
            FileDownloadInfo goodInfo = new FileDownloadInfo(good);
            FileDownloadInfo badInfo = new FileDownloadInfo(bad);

            goodInfo.Begin();
            goodInfo.End();
            badInfo.Begin();

            Assert.Equal(FileDownloadStatus.AlreadyDownloaded, goodInfo.DlStatus);
            Assert.Equal(DownloadStatus.Success, good.Status);
            Assert.False(File.Exists(good.LocalPath + ".$tmp"));
            Assert.False(File.Exists(bad.LocalPath));
            Assert.True(EnvironmentUtilities.IsCrcFailedFile(bad.LocalPath));
            Assert.Equal(0, new FileInfo(bad.LocalPath + ".$tmp").Length);
        }
    }
}
