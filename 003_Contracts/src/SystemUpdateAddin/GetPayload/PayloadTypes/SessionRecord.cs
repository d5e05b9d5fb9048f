/*
 * Keeps named string values in one XML file under the common application data folder so they
 * persist between runs. SetRecord reads the whole file, drops any entry with the same name,
 * appends the new one and rewrites the file; GetRecord reads the file and returns the first
 * matching value. Both go through the injected file and XDocument wrappers and share one static
 * lock, which serializes access only among callers in this process.
 */
using Telrevex.Util;
using Evritra.Vantage.SystemUpdateAddin.Wrappers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Evritra.Vantage.SystemUpdateAddin.PayloadTypes
{

    [XmlRoot(ElementName = "SessionRecord")]
    public sealed class SessionRecord : VantageService.Utilities.SerializeUtil.Serialization<SessionRecord>
    {
        static private string SessionRecordPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "Evritra", "Vantage", "AddinData", "ZenviDex", "session", "SessionRecord.xml");

        private static readonly object _fileLock = new object();

        [XmlArray("RecordList"), XmlArrayItem("RecordItem")]
        public RecordItem[] RecordItems { get; set; }

        public static void SetRecord(string name, string value, IFileWrapper _file, IXDocumentWrapper _xmlWrapper)
        {
            // When the file does not exist, this empty record ends up holding just the new entry.
            var record = new SessionRecord();
            List<RecordItem> items = new List<RecordItem>();

            lock (_fileLock)
            {
                if (_file.Exists(SessionRecordPath))
                {
                    using (FileStream fs = _file.Open(SessionRecordPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // DTDs are ignored and no resolver is set, so no external resources are
                        // fetched while reading.
                        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, CheckCharacters = false, IgnoreWhitespace = true };
                        using (var reader = XmlReader.Create(fs, settings))
                        {
                            var xDoc = _xmlWrapper.Load(reader);
                            record = Serializer.Deserialize<SessionRecord>(xDoc.ToString());
                            // Removing the old entry before appending keeps names unique and moves
                            // the updated entry to the end; for example [a=1, b=2] with
                            // SetRecord("a", "3") becomes [b=2, a=3].
                            items = record.RecordItems.Where(item => item.name != name).ToList();
                        }
                    }
                }

                items.Add(new RecordItem
                {
                    name = name,
                    value = value
                });

                record.RecordItems = items.ToArray();

                // The whole list is rewritten on every call inside the lock, so two SetRecord
                // calls in this process cannot each drop the other's entry.
                var updatedXml = _xmlWrapper.Parse(Serializer.Serialize(record));
                _xmlWrapper.Save(updatedXml, SessionRecordPath);
            }
        }

        public static string GetRecord(string name, IFileWrapper _file, IXDocumentWrapper _xmlWrapper)
        {
            // A missing file yields null without taking the lock.
            if (!_file.Exists(SessionRecordPath)) return null;

            lock (_fileLock)
            {
                using (FileStream fs = _file.Open(SessionRecordPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, CheckCharacters = false, IgnoreWhitespace = true };
                    using (var reader = XmlReader.Create(fs, settings))
                    {
                        var xDoc = _xmlWrapper.Load(reader);
                        var record = Serializer.Deserialize<SessionRecord>(xDoc.ToString());
                        // Returns null when the list is absent or no entry matches the name.
                        return record.RecordItems?.FirstOrDefault(item => item.name == name)?.value;
                    }
                }
            }
        }
    }

    public sealed class RecordItem
    {
        [XmlAttribute(AttributeName = "name")]
        public string name { get; set; }

        [XmlAttribute(AttributeName = "value")]
        public string value { get; set; }
    }
}
