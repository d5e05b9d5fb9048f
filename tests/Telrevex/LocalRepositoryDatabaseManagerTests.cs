using System.IO;
using System.Linq;
using Telrevex.Helpcenter.LocalRepository;
using Telrevex.Helpcenter.Quest;
using Telrevex.LocalRepositoryDatabase;
using Telrevex.Util;
using Telrevex.Util.Log;
using Xunit;

namespace Program.Tests.Telrevex
{
    public class LocalRepositoryDatabaseManagerTests
    {
        const string Schema =
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='Database'><xs:complexType>" +
            "<xs:sequence><xs:element name='Package' maxOccurs='unbounded'><xs:complexType><xs:sequence>" +
            "<xs:any processContents='skip' maxOccurs='unbounded'/></xs:sequence><xs:anyAttribute processContents='skip'/>" +
            "</xs:complexType></xs:element></xs:sequence><xs:attribute name='version' type='xs:int'/></xs:complexType></xs:element></xs:schema>";

        static string Package(string name, string status, string mtm, string os)
        {
            return "<Package name='" + name + "' description='" + name + " driver'><Version>1.2</Version><Size>2048</Size>" +
                "<LocalPath>\\" + name + "\\" + name + ".xml</LocalPath><FileName>" + name + ".xml</FileName><Status>" + status + "</Status>" +
                "<SystemCompatibility><System mtm='" + mtm + "' os='" + os + "' oslang='EN'/></SystemCompatibility></Package>";
        }

        static Descriptor[] Search(string repository)
        {
            Utilities.CreateSystemAddinDataFolder();
            LocalRepositoryDatabaseManager.Logger = new NullLogger();
            return LocalRepositoryDatabaseManager.GetDescriptors(repository, "20XW", "WIN10", "EN", "", false);
        }

        [Fact]
        public void TheDatabaseGivesTheActivePackagesOfTheMachineType()
        {
            string repository = ProgramStart.NewFolder();
            File.WriteAllText(Path.Combine(repository, "database.xml"), "<Database version='301'>" + Package("audio", "Active", "20xw", "Win10") +
                Package("video", "Test", "20XW", "WIN10") + Package("bios", "Active", "21AB", "WIN10") + "</Database>");
            File.WriteAllText(Path.Combine(repository, "database.xsd"), Schema);

            Descriptor found = Assert.Single(Search(repository));

            Assert.Equal("audio.xml", found.FileName);
            Assert.Equal("\\audio\\audio.xml", found.Url);
            Assert.Equal("audio driver", found.FileDescription);
            Assert.Equal(2048, found.Size);
            Assert.Equal(100, LocalRepositoryDatabaseManager.Progress());
            Assert.False(File.Exists(Path.Combine(Utilities.AddinDataFolder, "database.xml")));
        }

        [Fact]
        public void AnInvalidDatabaseIsRefused()
        {
            string repository = ProgramStart.NewFolder();
            File.WriteAllText(Path.Combine(repository, "database.xml"), "<Database version='new'/>");
            File.WriteAllText(Path.Combine(repository, "database.xsd"), Schema);

            Assert.Throws<global::Telrevex.Helpcenter.LocalRepositoryIndexProcessor.LocalRepositoryDatabaseException>(() => Search(repository));
        }

        [Fact]
        public void WithoutADatabaseThePackageFoldersAreSearched()
        {
            string repository = ProgramStart.NewFolder();
            foreach (string file in new[] { "audio/audio.xml", "video/video_v2.xml", "video/notes.txt", "misc/readme.xml", "misc/bios/bios.xml" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(repository, file)));
                File.WriteAllText(Path.Combine(repository, file), "<Package/>");
            }

            Descriptor[] found = Search(repository);

            char s = Path.DirectorySeparatorChar;
            Assert.Equal(new[] { s + "audio" + s + "audio.xml", s + "misc" + s + "bios" + s + "bios.xml", s + "video" + s + "video_v2.xml" },
                found.Select(d => d.Url).OrderBy(u => u).ToArray());
            Assert.StartsWith(repository, RepositoryFolderSearch.CurrentSearchingFolder);
        }
    }
}
