/*
 * Pairs a SeverityType, defaulting to Recommended, with an IRule. Two elements are equal when both
 * the rule and the type match, and ToString renders the element through XmlEngine.GetXml.
 */
using Telrevex.XmlPackageProcessor.Util;
using Newtonsoft.Json;
using System;

namespace Telrevex.XmlPackageProcessor
{
    [Serializable]
    public class SeverityOverrideElement : IElement
    {
        private SeverityType type = SeverityType.Recommended;
        private IRule rule;
        public SeverityType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }
        public IRule Rule
        {
            get { return this.rule; }
            set { this.rule = value; }
        }

        public override bool Equals(Object obj)
        {
            SeverityOverrideElement operVer = obj as SeverityOverrideElement;
            bool identical = false;

            if (operVer != null)
            {
                // Object.Equals on the rules counts two null rules as equal and otherwise defers
                // to the rule's own Equals. The Type comparison runs only after the rules match.
                identical = Object.Equals(this.Rule, operVer.Rule) &&
                            (this.Type == operVer.Type);
            }
            return identical;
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
            get { return "SeverityOverride"; }
        }
    }
}
