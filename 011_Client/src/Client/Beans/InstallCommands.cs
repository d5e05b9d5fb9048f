/*
 * Holds the settings for installing one package: the local path to its files, the install and
 * extract commands, and whether the install runs as a command line (the default) or from an INF
 * file with a manufacturer and device descriptors. It also records whether the install runs in the
 * user's context and which return codes count as success, failure or cancel. Each property only
 * reads or writes its backing field, and nothing here checks values or runs a command.
 */
using System;
using System.Xml.Serialization;
using Telrevex.XmlPackageProcessor;

namespace Tvsu.Beans
{
    public class InstallCommands
    {
        private String localPath;
        private ReturnCodeType returntype;
        /// <summary>
        /// A new instance is a command-line install until Type is set.
        /// </summary>
        private InstallType type = InstallType.COMMANDLINE;
        private String installCommand;
        private string extractCommand;
        
        private bool userContext;
        private string infFile;
        private string mfg;
        /// <summary>
        /// DeviceDescriptors returns and stores this same array reference, so a caller that changes
        /// the array's elements changes what this object holds.
        /// </summary>
        private string[] deviceDesc;

        public InstallCommands()
        {
            
        }

        public String LocalPath
        {
            get { return localPath; }
            set { localPath = value; }
        }

        public ReturnCodeType ReturnType
        {
            get { return returntype; }
            set { returntype = value; }
        }

        public string[] DeviceDescriptors
        {
            get { return deviceDesc; }
            set { deviceDesc = value; }
        }

        public String Manufacturer
        {
            get { return mfg; }
            set { mfg = value; }
        }

        public String InfFile
        {
            get { return infFile; }
            set { infFile = value; }
        }

        public String InstallCommand
        {
            get { return installCommand; }
            set { installCommand = value; }
        }


        /// <summary>
        /// The three return-code strings start as empty strings, not null, so a code that was never
        /// set reads back as "".
        /// </summary>
        private String rc = "";
        public String RC
        {
            get { return rc; }
            set { rc = value; }
        }

      
        private String rcfailure = "";
        public String RCfailure
        {
            get { return rcfailure; }
            set { rcfailure = value; }
        }

        
        private String rccancel = "";
        public String RCcancel
        {
            get { return rccancel; }
            set { rccancel = value; }
        }

     
        public bool UserContext
        {
            get { return userContext; }
            set { userContext = value; }
        }


        public InstallType Type
        {
            get { return type; }
            set { type = value; }
        }

        public String ExtractCommand
        {
            get { return extractCommand; }
            set { extractCommand = value; }
        }
    }
}
