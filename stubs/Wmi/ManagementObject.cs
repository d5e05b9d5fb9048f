// Stand-in for System.Management's WMI objects (ManagementBaseObject, ManagementObject, ManagementClass
// and their properties and qualifiers): instances and classes of the JSON repository (WmiRepository).
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public enum CimType
    {
        None = 0,
        String = 8,
        Boolean = 11,
        Object = 13
    }

    public class QualifierDataCollection
    {
        private readonly Dictionary<string, object> qualifiers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void Add(string qualifierName, object qualifierValue)
        {
            qualifiers[qualifierName] = qualifierValue;
        }

        internal object Find(string qualifierName)
        {
            qualifiers.TryGetValue(qualifierName, out object value);
            return value;
        }
    }

    public class PropertyData
    {
        private object value;

        internal PropertyData(string name, CimType type, bool isArray)
        {
            Name = name;
            Type = type;
            IsArray = isArray;
        }

        internal string Name { get; }

        internal CimType Type { get; }

        internal bool IsArray { get; }

        public QualifierDataCollection Qualifiers { get; } = new QualifierDataCollection();

        /// <summary>A value set on a property of a defined class takes the property's type.</summary>
        public object Value
        {
            get { return value; }
            set
            {
                if (value != null && !IsArray && Type == CimType.String)
                    value = Convert.ToString(value, CultureInfo.InvariantCulture);
                else if (value != null && !IsArray && Type == CimType.Boolean)
                    value = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                this.value = value;
            }
        }
    }

    public class PropertyDataCollection
    {
        internal Dictionary<string, PropertyData> Items { get; } = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A property the instance does not hold reads as null.</summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                if (!Items.TryGetValue(propertyName, out PropertyData property))
                    Items[propertyName] = property = new PropertyData(propertyName, CimType.None, false);
                return property;
            }
        }

        public void Add(string propertyName, CimType propertyType, bool isArray)
        {
            Items[propertyName] = new PropertyData(propertyName, propertyType, isArray);
        }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject()
        {
        }

        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { Properties[propertyName].Value = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            this[propertyName] = propertyValue;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string ns, string className)
        {
            Namespace = ns;
            ClassName = className;
        }

        internal string Namespace { get; }

        internal virtual string ClassName { get; }

        /// <summary>The instance as last read from or written to the repository; null for a new one.</summary>
        internal JObject Stored { get; set; }

        public virtual void Put()
        {
            WmiRepository.Put(this);
        }

        public virtual void Delete()
        {
            WmiRepository.Delete(this);
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Methods are the providers' code (firmware, drivers): a method answers the out parameters that its class's entry
        /// in "__Classes" holds under "Methods" (e.g. "Methods": { "GetDataValue": { "Data": 1 } }); others throw.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return WmiRepository.Invoke(Namespace, ClassName, methodName);
        }
    }

    public class ManagementClass : ManagementObject
    {
        /// <summary>path: "[\\server\]namespace:Class" or "Class" (in root\cimv2).</summary>
        public ManagementClass(string path)
            : this(path.Contains(":") ? path.Substring(0, path.IndexOf(':')) : null, path.Substring(path.IndexOf(':') + 1), null)
        {
        }

        /// <summary>An empty path makes a new class, named by its "__CLASS" property.</summary>
        public ManagementClass(string scope, string path, ObjectGetOptions options)
            : base(WmiRepository.NamespaceName(scope), null)
        {
            if (!string.IsNullOrEmpty(path))
                this["__CLASS"] = path;
        }

        internal override string ClassName => (string)this["__CLASS"];

        public QualifierDataCollection Qualifiers { get; } = new QualifierDataCollection();

        /// <summary>Throws ManagementException when the class is not in the repository.</summary>
        public void Get()
        {
            WmiRepository.GetClass(Namespace, ClassName);
        }

        public override void Put()
        {
            WmiRepository.PutClass(Namespace, ClassName, Properties.Items.Values);
        }

        public override void Delete()
        {
            WmiRepository.DeleteClass(Namespace, ClassName);
        }

        public ManagementObject CreateInstance()
        {
            return WmiRepository.CreateInstance(Namespace, ClassName);
        }
    }
}
