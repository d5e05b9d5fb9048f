/*
 * Holds the vendor, model and serial strings that GlobalSetting fills from WMI; each starts empty.
 */
using System.Management;

namespace Source.Util
{
    class Vpd
    {
        public string vendor;
        public string model;
        public string serial;

        public Vpd()
        {
            vendor = "";
            model = "";
            serial = "";
        }
    }
}
