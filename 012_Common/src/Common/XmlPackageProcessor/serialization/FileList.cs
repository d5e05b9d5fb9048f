/*
 * Keeps FileElement entries in the inherited ArrayList, together with a fixed FileListType and a
 * default Language. The list is serialized through FileListConverter.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telrevex.XmlPackageProcessor
{
    [Serializable]
    [JsonConverter(typeof(FileListConverter))]
    public class FileList : ElementList
    {
        private FileListType type;
        private Language defaultLanguage;

        public FileList(FileListType type) : base()
        {
            this.type = type;
        }

        /// <summary>
        /// The array's references are copied into a new ArrayList, and a null array throws
        /// ArgumentNullException.
        /// </summary>
        public FileList(FileListType type, FileElement[] files) : base()
        {
            this.list = new System.Collections.ArrayList(files);
            this.type = type;
        }

        /// <summary>
        /// Type keeps its default value, because this constructor leaves it unset and the property
        /// has no setter.
        /// </summary>
        public FileList() : base()
        {

        }

        public FileListType Type
        {
            get { return type; }
        }

		public Language Default
		{
			get { return this.defaultLanguage;  }
			set { defaultLanguage = value; }
		}

        /// <summary>
        /// The setter appends when the index is at or past Count. For example, with 2 items,
        /// this[5] = f puts f at index 2.
        /// </summary>
        public FileElement this[int i]
        {
            get { return (FileElement)getElementAt(i); }
			set { addElementAt(i, value); }
		}
    }
}
