/*
 * Holds a default Language and an array of DescElement entries. Equality requires the same default
 * and arrays that Misc.CompareArrays accepts, and ToString renders the element through
 * XmlEngine.GetXml.
 */
using Telrevex.XmlPackageProcessor.Util;
using Newtonsoft.Json;
using System;

namespace Telrevex.XmlPackageProcessor
{
    [Serializable]
    public class TitleElement : IElement
    {
        private Language def;
        private DescElement[] descs;

        public Language Default
        {
            get { return this.def; }
            set { this.def = (Language)value; }
        }

        public DescElement[] Descs
        {
            get { return this.descs; }
            set { this.descs = value; }
        }

        public override bool Equals(Object obj)
        {
            TitleElement otitle = obj as TitleElement;
            bool identical = false;
            if (otitle != null)
            {
                // PackageElement.GetHashCode hashes Default, so Default must stay in this
                // comparison for equal packages to keep equal hashes.
                identical = (this.Default == otitle.Default) &&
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
            get { return "Title"; }
        }
    }
}
