/*
 * Wraps one vendor string as a package element, compared by value and rendered through
 * XmlEngine.GetXml.
 */
using System;
using Newtonsoft.Json;

namespace Telrevex.XmlPackageProcessor
{
    [Serializable]
    public class VendorElement : IElement
    {
        private string vendorValue;

        public string VendorValue
        {
            get { return this.vendorValue; }
            set { this.vendorValue = value; }
        }

        public override bool Equals(Object obj)
        {
            VendorElement ovendor = obj as VendorElement;
            bool identical = false;
            if (ovendor != null)
            {
                // Static Object.Equals treats two null values as equal and avoids dereferencing a
                // null VendorValue.
                identical = Object.Equals(this.VendorValue, ovendor.VendorValue);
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
            get { return "Vendor"; }
        }
    }
}
