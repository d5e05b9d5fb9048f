/*
 * Maps each public property of an entity type T onto a WMI class of the same name in the
 * root\Evritra namespace, and reads, writes and deletes that class's instances through
 * System.Management. The Key and Ignore attributes on T's properties are found by reflection on
 * first use. They decide which property is the WMI key and which are left out of the schema and
 * out of both conversions. CreateClass must have succeeded before Save, because Save builds
 * instances from the class at _path; reads run WQL queries and turn each result back into a T
 * through ConvertWMIObjectToEntity. Array properties become arrays of embedded objects, converted
 * by a second repository built at run time for the element type. Failures are logged and turned
 * into false, null, an empty list or a blank T rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using Tvsu.Util.Log;

namespace Tvsu.WMI
{
    /// <summary>
    /// CRUD(forCreate,Read,Update & Delet)
    /// </summary>
    public class CrudWMIRepository<T> where T : new()
    {
        /// <summary>
        /// Full path of T's WMI class, namespace and class name joined by a colon, e.g.
        /// \root\Evritra:DockInfo for T = DockInfo; used wherever a ManagementClass is opened for T
        /// itself.
        /// </summary>
        private readonly string _path;

        private string _keyPropertyName = string.Empty;

        /// <summary>
        /// Scans T lazily; if no property carries the Key attribute the field stays empty, so every
        /// access scans T again.
        /// </summary>
        private string KeyPropertyName
        {
            get
            {
                if (string.IsNullOrEmpty(_keyPropertyName))
                {
                    InitPropertyAttribute();
                }

                return _keyPropertyName;
            }
        }

        private HashSet<string> _ignorePropertyNames;

        /// <summary>
        /// Null means not scanned yet; InitPropertyAttribute always assigns a set, so this getter
        /// triggers the scan at most once.
        /// </summary>
        private HashSet<string> IgnorePropertyNames
        {
            get
            {
                if(_ignorePropertyNames == null)
                {
                    InitPropertyAttribute();
                }

                return _ignorePropertyNames;
            }
        }

        private readonly TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// ctor
        /// </summary>
        public CrudWMIRepository()
        {
            _path = "\\root\\Evritra:" + typeof(T).Name;
        }



        #region Add Remove Delete operation

        /// <summary>
        /// Defines T's WMI class only if it is absent; an existing class is left as it is, even if
        /// T has since gained or lost properties, and the call still returns true.
        /// </summary>
        public bool CreateClass()
        {
            if (!ExistClass())
            {
                // A namespace path with an empty class name gives a new, unsaved class; it is
                // named through __CLASS below and only stored by Put.
                ManagementClass targetClass = new ManagementClass("root\\Evritra", string.Empty, null);
                try
                {
                    targetClass["__CLASS"] = typeof(T).Name;
                    targetClass.Qualifiers.Add("SMS_Report", true);
                    targetClass.Qualifiers.Add("SMS_Group_Name", typeof(T).Name);
                    targetClass.Qualifiers.Add("SMS_Class_Id", typeof(T).Name);

                    //create properties
                    foreach (PropertyInfo pro in typeof(T).GetRuntimeProperties())
                    {
                        if (IgnorePropertyNames.Contains(pro.Name))
                        {
                            continue;
                        }

                        // Only a plain bool becomes a CIM Boolean; a bool? such as
                        // DockInfo.LatestFirmwareFlag, numbers and every other non-array type are
                        // declared as strings, which is why ConvertWMIObjectToEntity parses bool?
                        // from text.
                        if (pro.PropertyType == typeof(bool))
                        {
                            targetClass.Properties.Add(pro.Name, CimType.Boolean, false);
                        }
                        else if (pro.PropertyType.BaseType == typeof(Array))
                        {
                            // Any T[] property becomes an array of embedded objects;
                            // ConvertEntityToWMIObject fills it with instances of the element
                            // type's own WMI class.
                            targetClass.Properties.Add(pro.Name, CimType.Object, true);
                        }
                        else
                        {
                            targetClass.Properties.Add(pro.Name, CimType.String, false);
                        }

                        // Only the property found by InitPropertyAttribute gets the Key qualifier,
                        // so instances are identified, and replaced by Save, by that value.
                        if (pro.Name.Equals(KeyPropertyName))
                        {
                            targetClass.Properties[pro.Name].Qualifiers.Add("Key", true);
                        }

                        targetClass.Properties[pro.Name].Qualifiers.Add("SMS_Report", true);
                    }

                    // Nothing is written to WMI before this Put; the qualifiers and properties
                    // above only change the local class object.
                    targetClass.Put();
                }
                catch (Exception ex)
                {
                    logger.Info(string.Format("Fail to create wmi class {0}", typeof(T).Name));
                    logger.Info(ex.Message);
                    return false;
                }
            }

            return true;
        }

        public bool DeleteClass()
        {
            // Removes every stored instance first through DeleteAll, whose own failures are only
            // logged; the result reports only whether the class itself was deleted.
            DeleteAll();
            ManagementClass targetClass = new ManagementClass(_path);
            try
            {
                targetClass.Delete();
                return true;
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to delete wmi class {0}", typeof(T).Name));
                logger.Info(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Save 1 record
        /// </summary>
        public bool Save(T t)
        {
            // Put with its default options creates the instance or replaces the one with the same
            // key value, so Save serves both as insert and as update by key.
            try
            {
                ManagementClass managementClass = new ManagementClass(_path);
                ManagementObject managementObject = ConvertEntityToWMIObject(t, managementClass);
                managementObject.Put();
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to save record in {0}", typeof(T).Name));
                logger.Info(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Save multiple records
        /// </summary>
        public bool Save(List<T> list)
        {
            // Items are written one at a time; the first failure ends the loop and returns false,
            // while items written before it stay stored.
            try
            {
                ManagementClass managementClass = new ManagementClass(_path);
                list.ForEach(t =>
                {
                    ManagementObject managementObject = ConvertEntityToWMIObject(t, managementClass);
                    managementObject.Put();
                });
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to save records in {0}", typeof(T).Name));
                logger.Info(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// find a collection of T objects by property name and value
        /// </summary>
        /// <param name="propertyName">the name of the property by which the objects are filtered</param>
        /// <param name="propertyValue">the value of the property</param>
        public List<T> FindByProperty(string propertyName, string propertyValue)
        {
            // The list is returned empty, never null, when nothing matches or the query fails.
            // propertyName goes into the WQL text unescaped, so it must be a property name of the
            // class; only the value is escaped.
            List<T> list = new List<T>();

            try
            {
                ManagementObjectCollection managementObjectCollection = SearchByProperty(propertyName, propertyValue);
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    T t = ConvertWMIObjectToEntity(managementObject);
                    list.Add(t);
                }

                return list;
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to find {0}={1} in {2}", propertyName, propertyValue, typeof(T).Name));
                logger.Info(ex.Message);

                return list;
            }
        }

        /// <summary>
        /// A missing record is not an error: SearchById returns null and ConvertWMIObjectToEntity
        /// turns that into a new T with default values, so callers test the key for emptiness, as
        /// DockWMIManager does with DockId. A failure also yields a new T.
        /// </summary>
        public T FindById(string id)
        {
            try
            {
                ManagementObject managementObject = SearchById(id);
                return ConvertWMIObjectToEntity(managementObject);
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to find id={0} in {1}", id, typeof(T).Name));
                logger.Info(ex.Message);
                return Activator.CreateInstance<T>();
            }
        }

        public List<T> FindAll()
        {
            List<T> list = new List<T>();
            // The bare class name is enough because the searcher below is bound to the
            // root\Evritra namespace.
            string query = string.Format("select * from {0}", typeof(T).Name);
            try
            {
                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\Evritra", query))
                {
                    ManagementObjectCollection collection = managementObjectSearcher.Get();
                    if (collection.Count > 0)
                    {
                        foreach (ManagementObject managementObject in collection)
                        {
                            T t = ConvertWMIObjectToEntity(managementObject);
                            list.Add(t);
                        }
                    }
                }

                return list;
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to find all records in {0}", typeof(T).Name));
                logger.Info(ex.Message);
                return list;
            }
        }

        /// <summary>
        /// An exception on one instance ends the loop, so the instances after it remain; the error
        /// is only logged.
        /// </summary>
        public void DeleteAll()
        {
            string query = string.Format("select * from {0}", typeof(T).Name);
            try
            {
                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\Evritra", query))
                {
                    ManagementObjectCollection collection = managementObjectSearcher.Get();
                    if (collection.Count > 0)
                    {
                        foreach (ManagementObject managementObject in collection)
                        {
                            managementObject.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to delete all records in {0}", typeof(T).Name));
                logger.Info(ex.Message);
            }
        }

        public void DeleteById(string id)
        {
            try
            {
                ManagementObject managementObject = SearchById(id);
                // The null-conditional call is needed because SearchById returns null when no
                // instance has that key.
                managementObject?.Delete();
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to delete by id = {0} in {1}", id, typeof(T).Name));
                logger.Info(ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// SearchById catches its own failures and returns null, so this returns false both when
        /// the record is absent and when the lookup failed.
        /// </summary>
        public bool ExistsById(string id)
        {
            try
            {
                ManagementObject managementObject = SearchById(id);
                if (managementObject != null)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to detect if record with id = {0} in {1}", id, typeof(T).Name));
                logger.Info(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// ManagementClass.Get throws when the class cannot be loaded, so any exception is read as
        /// the class being absent, which makes CreateClass create it.
        /// </summary>
        private bool ExistClass()
        {
            ManagementClass targetClass = new ManagementClass(_path);
            try
            {
                targetClass.Get();
                return true;
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to create wmi class {0}", typeof(T).Name));
                logger.Info(ex.Message);
                return false;
            }
        }

        private ManagementObject SearchById(string id)
        {
            // Example: for T = DockInfo and id ab'c the query is select * from DockInfo where
            // DockId = 'ab\'c'.
            string query = string.Format("select * from {0} where {1} = '{2}'", typeof(T).Name, KeyPropertyName, EscapeWqlString(id));
            try
            {
                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\Evritra", query))
                {
                    ManagementObjectCollection collection = managementObjectSearcher.Get();
                    // Only the first match is returned; with the Key qualifier set by CreateClass
                    // there is at most one instance per key value.
                    if (collection.Count > 0)
                    {
                        ManagementObjectCollection.ManagementObjectEnumerator enu = collection.GetEnumerator();
                        enu.MoveNext();
                        return (ManagementObject)enu.Current;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to search record with id = {0} in {1}", id, typeof(T).Name));
                logger.Info(ex.Message);
                return null;
            }
        }

        private ManagementObjectCollection SearchByProperty(string propertyName, string propertyValue)
        {
            // Same query shape as SearchById, with the caller's column name in place of the key
            // property.
            string query = string.Format("select * from {0} where {1} = '{2}'", typeof(T).Name, propertyName, EscapeWqlString(propertyValue));
            try
            {
                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\Evritra", query))
                {
                    return managementObjectSearcher.Get();
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Fail to search record with {0} = {1} in {2}", propertyName, propertyValue, typeof(T).Name));
                logger.Info(ex.Message);
                return null;
            }
        }

        private static string EscapeWqlString(string value)
        {
            // Backslashes are doubled before quotes are escaped; in the other order, the backslash
            // added in front of each quote would be doubled too. Example: a\b'c becomes a\\b\'c. A
            // null value stays null, and string.Format prints it as empty, so the query then
            // compares with ''.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// initialze key property name and ignore poperty names
        /// </summary>
        private void InitPropertyAttribute()
        {
            // A property marked Key never goes into the ignore set, even if it also carries
            // Ignore; if several properties carry Key, the last one enumerated wins.
            _ignorePropertyNames = new HashSet<string>();

            foreach (PropertyInfo propertyInfo in typeof(T).GetRuntimeProperties())
            {
                Attribute attr1 = Attribute.GetCustomAttribute(propertyInfo, typeof(KeyAttribute));
                Attribute attr2 = Attribute.GetCustomAttribute(propertyInfo, typeof(IgnoreAttribute));

                if (attr1 is KeyAttribute)
                {
                    _keyPropertyName = propertyInfo.Name;
                }
                else if (attr2 is IgnoreAttribute)
                {
                    _ignorePropertyNames.Add(propertyInfo.Name);
                }
            }
        }

        /// <summary>
        /// convert WMI object to entity of T
        /// </summary>
        public T ConvertWMIObjectToEntity(ManagementBaseObject managementObject)
        {
            // A null input gives a blank T, which is how FindById reports a missing record.
            // Otherwise each non-ignored public property is read by the same name; a name the WMI
            // class lacks makes GetPropertyValue throw, which the calling find method catches.
            T t = Activator.CreateInstance<T>();
            if (managementObject != null)
            {
                foreach (PropertyInfo propertyInfo in typeof(T).GetProperties())
                {
                    if (IgnorePropertyNames.Contains(propertyInfo.Name))
                    {
                        continue;
                    }

                    if (Type.GetTypeCode(propertyInfo.PropertyType) == TypeCode.Object && propertyInfo.PropertyType.BaseType == typeof(Array))
                    {
                        // The element type is found by stripping [] from the array type's full
                        // name and looking that name up in the array type's assembly, e.g.
                        // Tvsu.WMI.Dock.DockManager[] gives Tvsu.WMI.Dock.DockManager; a
                        // repository for that type then converts each embedded object.
                        string typeName = propertyInfo.PropertyType.FullName.Replace("[]", string.Empty);
                        Type elementType = propertyInfo.PropertyType.Assembly.GetType(typeName);
                        Type genericType = typeof(CrudWMIRepository<>).MakeGenericType(elementType);
                        object crurdRepository = Activator.CreateInstance(genericType);

                        Array oneDimentionArray = (Array)managementObject.GetPropertyValue(propertyInfo.Name);
                        Array elementArray = Array.CreateInstance(elementType, oneDimentionArray.Length);

                        for (int i = 0; i < oneDimentionArray.Length; i++)
                        {
                            elementArray.SetValue(genericType.GetMethod("ConvertWMIObjectToEntity").Invoke(crurdRepository, new object[] { oneDimentionArray.GetValue(i) }), i);
                        }

                        propertyInfo.SetValue(t, elementArray);
                    }
                    else if (propertyInfo.PropertyType.IsGenericType && propertyInfo.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>) && Nullable.GetUnderlyingType(propertyInfo.PropertyType) == typeof(bool))
                    {
                        // CreateClass declares bool? as a string, so the text is parsed here: null
                        // or empty gives null, which is how a null flag was written, and
                        // bool.Parse accepts True or False in any letter case.
                        string value = (string)managementObject.GetPropertyValue(propertyInfo.Name);
                        if (string.IsNullOrEmpty(value))
                        {
                            propertyInfo.SetValue(t, null);
                        }
                        else
                        {
                            bool boolValue = bool.Parse(value);
                            propertyInfo.SetValue(t, boolValue);
                        }
                    }
                    else
                    {
                        // The WMI value is assigned as it is, so its runtime type must match the
                        // property: a string for string properties, a Boolean for bool.
                        propertyInfo.SetValue(t, managementObject.GetPropertyValue(propertyInfo.Name));
                    }
                }
            }

            return t;
        }

        /// <summary>
        /// Builds an unsaved instance of managementClass from t; the caller stores it with Put.
        /// </summary>
        public ManagementObject ConvertEntityToWMIObject(T t, ManagementClass managementClass)
        {
            ManagementObject managementObject = managementClass.CreateInstance();

            foreach (PropertyInfo propertyInfo in typeof(T).GetRuntimeProperties())
            {
                if (IgnorePropertyNames.Contains(propertyInfo.Name))
                {
                    continue;
                }

                var val = propertyInfo.GetValue(t, null);

                if (val == null)
                {
                    // A null value is written as an empty string, so a null string reads back as
                    // "" and a null bool? reads back as null through the parse branch.
                    managementObject.SetPropertyValue(propertyInfo.Name, string.Empty);
                    continue;
                }

                if (Type.GetTypeCode(propertyInfo.PropertyType) == TypeCode.Object && propertyInfo.PropertyType.BaseType == typeof(Array))
                {
                    string typeName = propertyInfo.PropertyType.FullName.Replace("[]", string.Empty);
                    Type elementType = propertyInfo.PropertyType.Assembly.GetType(typeName);
                    Type genericType = typeof(CrudWMIRepository<>).MakeGenericType(elementType);
                    object crurdRepository = Activator.CreateInstance(genericType);
                    // The element type's WMI class is created first if absent, because each
                    // embedded instance is made from that class.
                    genericType.GetMethod("CreateClass").Invoke(crurdRepository, null);

                    ManagementClass elementMgmtClass = new ManagementClass("root\\Evritra:" + elementType.Name);
                    List<ManagementObject> managementObjectList = new List<ManagementObject>();
                    foreach (var o in (Array)val)
                    {
                        object[] parameters = new object[] { o, elementMgmtClass };
                        ManagementObject subObject = (ManagementObject)genericType.GetMethod("ConvertEntityToWMIObject").Invoke(crurdRepository, parameters);
                        managementObjectList.Add(subObject);
                    }

                    // The nested instances are embedded in the parent's property, not stored as
                    // instances of their own class.
                    managementObject.SetPropertyValue(propertyInfo.Name, managementObjectList.ToArray());
                }
                else
                {
                    managementObject.SetPropertyValue(propertyInfo.Name, val);
                }
            }

            return managementObject;
        }
    }

    /// <summary>
    /// Marks a property that is left out of the WMI class and out of both conversions.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute
    {
        public IgnoreAttribute()
            : base()
        { }
    }

    /// <summary>
    /// Marks the property whose value identifies a WMI instance; CreateClass gives it the Key
    /// qualifier and SearchById filters on it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
        public KeyAttribute()
            : base()
        { }
    }
}
