using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The applications the package is meant for: &lt;TargetApps/&gt;. The engine reads only whether the descriptor has it.
    /// </summary>
    [Serializable]
    public class TargetAppsElement : IElement
    {
        public override bool Equals(Object obj)
        {
            return obj is TargetAppsElement;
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
            get { return "TargetApps"; }
        }
    }
}
