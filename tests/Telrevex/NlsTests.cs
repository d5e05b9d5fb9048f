using System.IO;
using Telrevex.Mapping;
using Telrevex.Nls;
using Xunit;

namespace Program.Tests.Telrevex
{
    public class NlsTests
    {
        const string Mappings =
            "<Mappings><OSs><OS><OSTVIA>WIN10</OSTVIA><OSPCDPackSpec>Win10</OSPCDPackSpec><OSQuest>W10</OSQuest></OS></OSs>" +
            "<Languages><Language><TLA>FRA</TLA><NLS>FR</NLS><LPS>1036</LPS><QuestLang>fr</QuestLang></Language>" +
            "<Language><TLA>JPN</TLA><NLS>JP</NLS><LPS>1041</LPS><QuestLang>jp</QuestLang></Language></Languages></Mappings>";

        static string MappingsFile(string folder)
        {
            string path = Path.Combine(folder, "mappings_interface.xml");
            File.WriteAllText(path, Mappings);
            return path;
        }

        [Fact]
        public void StringRepositoryReadsTheRpoFileAndFillsTheWildcards()
        {
            string rpo = Path.Combine(ProgramStart.NewFolder(), "TranslatedResources.rpo");
            File.WriteAllText(rpo, "# strings\nTITLE=System Update\nFOUND=Found {0} updates in {1} # counted\nHEAD={TITLE}: done\n");

            var strings = new StringRepository(rpo);
            var nested = new StringRepository(rpo, strings);

            Assert.Equal("System Update", strings["TITLE"]);
            Assert.Equal("Found 3 updates in C: ", strings.GetString("FOUND", "3", "C:"));
            Assert.Equal("System Update: done", nested.GetString("HEAD"));
            Assert.Equal("?????", strings["MISSING"]);
            Assert.Throws<ResourceNotLoadedException>(() => new StringRepository(rpo + ".missing"));
        }

        [Fact]
        public void MappingParserReadsTheOSsAndLanguages()
        {
            var parser = new MappingParser(MappingsFile(ProgramStart.NewFolder()));

            Assert.Equal("JP", parser.Languages["JPN"].NLS);
            Assert.Equal("1036", parser.Languages["FRA"].LPS);
            Assert.Equal("W10", parser.OSs[new OSeGatherer("WIN10")].OSQuest);
        }

        [Fact]
        public void LanguageLoaderFallsBackToTheDefaultLanguageFolderAndThrowsWithoutAny()
        {
            string folder = ProgramStart.NewFolder();
            string languages = Path.Combine(folder, "nlsLanguages");
            Directory.CreateDirectory(Path.Combine(languages, "FR", "strings"));
            File.WriteAllText(Path.Combine(languages, "FR", "strings", "TranslatedResources.rpo"), "TITLE=Mise à jour\n");

            var loader = new LanguageLoader(languages, MappingsFile(folder), "FR", "JP");

            Assert.Equal("FR", loader.ActiveLanguage);
            Assert.Equal(LanguageType.Default, loader.LanguageLoadedType);
            Assert.Throws<LanguageNotFoundException>(() => new LanguageLoader(Path.Combine(folder, "none"), MappingsFile(folder), "FR"));
        }
    }
}
