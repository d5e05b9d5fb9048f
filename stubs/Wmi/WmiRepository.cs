// Stand-in for the WMI service's repository (System.Management, which Mono does not implement).
// One JSON file, named by the environment variable WMI_REPOSITORY: namespace -> class -> list of
// instances (property maps). A class defined through ManagementClass.Put() also gets an entry in its
// namespace's "__Classes" list: { "Class": name, "Keys": [key properties], "Types": { property: CimType } }; an entry's
// "Methods": { method: { out parameter: value } } answers the class's methods (the providers' code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class WmiRepository
    {
        public const string Setting = "WMI_REPOSITORY";
        public const string DefaultNamespace = @"root\cimv2";
        private const string Classes = "__Classes";
        private static readonly object Gate = new object();

        private static readonly Regex Select = new Regex(
            @"^\s*select\s+.+?\s+from\s+(?<class>\w+)(?:\s+where\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Token = new Regex(
            @"\G\s*(?:'(?<s>(?:\\.|[^'\\])*)'|""(?<s>(?:\\.|[^""\\])*)""|(?<w>!=|<>|=|[^\s=!<>'""]+))");

        private class Condition
        {
            public string Property, Operator, Value;
        }

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(Setting);
                if (string.IsNullOrEmpty(path))
                    throw new ManagementException(Setting + " names no WMI repository file");
                return path;
            }
        }

        private static JObject Load()
        {
            string path = FilePath;
            if (!File.Exists(path))
                return new JObject();
            using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        private static void Update(Action<JObject> change)
        {
            lock (Gate)
            {
                JObject root = Load();
                change(root);
                File.WriteAllText(FilePath, root.ToString());
            }
        }

        /// <summary>root\cimv2 from "\\server\root\cimv2", "\root\cimv2" or "root/cimv2".</summary>
        public static string NamespaceName(string path)
        {
            string name = (path ?? string.Empty).Replace('/', '\\');
            if (name.StartsWith(@"\\"))
            {
                int end = name.IndexOf('\\', 2);
                name = end < 0 ? string.Empty : name.Substring(end + 1);
            }
            name = name.TrimStart('\\');
            return name.Length == 0 ? DefaultNamespace : name;
        }

        private static JToken Find(JObject parent, string name)
        {
            return parent?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static JObject Namespace(JObject root, string name, bool create = false)
        {
            if (Find(root, name) is JObject space)
                return space;
            if (!create)
                throw new ManagementException("Invalid namespace " + name);
            root[name] = space = new JObject();
            return space;
        }

        private static JArray Instances(JObject space, string className)
        {
            if (Find(space, className) is JArray list)
                return list;
            throw new ManagementException("Invalid class " + className);
        }

        private static JObject Definition(JObject space, string className)
        {
            return (Find(space, Classes) as JArray)?.OfType<JObject>()
                .FirstOrDefault(d => string.Equals((string)d["Class"], className, StringComparison.OrdinalIgnoreCase));
        }

        private static string Text(JObject data, string name)
        {
            JToken token = Find(data, name);
            if (token is JValue value)
                return value.Value == null ? null : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            return token?.ToString();
        }

        public static void Connect(string scope)
        {
            lock (Gate)
                Namespace(Load(), NamespaceName(scope));
        }

        /// <summary>SELECT ... FROM Class [WHERE Prop = 'x' | Prop != 'x' | Prop IS [NOT] NULL [AND|OR ...]]</summary>
        public static List<ManagementObject> Query(string scope, string query)
        {
            Match match = Select.Match(query ?? string.Empty);
            if (!match.Success)
                throw new ManagementException("Invalid query " + query);
            List<List<Condition>> anyOf = ParseWhere(match.Groups["where"].Value, query);
            string ns = NamespaceName(scope), className = match.Groups["class"].Value;
            JObject space;
            lock (Gate)
                space = Namespace(Load(), ns);
            JObject definition = Definition(space, className);
            return Instances(space, className).OfType<JObject>()
                .Where(data => anyOf.Any(all => all.All(c => Holds(data, c))))
                .Select(data => ToObject(ns, className, data, definition))
                .ToList();
        }

        private static List<List<Condition>> ParseWhere(string where, string query)
        {
            var anyOf = new List<List<Condition>> { new List<Condition>() };
            if (where.Length == 0)
                return anyOf;
            var words = new List<string>();
            var quoted = new List<bool>();
            int length = 0;
            foreach (Match token in Token.Matches(where))
            {
                quoted.Add(token.Groups["s"].Success);
                words.Add(quoted[quoted.Count - 1] ? Regex.Replace(token.Groups["s"].Value, @"\\(.)", "$1") : token.Groups["w"].Value);
                length += token.Length;
            }
            Func<int, string> keyword = k => k < words.Count && !quoted[k] ? words[k].ToUpperInvariant() : null;
            for (int i = 0; length == where.Length && keyword(i) != null; i++)
            {
                var condition = new Condition { Property = words[i] };
                if (keyword(i + 1) == "IS")
                {
                    bool not = keyword(i + 2) == "NOT";
                    i += not ? 3 : 2;
                    if (keyword(i) != "NULL")
                        break;
                    condition.Operator = not ? "IS NOT NULL" : "IS NULL";
                }
                else if (new[] { "=", "!=", "<>" }.Contains(keyword(i + 1)) && i + 2 < words.Count)
                {
                    condition.Operator = words[i + 1] == "=" ? "=" : "!=";
                    condition.Value = words[i + 2];
                    i += 2;
                }
                else
                    break;
                anyOf[anyOf.Count - 1].Add(condition);
                if (++i == words.Count)
                    return anyOf;
                if (keyword(i) == "OR")
                    anyOf.Add(new List<Condition>());
                else if (keyword(i) != "AND")
                    break;
            }
            throw new ManagementException("Invalid query " + query);
        }

        private static bool Holds(JObject data, Condition condition)
        {
            string text = Text(data, condition.Property);
            switch (condition.Operator)
            {
                case "IS NULL":
                    return text == null;
                case "IS NOT NULL":
                    return text != null;
                case "=":
                    return text != null && string.Equals(text, condition.Value, StringComparison.OrdinalIgnoreCase);
                default:
                    return text != null && !string.Equals(text, condition.Value, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static ManagementObject NewObject(string ns, string className, JObject definition)
        {
            var obj = new ManagementObject(ns, className);
            foreach (JProperty type in (definition?["Types"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                string name = (string)type.Value;
                obj.Properties.Add(type.Name, (CimType)Enum.Parse(typeof(CimType), name.Replace("[]", string.Empty)), name.EndsWith("[]"));
            }
            return obj;
        }

        private static ManagementObject ToObject(string ns, string className, JObject data, JObject definition)
        {
            ManagementObject obj = NewObject(ns, className, definition);
            foreach (JProperty property in data.Properties())
                obj.Properties[property.Name].Value = FromJson(property.Value);
            obj.Stored = data;
            return obj;
        }

        private static object FromJson(JToken token)
        {
            if (token is JObject data)
            {
                var embedded = new ManagementBaseObject();
                foreach (JProperty property in data.Properties())
                    embedded.Properties[property.Name].Value = FromJson(property.Value);
                return embedded;
            }
            if (token is JArray list)
            {
                if (list.Count > 0 && list.All(e => e is JObject))
                    return list.Select(e => (ManagementBaseObject)FromJson(e)).ToArray();
                if (list.All(e => e.Type == JTokenType.String))
                    return list.Select(e => (string)e).ToArray();
                return list.Select(FromJson).ToArray();
            }
            return ((JValue)token).Value;
        }

        private static JToken ToJson(object value)
        {
            if (value is ManagementBaseObject obj)
                return new JObject(obj.Properties.Items.Values
                    .Where(p => !p.Name.StartsWith("__"))
                    .Select(p => new JProperty(p.Name, ToJson(p.Value))));
            if (value is Array list)
                return new JArray(list.Cast<object>().Select(ToJson));
            return new JValue(value);
        }

        /// <summary>The stored instance that is obj: same key values, or for a class without keys, same values as read.</summary>
        private static int IndexOf(JArray list, JObject definition, JObject data, JObject stored)
        {
            List<string> keys = definition?["Keys"]?.Values<string>().ToList() ?? new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i] as JObject;
                if (keys.Count > 0
                    ? keys.All(k => string.Equals(Text(item, k), Text(data, k), StringComparison.OrdinalIgnoreCase))
                    : JToken.DeepEquals(item, stored))
                    return i;
            }
            return -1;
        }

        public static void Put(ManagementObject obj)
        {
            var data = (JObject)ToJson(obj);
            Update(root =>
            {
                JObject space = Namespace(root, obj.Namespace);
                JArray list = Instances(space, obj.ClassName);
                int at = IndexOf(list, Definition(space, obj.ClassName), data, obj.Stored);
                if (at < 0)
                    list.Add(data);
                else
                    list[at] = data;
            });
            obj.Stored = data;
        }

        public static void Delete(ManagementObject obj)
        {
            var data = (JObject)ToJson(obj);
            Update(root =>
            {
                JObject space = Namespace(root, obj.Namespace);
                JArray list = Instances(space, obj.ClassName);
                int at = IndexOf(list, Definition(space, obj.ClassName), data, obj.Stored);
                if (at < 0)
                    throw new ManagementException("Not found");
                list.RemoveAt(at);
            });
        }

        /// <summary>Throws when the class is not in the repository.</summary>
        public static void GetClass(string ns, string className)
        {
            lock (Gate)
                Instances(Namespace(Load(), ns), className);
        }

        /// <summary>The out parameters the class definition holds for the method.</summary>
        public static ManagementBaseObject Invoke(string ns, string className, string methodName)
        {
            JObject space;
            lock (Gate)
                space = Namespace(Load(), ns);
            if (!(Find(Definition(space, className)?["Methods"] as JObject, methodName) is JObject answer))
                throw new ManagementException("Method " + className + "." + methodName + " has no provider here");
            return (ManagementBaseObject)FromJson(answer);
        }

        public static ManagementObject CreateInstance(string ns, string className)
        {
            JObject space;
            lock (Gate)
                space = Namespace(Load(), ns);
            Instances(space, className);
            return NewObject(ns, className, Definition(space, className));
        }

        public static void PutClass(string ns, string className, IEnumerable<PropertyData> properties)
        {
            if (string.IsNullOrEmpty(className))
                throw new ManagementException("Invalid class");
            var types = new JObject();
            var keys = new JArray();
            foreach (PropertyData property in properties.Where(p => !p.Name.StartsWith("__")))
            {
                types[property.Name] = property.Type + (property.IsArray ? "[]" : string.Empty);
                if (true.Equals(property.Qualifiers.Find("Key")))
                    keys.Add(property.Name);
            }
            Update(root =>
            {
                JObject space = Namespace(root, ns, true);
                var definitions = Find(space, Classes) as JArray;
                if (definitions == null)
                    space[Classes] = definitions = new JArray();
                Definition(space, className)?.Remove();
                definitions.Add(new JObject { ["Class"] = className, ["Keys"] = keys, ["Types"] = types });
                if (Find(space, className) == null)
                    space[className] = new JArray();
            });
        }

        public static void DeleteClass(string ns, string className)
        {
            Update(root =>
            {
                JObject space = Namespace(root, ns);
                Instances(space, className).Parent.Remove();
                Definition(space, className)?.Remove();
            });
        }
    }
}
