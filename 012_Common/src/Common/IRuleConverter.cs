/*
 * Serializes any IRule as an envelope with two properties. "Type" holds the runtime type's
 * assembly-qualified name, and "Data" is an object holding each public instance property. Reading
 * reverses this: it resolves the named type, checks that it is a concrete IRule, creates it with
 * its parameterless constructor and fills its writable properties from "Data". The property names
 * written here must match the ones read back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Telrevex.XmlPackageProcessor
{
    public class IRuleConverter : JsonConverter<IRule>
    {
        public override void WriteJson(JsonWriter writer, IRule value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // Write the object with type information
            writer.WriteStartObject();
            writer.WritePropertyName("Type");
            // The assembly-qualified name lets Type.GetType in ReadJson locate the type even when
            // it lives outside the calling assembly.
            writer.WriteValue(value.GetType().AssemblyQualifiedName);
            writer.WritePropertyName("Data");

            // Serialize the object based on its actual type
            writer.WriteStartObject();
            // Read-only properties are written as well. Each value goes back through the
            // serializer, so any converters it holds apply to nested values.
            foreach (var prop in value.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                writer.WritePropertyName(prop.Name);
                var propValue = prop.GetValue(value);
                serializer.Serialize(writer, propValue); // Ensure each property is serialized properly
            }
            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        
        public override IRule ReadJson(JsonReader reader, Type objectType, IRule existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // Load the JSON object
            JObject jsonObject = JObject.Load(reader);

            // Retrieve the type information
            var typeName = jsonObject["Type"]?.ToString();
            if (string.IsNullOrEmpty(typeName))
            {
                throw new JsonSerializationException("Missing type information for IRule.");
            }

            // Resolve the type
            var type = Type.GetType(typeName);
            if (type == null)
            {
                throw new JsonSerializationException($"Unable to find type: {typeName}");
            }

            // Rejects types outside the IRule hierarchy and abstract types, which
            // Activator.CreateInstance could not build.
            if (!typeof(IRule).IsAssignableFrom(type) || type.IsAbstract)
            {
                throw new JsonSerializationException($"Type is not a concrete IRule implementation: {typeName}");
            }

            // Create an instance of the concrete type
            var instance = Activator.CreateInstance(type);
            // Activator.CreateInstance throws MissingMethodException when the type has no public
            // parameterless constructor, so that case never reaches this check.
            if (instance == null)
            {
                throw new JsonSerializationException($"Unable to create an instance of type: {typeName}");
            }

            // Populate the instance's properties
            var data = jsonObject["Data"] as JObject;
            if (data == null)
            {
                throw new JsonSerializationException("Missing data for IRule.");
            }

            foreach (var prop in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Properties that are absent from Data, or that have no setter, keep the values
                // the constructor gave them. Extra names in Data are ignored.
                if (prop.CanWrite && data.TryGetValue(prop.Name, out JToken propValue))
                {
                    // Deserialize each property based on its type
                    object propObject = propValue.ToObject(prop.PropertyType, serializer);
                    prop.SetValue(instance, propObject);
                }
            }

            return (IRule)instance;
        }
    }
}
