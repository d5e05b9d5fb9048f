/*
 * Wraps the static XDocument load, parse and save calls in instance methods, so code using
 * IXDocumentWrapper can substitute them.
 */
using System.Xml;
using System.Xml.Linq;

namespace Evritra.Vantage.SystemUpdateAddin.Wrappers
{
    public class XDocumentWrapper : IXDocumentWrapper
    {
        public XDocument Load(XmlReader reader) => XDocument.Load(reader);

        public XDocument Parse(string text) => XDocument.Parse(text);

        public void Save(XDocument xdoc, string fileName) => xdoc.Save(fileName);
    }
}
