/*
 * Holds one version-detection description: a DetectVersionType plus four arrays of nested records.
 * The records are keyed by file path, PnP ID, registry key and value name, or service name, and
 * each is paired with a version string. The array setters copy every incoming record into fresh
 * instances, so later edits to the caller's objects don't reach this element. Equals compares the
 * type and all four arrays through Misc.CompareArrays, and ToString hands the element to
 * XmlEngine.GetXml. ShowFlag and the records' Redirect values take no part in equality.
 */
using System;
using Telrevex.XmlPackageProcessor.Util;
using Newtonsoft.Json;

namespace Telrevex.XmlPackageProcessor
{
    [Serializable]
    public class DetectVersionElement : IElement
    {
        private DetectVersionType type;

        /// <summary>
        /// A file entry. Redirect is carried along but Equals ignores it, so entries that differ
        /// only in Redirect compare equal.
        /// </summary>
        [Serializable]
        public class FileVersion
        {
            private string filePath;
            private string version;
            private string redirect;

            public string FilePath
            {
                get { return this.filePath; }
                set { this.filePath = value; }
            }

            public string Version
            {
                get { return this.version; }
                set { this.version = value; }
            }

            public string Redirect
            {
                get { return this.redirect; }
                set { this.redirect = value; }
            }

            /// <summary>
            /// String == compares by value and treats two null strings as equal.
            /// </summary>
            public override bool Equals(Object obj)
            {
                FileVersion ofileVer = obj as FileVersion;
                bool identical = false;

                if (ofileVer != null)
                {
                    identical = (this.FilePath == ofileVer.FilePath) &&
                                (this.Version == ofileVer.Version);
                }
                return identical;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        [Serializable]
        public class InfVersion
        {
            private string pnpid;
            private string version;

            public string PnPID
            {
                get { return this.pnpid; }
                set { this.pnpid = value; }
            }

            public string Version
            {
                get { return this.version; }
                set { this.version = value; }
            }

            public override bool Equals(Object obj)
            {
                InfVersion oinfVer = obj as InfVersion;
                bool identical = false;

                if (oinfVer != null)
                {
                    identical = (this.PnPID == oinfVer.PnPID) && (this.Version == oinfVer.Version);
                }
                return identical;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// A registry entry identified by Key plus ValueName. As with FileVersion, Redirect does
        /// not affect equality.
        /// </summary>
        [Serializable]
        public class RegistryVersion
        {
            private string key;
            private string version;
            private string valueName;
            private string redirect;

            public string Key
            {
                get { return this.key; }
                set { this.key = value; }
            }

            public string Version
            {
                get { return this.version; }
                set { this.version = value; }
            }

            public string ValueName
            {
                get { return this.valueName; }
                set { this.valueName = value; }
            }

            public string Redirect
            {
                get { return this.redirect; }
                set { this.redirect = value; }
            }

            /// <summary>
            /// Key, ValueName and Version must all match. For example, the same Key and Version
            /// with ValueName "A" versus "B" compares unequal.
            /// </summary>
            public override bool Equals(Object obj)
            {
                RegistryVersion oregVer = obj as RegistryVersion;
                bool identical = false;

                if (oregVer != null)
                {
                    identical = (this.Key == oregVer.Key) &&
                                (this.ValueName == oregVer.ValueName) &&
                                (this.Version == oregVer.Version);
                }
                return identical;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        [Serializable]
        public class ServiceVersion
        {
            private string servicename;
            private string version;

            public string ServiceName
            {
                get { return this.servicename; }
                set { this.servicename = value; }
            }

            public string Version
            {
                get { return this.version; }
                set { this.version = value; }
            }

            /// <summary>
            /// Reads the other record's private field directly, which holds the same value
            /// ServiceName returns.
            /// </summary>
            public override bool Equals(Object obj)
            {
                ServiceVersion oserviceVer = obj as ServiceVersion;
                bool identical = false;

                if (oserviceVer != null)
                {
                    identical = (this.servicename == oserviceVer.servicename) && (this.Version == oserviceVer.Version);
                }
                return identical;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        public DetectVersionType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        /// <summary>
        /// The arrays start empty rather than null, so the getters and Equals see zero-length
        /// arrays until a setter runs.
        /// </summary>
        private FileVersion[] fileVersion = new FileVersion[0];
        private InfVersion[] infVersion = new InfVersion[0];
        private RegistryVersion[] registryVersion = new RegistryVersion[0];
        private ServiceVersion[] serviceVersion = new ServiceVersion[0];
        /// <summary>
        /// Defaults to true and is left out of Equals, so two elements that differ only here
        /// compare equal.
        /// </summary>
        private bool showflag = true;

        public bool ShowFlag
        {
            get { return this.showflag; }
            set { this.showflag = value; }
        }

        public FileVersion[] DetectFileVersion
        {
            get { return this.fileVersion; }
            set
            {
                // The value must not be null, because reading value.Length on null throws
                // NullReferenceException. Each entry is rebuilt as a new FileVersion, and a null
                // entry becomes an object whose fields are all null, since value[i]?.X yields
                // null. For example, [null, {FilePath="a.dll", Version="1.0"}] becomes two
                // objects, and the first one is empty.
                fileVersion = new FileVersion[value.Length];
                for (int i = 0; i < value.Length; i++)
                {
                    fileVersion[i] = new FileVersion();
                    fileVersion[i].FilePath = value[i]?.FilePath;
                    fileVersion[i].Version = value[i]?.Version;
                    fileVersion[i].Redirect = value[i]?.Redirect;
                }
            }
        }

        public InfVersion[] DetectInfVersion
        {
            get { return this.infVersion; }
            set
            {
                // Follows the same copy rule as DetectFileVersion: a null array throws, and null
                // entries become empty InfVersion objects.
                infVersion = new InfVersion[value.Length];
                for (int i = 0; i < value.Length; i++)
                {
                    infVersion[i] = new InfVersion();
                    infVersion[i].PnPID = value[i]?.PnPID;
                    infVersion[i].Version = value[i]?.Version;
                }
            }
        }

        public RegistryVersion[] DetectRegistryVersion
        {
            get { return this.registryVersion; }
            set
            {
                // Redirect is copied here too, even though RegistryVersion.Equals ignores it. A
                // null array throws, and null entries become empty objects.
                registryVersion = new RegistryVersion[value.Length];
                for (int i = 0; i < value.Length; i++)
                {
                    registryVersion[i] = new RegistryVersion();
                    registryVersion[i].Key = value[i]?.Key;
                    registryVersion[i].Version = value[i]?.Version;
                    registryVersion[i].ValueName = value[i]?.ValueName;
                    registryVersion[i].Redirect = value[i]?.Redirect;
                }
            }
        }

        public ServiceVersion[] DetectServiceVersion
        {
            get { return this.serviceVersion; }
            set
            {
                // Each ServiceVersion is rebuilt as a new object, and a null entry becomes one
                // with a null name and version.
                serviceVersion = new ServiceVersion[value.Length];
                for (int i = 0; i < value.Length; i++)
                {
                    serviceVersion[i] = new ServiceVersion();
                    serviceVersion[i].ServiceName = value[i]?.ServiceName;
                    serviceVersion[i].Version = value[i]?.Version;
                }
            }
        }

        /// <summary>
        /// Type must match first. The array pairs are then checked in the order written, and
        /// &amp;&amp; stops at the first mismatch. ShowFlag is not compared.
        /// </summary>
        public override bool Equals(Object obj)
        {
            DetectVersionElement operVer = obj as DetectVersionElement;
            bool identical = false;

            if (operVer != null)
            {
                identical = (this.Type == operVer.Type) &&
                            Misc.CompareArrays(this.DetectFileVersion, operVer.DetectFileVersion, false) &&
                            Misc.CompareArrays(this.DetectInfVersion, operVer.DetectInfVersion, false) &&
                            Misc.CompareArrays(this.DetectRegistryVersion, operVer.DetectRegistryVersion, false) &&
                            Misc.CompareArrays(this.DetectServiceVersion, operVer.DetectServiceVersion, false);
            }
            return identical;
        }

        /// <summary>
        /// The returned text is whatever XmlEngine.GetXml produces for this element.
        /// </summary>
        public override string ToString()
        {
            return XmlEngine.GetXml(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// A constant name, so every instance returns the same "DetectVersion" string.
        /// </summary>
        public string ElementName
        {
            get { return "DetectVersion"; }
        }
    }
}
