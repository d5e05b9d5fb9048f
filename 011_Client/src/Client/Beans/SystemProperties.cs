/*
 * Holds three strings about the machine: its operating system, the OS language and the value kept
 * as Mtm. All three start as null and are read and set through plain properties with no checks.
 */
using System;
using System.Xml.Serialization;

namespace Tvsu.Beans
{
    public class SystemProperties
    {
        private String os;
        private String osLanguage;
        private String mtm;
                        
        public SystemProperties()
        {}

        public String Os
        {
            get { return os; }
            set { os = value; }
        }


        public String OsLanguage
        {
            get { return osLanguage; }
            set { osLanguage = value; }
        }


        public String Mtm
        {
            get { return mtm; }
            set { mtm = value; }
        }
    }
}
