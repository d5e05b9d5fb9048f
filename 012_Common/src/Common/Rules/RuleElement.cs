using System;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// A logical rule over its rules: &lt;And&gt;, &lt;Or&gt; (true when all / any of them is true) or &lt;Not&gt;
    /// (true when its rule is false). An empty Or stands for no rule.
    /// </summary>
    [Serializable]
    public class RuleElement : IRule
    {
        private RuleType ruleType;
        private RuleList rules = new RuleList();

        public RuleElement()
        {
        }

        public RuleElement(RuleType ruleType)
        {
            this.ruleType = ruleType;
        }

        public RuleType RuleType
        {
            get { return this.ruleType; }
            set { this.ruleType = value; }
        }

        public RuleList Rules
        {
            get { return this.rules; }
            set { this.rules = value; }
        }

        public override bool Equals(Object obj)
        {
            RuleElement orule = obj as RuleElement;
            return orule != null && this.RuleType == orule.RuleType && Object.Equals(this.Rules, orule.Rules);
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
            get { return this.ruleType.ToString(); }
        }
    }
}
