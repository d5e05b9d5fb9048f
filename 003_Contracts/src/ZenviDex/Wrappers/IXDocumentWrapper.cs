using System.Xml;
using System.Xml.Linq;

namespace Evritra.Vantage.SystemUpdateAddin.Wrappers
{
    public interface IXDocumentWrapper
    {
        XDocument Load(XmlReader reader);

        XDocument Parse(string text);

        void Save(XDocument xdoc, string fileName);
    }
}
