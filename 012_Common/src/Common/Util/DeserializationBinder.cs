using System;
using System.Runtime.Serialization;

namespace Telrevex.Util
{
    /// <summary>
    /// Binds the types of a stored binary-serialized object to this build's types: a type of the product is
    /// found by its full name whatever assembly and version wrote it, any other type by its assembly name.
    /// </summary>
    public class DeserializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            return typeof(DeserializationBinder).Assembly.GetType(typeName, false)
                ?? Type.GetType(typeName + ", " + assemblyName, false);
        }
    }
}
