using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The rule that is true when the package is installed: &lt;DetectInstall&gt;&lt;And&gt;...&lt;/And&gt;&lt;/DetectInstall&gt;
    /// </summary>
    [Serializable]
    public class DetectInstallElement : IElement
    {
        private IRule rule;

        public IRule Rule
        {
            get { return this.rule; }
            set { this.rule = value; }
        }

        public override bool Equals(Object obj)
        {
            DetectInstallElement other = obj as DetectInstallElement;
            return other != null && Object.Equals(this.Rule, other.Rule);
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
            get { return "DetectInstall"; }
        }
    }
}
