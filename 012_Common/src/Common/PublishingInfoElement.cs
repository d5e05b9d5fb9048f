using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The publishing data of the package: &lt;PublishingInfo/&gt;. The engine reads only whether the descriptor has it.
    /// </summary>
    [Serializable]
    public class PublishingInfoElement : IElement
    {
        public override bool Equals(Object obj)
        {
            return obj is PublishingInfoElement;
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
            get { return "PublishingInfo"; }
        }
    }
}
