/*
 * Stores IRule objects in the inherited ArrayList and converts them to and from JSON as an object
 * whose "list" property is an array of rules. Add refuses a rule that is already present, while
 * the indexer and Insert place rules without that check.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telrevex.XmlPackageProcessor
{
    public class RuleListConverter : JsonConverter<RuleList>
    {
        public override RuleList ReadJson(JsonReader reader, Type objectType, RuleList existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            try
            {
                var jsonObject = JToken.ReadFrom(reader);
                // The entries are parsed with JsonConvert's global defaults rather than the passed
                // serializer. An object without a "list" key throws, because ToString is then
                // called on a null token.
                if (jsonObject.HasValues)
                    return new RuleList(JsonConvert.DeserializeObject<IRule[]>(jsonObject["list"].ToString()));

            }
            catch (Exception e)
            {
                throw e;
            }
            return null;
        }
 
            public override void WriteJson(JsonWriter writer, RuleList value, JsonSerializer serializer)
            {
                try
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("list");
                    writer.WriteStartArray();
 
                    // Each rule is written through JObject.FromObject with the active serializer,
                    // matching the array shape that ReadJson expects under "list".
                    foreach (IRule item in value)
                    {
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

        [Serializable]
        [JsonConverter(typeof(RuleListConverter))]
        public class RuleList : ElementList
        {
            public RuleList() : base()
            {
            }

            /// <summary>
            /// Setting at or past the end appends, as ElementList.addElementAt does, and bypasses
            /// the duplicate check in Add.
            /// </summary>
            public IRule this[int i]
            {
                get { return (IRule) getElementAt(i); }
                set
                {
                    addElementAt(i, value);
                }
            }
            /// <summary>
            /// A null array throws ArgumentNullException from the ArrayList constructor, and
            /// duplicates in the array are kept.
            /// </summary>
            public RuleList(IRule[] rules) : base()
            {
                this.list = new System.Collections.ArrayList(rules);
            }

            /// <summary>
            /// Contains uses each rule's Equals, so a rule equal by value to a stored one is not
            /// added. For example, adding two separate but equal rules leaves Count at 1.
            /// </summary>
            public void Add(IRule rule)
            {
                if (!this.list.Contains(rule))
                {
                    this.list.Add(rule);
                }
            }

            /// <summary>
            /// There is no duplicate check here, and an index below 0 or above Count throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            public void Insert(int index, IRule rule)
            {              
                this.list.Insert(index, rule);
            }
        }   

}
