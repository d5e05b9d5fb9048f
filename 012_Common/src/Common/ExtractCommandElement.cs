/*
 * Wraps a single command string as a package element. Equality is decided by that string, and
 * ToString renders the element through XmlEngine.GetXml.
 */
using System;
using Newtonsoft.Json;

namespace Telrevex.XmlPackageProcessor
{
    [Serializable]
    public class ExtractCommandElement : IElement
    {
        private string command;

        public string Command
        {
            get { return this.command; }
            set { this.command = value; }
        }

        public override bool Equals(Object obj)
        {
            ExtractCommandElement oextract = obj as ExtractCommandElement;
            bool identical = false;
            if (oextract != null)
            {
                // Static Object.Equals treats two null commands as equal and a null against a
                // non-null command as unequal, without dereferencing null.
                identical = Object.Equals(this.Command, oextract.Command);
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
            get { return "ExtractCommand"; }
        }
    }
}
