/*
 * Holds a default Language, an array of TextElement descriptions and an integer Order for one
 * radio option. Equals requires all three to match and compares the arrays through
 * Misc.CompareArrays. ToString renders the element through XmlEngine.GetXml.
 */
using Telrevex.XmlPackageProcessor.Util;
using Newtonsoft.Json;
using System;

namespace Telrevex.XmlPackageProcessor
{
    [Serializable]
    public class RadioOptionElement : IElement
    {
        private Language def;
        private TextElement[] texts;
        private int order;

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

        public int Order
        {
            get { return this.order; }
            set { this.order = value; }
        }

        public override bool Equals(Object obj)
        {
            RadioOptionElement otitle = obj as RadioOptionElement;
            bool identical = false;
            if (otitle != null)
            {
                // Default and Order are checked first, so CompareArrays runs only when both match.
                // For example, identical texts with Order 1 versus Order 2 compare unequal.
                identical = (this.Default == otitle.Default) && (this.Order == otitle.Order) &&
                    Misc.CompareArrays(this.Descs, otitle.Descs, false);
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
            get { return "RadioOption"; }
        }
    }
}
