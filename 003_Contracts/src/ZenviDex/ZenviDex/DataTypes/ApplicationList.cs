/*
 * Two XML catalog shapes for applications. One list points at per-app description files by ID. The
 * other holds name, install command, URL and CRC for each entry.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Telrevex.DataTypes
{
    [Serializable]
    [XmlRoot]
    public class ApplicationList
    {
        /// <summary>
        /// XmlElement on the list writes each Application directly under the root, with no wrapper
        /// element.
        /// </summary>
        [XmlElement("Application")]
        public List<Application> Applications { get; set; }

        [Serializable]
        public class Application
        {
            [XmlElement(IsNullable = false)]
            public string ID { get; set; }

            [XmlElement]
            public string DescriptionFileLocation { get; set; }
        }
    }

    [Serializable]
    public class CommonDownloadAndInstallCatalog
    {
        /// <summary>
        /// Unlike ApplicationList, these entries sit inside an Applications wrapper element. The
        /// list starts empty, not null.
        /// </summary>
        [XmlArray("Applications")]
        [XmlArrayItem("Application", typeof(Application))]
        public List<Application> Applications { get; set; } = new List<Application>();

        [Serializable]
        public class Application
        {
            [XmlElement]
            public string ApplicationName { get; set; }

            [XmlElement]
            public string InstallCommand { get; set; }

            [XmlElement]
            public string Url { get; set; }

            [XmlElement]
            public string CRC { get; set; }
        }
    }
}
