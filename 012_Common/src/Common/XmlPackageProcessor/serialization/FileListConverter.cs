/*
 * Writes a FileList as an object with "fileType", "default" and "list" properties and reads the
 * same shape back into a new FileList. The property names in both methods must stay in step.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telrevex.XmlPackageProcessor
{
    public class FileListConverter : JsonConverter<FileList>
    {
        public override FileList ReadJson(JsonReader reader, Type objectType, FileList existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            try
            {
                var jsonObject = JToken.ReadFrom(reader);
                // An empty object or a primitive token has no values, and ReadJson then returns
                // null.
                if (jsonObject.HasValues)
                {
                    // "fileType" must be present; a missing key gives a null token, and ToObject
                    // on it throws NullReferenceException.
                    FileListType t = jsonObject["fileType"].ToObject<FileListType>(serializer);
                    // The entries are parsed with JsonConvert's global defaults, not the passed
                    // serializer, so settings and converters on that serializer do not apply to
                    // them.
                    var elements = JsonConvert.DeserializeObject<FileElement[]>(jsonObject["list"].ToString());

                    // A missing "default" property yields default(Language).
                    return new FileList(t, elements) { Default = jsonObject["default"]?.ToObject<Language>(serializer) ?? default(Language) };
                }

            }
            catch (Exception e)
            {
                throw e;
            }
            return null;
        }

        public override void WriteJson(JsonWriter writer, FileList value, JsonSerializer serializer)
        {
            try
            {
                writer.WriteStartObject();
                writer.WritePropertyName("fileType");
                writer.WriteValue(value.Type);
                writer.WritePropertyName("default");
                writer.WriteValue(value.Default);
                writer.WritePropertyName("list");
                writer.WriteStartArray();

                foreach (FileElement item in value)
                {
                    // Each file goes through JObject.FromObject with the active serializer, so
                    // that serializer's settings shape the written entries.
                    var jsonItem = JObject.FromObject(item, serializer);
                    jsonItem.WriteTo(writer);
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
