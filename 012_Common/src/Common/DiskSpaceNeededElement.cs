using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The disk space in bytes that the install needs: &lt;DiskSpaceNeeded&gt;1048576&lt;/DiskSpaceNeeded&gt;
    /// </summary>
    [Serializable]
    public class DiskSpaceNeededElement : IElement
    {
        private long space;

        public long Space
        {
            get { return this.space; }
            set { this.space = value; }
        }

        public override bool Equals(Object obj)
        {
            DiskSpaceNeededElement other = obj as DiskSpaceNeededElement;
            return other != null && Object.Equals(this.Space, other.Space);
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
            get { return "DiskSpaceNeeded"; }
        }
    }
}
