using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// How the package uninstalls: &lt;Uninstall/&gt;. The engine reads only whether the descriptor has it.
    /// </summary>
    [Serializable]
    public class UninstallElement : IElement
    {
        public override bool Equals(Object obj)
        {
            return obj is UninstallElement;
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
            get { return "Uninstall"; }
        }
    }
}
