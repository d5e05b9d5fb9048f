using Microsoft.Win32;

namespace Common.telrevex_util
{
    /// <summary>
    /// Access to the registry as the service sees it.
    /// </summary>
    public interface IRegistrySystem
    {
        /// <summary>
        /// The key at a full path ("HKEY_CURRENT_USER\..."), or null when it does not exist
        /// </summary>
        RegistryContainer LoadContainer(string path);
    }

    /// <summary>
    /// A registry value.
    /// </summary>
    public interface IContainerValue
    {
        string GetValueAsString();
    }

    /// <summary>
    /// The registry of the machine, read from the service's own context.
    /// </summary>
    public class SystemContextRegistrySystem : IRegistrySystem
    {
        public RegistryContainer LoadContainer(string path)
        {
            int split = path.IndexOf('\\');
            RegistryKey root = RootKey(split < 0 ? path : path.Substring(0, split));
            if (root == null)
            {
                return null;
            }
            RegistryKey key = split < 0 ? root : root.OpenSubKey(path.Substring(split + 1));
            return key == null ? null : new RegistryContainer(key);
        }

        private static RegistryKey RootKey(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    return Registry.LocalMachine;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    return Registry.CurrentUser;
                case "HKEY_USERS":
                    return Registry.Users;
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// A registry key and its values.
    /// </summary>
    public class RegistryContainer
    {
        private readonly RegistryKey key;

        public RegistryContainer(RegistryKey key)
        {
            this.key = key;
        }

        /// <summary>
        /// The named value of the key, or null when the key has no such value
        /// </summary>
        public IContainerValue GetValue(string name)
        {
            object value = key.GetValue(name);
            return value == null ? null : new RegistryContainerValue(value);
        }

        private class RegistryContainerValue : IContainerValue
        {
            private readonly object value;

            public RegistryContainerValue(object value)
            {
                this.value = value;
            }

            public string GetValueAsString()
            {
                return value.ToString();
            }
        }
    }
}
