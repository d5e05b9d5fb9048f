using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// Marks a package preloaded on the machine: &lt;Preload/&gt;. The engine reads only whether the descriptor has it.
    /// </summary>
    [Serializable]
    public class PreloadElement : IElement
    {
        public override bool Equals(Object obj)
        {
            return obj is PreloadElement;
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
            get { return "Preload"; }
        }
    }
}
