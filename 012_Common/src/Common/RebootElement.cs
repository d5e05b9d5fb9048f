using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// Whether and how the machine restarts after the install: &lt;Reboot type="REBOOT"/&gt;
    /// </summary>
    [Serializable]
    public class RebootElement : IElement
    {
        private RebootType type;

        public RebootType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        public override bool Equals(Object obj)
        {
            RebootElement other = obj as RebootElement;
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
            get { return "Reboot"; }
        }
    }
}
