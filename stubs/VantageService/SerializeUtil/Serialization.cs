// Stand-in for the Vantage service SDK's serialization helpers: JSON through Newtonsoft.Json, XML through
// XmlSerializer.
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    /// <summary>Base of the contract types: reads them from and writes them to JSON or XML.</summary>
    public class Serialization<T>
    {
        /// <summary>The object the JSON holds; null (default) when there is no JSON or it does not parse, which the
        /// add-ins answer as an invalid parameter.</summary>
        public static T FromJson(string json)
        {
            try
            {
                return json == null ? default(T) : JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return default(T);
            }
        }

        public static T FromXml(string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public string ToJson() => JsonConvert.SerializeObject(this);

        public string ToIntentedJson() => JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
    }

    public static class SerializeUtil
    {
        public static string ToJson<T>(T obj) => JsonConvert.SerializeObject(obj);

        public static string ToIntentedJson<T>(T obj) => JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.Indented);

        /// <summary>
        /// The callers reach the namespace's Serialization&lt;T&gt; as SerializeUtil.Serialization&lt;T&gt; too (with the
        /// global alias SerializeUtil naming this class): the same type under that name.
        /// </summary>
        public class Serialization<T> : global::Evritra.VantageService.Utilities.SerializeUtil.Serialization<T>
        {
        }
    }

    public static class XmlStringSerializer
    {
        public static string Serialize<T>(T obj)
        {
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                    new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
