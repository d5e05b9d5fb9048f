using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The product line of the package: &lt;Brand type="Legacy"/&gt;
    /// </summary>
    [Serializable]
    public class BrandElement : IElement
    {
        private Brand type;

        public Brand Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        public override bool Equals(Object obj)
        {
            BrandElement other = obj as BrandElement;
            return other != null && Object.Equals(this.Type, other.Type);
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
            get { return "Brand"; }
        }
    }
}
