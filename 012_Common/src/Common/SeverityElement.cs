/*
 * Carries a SeverityType, defaulting to Recommended, and an optional array of override comment
 * strings. Equality looks at the type alone, and ToString renders the element through
 * XmlEngine.GetXml.
 */
using System;
using Telrevex.XmlPackageProcessor.Util;
using Newtonsoft.Json;

namespace Telrevex.XmlPackageProcessor
{
    [Serializable]
    public class SeverityElement : IElement
    {
        private SeverityType type = SeverityType.Recommended;
        private string[] severityOverridecomment;
        public SeverityType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }
        public string[] SeverityOverridecomment
        {
            get { return this.severityOverridecomment; }
            set { this.severityOverridecomment = value; }
        }

        public override bool Equals(Object obj)
        {
            SeverityElement operVer = obj as SeverityElement;
            bool identical = false;

            if (operVer != null)
            {
                // The comment array is not compared, so elements with the same Type but different
                // comments are equal.
                identical = (this.Type == operVer.Type);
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
            get { return "Severity"; }
        }
    }
}
