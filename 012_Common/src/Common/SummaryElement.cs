/*
 * Holds a default Language and an array of TextElement texts. Equality requires the same default
 * and arrays that Misc.CompareArrays accepts, and ToString renders the element through
 * XmlEngine.GetXml.
 */
using Telrevex.XmlPackageProcessor.Util;
using Newtonsoft.Json;
using System;

namespace Telrevex.XmlPackageProcessor
{
    [Serializable]
    public class SummaryElement : IElement
    {
        private Language def;
        private TextElement[] texts;

        public Language Default
        {
            get { return this.def; }
            set { this.def = (Language)value; }
        }

        public TextElement[] Descs
        {
            get { return this.texts; }
            set { this.texts = value; }
        }

        public override bool Equals(Object obj)
        {
            SummaryElement osum = obj as SummaryElement;
            bool identical = false;
            if (osum != null)
            {
                // The Default check runs first, so the arrays are compared only when the languages
                // match.
                identical = (this.Default == osum.Default) &&
                    Misc.CompareArrays(this.Descs, osum.Descs, false);
            }
            return identical;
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
            get { return "Summary"; }
        }
    }
}
