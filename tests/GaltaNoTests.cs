using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Program.Tests
{
    public class GaltaNoTests
    {
        [Fact]
        public void MainWritesTheGaltaNoSectionWithBothTables()
        {
            string folder = ProgramStart.NewFolder();

            ProgramStart.Run("GaltaNo", folder);

            XDocument doc = XDocument.Load(Path.Combine(folder, "test.xml"));
            XElement section = doc.Root.Element("SECTION");
            Assert.Equal("GATHERED_DATA", doc.Root.Name.LocalName);
            Assert.Equal("GALTANO", (string)section.Attribute("ID"));
            var tables = section.Elements("TABLE").ToDictionary(t => (string)t.Attribute("ID"));
            Assert.Equal("7", (string)tables["GaltaNo"].Element("COLS"));
            Assert.Equal("8", (string)tables["Operating System"].Element("COLS"));
            Assert.Equal("1", (string)tables["GaltaNo"].Element("ROWS"));
            Assert.Equal("1", (string)tables["Operating System"].Element("ROWS"));
        }
    }
}
