using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// The rule that the machine must meet for the package to apply: &lt;Dependencies&gt;&lt;_PnPID .../&gt;&lt;/Dependencies&gt;
    /// </summary>
    [Serializable]
    public class DependenciesElement : IElement
    {
        private IRule rule;

        public IRule Rule
        {
            get { return this.rule; }
            set { this.rule = value; }
        }

        public override bool Equals(Object obj)
        {
            DependenciesElement other = obj as DependenciesElement;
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
            get { return "Dependencies"; }
        }
    }
}
