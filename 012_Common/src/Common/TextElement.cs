using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// A text (summary, URL, offer option) in one language: &lt;Desc id="EN"&gt;text&lt;/Desc&gt;
    /// </summary>
    [Serializable]
    public class TextElement : IElement
    {
        private Language id;
        private string desc;

        public Language Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string Desc
        {
            get { return this.desc; }
            set { this.desc = value; }
        }

        public override bool Equals(Object obj)
        {
            TextElement otext = obj as TextElement;
            return otext != null && this.Id == otext.Id && this.Desc == otext.Desc;
        }

        public override string ToString()
        {
            return XmlEngine.GetXml(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public string ElementName
        {
            get { return "Desc"; }
        }
    }
}
