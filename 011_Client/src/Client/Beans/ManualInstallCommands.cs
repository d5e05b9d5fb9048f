/*
 * Carries the settings for a manual install step: its command, its type, an expected return code,
 * whether it runs in the user's context, and an extract command. Each one is a plain get/set
 * property with no checks.
 */
using System;
using System.Xml.Serialization;
using Telrevex.XmlPackageProcessor;

namespace Tvsu.Beans
{
    public class ManualInstallCommands
    {

        private String manualInstallCommand;
        private ManualInstallType type;
        /// <summary>
        /// RC starts at -1 and keeps that value until a caller sets another.
        /// </summary>
        private int rc = -1;
        private bool userContext;
        private string extractCommand;

        public ManualInstallCommands()
        {
            
        }

        public String ManualInstallCommand
        {
            get { return manualInstallCommand; }
            set { manualInstallCommand = value; }
        }


        public ManualInstallType Type
        {
            get { return type; }
            set { type = value; }
        }


        public int RC
        {
            get { return rc; }
            set { rc = value; }
        }


        public bool UserContext
        {
            get { return userContext; }
            set { userContext = value; }
        }

        public String ExtractCommand
        {
            get { return extractCommand; }
            set { extractCommand = value; }
        }
    }
}
