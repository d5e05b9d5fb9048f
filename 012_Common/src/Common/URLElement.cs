using System;
using Telrevex.XmlPackageProcessor.Util;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The web page of the package by language: &lt;URL default="EN"&gt;&lt;Desc id="EN"&gt;https://...&lt;/Desc&gt;&lt;/URL&gt;
    /// </summary>
    [Serializable]
    public class URLElement : IElement
    {
        private Language def;
        private TextElement[] texts;

        public Language Default
        {
            get { return this.def; }
            set { this.def = value; }
        }

        public TextElement[] Descs
        {
            get { return this.texts; }
            set { this.texts = value; }
        }

        public override bool Equals(Object obj)
        {
            URLElement other = obj as URLElement;
            return other != null && this.Default == other.Default && Misc.CompareArrays(this.Descs, other.Descs, false);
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
            get { return "URL"; }
        }
    }
}
