using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// What the package updates: &lt;PackageType type="DRIVER"/&gt;
    /// </summary>
    [Serializable]
    public class PackageTypeElement : IElement
    {
        private PackageType type;

        public PackageType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        public override bool Equals(Object obj)
        {
            PackageTypeElement other = obj as PackageTypeElement;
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
            get { return "PackageType"; }
        }
    }
}
